/*
 * Builds a list of measuring points from the vertices of the input parts on the applicable teeth,
 * and draws viewer markers for those points. PrepareAction rebuilds MeasuringPoints: it first
 * removes the Magnetpunkte parts that this processor's type used, then adds one point per vertex
 * of each distinct input part and assigns types to the vertices of ImplantAxis parts.
 * UpdateMarkers turns the list into sphere, arrow and number markers, stored in dictionaries keyed
 * by point, and then calls UpdateRegistrationMarkers to add arrows for registration spheres.
 * ClearMarkers and ClearRegistrationMarkers dispose those markers, and Dispose reaches them
 * through ClearAllMarkers. GetForbiddenParts runs a one-time license check that keeps its state in
 * static LicenseGuard fields.
 */
namespace DentalProcessors
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Drawing;
    using System.Windows;
    using DentalBaseDotNet;
    using DentalConfig;
    using DentalData;
    using static DentalData.Config;
    using DentalHelperLib;
    
    public class MeasuringPointsProcessor : IProcessor
    {
        #region (Public) Member variables

        /// <summary>
        /// PrepareAction either creates this list or clears it in place, and the marker methods
        /// read it by index, so a point's position in the list is its label number.
        /// </summary>
        public ObservableCollection<MeasuringPoint> MeasuringPoints;

        /// <summary>
        /// Holds the main marker drawn for each point by UpdateMarkers. Because it is keyed by
        /// point, a second marker for the same point replaces the entry. NonSerialized keeps these
        /// viewer objects out of field serialization.
        /// </summary>
        [NonSerialized]
        private readonly Dictionary<MeasuringPoint, ViewerObject> pointMarkers;

        /// <summary>
        /// Holds the arrows that UpdateRegistrationMarkers draws for RegistrationSphere points. It
        /// is emptied by ClearRegistrationMarkers, which ClearMarkers also calls.
        /// </summary>
        [NonSerialized]
        private readonly Dictionary<MeasuringPoint, ViewerObject> registrationMarkers;

        /// <summary>
        /// Holds the text labels showing each point's 1-based index in MeasuringPoints.
        /// </summary>
        [NonSerialized]
        private readonly Dictionary<MeasuringPoint, ViewerObject> numberMarkers;

        #endregion (Public) Member variables

        #region Constructor

        /// <summary>
        /// The dictionaries are created here, so the clear methods can run safely before
        /// PrepareAction has ever built a point list.
        /// </summary>
        public MeasuringPointsProcessor()
        {
            this.pointMarkers = new Dictionary<MeasuringPoint, ViewerObject>();
            this.registrationMarkers = new Dictionary<MeasuringPoint, ViewerObject>();
            this.numberMarkers = new Dictionary<MeasuringPoint, ViewerObject>();

            this.JawMovementAllowed = false;
            this.ControlTypeName = "DentalProcessorControls.MeasuringPointsProcessorControl";
            this.MultithreadAction = true;
            // The same value, 2, is passed as the first argument of the dongle check in
            // GetForbiddenParts.
            this.m_DongleModuleID = 2;
        }

        #endregion Constructor

        #region Destructor

        /// <summary>
        /// The dispose.
        /// </summary>
        /// <param name="disposing">The disposing.</param>
        protected override void Dispose(bool disposing)
        {
            // Both branches run the same marker cleanup, because ReleaseMarkers and
            // ClearAllMarkers each end in ClearMarkers. The finally block makes sure the base
            // Dispose still runs if disposing a marker throws.
            if (disposing)
            {
                try
                {
                    this.ReleaseMarkers();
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
                    this.ClearAllMarkers();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// LicenseCheckState 0 means no check has run yet. If the check passes, the state becomes 2
        /// and an empty collection is returned. If it fails, the license is revoked and every part
        /// is forbidden. While the state is 1, all parts are forbidden. Any other state forbids
        /// nothing. For example, the first call with a passing check sets the state to 2, and later
        /// calls skip the check.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (LicenseGuard.LicenseCheckState == 0)
            {
                // The state is set to 1 before the check, so a failed check leaves it at 1. Every
                // later call then returns All without checking again.
                LicenseGuard.LicenseCheckState = 1;
                if (!LicenseGuard.DongleActivatorCheckSyncT(2, 0))
                {
                    LicenseGuard.RevokeLicense();
                    return ToothPartTypeCollection.All;
                }

                LicenseGuard.LicenseCheckState = 2;
            }
            else if (LicenseGuard.LicenseCheckState == 1)
            {
                return ToothPartTypeCollection.All;
            }
            
            return new ToothPartTypeCollection();
        }

        private void ReleaseMarkers()
        {
            this.ClearAllMarkers();
        }


        /// <summary>
        /// Gets the input parts.
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetInputParts()
        {
            return ToothPartTypeCollection.MeasuringPoints;
        }

        /// <summary>
        /// Gets the required parts.
        /// </summary>
        /// <returns>The required tooth parts.</returns>
        public override ToothPartTypeCollection GetRequiredParts()
        {
            return ToothPartTypeCollection.MeasuringPoints;
        }

        /// <summary>
        /// Gets the modified parts.
        /// </summary>
        /// <returns>The modified parts.</returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            // The input set is extended by Magnetpunkte, because PrepareAction removes parts of
            // that type.
            return ToothPartTypeCollection.MeasuringPoints.Join(ToothPartType.Magnetpunkte);
        }

        /// <summary>
        /// Gets the modified construction parameters.
        /// </summary>
        /// <returns>The modified construction parameters.</returns>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection();
        }
        #endregion

        /// <summary>
        /// A non-empty list is cleared in place, so anyone holding the collection sees the change.
        /// A null or empty list is replaced with a new one, and isNewCollection then makes the
        /// vertex loop reset deformation vectors. Rerunning after points exist therefore keeps the
        /// existing deformation vectors.
        /// </summary>
        public override void PrepareAction()
        {
            LogPrepareActionCall();
            var isNewCollection = false;
            if (this.MeasuringPoints != null && this.MeasuringPoints.Count > 0)
            {
                this.MeasuringPoints.Clear();
            }
            else
            {
                isNewCollection = true;
                MeasuringPoints = new ObservableCollection<MeasuringPoint>();
            }

            // remove all old MeasuringPoints parts
            foreach (var t in ApplicableTeeth)
            {
                // Only parts marked as used by this processor's type are removed, so Magnetpunkte
                // parts made by other processors stay on the tooth.
                foreach (ToothPart p in t.GetAllPartsByType(ToothPartType.Magnetpunkte))
                {
                    if (p.GetProcessorsUsed(this.GetType()))
                    {
                        t.RemovePart(p);
                        p.IsAddedToViewer = false;
                    }
                }
            }

            // save all restrations on a temporary list
            var addedMeasuringPointsParts = new List<ToothPart>();

            // Several teeth can share one input part. The list of handled parts stops the same
            // vertices from producing duplicate points.
            foreach (var around in ApplicableTeeth)
            {
                // get the scan Part
                var part = this.GetPartForInput(around);

                // is there a ScanPart at this Tooth?
                if ((part == null) || addedMeasuringPointsParts.Contains(part))
                {
                    continue;
                }

                // Calculates a new MeasuringPoint-Cloud and sets the point properties and values
                var initialMeasuringPointOfMesh = part.GetMeshData_Matrix4("MeasuringPointsMatrixOnFileLoad");
                // When the part has no stored "MeasuringPointsMatrixOnFileLoad" matrix, the
                // identity matrix is stored so later readers find a value. An existing matrix is
                // left unchanged.
                if (initialMeasuringPointOfMesh == null)
                {
                    Matrix4? identityMatrix = Matrix4.Identity;
                    part.SetMeshData_Matrix4("MeasuringPointsMatrixOnFileLoad", identityMatrix);
                }
                addedMeasuringPointsParts.Add(part);

                var measuringPointVertexCount = part.VertexCount;
                // Each point refers to its part and vertex index rather than to a copied position,
                // and it starts with type Undefined.
                for (int i = 0; i < measuringPointVertexCount; i++)
                {
                    // Deformation vectors are set to NaN only when the list was newly created,
                    // which marks them as not computed.
                    if (isNewCollection)
                    {
                        Vertex v = part.GetVertexAt(i);
                        Vec3 nan = Vec3.NaN;
                        v.DeformationVector = nan;
                    }
                    MeasuringPoint mp = new MeasuringPoint(i, part, MeasuringPointType.Undefined);
                    this.MeasuringPoints.Add(mp);

                        // On ImplantAxis parts, vertices 0 to 2 become registration spheres with
                        // size "5.0", and from index 3 on the vertices alternate between center
                        // and axis point. For example, with 7 vertices: 0, 1 and 2 are spheres, 3
                        // is a center, 4 an axis point, 5 a center and 6 an axis point. Points on
                        // other part types stay Undefined.
                        if (part.PartType == ToothPartType.ImplantAxis)
                        {
                            if (i < 3)
                            {
                                mp.Type = MeasuringPointType.RegistrationSphere;
                                mp.SizeString = "5.0";
                            }
                            else
                            {
                                if ((i-3)%2 ==0)
                                {
                                    mp.Type = MeasuringPointType.ImplantCenter;
                                } else
                                {
                                    mp.Type = MeasuringPointType.ImplantAxisPoint;
                                }
                            }
                        }
                }
            }
        }

        private void ClearAllMarkers()
        {
            ClearMarkers();
        }
        /// <summary>
        /// All markers are removed first, then rebuilt. Points are skipped if they have no live
        /// viewer object or a non-finite position. The marker shape depends on the point type. Any
        /// exception is wrapped as "PointMarkerProblem" and reported, so a failure partway through
        /// leaves only the markers made before it.
        /// </summary>
        public void UpdateMarkers()
        {
            try
            {
                this.ClearMarkers();

                if (this.MeasuringPoints != null && this.MeasuringPoints.Count > 0)
                {
                    this.pointMarkers.Clear();
                    this.registrationMarkers.Clear();
                    this.numberMarkers.Clear();
                    for (int i = 0; i < this.MeasuringPoints.Count; i++)
                    {
                        MeasuringPoint p = this.MeasuringPoints[i];
                        if ((p.MyObject == null) || p.MyObject.IsDisposedViewerObject)
                        {
                            continue;
                        }

                        // do not add NaN points
                        if (p.Position.isNaN_Or_Infinity) continue;

                        // Add A marker
                        ViewerObject pm = null;
                        if (p.Type == MeasuringPointType.Undefined || p.Type == MeasuringPointType.Undefined)
                        {
                            pm = p.MyObject.Scene.AddSphereMarker(p.Position, 0.1, Color.DarkViolet);
                        }
                        else if (p.Type == MeasuringPointType.ImplantAxisPoint && i > 0
                            && !this.MeasuringPoints[i - 1].Position.isNaN_Or_Infinity)
                        {
                            // The arrow starts at the previous point in the list. PrepareAction's
                            // alternating order makes that point the implant center on ImplantAxis
                            // parts. An axis point at index 0, or one whose predecessor is
                            // non-finite, falls through to the pink sphere instead.
                            var oldPoint = this.MeasuringPoints[i - 1].Position;
                            var centerPoint = oldPoint;
                            var axisPoint = p.Position;
                            var direction = axisPoint - centerPoint;
                            var directionNormalized = direction.GetNormalized();
                            // The axis offset from the settings moves the arrow start along the
                            // axis, and only a finite, nonzero value is applied. For example, with
                            // center (0,0,0), axis point (0,0,4) and offset 2, the arrow runs from
                            // (0,0,2) to (0,0,12), because its length is 10.
                            var z_off = ApplicationSettings.ProjectFileXML_ImplantPosition_PositionOffsetInAxisDirection;
                            if (!double.IsNaN(z_off) && z_off != 0 && !Double.IsInfinity(z_off))
                            {
                                var centerOffset = directionNormalized*z_off;
                                centerPoint += centerOffset;
                            }
                            
                            pm = p.MyObject.Scene
                            .AddArrowMarker(centerPoint, centerPoint + directionNormalized *10, Color.Yellow);
                            pm.DrawStyle3D = DrawStyle3D.Wire;
                        }
                        else if (p.Type == MeasuringPointType.ImplantCenter)
                        {
                            pm = p.MyObject.Scene
                            .AddSphereMarker(p.Position, 0.1, Color.Yellow);
                        }
                        else if (p.Type == MeasuringPointType.RegistrationSphere)
                        {
                            // Value0 is taken as a diameter, so the radius is half of it. If it is
                            // NaN, a small red sphere with radius 0.05 marks the missing value,
                            // and valueMissing is also passed to the scene call.
                            var r = p.Value0*0.5;
                            var valueMissing = false;
                            if (double.IsNaN(r))
                            {
                                r = 0.05;
                                valueMissing = true;
                            }
                            Color c;
                            if (valueMissing)
                            {
                                c = Color.Red;
                            }
                            else
                            {
                                // Selected is a nullable bool. Null counts as selected for the
                                // colour, giving orange, but opacity 0.9 needs exactly true. A
                                // null selection is therefore drawn orange at 0.5 opacity.
                                if (p.Selected ?? true)
                                {
                                    c = Color.Orange;
                                }
                                else
                                {
                                    c = Color.Green;
                                }
                            }
                            pm =
                            p.MyObject.Scene
                            .AddSphereMarker(
                            p.Position,
                            r,
                            c,
                            valueMissing);
                            pm.Opacity = p.Selected == true ? 0.9 : 0.5;
                        }
                        else
                        {
                            pm = p.MyObject.Scene
                            .AddSphereMarker(p.Position, 0.1, Color.Pink);
                        }
                        // Every main marker is excluded from serialization, flagged as already in
                        // the viewer, lit, and gets automatic mouse collision, so it can be
                        // picked.
                        if (pm != null)
                        {
                            pm.SerializationDisabled = true;
                            pm.IsAddedToViewer = true;
                            pm.IsMouseCollider = MouseColliderState.Auto;
                            pm.Lighting = true;
                            this.pointMarkers[p] = pm;
                            // add a text marker
                            var n = (i + 1) + "";
                            // The label anchor is the bounding-box centre projected onto the box's
                            // plane with normal +Z. If that is not finite, the box centre is used,
                            // then the marker location. If none is finite, no label is made. The
                            // label sits 10 units higher in Z, has size 3 and uses the marker's
                            // diffuse colour, and billboard mode keeps it facing the viewer. Point
                            // i = 0 is labelled "1".
                            var tp =
                                pm.BoundingBox.GetPlane(new Vec3(0, 0, 1)).projectPoint(pm.BoundingBox.Center);
                            if (tp.isNaN_Or_Infinity)
                            {
                                tp = pm.BoundingBox.Center;
                            }

                            if (tp.isNaN_Or_Infinity)
                            {
                                tp = pm.Location;
                            }
                            if (!tp.isNaN_Or_Infinity)
                            {
                                TextObject tm =
                                pm.Viewer.AddTextMarker(
                                    tp + new Vec3(0, 0, 10),
                                    n,
                                    3,
                                    pm.ColorDiffuse);
                                tm.SerializationDisabled = true;
                                tm.BillboardMode = true;
                                this.numberMarkers[p] = tm;
                            }
                        }
                    }
                    // Registration arrows are rebuilt only after the point markers, and only when
                    // the list is non-empty. That call also clears the previous arrows and forces
                    // its own redraw before the one below.
                    this.UpdateRegistrationMarkers();
                    if ((this.GetScene() != null))
                    {
                        this.GetScene().EnforceDrawNow();
                    }
                }
            }
            catch (Exception ex)
            {
                var efd = new Exception("PointMarkerProblem", ex);
                ErrorReporting.HandleException(efd);
            }
        }


        /// <summary>
        /// Disposes all three marker sets and empties their dictionaries, so UpdateMarkers can
        /// start from nothing. Null entries are skipped.
        /// </summary>
        public void ClearMarkers()
        {
            this.ClearRegistrationMarkers();
            foreach (ViewerObject vo in this.pointMarkers.Values)
            {
                vo?.Dispose();
            }

            this.pointMarkers.Clear();
            foreach (ViewerObject vo in this.numberMarkers.Values)
            {
                vo?.Dispose();
            }

            this.numberMarkers.Clear();
        }

        /// <summary>
        /// Each RegistrationSphere point with a live viewer object and a finite position gets a
        /// thin wire arrow (body ratio 0.02) to its RegistrationTarget, drawn blue. When the target
        /// is not finite, a red arrow 10 units up in +Z marks it as missing. This method can also
        /// be called alone to refresh the arrows without rebuilding the spheres.
        /// </summary>
        public void UpdateRegistrationMarkers()
        {
            this.ClearRegistrationMarkers();
            for (int i = 0; i < this.MeasuringPoints.Count; i++)
            {
                ArrowObject pm = null;
                var p = this.MeasuringPoints[i];
                if ((p.MyObject != null) && !p.MyObject.IsDisposedViewerObject)
                {
                    // do not add NaN points
                    if (p.Position.isNaN_Or_Infinity)
                    {
                        continue;
                    }

                    if (p.Type == MeasuringPointType.RegistrationSphere)
                    {
                        if (p.Position.isNaN_Or_Infinity) continue;
                        Vec3 target = p.RegistrationTarget;
                        var targetMissing = false;
                        if (target.isNaN_Or_Infinity)
                        {
                            targetMissing = true;
                            target = p.Position + new Vec3(0, 0, 10);
                        }
                        pm =
                        p.MyObject.Scene
                        .AddArrowMarker(
                            p.Position,
                            target,
                            targetMissing ? Color.Red : Color.Blue);
                        pm.DrawStyle3D = DrawStyle3D.Wire;
                        pm.SerializationDisabled = true;
                    }

                    if (pm != null)
                    {
                        pm.BodyRadiusToLengthRatio = 0.02;
                        pm.SerializationDisabled = true;
                        pm.IsAddedToViewer = true;
                        pm.IsMouseCollider = MouseColliderState.Auto;
                        pm.Lighting = true;
                        this.registrationMarkers[p] = pm;
                    }
                }
            }
            if ((this.GetScene() != null))
            {
                this.GetScene().EnforceDrawNow();
            }
        }

        /// <summary>
        /// Disposes only the registration arrows and leaves the point and number markers in place.
        /// </summary>
        public void ClearRegistrationMarkers()
        {
            foreach (ViewerObject vo in this.registrationMarkers.Values)
            {
                vo?.Dispose();
            }

            this.registrationMarkers.Clear();
        }
    }
}
