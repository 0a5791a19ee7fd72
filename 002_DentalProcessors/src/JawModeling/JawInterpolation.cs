/*
 * Moves the unselected feature control spheres of a jaw's tooth parts so they follow the selected
 * ones. JawInterpolation copies the tooth-part list in InitInterpolation. InterpolateFCS then
 * gathers each kind of sphere across all parts in list order and applies the chosen mode: a spline
 * through the selected spheres, or a blend between selected neighbours weighted by the distances
 * between tooth centres or between start positions. Each moved sphere flags its tooth part's
 * FeatureControlsChanged. VirtualToothPart is a tooth part that switches its opacity when the
 * mouse enters or leaves it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using DentalData;
using DentalBaseDotNet;
using System.Drawing;

namespace JawModeling
{
    /// <summary>
    /// The two opacity fields are read by the mouse handlers but never assigned in this class.
    /// </summary>
    public class VirtualToothPart : ToothPart
    {
        private double m_RefOpacityMin;
        private double m_RefOpacityMax;

        /// <summary>
        /// Unhooks both mouse handlers and marks the part as not added to the viewer before the
        /// base disposal runs. Removing a newly created delegate works because delegate equality
        /// compares the target and the method.
        /// </summary>
        private void DisposeManaged()
        {
            this.OnMouseMoveOverObject -= new OnMouseMoveOverObjectEvent(ReactToMouseMoveOverObject);
            this.OnMouseLeaveObject -= new OnMouseLeaveObjectEvent(ReactToMouseLeaveObject);
            IsAddedToViewer = false;
            DisposeUnmanaged();
        }

        private void DisposeUnmanaged()
        {
        }
        /// <summary>
        /// Raises the opacity only when the event's object is this very part; null args, a null
        /// object or events for other objects leave it unchanged.
        /// </summary>
        public void ReactToMouseMoveOverObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if (argsMayBeNull != null && 
                argsMayBeNull.ViewerObject != null)
            {
                ViewerObject localViewerObject = argsMayBeNull.ViewerObject;
                // The as cast yields null for objects that are not tooth parts, so the reference
                // comparison is false for them.
                if (this == localViewerObject as ToothPart)
                {
                    Opacity = m_RefOpacityMax;
                }
            }
        }
        /// <summary>
        /// Mirror of the move handler, restoring the minimum opacity when the mouse leaves this
        /// part.
        /// </summary>
        public void ReactToMouseLeaveObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if (argsMayBeNull != null && 
            argsMayBeNull.ViewerObject != null)
            {
                ViewerObject localViewerObject = argsMayBeNull.ViewerObject;
                if (this == localViewerObject as ToothPart)
                {
                    Opacity = m_RefOpacityMin;
                }
            }
        }

        /// <summary>
        /// The finally blocks make sure the base disposal runs even if the local step throws. Only
        /// the disposing path unhooks the event handlers.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(
            [MarshalAs(UnmanagedType.U1)] Boolean A_0)
        {
            if (A_0)
            {
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    DisposeUnmanaged(); 
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }

    /// <summary>
    /// The mode defaults to linear and the tooth-part list to null, so InitInterpolation must run
    /// before InterpolateFCS; otherwise the gathering loops throw on the null list.
    /// </summary>
    public class JawInterpolation
    {
        /// <summary>
        /// Machine epsilons of double and float. DoubleEpsilon guards the divisions in
        /// LinearInterpolatePositions, and FloatEpsilon guards InterpolationMode1 and the
        /// moved-or-not test of the spline pass.
        /// </summary>
        private const double DoubleEpsilon = 2.220446049250313e-16;
        private const double FloatEpsilon = 1.1920928955078125e-07;

        public JawInterpolation()
        {
            m_InterpolationType = InterpolationMode.INTERPOLATION_LINEAR;
            m_JawToothPartsForInterpolation = null;
        }
        /// <summary>
        /// Builds a fresh list holding the given parts in the given order. That order becomes the
        /// neighbour order used by the linear and teeth-bow passes. Passing null throws when the
        /// loop starts.
        /// </summary>
        public void InitInterpolation(List<FeatureToothPart> jawToothParts)
        {
            List<FeatureToothPart> localList = m_JawToothPartsForInterpolation;
            if (localList != null)
            {
                localList.Clear();
            }
            m_JawToothPartsForInterpolation = new List<FeatureToothPart>();
            foreach (FeatureToothPart featureToothPart in jawToothParts)
            {
                m_JawToothPartsForInterpolation.Add(featureToothPart);
            }
        }
        /// <summary>
        /// Empties the list but keeps it allocated, so a later InterpolateFCS finds no spheres and
        /// moves nothing instead of throwing.
        /// </summary>
        public void ClearInterpolation()
        {
            List<FeatureToothPart> localList = m_JawToothPartsForInterpolation;
            if (localList != null)
            {
                localList.Clear();
            }
        }
        /// <summary>
        /// A mode value outside these three cases does nothing.
        /// </summary>
        public void InterpolateFCS()
        {

            switch (m_InterpolationType) {
                case InterpolationMode.INTERPOLATION_SPLINE: 
                DoSplineInterpolation();
                break;
                case InterpolationMode.INTERPOLATION_LINEAR: 
                DoLinearInterpolation();
                break;
                case InterpolationMode.INTERPOLATION_TEETHBOW: 
                DoTeethBowInterpolation();
                break;
            }
        }
        private InterpolationMode m_InterpolationType;
        public InterpolationMode InterpolationType
        {
            get
            {
                return m_InterpolationType;
            }
            set
            {
                m_InterpolationType = value;
            }
        }
        private List<FeatureToothPart> m_JawToothPartsForInterpolation;
        /// <summary>
        /// Places the middle point C at C plus a blend of its neighbours' offsets. A-B is the
        /// previous point's offset from its reference B, and E-D is the next point's offset from D.
        /// Each offset is weighted by the inverse distance from C to that reference, so the nearer
        /// neighbour counts more. Example: B=(0,0,0), C=(1,0,0), D=(3,0,0), A-B=(0,2,0),
        /// E-D=(0,4,0) give weights 1 and 0.5, and C+((0,2,0)+(0,2,0))/1.5 = (1,2.667,0).
        /// </summary>
        public static Vec3 LinearInterpolatePositions(Vec3 A, 
            Vec3 B, Vec3 C, Vec3 D, Vec3 E)
        {
            Vec3 itemDiff1 = D - C;
            double dist1 = itemDiff1.GetLength();
            Vec3 itemDiff2 = B - C;
            double dist2 = itemDiff2.GetLength();
            double level2 = 0;
            double level1 = 0;
            // A distance within DoubleEpsilon of zero gets weight 0 rather than an infinite one.
            if (!(dist1 >= -DoubleEpsilon && dist1 <= DoubleEpsilon))
                level2 = 1 / dist1;
            if (!(dist2 >= -DoubleEpsilon && dist2 <= DoubleEpsilon))
                level1 = 1 / dist2;
            Vec3 itemMul = (A - B) * level1;
            Vec3 retVal = (((E - D) * level2) + itemMul) / 
                (level1 + level2);
            return C + retVal;
        }
        /// <summary>
        /// The same inverse-distance blend as LinearInterpolatePositions, written with divisions by
        /// the distances. Unlike that method, it returns C unchanged when either distance is at or
        /// below FloatEpsilon.
        /// </summary>
        public static Vec3 
            InterpolationMode1(Vec3 A, Vec3 B, 
            Vec3 C, Vec3 D, Vec3 E)
        {
            //C + (((A - B) / (Length(B - C))) + ((E - D) / (Length(C - D)))) / ((1 / (Length(C - D))) + (1 / (Length(B - C))));
            double num;
            double num2;
            Vec3 retVal = C;
            Vec3 itemDiff1;
            Vec3 itemDiff2;
            Vec3 itemDiff3;
            Vec3 itemDiff4;
            itemDiff4 = B - C;
            num2 = itemDiff4.Length;
            itemDiff3 = C - D;
            num = itemDiff3.Length;
            if (num2 > FloatEpsilon && num > FloatEpsilon)
            {
                itemDiff2 = (E - D);
                itemDiff2 = itemDiff2 / num;
                itemDiff1 = ((A - B) / num2 + itemDiff2) / 
                    ((1 / num) + (1 / num2));
                retVal = (C + itemDiff1);
            }
            return retVal;
        }
        /// <summary>
        /// Gathers eleven kinds of spheres from every tooth part in list order. The
        /// linguo-occlusal, linguocervical and lingual kinds are split by the parity of the owning
        /// tooth's quadrant, so even and odd quadrants get separate splines. Buccal-side, central
        /// fossa and contact spheres from all quadrants share one spline per kind. Centre spheres
        /// are not gathered in this mode.
        /// </summary>
        private void DoSplineInterpolation()
        {
            List<FeatureControlSphere> buccoocclusalFCS = new List<FeatureControlSphere>();
            List<FeatureControlSphere> linguoocclusalEvenQuadrantFCS = new List<FeatureControlSphere>();
            List<FeatureControlSphere> linguoocclusalOddQuadrantFCS = new List<FeatureControlSphere>();
            List<FeatureControlSphere> buccocervicalFCS = new List<FeatureControlSphere>();
            List<FeatureControlSphere> linguocervicalEvenQuadrantFCS = new List<FeatureControlSphere>();
            List<FeatureControlSphere> linguocervicalOddQuadrantFCS = new List<FeatureControlSphere>();
            List<FeatureControlSphere> buccalFCS = new List<FeatureControlSphere>();
            List<FeatureControlSphere> lingualEvenQuadrantFCS = new List<FeatureControlSphere>();
            List<FeatureControlSphere> lingualOddQuadrantFCS = new List<FeatureControlSphere>();
            List<FeatureControlSphere> centralFossaFCS = new List<FeatureControlSphere>();
            List<FeatureControlSphere> contactFCS = new List<FeatureControlSphere>();
            foreach (FeatureToothPart featureToothPart in m_JawToothPartsForInterpolation)
            {
                buccoocclusalFCS.AddRange(featureToothPart.GetBuccoocclusalFCS());

                List<FeatureControlSphere> toothLinguoocclusalFCS = featureToothPart.GetLinguoocclusalFCS();
                for (int index = 0; index < toothLinguoocclusalFCS.Count; index++)
                {
                    // For example, a sphere on a tooth in quadrant 3 goes to the odd list and one
                    // in quadrant 4 to the even list.
                    if (toothLinguoocclusalFCS[index].SphereFeatureToothPart.BaseToothPart.Tooth.Quadrant % 2 == 0)
                    {
                        linguoocclusalEvenQuadrantFCS.Add(toothLinguoocclusalFCS[index]);
                    }
                    else
                    {
                        linguoocclusalOddQuadrantFCS.Add(toothLinguoocclusalFCS[index]);
                    }
                }

                buccocervicalFCS.AddRange(featureToothPart.GetBuccocervicalFCS());

                List<FeatureControlSphere> toothLinguocervicalFCS = featureToothPart.GetLinguocervicalFCS();
                for (int index = 0; index < toothLinguocervicalFCS.Count; index++)
                {
                    if (toothLinguocervicalFCS[index].SphereFeatureToothPart.BaseToothPart.Tooth.Quadrant % 2 == 0)
                    {
                        linguocervicalEvenQuadrantFCS.Add(toothLinguocervicalFCS[index]);
                    }
                    else
                    {
                        linguocervicalOddQuadrantFCS.Add(toothLinguocervicalFCS[index]);
                    }
                }

                buccalFCS.AddRange(featureToothPart.GetBuccalFCS());

                List<FeatureControlSphere> toothLingualFCS = featureToothPart.GetLingualFCS();
                for (int index = 0; index < toothLingualFCS.Count; index++)
                {
                    if (toothLingualFCS[index].SphereFeatureToothPart.BaseToothPart.Tooth.Quadrant % 2 == 0)
                    {
                        lingualEvenQuadrantFCS.Add(toothLingualFCS[index]);
                    }
                    else
                    {
                        lingualOddQuadrantFCS.Add(toothLingualFCS[index]);
                    }
                }

                centralFossaFCS.AddRange(featureToothPart.GetCentralFossaFCS());
                contactFCS.AddRange(featureToothPart.GetContactFCS());
            }
            InterpolateControlsOnSpline(buccoocclusalFCS);
            InterpolateControlsOnSpline(linguoocclusalEvenQuadrantFCS);
            InterpolateControlsOnSpline(linguoocclusalOddQuadrantFCS);
            InterpolateControlsOnSpline(buccocervicalFCS);
            InterpolateControlsOnSpline(linguocervicalEvenQuadrantFCS);
            InterpolateControlsOnSpline(linguocervicalOddQuadrantFCS);
            InterpolateControlsOnSpline(buccalFCS);
            InterpolateControlsOnSpline(lingualEvenQuadrantFCS);
            InterpolateControlsOnSpline(lingualOddQuadrantFCS);
            InterpolateControlsOnSpline(centralFossaFCS);
            InterpolateControlsOnSpline(contactFCS);
        }
        /// <summary>
        /// Builds a spline from the locations of the selected spheres, in list order, then snaps
        /// each unselected sphere to the nearest rendered point on it. The spline comes from
        /// Module1.imw, given the first sphere's scene. An empty list returns before any spline is
        /// made.
        /// </summary>
        private void InterpolateControlsOnSpline(List<FeatureControlSphere> fcsList)
        {
            if (fcsList.Count != 0)
            {
                int segmentIndex = 0;
                int pointIndex = 0;
                Color splineColor = Color.YellowGreen;
                SplineCurveDrawingInterface spline = Module1.imw(fcsList[0].SphereFeatureToothPart.BaseToothPart.Scene, splineColor);
                foreach (FeatureControlSphere featureControlSphere in fcsList)
                {
                    if (featureControlSphere.SelectedFCS)
                    {
                        Vec3 tangentPoint = ((ViewerObject)featureControlSphere).Location;
                        Vec3 controlPoint = ((ViewerObject)featureControlSphere).Location;
                        spline.AddControlPoint(controlPoint, tangentPoint);
                    }
                }
                foreach (FeatureControlSphere featureControlSphere in fcsList)
                {
                    if (!featureControlSphere.SelectedFCS)
                    {
                        Vec3 oldPosition = featureControlSphere.PositionGlobal;
                        // pointIndex and segmentIndex are passed by ref and carry over from one
                        // sphere to the next instead of being reset.
                        Vec3 nearestPoint = spline.GetNearestRenderPoint(oldPosition, ref pointIndex, ref segmentIndex);
                        featureControlSphere.PositionGlobal = nearestPoint;
                        Vec3 movement = featureControlSphere.PositionGlobal - oldPosition;
                        Vec3 newPosition = featureControlSphere.PositionGlobal;
                        // The part is flagged only when the move exceeds a tolerance scaled by the
                        // two positions' lengths. For example, two lengths near 10 give a
                        // threshold of 20 × 1.19e-7 ≈ 2.4e-6.
                        if (movement.Length > (newPosition.Length + oldPosition.Length) * FloatEpsilon)
                        {
                            featureControlSphere.SphereFeatureToothPart.FeatureControlsChanged = true;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The feature lists are matched to centerFCS by index, so every tooth part must yield as
        /// many centre spheres as it yields of each feature kind.
        /// </summary>
        private void DoLinearInterpolation()
        {
            List<FeatureControlSphere> centerFCS = new List<FeatureControlSphere>();
            List<FeatureControlSphere> buccocervicalFCS = 
                new List<FeatureControlSphere>();
            List<FeatureControlSphere> buccalFCS = 
                new List<FeatureControlSphere>();
            List<FeatureControlSphere> centralFossaFCS = 
                new List<FeatureControlSphere>();
            foreach (FeatureToothPart featureToothPart in m_JawToothPartsForInterpolation)
            {
                centerFCS.AddRange(featureToothPart.GetCenterFCS());
                buccocervicalFCS.AddRange(featureToothPart.GetBuccocervicalFCS());
                buccalFCS.AddRange(featureToothPart.GetBuccalFCS());
                centralFossaFCS.AddRange(featureToothPart.GetCentralFossaFCS());
            }
            LinearInterpolateFCS(buccocervicalFCS, centerFCS);
            LinearInterpolateFCS(buccalFCS, centerFCS);
            LinearInterpolateFCS(centralFossaFCS, centerFCS);
        }
        /// <summary>
        /// Walks the list with nextIndex one past the current sphere. An unselected sphere moves
        /// only when the spheres directly before and after it are both selected. It is placed by
        /// InterpolationMode1, using the tooth centres at the same three indices as reference
        /// points. Unselected spheres at either end, or next to another unselected sphere, stay
        /// where they are.
        /// </summary>
        private void LinearInterpolateFCS(List<FeatureControlSphere> fcsToInterpolate, List<FeatureControlSphere> toothCenterFCS)
        {
            if (0 < fcsToInterpolate.Count)
            {
                int nextIndex = 1;
                do
                {
                    if (!fcsToInterpolate[nextIndex - 1].SelectedFCS)
                    {
                        int prevIndex = nextIndex - 2;
                        // Example: in [selected, unselected, selected], nextIndex 2 makes index 1
                        // current and it moves; in [selected, unselected, unselected, selected],
                        // neither unselected sphere moves.
                        if (prevIndex >= 0 && nextIndex < fcsToInterpolate.Count && fcsToInterpolate[prevIndex].SelectedFCS && fcsToInterpolate[nextIndex].SelectedFCS)
                        {
                            Vec3 nextPosition = fcsToInterpolate[nextIndex].PositionGlobal;
                            Vec3 nextCenter = toothCenterFCS[nextIndex].PositionGlobal;
                            Vec3 currentCenter = toothCenterFCS[nextIndex - 1].PositionGlobal;
                            Vec3 prevCenter = toothCenterFCS[prevIndex].PositionGlobal;
                            // The arguments are, in order: the previous position, the previous
                            // centre, the current centre, the next centre and the next position.
                            // The result is the current centre plus the weighted blend of the
                            // neighbours' offsets from their centres.
                            Vec3 newPosition = InterpolationMode1(fcsToInterpolate[prevIndex].PositionGlobal,
                                prevCenter, currentCenter, nextCenter, nextPosition);
                            fcsToInterpolate[nextIndex - 1].PositionGlobal = newPosition;
                            fcsToInterpolate[nextIndex - 1].SphereFeatureToothPart.FeatureControlsChanged = true;
                        }
                    }
                    nextIndex += 1;
                }
                while (nextIndex - 1 < fcsToInterpolate.Count);
            }
        }
        /// <summary>
        /// Gathers the same lists as the linear mode, but centerFCS is not used afterwards; each
        /// feature list is interpolated against its own spheres' start positions.
        /// </summary>
        private void DoTeethBowInterpolation()
        {
            List<FeatureControlSphere> centerFCS = new List<FeatureControlSphere>();
            List<FeatureControlSphere> buccocervicalFCS =
                new List<FeatureControlSphere>();
            List<FeatureControlSphere> buccalFCS =
                new List<FeatureControlSphere>();
            List<FeatureControlSphere> centralFossaFCS =
                new List<FeatureControlSphere>();
            foreach (FeatureToothPart featureToothPart in m_JawToothPartsForInterpolation)
            {
                centerFCS.AddRange(featureToothPart.GetCenterFCS());
                buccocervicalFCS.AddRange(featureToothPart.GetBuccocervicalFCS());
                buccalFCS.AddRange(featureToothPart.GetBuccalFCS());
                centralFossaFCS.AddRange(featureToothPart.GetCentralFossaFCS());
            }
            TeethBowInterpolateFCS(buccocervicalFCS);
            TeethBowInterpolateFCS(buccalFCS);
            TeethBowInterpolateFCS(centralFossaFCS);
        }
        /// <summary>
        /// Uses the same neighbour walk as LinearInterpolateFCS, but the reference points are the
        /// StartPosition of the previous, current and next spheres. LinearInterpolatePositions then
        /// places the current sphere at its own start plus the inverse-distance blend of how far
        /// its selected neighbours have moved from their starts.
        /// </summary>
        private void TeethBowInterpolateFCS(List<FeatureControlSphere> fcsToInterpolate)
        {
            if (0 < fcsToInterpolate.Count)
            {
                int nextIndex = 1;
                int currentIndex;
                int prevIndex;
                do
                {
                    currentIndex = nextIndex - 1;
                    if (!fcsToInterpolate[currentIndex].SelectedFCS)
                    {
                        prevIndex = nextIndex - 2;
                        if (prevIndex >= 0 && nextIndex < fcsToInterpolate.Count && fcsToInterpolate[prevIndex].SelectedFCS && fcsToInterpolate[nextIndex].SelectedFCS)
                        {
                            Vec3 prevStart = fcsToInterpolate[prevIndex].StartPosition;
                            Vec3 currentStart = fcsToInterpolate[currentIndex].StartPosition;
                            Vec3 nextStart = fcsToInterpolate[nextIndex].StartPosition;
                            Vec3 nextPosition = fcsToInterpolate[nextIndex].PositionGlobal;
                            Vec3 newPosition = LinearInterpolatePositions(fcsToInterpolate[prevIndex].PositionGlobal,
                                prevStart, currentStart, nextStart, nextPosition);
                            fcsToInterpolate[currentIndex].PositionGlobal = newPosition;
                            fcsToInterpolate[currentIndex].SphereFeatureToothPart.FeatureControlsChanged = true;
                        }
                    }
                    nextIndex += 1;
                }
                while (nextIndex - 1 < fcsToInterpolate.Count);
            }
        }

    }
}
