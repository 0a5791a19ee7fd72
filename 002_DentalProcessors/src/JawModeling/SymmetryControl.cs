/*
 * Keeps a mirror plane between the left and right halves of the upper and lower tooth chains, and
 * keeps its markers in the viewer in step with that plane. The active jaws supply two pinned
 * reference feature tooth parts. Their midpoint becomes the plane center and the unit direction
 * between them becomes its normal; an optional pair of front teeth can tilt that normal or define
 * the plane alone. Activation marks which jaws may take part, searches reference parts, sizes and
 * places the plane, then has each jaw mirror one side onto the other. The markers built in the
 * constructor (a disc, a center sphere and two arrows) move on every plane update and change color
 * when clicking the sphere pins or unpins the plane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalData;
using DentalConfig;
using DentalGUIHelper;

namespace JawModeling
{
    public partial class SymmetryControl : IDisposable
    {

        #region members
        /// <summary>
        /// Holds the last state passed to ShowSymmetryInfo; the value is stored but this class does
        /// not read it back.
        /// </summary>
        bool m_ShowSymmetryInfo = false;
        /// <summary>
        /// Cleared at the start of every activation and set true only once at least one jaw accepts
        /// the symmetry type. The front-symmetry pinning step at the end of activation runs only
        /// while this is true.
        /// </summary>
        bool m_ReactSymmetrically = false;
        /// <summary>
        /// Cleared and then set false again in both activation paths, so activation never leaves it
        /// true.
        /// </summary>
        bool m_EnforceTeethSymmetry = false;
        /// <summary>
        /// Acts as a one-shot flag inside activation: it is set true after a jaw accepts the type,
        /// consumed by the control-point selection step, and cleared again before the method
        /// returns.
        /// </summary>
        bool m_EnforceControlPointSelectionSymmetry = false;
        /// <summary>
        /// A second one-shot flag: set true with the previous one, it gates the mirroring and
        /// save-transformations step, and it is cleared as soon as that step finishes.
        /// </summary>
        bool m_ForcePlaneSymmetry = false;
        /// <summary>
        /// Write this through the SymmetryPlanePinned property rather than directly, so that the
        /// marker colors follow the pinned state.
        /// </summary>
        bool m_SymmetryPlanePinned = false;
        /// <summary>
        /// This is the viewer that owns every marker. When it is null,
        /// InitializeViewerObjectsControls creates none of them, and every marker access below
        /// checks for null first.
        /// </summary>
        [NonSerialized]
        Viewer m_controlViewer;
        /// <summary>
        /// Either jaw may be null. Each jaw call in this class first checks for null, then
        /// IsJawActive, and in most places SymmetryApplicable as well.
        /// </summary>
        UpperJaw m_UpperJaw;
        LowerJaw m_LowerJaw;

        /// <summary>
        /// Passed to every jaw call that searches, sizes, activates or mirrors.
        /// SymmetryType.NoSymmetry switches activation to its turn-off path.
        /// </summary>
        SymmetryType m_symmetryType;
        /// <summary>
        /// Written by activation and read by ResetSymmetry. Left or Right forces a mirror side; any
        /// other value lets each jaw pick its best side.
        /// </summary>
        ReferenceSymmetrySide m_referenceSymmetrySideForReset;

        /// <summary>
        /// This pair is a copy of whichever pair last set the plane center and normal: the pinned
        /// pair in UpdateSymmetryPlanePosition, or the front pair in
        /// UpdateSymmetryPlanePositionUsingOnlyFrontTeeth. GetReferenceSymmetryFTPs hands it out.
        /// </summary>
        FeatureToothPart m_symmetryRefToothPart1 = null;
        FeatureToothPart m_symmetryRefToothPart2 = null;
        /// <summary>
        /// The jaw fills this pair through FindSymmetryReferenceToothParts. Once both parts are
        /// non-null, UpdateSymmetryPlanePosition stops searching and reuses them on each call.
        /// </summary>
        FeatureToothPart m_symmetryRefToothPartPinned1 = null;
        FeatureToothPart m_symmetryRefToothPartPinned2 = null;
        /// <summary>
        /// This front pair tilts the plane normal when the front-teeth path is asked for. When both
        /// of its parts are fixed, it alone sets the plane center and normal.
        /// </summary>
        FeatureToothPart m_symmetryRefToothPartFront1 = null;
        FeatureToothPart m_symmetryRefToothPartFront2 = null;
        /// <summary>
        /// The midpoint of this pair, projected onto the plane's front axis, is where the drawn
        /// disc starts. In front symmetry these are the parts that PinFrontSymmetryEndTPs fixes.
        /// </summary>
        FeatureToothPart m_symmetryPlaneSizeRefToothPart1 = null;
        FeatureToothPart m_symmetryPlaneSizeRefToothPart2 = null;


        /// <summary>
        /// This is the derived plane frame. The normal is unit length and points from the second
        /// reference part to the first for an upper-jaw pair, and the other way for a lower-jaw
        /// pair. The up vector is kept at right angles to the normal.
        /// </summary>
        Vec3 m_symmetryCenter;
        Vec3 m_symmetryNormal;
        Vec3 m_symmetryUpVec;
        /// <summary>
        /// Filled in by a jaw, or by the 45.0 fallback in UpdateSymmetryPlaneSize. It scales the
        /// disc's extent and the offset of the disc's center.
        /// </summary>
        double m_symmetryPlaneSize;
        /// <summary>
        /// This disc draws the plane. It is marked NonSerialized together with the other markers,
        /// so field serialization skips them.
        /// </summary>
        [NonSerialized]
        RectangleObject m_symmetryPlane = null;
        /// <summary>
        /// Both direction markers are loaded hidden from mesh files in
        /// InitializeViewerObjectsControls and released by ReleaseViewerObjects.
        /// </summary>
        [NonSerialized]
        ViewerObject m_MirroringDirectionLeftToRight = null;
        [NonSerialized]
        ViewerObject m_MirroringDirectionRightToLeft = null;

        /// <summary>
        /// Each arrow runs from the plane center 4 units along the normal, one in each direction,
        /// so together they show which way the normal points.
        /// </summary>
        [NonSerialized]
        ArrowObject m_symmetryRefToothPartEndIndicator1 = null;
        [NonSerialized]
        ArrowObject m_symmetryRefToothPartEndIndicator2 = null;
        /// <summary>
        /// This sphere sits at the plane center. It reacts to the mouse: a left click toggles
        /// pinning, and hovering enlarges it.
        /// </summary>
        [NonSerialized]
        SphereObject m_symmetryRefCenterIndicator = null;
        /// <summary>
        /// This is the base sphere radius. While the cursor hovers over the sphere it becomes 1.3
        /// times this value (1.0 gives 1.3), and leaving restores it.
        /// </summary>
        double m_symmetryRefCenterSphereRadius = 1.0;
        #endregion
        #region construction/destruction
        /// <summary>
        /// Passing true releases the viewer objects and returns right away, so
        /// ReleaseUnmanagedResources, which is empty, runs only when false is passed.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.ReleaseViewerObjects();
                return;
            }

            this.ReleaseUnmanagedResources();
        }

        /// <summary>
        /// This follows the usual dispose pattern: the managed release runs, and then finalization
        /// is suppressed. GC.KeepAlive keeps the instance reachable until the call ends.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        #endregion

        /// <summary>
        /// The plane is taken out through the viewer's RemoveObject. If the viewer is null, the
        /// plane field is still cleared. Every other marker is detached by setting IsAddedToViewer
        /// to false, then disposed and nulled, so a second call finds nothing left to release.
        /// </summary>
        private void ReleaseViewerObjects()
        {
            if (this.m_symmetryPlane != null)
            {
                Viewer viewer = this.m_controlViewer;
                if (viewer != null)
                {
                    viewer.RemoveObject(this.m_symmetryPlane, true);
                }
                this.m_symmetryPlane = null;
            }
            ViewerObject mirroringDirectionLeftToRight = this.m_MirroringDirectionLeftToRight;
            if (mirroringDirectionLeftToRight != null)
            {
                mirroringDirectionLeftToRight.IsAddedToViewer = false;
                ViewerObject mirroringDirectionLeftToRight2 = this.m_MirroringDirectionLeftToRight;
                if (mirroringDirectionLeftToRight2 != null)
                {
                    mirroringDirectionLeftToRight2.Dispose();
                }
                this.m_MirroringDirectionLeftToRight = null;
            }
            ViewerObject mirroringDirectionRightToLeft = this.m_MirroringDirectionRightToLeft;
            if (mirroringDirectionRightToLeft != null)
            {
                mirroringDirectionRightToLeft.IsAddedToViewer = false;
                ViewerObject mirroringDirectionRightToLeft2 = this.m_MirroringDirectionRightToLeft;
                if (mirroringDirectionRightToLeft2 != null)
                {
                    mirroringDirectionRightToLeft2.Dispose();
                }
                this.m_MirroringDirectionRightToLeft = null;
            }
            ArrowObject symmetryRefToothPartEndIndicator = this.m_symmetryRefToothPartEndIndicator1;
            if (symmetryRefToothPartEndIndicator != null)
            {
                symmetryRefToothPartEndIndicator.IsAddedToViewer = false;
                ArrowObject symmetryRefToothPartEndIndicator2 = this.m_symmetryRefToothPartEndIndicator1;
                if (symmetryRefToothPartEndIndicator2 != null)
                {
                    symmetryRefToothPartEndIndicator2.Dispose();
                }
                this.m_symmetryRefToothPartEndIndicator1 = null;
            }
            ArrowObject symmetryRefToothPartEndIndicator3 = this.m_symmetryRefToothPartEndIndicator2;
            if (symmetryRefToothPartEndIndicator3 != null)
            {
                symmetryRefToothPartEndIndicator3.IsAddedToViewer = false;
                ArrowObject symmetryRefToothPartEndIndicator4 = this.m_symmetryRefToothPartEndIndicator2;
                if (symmetryRefToothPartEndIndicator4 != null)
                {
                    symmetryRefToothPartEndIndicator4.Dispose();
                }
                this.m_symmetryRefToothPartEndIndicator2 = null;
            }
            SphereObject symmetryRefCenterIndicator = this.m_symmetryRefCenterIndicator;
            if (symmetryRefCenterIndicator != null)
            {
                // The mouse handlers are unsubscribed before the sphere is disposed, so a disposed
                // sphere can no longer call back into this instance.
                symmetryRefCenterIndicator.OnMouseDownObject -= this._mouseDownSymmetryControlEvent;
                this.m_symmetryRefCenterIndicator.OnMouseMoveOverObject -= this._mouseMoveOverSymmetryControlEvent;
                this.m_symmetryRefCenterIndicator.OnMouseLeaveObject -= this._mouseLeaveSymmetryControlEvent;
                this.m_symmetryRefCenterIndicator.IsAddedToViewer = false;
                SphereObject symmetryRefCenterIndicator2 = this.m_symmetryRefCenterIndicator;
                if (symmetryRefCenterIndicator2 != null)
                {
                    symmetryRefCenterIndicator2.Dispose();
                }
                this.m_symmetryRefCenterIndicator = null;
            }
        }

        /// <summary>
        /// This method has no body, so the non-disposing path of Dispose does nothing.
        /// </summary>
        private void ReleaseUnmanagedResources()
        {
        }

        // JawModeling.SymmetryControl
        public SymmetryControl(Viewer controlViewer, UpperJaw upperJaw, LowerJaw lowerJaw)
        {
            // These assignments repeat the field initializers. The markers are built last because
            // InitializeViewerObjectsControls reads m_controlViewer and
            // m_symmetryRefCenterSphereRadius, and those must already be set.
            this.m_ShowSymmetryInfo = false;
            this.m_ReactSymmetrically = false;
            this.m_EnforceTeethSymmetry = false;
            this.m_EnforceControlPointSelectionSymmetry = false;
            this.m_ForcePlaneSymmetry = false;
            this.m_SymmetryPlanePinned = false;
            this.m_controlViewer = controlViewer;
            this.m_UpperJaw = upperJaw;
            this.m_LowerJaw = lowerJaw;
            this.m_symmetryRefToothPart1 = null;
            this.m_symmetryRefToothPart2 = null;
            this.m_symmetryRefToothPartPinned1 = null;
            this.m_symmetryRefToothPartPinned2 = null;
            this.m_symmetryRefToothPartFront1 = null;
            this.m_symmetryRefToothPartFront2 = null;
            this.m_symmetryPlaneSizeRefToothPart1 = null;
            this.m_symmetryPlaneSizeRefToothPart2 = null;
            this.m_symmetryPlane = null;
            this.m_MirroringDirectionLeftToRight = null;
            this.m_MirroringDirectionRightToLeft = null;
            this.m_symmetryRefToothPartEndIndicator1 = null;
            this.m_symmetryRefToothPartEndIndicator2 = null;
            this.m_symmetryRefCenterIndicator = null;
            this.m_symmetryRefCenterSphereRadius = 1.0;
            // With a null viewer no marker gets created, and every method that touches a marker
            // then simply skips it.
            this.InitializeViewerObjectsControls();
        }

        // JawModeling.SymmetryControl
        public SymmetryType SymmetryTypeUsed
        {
            get
            {
                // The getter returns the stored type. Activation and
                // CheckIfSymmetryPossibleAndUpdateTheInfo also write this field directly.
                return this.m_symmetryType;
            }
            set
            {
                // This setter only stores the value. No plane update follows, so callers must
                // refresh the plane themselves if the type change should affect it.
                this.m_symmetryType = value;
            }
        }

        // JawModeling.SymmetryControl
        public bool ReactSymmetrically
        {
            get
            {
                // The getter only reports the stored flag; activation drives the flag's value as
                // described on the field.
                return this.m_ReactSymmetrically;
            }
            set
            {
                // Setting this from outside does not call any jaw; it only changes whether the
                // front-symmetry pinning step runs in activation.
                this.m_ReactSymmetrically = value;

            }
        }

        // JawModeling.SymmetryControl
        public bool SymmetryPlanePinned
        {
            get
            {
                return this.m_SymmetryPlanePinned;
            }
            set
            {
                // The flag is stored first, and then the center sphere and both arrows are
                // recolored: selected colors when pinned, unselected colors when not. A left click
                // on the sphere and both activation paths go through this setter.
                this.m_SymmetryPlanePinned = value;
                if (value)
                {
                    this.ResetControlColors(SymmetryControlColors.Pinned);
                    return;
                }
                this.ResetControlColors(SymmetryControlColors.Unpinned);
            }
        }

        // JawModeling.SymmetryControl
        public ReferenceSymmetrySide ReferenceSymmetrySideForReset
        {
            get
            {
                // The getter returns the side stored by the last successful activation or set
                // here.
                return this.m_referenceSymmetrySideForReset;
            }
            set
            {
                // ResetSymmetry reads this value. Left or Right forces the upper jaw's mirror
                // side, and the lower jaw takes the opposite side; any other value lets each jaw
                // choose.
                this.m_referenceSymmetrySideForReset = value;
            }
        }

        // JawModeling.SymmetryControl
        public Vec3 SymmetryCenter
        {
            get
            {
                // The getter returns the midpoint of the pair that last defined the plane.
                return this.m_symmetryCenter;
            }
            set
            {
                // Every plane update overwrites this value, so a value set here lasts only until
                // the next update call.
                this.m_symmetryCenter = value;
            }
        }

        // JawModeling.SymmetryControl
        public Vec3 SymmetryNormal
        {
            get
            {
                // The getter returns a unit vector, provided the last update ran.
                return this.m_symmetryNormal;
            }
            set
            {
                // As with the center, the next plane update recomputes this value. Until then, jaw
                // mirroring calls in this class use whatever is set here.
                this.m_symmetryNormal = value;
            }
        }

        // JawModeling.SymmetryControl
        public void GetReferenceSymmetryFTPs(ref FeatureToothPart symmetryRefFTP1, ref FeatureToothPart symmetryRefFTP2)
        {
            // This returns the pair that last set the plane center. Both are null until a plane
            // update has had a complete set of reference parts.
            symmetryRefFTP1 = this.m_symmetryRefToothPart1;
            symmetryRefFTP2 = this.m_symmetryRefToothPart2;
        }

        // JawModeling.SymmetryControl
        public void GetReferenceSymmetryFrontFTPs(ref FeatureToothPart symmetryRefFTP1, ref FeatureToothPart symmetryRefFTP2)
        {
            // This returns the front pair as written by the last reference search. Either part may
            // be null if the jaw found no front teeth.
            symmetryRefFTP1 = this.m_symmetryRefToothPartFront1;
            symmetryRefFTP2 = this.m_symmetryRefToothPartFront2;
        }

        // JawModeling.SymmetryControl
        public void InitializeViewerObjectsControls()
        {
            // All the markers are built hidden and with serialization disabled. Only the disc, the
            // sphere and the arrows are added to the viewer here, and their real geometry is set
            // later by UpdateSymmetryControls.
            if (this.m_controlViewer != null)
            {
                // Both direction meshes are read from the controls folder under the configured
                // library directory and are given the symmetry control color.
                ViewerObject viewerObject = new ViewerObject(this.m_controlViewer, DentalData.Config.ApplicationSettings.LibDir + "\\controls\\rotationcontrolLeftToRight.off", true, false);
                this.m_MirroringDirectionLeftToRight = viewerObject;
                this.m_MirroringDirectionLeftToRight.Visible = false;
                this.m_MirroringDirectionLeftToRight.FreeformingAllowed = false;
                this.m_MirroringDirectionLeftToRight.SerializationDisabled = true;
                this.m_MirroringDirectionLeftToRight.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls");
                this.m_MirroringDirectionLeftToRight.ColorDiffuse = DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls");
                ViewerObject viewerObject2 = new ViewerObject(this.m_controlViewer, DentalData.Config.ApplicationSettings.LibDir + "\\controls\\rotationcontrolRightToLeft.off", true, false);
                this.m_MirroringDirectionRightToLeft = viewerObject2;
                this.m_MirroringDirectionRightToLeft.Visible = false;
                this.m_MirroringDirectionRightToLeft.FreeformingAllowed = false;
                this.m_MirroringDirectionRightToLeft.SerializationDisabled = true;
                this.m_MirroringDirectionRightToLeft.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls");
                this.m_MirroringDirectionRightToLeft.ColorDiffuse = DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls");
                // The disc starts at the origin, spanned by the X and Z axes, as a placeholder
                // until the first plane update replaces its frame.
                Vec3 axisZ = new Vec3(0.0, 0.0, 1.0);
                Vec3 axisX = new Vec3(1.0, 0.0, 0.0);
                Vec3 origin = new Vec3(0.0, 0.0, 0.0);
                RectangleObject symmetryPlane = new RectangleObject(this.m_controlViewer, origin, axisX, axisZ);
                this.m_symmetryPlane = symmetryPlane;
                this.m_symmetryPlane.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls");
                this.m_symmetryPlane.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls"));
                this.m_symmetryPlane.ColorShininess = 1.0;
                this.m_symmetryPlane.IsAddedToViewer = true;
                // The plane is drawn as a stippled, partly see-through disc, so the teeth behind
                // it stay visible.
                this.m_symmetryPlane.DrawAsDisc = true;
                this.m_symmetryPlane.StippleTransparency = true;
                this.m_symmetryPlane.Visible = false;
                this.m_symmetryPlane.SerializationDisabled = true;
                // Both arrows start with zero length at the origin, and the first call to
                // UpdateSymmetryControls gives them their real ends.
                Vec3 indicator1End = new Vec3(0.0, 0.0, 0.0);
                Vec3 indicator1Start = new Vec3(0.0, 0.0, 0.0);
                ArrowObject symmetryRefToothPartEndIndicator = new ArrowObject(this.m_controlViewer, new LineSegment(indicator1Start, indicator1End));
                this.m_symmetryRefToothPartEndIndicator1 = symmetryRefToothPartEndIndicator;
                this.m_symmetryRefToothPartEndIndicator1.DrawStyle3D = DrawStyle3D.Default;
                // The arrow shape ratios are the same for both arrows; the body radius is 0.07 of
                // the length, and the head radius is twice the body radius.
                this.m_symmetryRefToothPartEndIndicator1.BodyRadiusToLengthRatio = 0.07;
                this.m_symmetryRefToothPartEndIndicator1.HeadRadiusToBodyRadiusRatio = 2.0;
                this.m_symmetryRefToothPartEndIndicator1.BodyHeadLengthRatio = 0.3;
                this.m_symmetryRefToothPartEndIndicator1.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls");
                this.m_symmetryRefToothPartEndIndicator1.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls"));
                this.m_symmetryRefToothPartEndIndicator1.ColorShininess = 1.0;
                this.m_symmetryRefToothPartEndIndicator1.IsAddedToViewer = true;
                this.m_symmetryRefToothPartEndIndicator1.Visible = false;
                this.m_symmetryRefToothPartEndIndicator1.SerializationDisabled = true;
                Vec3 indicator2End = new Vec3(0.0, 0.0, 0.0);
                Vec3 indicator2Start = new Vec3(0.0, 0.0, 0.0);
                ArrowObject symmetryRefToothPartEndIndicator2 = new ArrowObject(this.m_controlViewer, new LineSegment(indicator2Start, indicator2End));
                this.m_symmetryRefToothPartEndIndicator2 = symmetryRefToothPartEndIndicator2;
                this.m_symmetryRefToothPartEndIndicator2.DrawStyle3D = DrawStyle3D.Default;
                this.m_symmetryRefToothPartEndIndicator2.BodyRadiusToLengthRatio = 0.07;
                this.m_symmetryRefToothPartEndIndicator2.HeadRadiusToBodyRadiusRatio = 2.0;
                this.m_symmetryRefToothPartEndIndicator2.BodyHeadLengthRatio = 0.3;
                this.m_symmetryRefToothPartEndIndicator2.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls");
                this.m_symmetryRefToothPartEndIndicator2.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls"));
                this.m_symmetryRefToothPartEndIndicator2.ColorShininess = 1.0;
                this.m_symmetryRefToothPartEndIndicator2.IsAddedToViewer = true;
                this.m_symmetryRefToothPartEndIndicator2.Visible = false;
                this.m_symmetryRefToothPartEndIndicator2.SerializationDisabled = true;
                Vec3 position = new Vec3(0.0, 0.0, 0.0);
                // MouseColliderState.Complete lets the sphere receive the down, move-over and
                // leave events wired below.
                SphereObject symmetryRefCenterIndicator = new SphereObject(this.m_controlViewer, position, this.m_symmetryRefCenterSphereRadius, false);
                this.m_symmetryRefCenterIndicator = symmetryRefCenterIndicator;
                this.m_symmetryRefCenterIndicator.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls");
                this.m_symmetryRefCenterIndicator.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls"));
                this.m_symmetryRefCenterIndicator.ColorShininess = 1.0;
                this.m_symmetryRefCenterIndicator.Opacity = 1.0;
                this.m_symmetryRefCenterIndicator.IsMouseCollider = MouseColliderState.Complete;
                this.m_symmetryRefCenterIndicator.IsAddedToViewer = true;
                this.m_symmetryRefCenterIndicator.Visible = false;
                this.m_symmetryRefCenterIndicator.SerializationDisabled = true;
                // Removing each handler before adding it keeps it attached at most once to this
                // sphere.
                this.m_symmetryRefCenterIndicator.OnMouseDownObject -= this._mouseDownSymmetryControlEvent;
                this.m_symmetryRefCenterIndicator.OnMouseDownObject += this._mouseDownSymmetryControlEvent;
                this.m_symmetryRefCenterIndicator.OnMouseMoveOverObject -= this._mouseMoveOverSymmetryControlEvent;
                this.m_symmetryRefCenterIndicator.OnMouseMoveOverObject += this._mouseMoveOverSymmetryControlEvent;
                this.m_symmetryRefCenterIndicator.OnMouseLeaveObject -= this._mouseLeaveSymmetryControlEvent;
                this.m_symmetryRefCenterIndicator.OnMouseLeaveObject += this._mouseLeaveSymmetryControlEvent;
                GC.KeepAlive(this);
            }
        }

        // JawModeling.SymmetryControl
        public void ShowSymmetryControls([MarshalAs(UnmanagedType.U1)] bool state)
        {
            // This method toggles only the disc, the sphere and the two arrows. The two direction
            // markers are not changed, and markers that were never created are skipped.
            RectangleObject symmetryPlane = this.m_symmetryPlane;
            if (symmetryPlane != null)
            {
                symmetryPlane.Visible = state;
            }
            SphereObject symmetryRefCenterIndicator = this.m_symmetryRefCenterIndicator;
            if (symmetryRefCenterIndicator != null)
            {
                symmetryRefCenterIndicator.Visible = state;
            }
            ArrowObject symmetryRefToothPartEndIndicator = this.m_symmetryRefToothPartEndIndicator1;
            if (symmetryRefToothPartEndIndicator != null)
            {
                symmetryRefToothPartEndIndicator.Visible = state;
            }
            ArrowObject symmetryRefToothPartEndIndicator2 = this.m_symmetryRefToothPartEndIndicator2;
            if (symmetryRefToothPartEndIndicator2 != null)
            {
                symmetryRefToothPartEndIndicator2.Visible = state;
            }
            GC.KeepAlive(this);
        }

        // JawModeling.SymmetryControl
        public void ShowSymmetryInfo([MarshalAs(UnmanagedType.U1)] bool state)
        {
            // The plane is first recomputed with the front-teeth tilt over both sides, so the
            // shown info matches the current tooth positions. Only then is the state stored and
            // passed on to each active, applicable jaw.
            this.UpdateSymmetryPlanePosition(true, ReferenceSymmetrySide.Both);
            this.m_ShowSymmetryInfo = state;
            UpperJaw upperJaw = this.m_UpperJaw;
            if (upperJaw != null && upperJaw.IsJawActive && this.m_UpperJaw.SymmetryApplicable)
            {
                this.m_UpperJaw.ShowSymmetryInfo(state);
            }
            LowerJaw lowerJaw = this.m_LowerJaw;
            if (lowerJaw != null && lowerJaw.IsJawActive && this.m_LowerJaw.SymmetryApplicable)
            {
                this.m_LowerJaw.ShowSymmetryInfo(state);
            }
            GC.KeepAlive(this);
        }

        // JawModeling.SymmetryControl
        public void ResetSymmetry()
        {
            // Runs in two phases. First, each applicable jaw resets its chain symmetry, and the
            // plane is refreshed from the teeth that were reset. Then each jaw saves its start
            // configuration and mirrors one side onto the other, and the plane is refreshed once
            // more because mirroring moved the teeth.
            LowerJaw lowerJaw = this.m_LowerJaw;
            if (lowerJaw != null && lowerJaw.IsJawActive && this.m_LowerJaw.SymmetryApplicable)
            {
                this.m_LowerJaw.ResetChainSymmetry();
            }
            UpperJaw upperJaw = this.m_UpperJaw;
            if (upperJaw != null && upperJaw.IsJawActive && this.m_UpperJaw.SymmetryApplicable)
            {
                this.m_UpperJaw.ResetChainSymmetry();
            }
            // The plane must be refreshed before mirroring, because MirrorSides reads
            // m_symmetryCenter and m_symmetryNormal and those must describe the teeth after the
            // reset.
            this.UpdateSymmetryPlane(null);
            LowerJaw lowerJaw2 = this.m_LowerJaw;
            if (lowerJaw2 != null && lowerJaw2.IsJawActive && this.m_LowerJaw.SymmetryApplicable)
            {
                // The start freeform configuration is saved before MirrorSides moves anything.
                this.m_LowerJaw.SaveStartFreeformConfiguration();
                ReferenceSymmetrySide referenceSymmetrySideForReset = this.m_referenceSymmetrySideForReset;
                // The lower jaw mirrors from the side opposite the stored one. For example, a
                // stored Left gives the lower jaw Right. This is the same pairing activation uses.
                if (referenceSymmetrySideForReset == ReferenceSymmetrySide.Left || referenceSymmetrySideForReset == ReferenceSymmetrySide.Right)
                {
                    ReferenceSymmetrySide referenceSymmetrySide;
                    if (referenceSymmetrySideForReset == ReferenceSymmetrySide.Left)
                    {
                        referenceSymmetrySide = ReferenceSymmetrySide.Right;
                    }
                    else
                    {
                        referenceSymmetrySide = ReferenceSymmetrySide.Left;
                    }
                    this.m_LowerJaw.MirrorSides(this.m_symmetryType, referenceSymmetrySide, this.m_symmetryCenter, this.m_symmetryNormal);
                }
                else
                {
                    // When the stored side is Both or None, the jaw itself picks the side that
                    // best fits the current center and normal, and that side is used for the
                    // mirror.
                    ReferenceSymmetrySide bestReferenceSymmetrySideForAGivenConfiguration = this.m_LowerJaw.GetBestReferenceSymmetrySideForAGivenConfiguration(this.m_symmetryType, this.m_symmetryCenter, this.m_symmetryNormal);
                    this.m_LowerJaw.MirrorSides(this.m_symmetryType, bestReferenceSymmetrySideForAGivenConfiguration, this.m_symmetryCenter, this.m_symmetryNormal);
                }
            }
            UpperJaw upperJaw2 = this.m_UpperJaw;
            if (upperJaw2 != null && upperJaw2.IsJawActive && this.m_UpperJaw.SymmetryApplicable)
            {
                this.m_UpperJaw.SaveStartFreeformConfiguration();
                ReferenceSymmetrySide referenceSymmetrySideForReset2 = this.m_referenceSymmetrySideForReset;
                if (referenceSymmetrySideForReset2 == ReferenceSymmetrySide.Left || referenceSymmetrySideForReset2 == ReferenceSymmetrySide.Right)
                {
                    // The upper jaw, unlike the lower one, uses the stored side as it is.
                    this.m_UpperJaw.MirrorSides(this.m_symmetryType, referenceSymmetrySideForReset2, this.m_symmetryCenter, this.m_symmetryNormal);
                }
                else
                {
                    ReferenceSymmetrySide bestReferenceSymmetrySideForAGivenConfiguration2 = this.m_UpperJaw.GetBestReferenceSymmetrySideForAGivenConfiguration(this.m_symmetryType, this.m_symmetryCenter, this.m_symmetryNormal);
                    this.m_UpperJaw.MirrorSides(this.m_symmetryType, bestReferenceSymmetrySideForAGivenConfiguration2, this.m_symmetryCenter, this.m_symmetryNormal);
                }
            }
            // Mirroring moved teeth, so the plane is placed again to fit the mirrored result.
            this.UpdateSymmetryPlane(null);
        }

        // JawModeling.SymmetryControl
        public ReferenceSymmetrySide GetReferenceSide(ToothPart tp)
        {
            // Maps a tooth part to a side by its quadrant. Upper jaw: quadrant 1 gives Left and
            // any other quadrant gives Right. Lower jaw: quadrant 3 gives Left and any other
            // quadrant gives Right. A null part gives None, and a non-null part must have a
            // non-null Tooth.
            if (tp != null)
            {
                Tooth tooth = tp.Tooth;
                if (Tooth.TOOTH_NUMBER_IS_UPPER_JAW(tp.Tooth.ToothNumber))
                {
                    ReferenceSymmetrySide result;
                    if (tp.Tooth.Quadrant == 1)
                    {
                        result = ReferenceSymmetrySide.Left;
                    }
                    else
                    {
                        result = ReferenceSymmetrySide.Right;
                    }
                    GC.KeepAlive(this);
                    return result;
                }
                if (tp.Tooth.Quadrant == 3)
                {
                    ReferenceSymmetrySide result;
                    result = ReferenceSymmetrySide.Left;
                    GC.KeepAlive(this);
                    return result;
                }
                return ReferenceSymmetrySide.Right;
            }
            return ReferenceSymmetrySide.None;
        }

        // JawModeling.SymmetryControl
        public ReferenceSymmetrySide GetReferenceSide(ViewerObject vObj)
        {
            // This overload uses the same quadrant mapping after a cast. Any object that is not a
            // ToothPart, null included, gives None.
            ToothPart toothPart = vObj as ToothPart;
            if (toothPart != null)
            {
                Tooth tooth = toothPart.Tooth;
                if (Tooth.TOOTH_NUMBER_IS_UPPER_JAW(toothPart.Tooth.ToothNumber))
                {
                    ReferenceSymmetrySide result;
                    if (toothPart.Tooth.Quadrant == 1)
                    {
                        result = ReferenceSymmetrySide.Left;
                    }
                    else
                    {
                        result = ReferenceSymmetrySide.Right;
                    }
                    GC.KeepAlive(this);
                    return result;
                }
                if (toothPart.Tooth.Quadrant == 3)
                {
                    ReferenceSymmetrySide result;
                    result = ReferenceSymmetrySide.Left;
                    GC.KeepAlive(this);
                    return result;
                }
                return ReferenceSymmetrySide.Right;
            }
            return ReferenceSymmetrySide.None;
        }

        // JawModeling.SymmetryControl
        public FeatureToothPart GetReferenceFTPFromSide(ReferenceSymmetrySide refSide)
        {
            // Returns the first reference part when its side equals refSide, and otherwise returns
            // the second one without checking its side. For example, with refSide Right and a
            // first part in upper quadrant 1 (Left), the second part is returned. The result is
            // null if either part is missing.
            FeatureToothPart result = null;
            FeatureToothPart symmetryRefToothPart = this.m_symmetryRefToothPart1;
            FeatureToothPart symmetryRefToothPart2 = this.m_symmetryRefToothPart2;
            if (symmetryRefToothPart != null && symmetryRefToothPart2 != null)
            {
                ReferenceSymmetrySide referenceSide = this.GetReferenceSide(symmetryRefToothPart.BaseToothPart);
                ReferenceSymmetrySide referenceSide2 = this.GetReferenceSide(symmetryRefToothPart2.BaseToothPart);
                if (referenceSide == refSide)
                {
                    GC.KeepAlive(this);
                    return symmetryRefToothPart;
                }
                return symmetryRefToothPart2;
            }
            return result;
        }

        // JawModeling.SymmetryControl
        public void UpdateSymmetryPlane(ViewerObject vobj)
        {
            // When both front parts are fixed, the front teeth alone set the plane. Otherwise the
            // pinned pair sets it without the front tilt, over both sides.
            FeatureToothPart symmetryRefToothPartFront = this.m_symmetryRefToothPartFront1;
            if (symmetryRefToothPartFront != null && symmetryRefToothPartFront.IsFixed)
            {
                FeatureToothPart symmetryRefToothPartFront2 = this.m_symmetryRefToothPartFront2;
                if (symmetryRefToothPartFront2 != null && symmetryRefToothPartFront2.IsFixed)
                {
                    this.UpdateSymmetryPlanePositionUsingOnlyFrontTeeth();
                    return;
                }
            }
            this.UpdateSymmetryPlanePosition(false, ReferenceSymmetrySide.Both);
        }

        // JawModeling.SymmetryControl
        public void UpdateSymmetryPlanePosition([MarshalAs(UnmanagedType.U1)] bool usingFrontTeeth, ReferenceSymmetrySide refSide)
        {
            // A new search runs only while a pinned part is missing. Once the pair exists, it is
            // reused as is, even if refSide differs from the one used before.
            if (this.m_symmetryRefToothPartPinned1 == null || this.m_symmetryRefToothPartPinned2 == null)
            {
                this.FindSymmetryReferenceToothParts(refSide);
            }
            // The plane needs the disc, both pinned parts and both size parts. If any of them is
            // null, nothing changes, including the stored center and normal.
            if (this.m_symmetryPlane != null && this.m_symmetryRefToothPartPinned1 != null && this.m_symmetryRefToothPartPinned2 != null && this.m_symmetryPlaneSizeRefToothPart1 != null && this.m_symmetryPlaneSizeRefToothPart2 != null)
            {
                // The size is refreshed first, because both branches below use it for the disc
                // extent and the projection segment.
                this.UpdateSymmetryPlaneSize();
                Vec3 positionGlobal = this.m_symmetryRefToothPartPinned1.GetCenterFCS()[0].PositionGlobal;
                Vec3 positionGlobal2 = this.m_symmetryRefToothPartPinned2.GetCenterFCS()[0].PositionGlobal;
                // For example, pinned centers at (10,0,0) and (-10,0,0) give center (0,0,0) and
                // normal (1,0,0). Each part must have at least one center feature control sphere,
                // because entry [0] is read.
                Vec3 symmetryCenter = (positionGlobal + positionGlobal2) * 0.5;
                this.m_symmetryCenter = symmetryCenter;
                this.m_symmetryNormal = (positionGlobal - positionGlobal2).GetNormalized();
                FeatureToothPart symmetryRefToothPartPinned = this.m_symmetryRefToothPartPinned1;
                // The pair is recorded as the one that defined the plane, so that
                // GetReferenceSymmetryFTPs and GetReferenceFTPFromSide report it.
                this.m_symmetryRefToothPart1 = symmetryRefToothPartPinned;
                this.m_symmetryRefToothPart2 = this.m_symmetryRefToothPartPinned2;
                // IsUpper is a nullable value and must hold a value here. A lower-jaw first part
                // flips the normal, so the example above becomes (-1,0,0).
                if (!symmetryRefToothPartPinned.BaseToothPart.IsUpper.Value)
                {
                    this.m_symmetryNormal *= -1.0;
                }
                // The front-tilt branch runs only when asked for and when both front parts exist.
                // Otherwise control falls through to the branch based on the occlusal axes.
                if (usingFrontTeeth)
                {
                    FeatureToothPart symmetryRefToothPartFront = this.m_symmetryRefToothPartFront1;
                    if (symmetryRefToothPartFront != null && this.m_symmetryRefToothPartFront2 != null)
                    {
                        Vec3 frontPosition1 = symmetryRefToothPartFront.GetCenterFCS()[0].PositionGlobal;
                        Vec3 frontPosition2 = this.m_symmetryRefToothPartFront2.GetCenterFCS()[0].PositionGlobal;
                        // The split direction is the unit vector from the plane center to the
                        // midpoint of the two front teeth.
                        Vec3 symmetrySplitDir = ((frontPosition1 + frontPosition2) * 0.5 - this.m_symmetryCenter).GetNormalized();
                        // Up is normal × split. Then split × up equals the normal minus its
                        // component along split, normalized. For example, with normal (1,0,0) and
                        // split (0,1,0), up becomes (0,0,1) and the normal stays (1,0,0). A split
                        // with some X in it tilts the normal away from that X.
                        Vec3 splitUpDir = this.m_symmetryNormal.Cross(symmetrySplitDir);
                        splitUpDir.Normalize();
                        Vec3 symmetricalToothSideDir = symmetrySplitDir.Cross(splitUpDir);
                        this.m_symmetryNormal = symmetricalToothSideDir;
                        this.m_symmetryNormal.Normalize();
                        Vec3 sizeRefPosition1 = this.m_symmetryPlaneSizeRefToothPart1.GetCenterFCS()[0].PositionGlobal;
                        Vec3 sizeRefPosition2 = this.m_symmetryPlaneSizeRefToothPart2.GetCenterFCS()[0].PositionGlobal;
                        // The midpoint of the size parts is moved to the nearest point on the
                        // segment that runs from the center a plane size along the split
                        // direction, so the disc starts on that axis.
                        Vec3 splitPlaneStart = (sizeRefPosition1 + sizeRefPosition2) * 0.5;
                        Vec3 splitPlaneExtent = symmetrySplitDir * this.m_symmetryPlaneSize;
                        Vec3 splitPlaneEnd = this.m_symmetryCenter + splitPlaneExtent;
                        LineSegment lineSegment = new LineSegment(this.m_symmetryCenter, splitPlaneEnd);
                        splitPlaneStart = lineSegment.nearestPoint(splitPlaneStart, true);
                        this.m_symmetryUpVec = splitUpDir;
                        this.UpdateSymmetryControls(this.m_symmetryCenter, this.m_symmetryNormal, splitPlaneStart, symmetrySplitDir, splitUpDir, this.m_symmetryPlaneSize);
                        return;
                    }
                }
                // Without a front tilt, the vertical comes from the average of the pinned parts'
                // occlusal axes. It is flipped for a lower-jaw pair, the same as the normal.
                Vec3 axisOcclusalInChain = this.m_symmetryRefToothPartPinned1.AxisOcclusalInChain;
                Vec3 axisOcclusalInChain2 = this.m_symmetryRefToothPartPinned2.AxisOcclusalInChain;
                Vec3 upDir = (axisOcclusalInChain + axisOcclusalInChain2) * 0.5;
                upDir.Normalize();
                if (!this.m_symmetryRefToothPartPinned1.BaseToothPart.IsUpper.Value)
                {
                    upDir *= -1.0;
                }
                // For example, with normal (1,0,0) and up (0,0,1), front = normal × up = (0,-1,0).
                Vec3 frontDir = this.m_symmetryNormal.Cross(upDir);
                frontDir.Normalize();
                Vec3 sizeRefCenter1 = this.m_symmetryPlaneSizeRefToothPart1.GetCenterFCS()[0].PositionGlobal;
                Vec3 sizeRefCenter2 = this.m_symmetryPlaneSizeRefToothPart2.GetCenterFCS()[0].PositionGlobal;
                // Just as in the front-tilt branch, the midpoint of the size parts is projected
                // onto the segment of one plane size along the front direction.
                Vec3 planeStart = (sizeRefCenter1 + sizeRefCenter2) * 0.5;
                Vec3 planeExtent = frontDir * this.m_symmetryPlaneSize;
                Vec3 planeEnd = this.m_symmetryCenter + planeExtent;
                LineSegment lineSegment2 = new LineSegment(this.m_symmetryCenter, planeEnd);
                planeStart = lineSegment2.nearestPoint(planeStart, true);
                // Up is taken again as front × normal, which gives (0,0,1) in the example. This
                // leaves normal, front and up at right angles to each other, even when the
                // averaged occlusal axes were not.
                upDir = frontDir.Cross(this.m_symmetryNormal);
                this.m_symmetryUpVec = upDir;
                this.UpdateSymmetryControls(this.m_symmetryCenter, this.m_symmetryNormal, planeStart, frontDir, upDir, this.m_symmetryPlaneSize);
            }
        }

        // JawModeling.SymmetryControl
        public void UpdateSymmetryPlanePositionUsingOnlyFrontTeeth()
        {
            // A search runs only while a pinned part is missing, and it always covers both sides,
            // because the pinned pair still supplies the occlusal axes below.
            if (this.m_symmetryRefToothPartPinned1 == null || this.m_symmetryRefToothPartPinned2 == null)
            {
                this.FindSymmetryReferenceToothParts(ReferenceSymmetrySide.Both);
            }
            // Only the disc and the front pair are checked here. The pinned pair and the size pair
            // are read further down, so both must already be set when this runs.
            if (this.m_symmetryPlane != null && this.m_symmetryRefToothPartFront1 != null && this.m_symmetryRefToothPartFront2 != null)
            {
                this.UpdateSymmetryPlaneSize();
                Vec3 positionGlobal = this.m_symmetryRefToothPartFront1.GetCenterFCS()[0].PositionGlobal;
                Vec3 positionGlobal2 = this.m_symmetryRefToothPartFront2.GetCenterFCS()[0].PositionGlobal;
                // The center and normal come from the two front teeth, the same way as the
                // pinned-pair case. For example, fronts at (3,20,0) and (-3,20,0) give center
                // (0,20,0) and normal (1,0,0), or (-1,0,0) for a lower-jaw pair.
                Vec3 symmetryCenter = (positionGlobal + positionGlobal2) * 0.5;
                this.m_symmetryCenter = symmetryCenter;
                this.m_symmetryNormal = (positionGlobal - positionGlobal2).GetNormalized();
                FeatureToothPart symmetryRefToothPartFront = this.m_symmetryRefToothPartFront1;
                this.m_symmetryRefToothPart1 = symmetryRefToothPartFront;
                this.m_symmetryRefToothPart2 = this.m_symmetryRefToothPartFront2;
                if (!symmetryRefToothPartFront.BaseToothPart.IsUpper.Value)
                {
                    this.m_symmetryNormal *= -1.0;
                }
                // The vertical is still the averaged occlusal axis of the pinned pair. It is
                // flipped by the upper or lower status of the first front part, and then made
                // square to the normal the same way as in UpdateSymmetryPlanePosition.
                Vec3 axisOcclusalInChain = this.m_symmetryRefToothPartPinned1.AxisOcclusalInChain;
                Vec3 axisOcclusalInChain2 = this.m_symmetryRefToothPartPinned2.AxisOcclusalInChain;
                Vec3 upDir = (axisOcclusalInChain + axisOcclusalInChain2) * 0.5;
                upDir.Normalize();
                if (!this.m_symmetryRefToothPartFront1.BaseToothPart.IsUpper.Value)
                {
                    upDir *= -1.0;
                }
                Vec3 frontDir = this.m_symmetryNormal.Cross(upDir);
                frontDir.Normalize();
                upDir = frontDir.Cross(this.m_symmetryNormal);
                this.m_symmetryUpVec = upDir;
                // The disc start is projected onto the segment from the front-teeth center, one
                // plane size along the front direction.
                Vec3 sizeRefCenter1 = this.m_symmetryPlaneSizeRefToothPart1.GetCenterFCS()[0].PositionGlobal;
                Vec3 sizeRefCenter2 = this.m_symmetryPlaneSizeRefToothPart2.GetCenterFCS()[0].PositionGlobal;
                Vec3 planeStart = (sizeRefCenter1 + sizeRefCenter2) * 0.5;
                Vec3 planeExtent = frontDir * this.m_symmetryPlaneSize;
                Vec3 planeEnd = this.m_symmetryCenter + planeExtent;
                LineSegment lineSegment = new LineSegment(this.m_symmetryCenter, planeEnd);
                planeStart = lineSegment.nearestPoint(planeStart, true);
                this.UpdateSymmetryControls(this.m_symmetryCenter, this.m_symmetryNormal, planeStart, frontDir, upDir, this.m_symmetryPlaneSize);
            }
        }

        // JawModeling.SymmetryControl
        public void UpdateSymmetryPlaneSize()
        {
            // The upper jaw is asked first. The lower jaw is asked only if the upper one is
            // missing, inactive or reports failure, and the 45.0 fallback, with a notification,
            // applies only when both fail.
            UpperJaw upperJaw = this.m_UpperJaw;
            if (upperJaw == null || !upperJaw.IsJawActive || !this.m_UpperJaw.SymmetryPlaneSize(this.m_symmetryType, ref this.m_symmetryPlaneSize))
            {
                LowerJaw lowerJaw = this.m_LowerJaw;
                if (lowerJaw == null || !lowerJaw.IsJawActive || !this.m_LowerJaw.SymmetryPlaneSize(this.m_symmetryType, ref this.m_symmetryPlaneSize))
                {
                    DentalGUIHelper.SolverenNotification.Show("The size of a symmetry plane couldn't be evaluated.\nDefault one will be used.", "Symmetry plane size.", true);
                    // This fallback gives a disc whose center is shifted 20.25 along the front
                    // direction and whose axes are 22.5 long.
                    this.m_symmetryPlaneSize = 45.0;
                    return;
                }
                GC.KeepAlive(this);
                return;
            }
            else
            {
                GC.KeepAlive(this);
                return;
            }
        }

        // JawModeling.SymmetryControl
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CheckIfSymmetryPossibleAndUpdateTheInfo(SymmetryType symmetryType)
        {
            // NoSymmetry is always possible. It returns true at once and changes neither the jaws'
            // applicability nor the stored type.
            if (symmetryType == SymmetryType.NoSymmetry)
            {
                return true;
            }
            bool upperApplicable = false;
            bool lowerApplicable = false;
            UpperJaw upperJaw = this.m_UpperJaw;
            // A missing or inactive jaw counts as not applicable for this type.
            if (upperJaw != null && upperJaw.IsJawActive)
            {
                upperApplicable = this.m_UpperJaw.SymmetryTypeApplicable(symmetryType);
            }
            LowerJaw lowerJaw = this.m_LowerJaw;
            if (lowerJaw != null && lowerJaw.IsJawActive)
            {
                lowerApplicable = this.m_LowerJaw.SymmetryTypeApplicable(symmetryType);
            }
            // When both jaws could take the type, only the upper jaw keeps it, and the user is
            // told that symmetry will apply only there.
            if (upperApplicable && lowerApplicable)
            {
                DentalGUIHelper.SolverenNotification.Show(ConfigBase.Translation["JawModelingSymmetryControl.SymmetryWillBeAppliedOnlyInUpperJaw.Text"], ConfigBase.Translation["JawModelingSymmetryControl.SymmetryWillBeAppliedOnlyInUpperJaw.Title"], true);
                this.m_UpperJaw.SymmetryApplicable = true;
                this.m_LowerJaw.SymmetryApplicable = false;
            }
            else
            {
                // Each jaw that exists takes its own applicability result.
                if (this.m_UpperJaw != null) this.m_UpperJaw.SymmetryApplicable = upperApplicable;
                if (this.m_LowerJaw != null) this.m_LowerJaw.SymmetryApplicable = lowerApplicable;
            }
            UpperJaw upperJaw2 = this.m_UpperJaw;
            LowerJaw lowerJaw2 = this.m_LowerJaw;
            // When neither jaw is applicable the method returns false, and the stored symmetry
            // type is left as it was.
            if ((upperJaw2 == null || !upperJaw2.SymmetryApplicable) && (lowerJaw2 == null || !lowerJaw2.SymmetryApplicable))
            {
                return false;
            }
            this.m_symmetryType = symmetryType;
            // The new type is stored before the plane reset, because the reference search and the
            // size lookup both pass it to the jaws.
            this.ResetSymmetryPlane(true, ReferenceSymmetrySide.Both);
            return true;
        }

        // JawModeling.SymmetryControl
        public void ResetSymmetryPlane([MarshalAs(UnmanagedType.U1)] bool usingFrontTeeth, ReferenceSymmetrySide refSide)
        {
            // Unlike UpdateSymmetryPlanePosition, this always runs a new reference search, so the
            // pinned pair is replaced. The size is then refreshed, and two fixed front parts again
            // take over the placement.
            this.FindSymmetryReferenceToothParts(refSide);
            this.UpdateSymmetryPlaneSize();
            FeatureToothPart symmetryRefToothPartFront = this.m_symmetryRefToothPartFront1;
            if (symmetryRefToothPartFront != null && symmetryRefToothPartFront.IsFixed)
            {
                FeatureToothPart symmetryRefToothPartFront2 = this.m_symmetryRefToothPartFront2;
                if (symmetryRefToothPartFront2 != null && symmetryRefToothPartFront2.IsFixed)
                {
                    this.UpdateSymmetryPlanePositionUsingOnlyFrontTeeth();
                    return;
                }
            }
            this.UpdateSymmetryPlanePosition(usingFrontTeeth, refSide);
        }

        // JawModeling.SymmetryControl
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ActivateSymmetryType(SymmetryType symmetryType, ReferenceSymmetrySide referenceSymmetrySide)
        {
            // Both identity flags start true, and the jaws' activation calls may clear them. Every
            // mode flag is reset first, so a failed activation returns with them all false.
            bool lowerMirrorTeethIdentical = true;
            bool upperMirrorTeethIdentical = true;
            this.m_symmetryType = symmetryType;
            this.m_ReactSymmetrically = false;
            this.m_EnforceTeethSymmetry = false;
            this.m_EnforceControlPointSelectionSymmetry = false;
            this.m_ForcePlaneSymmetry = false;
            // Turning symmetry off deactivates each active, applicable jaw, unpins the plane and
            // recolors the markers.
            if (symmetryType == SymmetryType.NoSymmetry)
            {
                LowerJaw lowerJaw = this.m_LowerJaw;
                if (lowerJaw != null && lowerJaw.IsJawActive && this.m_LowerJaw.SymmetryApplicable)
                {
                    this.m_LowerJaw.ActivateSymmetryType(SymmetryType.NoSymmetry, ref lowerMirrorTeethIdentical);
                }
                UpperJaw upperJaw = this.m_UpperJaw;
                if (upperJaw != null && upperJaw.IsJawActive && this.m_UpperJaw.SymmetryApplicable)
                {
                    this.m_UpperJaw.ActivateSymmetryType(SymmetryType.NoSymmetry, ref upperMirrorTeethIdentical);
                }
                // The pinned setter first paints the unselected colors, and the call after it then
                // replaces them with the default ones. Swapping these two lines would leave the
                // unselected colors.
                this.SymmetryPlanePinned = false;
                this.ResetControlColors(SymmetryControlColors.Default);
                return true;
            }
            UpperJaw upperJaw2 = this.m_UpperJaw;
            if (upperJaw2 != null && upperJaw2.IsJawActive && this.m_UpperJaw.SymmetryApplicable)
            {
                // The jaw's own activation decides whether it stays applicable. A jaw that was
                // already not applicable is skipped and stays that way.
                if (this.m_UpperJaw.ActivateSymmetryType(symmetryType, ref upperMirrorTeethIdentical))
                {
                    this.m_UpperJaw.SymmetryApplicable = true;
                }
                else
                {
                    this.m_UpperJaw.SymmetryApplicable = false;
                }
            }
            LowerJaw lowerJaw2 = this.m_LowerJaw;
            if (lowerJaw2 != null && lowerJaw2.IsJawActive && this.m_LowerJaw.SymmetryApplicable)
            {
                if (this.m_LowerJaw.ActivateSymmetryType(symmetryType, ref lowerMirrorTeethIdentical))
                {
                    this.m_LowerJaw.SymmetryApplicable = true;
                }
                else
                {
                    this.m_LowerJaw.SymmetryApplicable = false;
                }
            }
            UpperJaw upperJaw3 = this.m_UpperJaw;
            LowerJaw lowerJaw3 = this.m_LowerJaw;
            // If no jaw accepted the type, false is returned with every mode flag still false.
            if ((upperJaw3 == null || !upperJaw3.SymmetryApplicable) && (lowerJaw3 == null || !lowerJaw3.SymmetryApplicable))
            {
                return false;
            }
            // The control-point selection flag and the force-plane flag are both set true here, so
            // the two steps below always run on this path.
            this.m_ReactSymmetrically = true;
            this.m_EnforceTeethSymmetry = false;
            this.m_EnforceControlPointSelectionSymmetry = true;
            this.m_ForcePlaneSymmetry = true;
            this.m_referenceSymmetrySideForReset = referenceSymmetrySide;
            // The references are searched, the plane is sized, and it is placed with the
            // front-teeth tilt before any mirroring, so MirrorSides gets a fresh center and
            // normal.
            this.FindSymmetryReferenceToothParts(referenceSymmetrySide);
            this.UpdateSymmetryPlaneSize();
            this.UpdateSymmetryPlanePosition(true, referenceSymmetrySide);
            // If either jaw reported mirror teeth that are not identical, a translated warning is
            // shown, but activation continues.
            if (!lowerMirrorTeethIdentical || !upperMirrorTeethIdentical)
            {
                string title = ConfigBase.Translation["JawModelingProcessor.AtSymmetryActivationTeethAreNotIdenticalTitle"];
                DentalGUIHelper.SolverenNotification.Show(ConfigBase.Translation["JawModelingProcessor.AtSymmetryActivationTeethAreNotIdentical"], title, true);
            }
            // The lower jaw uses the opposite side. Left maps to Right, and Right, Both or None
            // all map to Left.
            ReferenceSymmetrySide referenceSymmetrySide2;
            if (referenceSymmetrySide == ReferenceSymmetrySide.Left)
            {
                referenceSymmetrySide2 = ReferenceSymmetrySide.Right;
            }
            else
            {
                referenceSymmetrySide2 = ReferenceSymmetrySide.Left;
            }
            if (this.m_EnforceControlPointSelectionSymmetry)
            {
                // A missing jaw is skipped.
                if (this.m_UpperJaw != null && this.m_UpperJaw.IsJawActive && this.m_UpperJaw.SymmetryApplicable)
                {
                    // The upper jaw gets the requested side and the lower jaw the opposite one,
                    // the same pairing used for mirroring below.
                    this.m_UpperJaw.EnforceControlPointSelectionSymmetry(referenceSymmetrySide, this.m_symmetryType);
                }
                if (this.m_LowerJaw != null && this.m_LowerJaw.IsJawActive && this.m_LowerJaw.SymmetryApplicable)
                {
                    this.m_LowerJaw.EnforceControlPointSelectionSymmetry(referenceSymmetrySide2, this.m_symmetryType);
                }
                this.m_EnforceControlPointSelectionSymmetry = false;
            }
            if (this.m_ForcePlaneSymmetry)
            {
                if (this.m_UpperJaw != null && this.m_UpperJaw.IsJawActive && this.m_UpperJaw.SymmetryApplicable)
                {
                    // Each jaw mirrors with the current center and normal. The transformations are
                    // saved after mirroring, which gives the state a later symmetry reset refers
                    // to.
                    this.m_UpperJaw.MirrorSides(this.m_symmetryType, referenceSymmetrySide, this.m_symmetryCenter, this.m_symmetryNormal);
                }
                if (this.m_LowerJaw != null && this.m_LowerJaw.IsJawActive && this.m_LowerJaw.SymmetryApplicable)
                {
                    this.m_LowerJaw.MirrorSides(this.m_symmetryType, referenceSymmetrySide2, this.m_symmetryCenter, this.m_symmetryNormal);
                }
                LowerJaw lowerJaw4 = this.m_LowerJaw;
                if (lowerJaw4 != null && lowerJaw4.IsJawActive && this.m_LowerJaw.SymmetryApplicable)
                {
                    this.m_LowerJaw.SaveSymmetryResetJawFTPTransformations();
                }
                UpperJaw upperJaw4 = this.m_UpperJaw;
                if (upperJaw4 != null && upperJaw4.IsJawActive && this.m_UpperJaw.SymmetryApplicable)
                {
                    this.m_UpperJaw.SaveSymmetryResetJawFTPTransformations();
                }
                // The plane is placed again from the pinned pair without the front tilt, now that
                // mirroring has moved the teeth.
                this.UpdateSymmetryPlanePosition(false, referenceSymmetrySide);
                this.m_ForcePlaneSymmetry = false;
            }
            // Every successful activation ends unpinned, and the setter switches the markers to
            // the unselected colors.
            this.SymmetryPlanePinned = false;
            if (this.m_ReactSymmetrically && symmetryType == SymmetryType.FrontSymmetry)
            {
                // For front symmetry, the two end parts are pinned, and the search, size and
                // position run again, so the plane reflects the chain with those parts fixed.
                this.PinFrontSymmetryEndTPs();
                this.FindSymmetryReferenceToothParts(referenceSymmetrySide);
                this.UpdateSymmetryPlaneSize();
                this.UpdateSymmetryPlanePosition(false, referenceSymmetrySide);
            }
            return true;
        }

        // JawModeling.SymmetryControl
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ActivateSymmetryTypeNew(SymmetryType symmetryType, ReferenceSymmetrySide referenceSymmetrySide)
        {
            // Follows the same steps as ActivateSymmetryType, with one difference: applicability
            // is first tested without activating. The plane is reset and each jaw mirror-copies
            // its feature tooth parts across it, and only then is the symmetry type activated on
            // the jaws.
            bool lowerMirrorTeethIdentical = true;
            bool upperMirrorTeethIdentical = true;
            this.m_symmetryType = symmetryType;
            this.m_ReactSymmetrically = false;
            this.m_EnforceTeethSymmetry = false;
            this.m_EnforceControlPointSelectionSymmetry = false;
            this.m_ForcePlaneSymmetry = false;
            if (symmetryType == SymmetryType.NoSymmetry)
            {
                LowerJaw lowerJaw = this.m_LowerJaw;
                if (lowerJaw != null && lowerJaw.IsJawActive && this.m_LowerJaw.SymmetryApplicable)
                {
                    this.m_LowerJaw.ActivateSymmetryType(SymmetryType.NoSymmetry, ref lowerMirrorTeethIdentical);
                }
                UpperJaw upperJaw = this.m_UpperJaw;
                if (upperJaw != null && upperJaw.IsJawActive && this.m_UpperJaw.SymmetryApplicable)
                {
                    this.m_UpperJaw.ActivateSymmetryType(SymmetryType.NoSymmetry, ref upperMirrorTeethIdentical);
                }
                this.SymmetryPlanePinned = false;
                this.ResetControlColors(SymmetryControlColors.Default);
                return true;
            }
            UpperJaw upperJaw2 = this.m_UpperJaw;
            if (upperJaw2 != null && upperJaw2.IsJawActive && this.m_UpperJaw.SymmetryApplicable)
            {
                // SymmetryTypeApplicable only gives a yes or no here. The jaw is not activated
                // until after the mirror copy below.
                if (this.m_UpperJaw.SymmetryTypeApplicable(symmetryType))
                {
                    this.m_UpperJaw.SymmetryApplicable = true;
                }
                else
                {
                    this.m_UpperJaw.SymmetryApplicable = false;
                }
            }
            LowerJaw lowerJaw2 = this.m_LowerJaw;
            if (lowerJaw2 != null && lowerJaw2.IsJawActive && this.m_LowerJaw.SymmetryApplicable)
            {
                if (this.m_LowerJaw.SymmetryTypeApplicable(symmetryType))
                {
                    this.m_LowerJaw.SymmetryApplicable = true;
                }
                else
                {
                    this.m_LowerJaw.SymmetryApplicable = false;
                }
            }
            // The plane is reset with the front-teeth tilt before copying, so MirrorCopyFTPs
            // reflects across a plane built from the current teeth.
            this.ResetSymmetryPlane(true, referenceSymmetrySide);

            ReferenceSymmetrySide referenceSymmetrySide2;
            if (referenceSymmetrySide == ReferenceSymmetrySide.Left)
            {
                referenceSymmetrySide2 = ReferenceSymmetrySide.Right;
            }
            else
            {
                referenceSymmetrySide2 = ReferenceSymmetrySide.Left;
            }

            UpperJaw upperJaw3 = this.m_UpperJaw;
            if(upperJaw3 != null && upperJaw3.SymmetryApplicable)
            {
                UpperJaw theJaw = this.m_UpperJaw;
                // The upper jaw copies from the requested side, and the lower jaw copies from the
                // opposite side computed above.
                theJaw.MirrorCopyFTPs(this.m_symmetryType, referenceSymmetrySide, this.m_symmetryCenter, this.m_symmetryNormal);
            }
            LowerJaw lowerJaw3 = this.m_LowerJaw;
            if (lowerJaw3 != null && lowerJaw3.SymmetryApplicable)
            {
                LowerJaw theJaw2 = this.m_LowerJaw;
                theJaw2.MirrorCopyFTPs(this.m_symmetryType, referenceSymmetrySide2, this.m_symmetryCenter, this.m_symmetryNormal);
            }

            UpperJaw upperJaw4 = this.m_UpperJaw;
            if (upperJaw4 != null && upperJaw4.IsJawActive && this.m_UpperJaw.SymmetryApplicable)
            {
                // Activation now runs on the copied parts, and its result again decides whether
                // the jaw stays applicable.
                if (this.m_UpperJaw.ActivateSymmetryType(symmetryType, ref upperMirrorTeethIdentical))
                {
                    this.m_UpperJaw.SymmetryApplicable = true;
                }
                else
                {
                    this.m_UpperJaw.SymmetryApplicable = false;
                }
            }
            LowerJaw lowerJaw4 = this.m_LowerJaw;
            if (lowerJaw4 != null && lowerJaw4.IsJawActive && this.m_LowerJaw.SymmetryApplicable)
            {
                if (this.m_LowerJaw.ActivateSymmetryType(symmetryType, ref lowerMirrorTeethIdentical))
                {
                    this.m_LowerJaw.SymmetryApplicable = true;
                }
                else
                {
                    this.m_LowerJaw.SymmetryApplicable = false;
                }
            }
            UpperJaw upperJaw5 = this.m_UpperJaw;
            LowerJaw lowerJaw5 = this.m_LowerJaw;
            if ((upperJaw5 == null || !upperJaw5.SymmetryApplicable) && (lowerJaw5 == null || !lowerJaw5.SymmetryApplicable))
            {
                return false;
            }
            // From here on, the steps are the same as in ActivateSymmetryType: mode flags, a new
            // search and placement, warnings, control-point selection, mirroring, saving,
            // unpinning and the front-symmetry pinning.
            this.m_ReactSymmetrically = true;
            this.m_EnforceTeethSymmetry = false;
            this.m_EnforceControlPointSelectionSymmetry = true;
            this.m_ForcePlaneSymmetry = true;
            this.m_referenceSymmetrySideForReset = referenceSymmetrySide;
            this.FindSymmetryReferenceToothParts(referenceSymmetrySide);
            this.UpdateSymmetryPlaneSize();
            this.UpdateSymmetryPlanePosition(true, referenceSymmetrySide);
            if (!lowerMirrorTeethIdentical || !upperMirrorTeethIdentical)
            {
                string title = ConfigBase.Translation["JawModelingProcessor.AtSymmetryActivationTeethAreNotIdenticalTitle"];
                DentalGUIHelper.SolverenNotification.Show(ConfigBase.Translation["JawModelingProcessor.AtSymmetryActivationTeethAreNotIdentical"], title, true);
            }
            if (this.m_EnforceControlPointSelectionSymmetry)
            {
                if (this.m_UpperJaw != null && this.m_UpperJaw.IsJawActive && this.m_UpperJaw.SymmetryApplicable)
                {
                    this.m_UpperJaw.EnforceControlPointSelectionSymmetry(referenceSymmetrySide, this.m_symmetryType);
                }
                if (this.m_LowerJaw != null && this.m_LowerJaw.IsJawActive && this.m_LowerJaw.SymmetryApplicable)
                {
                    this.m_LowerJaw.EnforceControlPointSelectionSymmetry(referenceSymmetrySide2, this.m_symmetryType);
                }
                this.m_EnforceControlPointSelectionSymmetry = false;
            }
            if (this.m_ForcePlaneSymmetry)
            {
                if (this.m_UpperJaw != null && this.m_UpperJaw.IsJawActive && this.m_UpperJaw.SymmetryApplicable)
                {
                    this.m_UpperJaw.MirrorSides(this.m_symmetryType, referenceSymmetrySide, this.m_symmetryCenter, this.m_symmetryNormal);
                }
                if (this.m_LowerJaw != null && this.m_LowerJaw.IsJawActive && this.m_LowerJaw.SymmetryApplicable)
                {
                    this.m_LowerJaw.MirrorSides(this.m_symmetryType, referenceSymmetrySide2, this.m_symmetryCenter, this.m_symmetryNormal);
                }
                LowerJaw lowerJaw7 = this.m_LowerJaw;
                if (lowerJaw7 != null && lowerJaw7.IsJawActive && this.m_LowerJaw.SymmetryApplicable)
                {
                    this.m_LowerJaw.SaveSymmetryResetJawFTPTransformations();
                }
                UpperJaw upperJaw7 = this.m_UpperJaw;
                if (upperJaw7 != null && upperJaw7.IsJawActive && this.m_UpperJaw.SymmetryApplicable)
                {
                    this.m_UpperJaw.SaveSymmetryResetJawFTPTransformations();
                }
                this.UpdateSymmetryPlanePosition(false, referenceSymmetrySide);
                this.m_ForcePlaneSymmetry = false;
            }
            this.SymmetryPlanePinned = false;
            if (this.m_ReactSymmetrically && symmetryType == SymmetryType.FrontSymmetry)
            {
                this.PinFrontSymmetryEndTPs();
                this.FindSymmetryReferenceToothParts(referenceSymmetrySide);
                this.UpdateSymmetryPlaneSize();
                this.UpdateSymmetryPlanePosition(false, referenceSymmetrySide);
            }
            return true;
        }

        // JawModeling.SymmetryControl
        public void PinFrontSymmetryEndTPs()
        {
            // This acts only for front symmetry and only when both end parts exist and the first
            // part belongs to a chain. Both parts are fixed and all their control spheres are
            // selected.
            if (this.m_symmetryType == SymmetryType.FrontSymmetry)
            {
                FeatureToothPart symmetryPlaneSizeRefToothPart = this.m_symmetryPlaneSizeRefToothPart1;
                if (symmetryPlaneSizeRefToothPart != null && this.m_symmetryPlaneSizeRefToothPart2 != null && symmetryPlaneSizeRefToothPart.FTPJawChain != null)
                {
                    this.m_symmetryPlaneSizeRefToothPart1.IsFixed = true;
                    this.m_symmetryPlaneSizeRefToothPart2.IsFixed = true;
                    this.m_symmetryPlaneSizeRefToothPart1.AllFeatureControlSpheresSelected = true;
                    this.m_symmetryPlaneSizeRefToothPart2.AllFeatureControlSpheresSelected = true;
                    // The cord count is refreshed only on the first part's chain.
                    this.m_symmetryPlaneSizeRefToothPart1.FTPJawChain.UpdateCordsCount();
                }
            }
            GC.KeepAlive(this);
        }

        // JawModeling.SymmetryControl
        public void RestorePreviousPinningStateOfSymmetryEndTPs()
        {
            // Restores each end part's fixed and selection state from its mesh data flag
            // "ChainLockedToothPart". A nonzero value means fixed and selected. A missing value
            // counts as 0, which means neither.
            FeatureToothPart symmetryPlaneSizeRefToothPart = this.m_symmetryPlaneSizeRefToothPart1;
            if (symmetryPlaneSizeRefToothPart != null && this.m_symmetryPlaneSizeRefToothPart2 != null && symmetryPlaneSizeRefToothPart.FTPJawChain != null)
            {
                this.m_symmetryPlaneSizeRefToothPart1.IsFixed = this.m_symmetryPlaneSizeRefToothPart1.BaseToothPart.GetMeshData_Int("ChainLockedToothPart").GetValueOrDefault(0) != 0;
                this.m_symmetryPlaneSizeRefToothPart2.IsFixed = this.m_symmetryPlaneSizeRefToothPart2.BaseToothPart.GetMeshData_Int("ChainLockedToothPart").GetValueOrDefault(0) != 0;
                this.m_symmetryPlaneSizeRefToothPart1.AllFeatureControlSpheresSelected = this.m_symmetryPlaneSizeRefToothPart1.BaseToothPart.GetMeshData_Int("ChainLockedToothPart").GetValueOrDefault(0) != 0;
                this.m_symmetryPlaneSizeRefToothPart2.AllFeatureControlSpheresSelected = this.m_symmetryPlaneSizeRefToothPart2.BaseToothPart.GetMeshData_Int("ChainLockedToothPart").GetValueOrDefault(0) != 0;
            }
            GC.KeepAlive(this);
        }

        // JawModeling.SymmetryControl
        public void VirtuallyPinEndReferenceFCS(SymmetryControlColors symmetryControlColors)
        {
            // With Pinned, only the control spheres of both end parts are selected, and IsFixed is
            // not changed. Unpinned restores the selection from the lock flag in the mesh data.
            // Default leaves everything as it is.
            FeatureToothPart symmetryPlaneSizeRefToothPart = this.m_symmetryPlaneSizeRefToothPart1;
            if (symmetryPlaneSizeRefToothPart != null && this.m_symmetryPlaneSizeRefToothPart2 != null)
            {
                if (symmetryControlColors == SymmetryControlColors.Pinned)
                {
                    symmetryPlaneSizeRefToothPart.AllFeatureControlSpheresSelected = true;
                    this.m_symmetryPlaneSizeRefToothPart2.AllFeatureControlSpheresSelected = true;
                }
                else if (symmetryControlColors == SymmetryControlColors.Unpinned)
                {
                    symmetryPlaneSizeRefToothPart.AllFeatureControlSpheresSelected = symmetryPlaneSizeRefToothPart.BaseToothPart.GetMeshData_Int("ChainLockedToothPart").GetValueOrDefault(0) != 0;
                    this.m_symmetryPlaneSizeRefToothPart2.AllFeatureControlSpheresSelected = this.m_symmetryPlaneSizeRefToothPart2.BaseToothPart.GetMeshData_Int("ChainLockedToothPart").GetValueOrDefault(0) != 0;
                }
            }
            GC.KeepAlive(this);
        }

        // JawModeling.SymmetryControl
        [return: MarshalAs(UnmanagedType.U1)]
        public bool TPPartOfFrontSymmetry(ToothPart refToothPart)
        {
            // The result is false for a null part, for a missing first end part or a missing
            // chain, and for a part that is not in the chain.
            if (refToothPart == null)
            {
                return false;
            }
            FeatureToothPart symmetryPlaneSizeRefToothPart = this.m_symmetryPlaneSizeRefToothPart1;
            if (symmetryPlaneSizeRefToothPart == null)
            {
                return false;
            }
            if (symmetryPlaneSizeRefToothPart.FTPJawChain == null)
            {
                GC.KeepAlive(this);
                return false;
            }
            if (this.m_symmetryPlaneSizeRefToothPart1.FTPJawChain.TPsInChain != null && this.m_symmetryPlaneSizeRefToothPart1.FTPJawChain.TPsInChain.Contains(refToothPart))
            {
                if (this.m_symmetryPlaneSizeRefToothPart1.FTPJawChain.FTPsInChain == null)
                {
                    GC.KeepAlive(this);
                    return false;
                }
                // TPsInChain and FTPsInChain are read as parallel lists. A tooth part at index 2
                // is checked through the feature tooth part at index 2, and an index past the end
                // of the feature list gives false.
                int chainIndex = this.m_symmetryPlaneSizeRefToothPart1.FTPJawChain.TPsInChain.IndexOf(refToothPart);
                if (chainIndex != -1 && chainIndex < this.m_symmetryPlaneSizeRefToothPart1.FTPJawChain.FTPsInChain.Count)
                {
                    JawChain fTPJawChain = this.m_symmetryPlaneSizeRefToothPart1.FTPJawChain;
                    FeatureToothPart fTP = this.m_symmetryPlaneSizeRefToothPart1.FTPJawChain.FTPsInChain[chainIndex];
                    bool result = fTPJawChain.FTPIsActingInSymmetry(fTP);
                    GC.KeepAlive(this);
                    return result;
                }
                GC.KeepAlive(this);
                return false;
            }
            else
            {
                GC.KeepAlive(this);
                return false;
            }
        }

        // JawModeling.SymmetryControl
        private void FindSymmetryReferenceToothParts(ReferenceSymmetrySide refSide)
        {
            // The upper jaw searches first, and a complete pinned pair stops the method there.
            // Otherwise the lower jaw searches and can overwrite all six reference fields, because
            // every one of them is passed by ref.
            UpperJaw upperJaw = this.m_UpperJaw;
            if (upperJaw != null && upperJaw.IsJawActive && this.m_UpperJaw.SymmetryApplicable)
            {
                this.m_UpperJaw.FindSymmetryReferenceToothParts(this.m_symmetryType, refSide, ref this.m_symmetryRefToothPartPinned1, ref this.m_symmetryRefToothPartPinned2, ref this.m_symmetryRefToothPartFront1, ref this.m_symmetryRefToothPartFront2, ref this.m_symmetryPlaneSizeRefToothPart1, ref this.m_symmetryPlaneSizeRefToothPart2);
                if (this.m_symmetryRefToothPartPinned1 != null && this.m_symmetryRefToothPartPinned2 != null)
                {
                    return;
                }
            }
            LowerJaw lowerJaw = this.m_LowerJaw;
            if (lowerJaw != null && lowerJaw.IsJawActive && this.m_LowerJaw.SymmetryApplicable)
            {
                this.m_LowerJaw.FindSymmetryReferenceToothParts(this.m_symmetryType, refSide, ref this.m_symmetryRefToothPartPinned1, ref this.m_symmetryRefToothPartPinned2, ref this.m_symmetryRefToothPartFront1, ref this.m_symmetryRefToothPartFront2, ref this.m_symmetryPlaneSizeRefToothPart1, ref this.m_symmetryPlaneSizeRefToothPart2);
                if (this.m_symmetryRefToothPartPinned1 != null && this.m_symmetryRefToothPartPinned2 != null)
                {
                    return;
                }
            }
            // Reached when neither jaw produced both pinned parts. After the notification, the
            // fields keep whatever the jaws last wrote, including nulls.
            DentalGUIHelper.SolverenNotification.Show("No symmetry reference tooth parts could be found for a given symmetry type.\nDefault one will be used.", "Reference symmetry tooth parts.", true);
            GC.KeepAlive(this);
        }

        // JawModeling.SymmetryControl
        private void UpdateSymmetryControls(Vec3 symmetryCenter, Vec3 symmetryNormal, Vec3 viewerObjectSymmetryPlaneStartCenter, Vec3 viewerObjectFrontDir, Vec3 viewerObjectUpDir, double viewerObjectPlaneSize)
        {
            RectangleObject symmetryPlane = this.m_symmetryPlane;
            if (symmetryPlane != null)
            {
                // For example, with size 45 the disc center moves 20.25 along the front direction
                // from the start point, and both axis vectors are 22.5 long. The disc therefore
                // spans from just behind the start to almost one full size ahead of it.
                Vec3 centerShift = viewerObjectFrontDir * viewerObjectPlaneSize * 0.45;
                Vec3 pCenter = viewerObjectSymmetryPlaneStartCenter + centerShift;
                Vec3 pAxisX = viewerObjectFrontDir * viewerObjectPlaneSize * 0.5;
                Vec3 pAxisY = viewerObjectUpDir * viewerObjectPlaneSize * 0.5;
                symmetryPlane.Set(pCenter, pAxisX, pAxisY);
            }
            SphereObject symmetryRefCenterIndicator = this.m_symmetryRefCenterIndicator;
            if (symmetryRefCenterIndicator != null)
            {
                // The sphere follows the plane center, so it stays on the plane wherever the plane
                // moves.
                symmetryRefCenterIndicator.Location = symmetryCenter;
            }
            ArrowObject symmetryRefToothPartEndIndicator = this.m_symmetryRefToothPartEndIndicator1;
            if (symmetryRefToothPartEndIndicator != null)
            {
                // Each arrow starts at the center and ends 4 units along the normal, the first one
                // on the negative side and the second one on the positive side.
                symmetryRefToothPartEndIndicator.Start = symmetryCenter;
                ArrowObject symmetryRefToothPartEndIndicator2 = this.m_symmetryRefToothPartEndIndicator1;
                Vec3 pEnd;
                Vec3 normalOffset = symmetryNormal * 4.0;
                pEnd = symmetryCenter - normalOffset;
                symmetryRefToothPartEndIndicator2.End = pEnd;
            }
            ArrowObject symmetryRefToothPartEndIndicator3 = this.m_symmetryRefToothPartEndIndicator2;
            if (symmetryRefToothPartEndIndicator3 != null)
            {
                symmetryRefToothPartEndIndicator3.Start = symmetryCenter;
                ArrowObject symmetryRefToothPartEndIndicator4 = this.m_symmetryRefToothPartEndIndicator2;
                Vec3 pEnd;
                Vec3 normalOffset = symmetryNormal * 4.0;
                pEnd = symmetryCenter + normalOffset;
                symmetryRefToothPartEndIndicator4.End = pEnd;
            }
            GC.KeepAlive(this);
        }

        // JawModeling.SymmetryControl
        private void _mouseDownSymmetryControlEvent(ViewerMouseEventArgs argsMayBeNull)
        {
            // Null arguments, an empty list of objects under the cursor and right clicks are all
            // ignored. A left or other click on the center sphere toggles pinning.
            if (argsMayBeNull != null && argsMayBeNull.ViewerObject != null)
            {
                if (this.m_controlViewer != null)
                {
                    if (this.m_controlViewer.ObjectsUnderCursorCount == 0)
                    {
                        GC.KeepAlive(this);
                        return;
                    }
                    if (argsMayBeNull.Button == MouseButtons.Right)
                    {
                        GC.KeepAlive(this);
                        return;
                    }
                    // The check uses the topmost object under the cursor, not the object named in
                    // the event, so a click passes through to pinning only when the sphere is on
                    // top.
                    SphereObject sphereObject = this.m_controlViewer.ObjectsUnderCursor[0].obj as SphereObject;
                    if (sphereObject != null && sphereObject == this.m_symmetryRefCenterIndicator)
                    {
                        // The toggle goes through the property, so the marker colors change
                        // together with the pinned state.
                        this.SymmetryPlanePinned = !this.m_SymmetryPlanePinned;
                        return;
                    }
                }
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        // JawModeling.SymmetryControl
        private void _mouseMoveOverSymmetryControlEvent(ViewerMouseEventArgs argsMayBeNull)
        {
            // Hovering over the center sphere enlarges it to 1.3 times its base radius. Any other
            // object, and null arguments, are ignored.
            if (argsMayBeNull != null && argsMayBeNull.ViewerObject != null)
            {
                SphereObject sphereObject = argsMayBeNull.ViewerObject as SphereObject;
                if (sphereObject != null)
                {
                    SphereObject symmetryRefCenterIndicator = this.m_symmetryRefCenterIndicator;
                    if (sphereObject == symmetryRefCenterIndicator)
                    {
                        symmetryRefCenterIndicator.Radius = this.m_symmetryRefCenterSphereRadius * 1.3;
                        GC.KeepAlive(this);
                        return;
                    }
                }
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        // JawModeling.SymmetryControl
        private void _mouseLeaveSymmetryControlEvent(ViewerMouseEventArgs argsMayBeNull)
        {
            // When the cursor leaves the center sphere, its radius goes back to the base value.
            if (argsMayBeNull != null && argsMayBeNull.ViewerObject != null)
            {
                SphereObject sphereObject = argsMayBeNull.ViewerObject as SphereObject;
                if (sphereObject != null)
                {
                    SphereObject symmetryRefCenterIndicator = this.m_symmetryRefCenterIndicator;
                    if (sphereObject == symmetryRefCenterIndicator)
                    {
                        symmetryRefCenterIndicator.Radius = this.m_symmetryRefCenterSphereRadius;
                        GC.KeepAlive(this);
                        return;
                    }
                }
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        // JawModeling.SymmetryControl
        private void ResetControlColors(SymmetryControlColors symmetryControlColors)
        {
            // Each of the three markers gets the same color set: Default uses the symmetry control
            // color, Pinned the selected color, and Unpinned the unselected color. Any other
            // value, or a missing marker, leaves that marker's colors unchanged.
            SphereObject symmetryRefCenterIndicator = this.m_symmetryRefCenterIndicator;
            if (symmetryRefCenterIndicator != null)
            {
                if (symmetryControlColors == SymmetryControlColors.Default)
                {
                    symmetryRefCenterIndicator.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls");
                    this.m_symmetryRefCenterIndicator.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls"));
                }
                else if (symmetryControlColors == SymmetryControlColors.Pinned)
                {
                    symmetryRefCenterIndicator.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainControlSelected");
                    this.m_symmetryRefCenterIndicator.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainControlSelected"));
                }
                else if (symmetryControlColors == SymmetryControlColors.Unpinned)
                {
                    symmetryRefCenterIndicator.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainControlUnselected");
                    this.m_symmetryRefCenterIndicator.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainControlUnselected"));
                }
            }
            // The first arrow gets the same color choice as the sphere.
            ArrowObject symmetryRefToothPartEndIndicator = this.m_symmetryRefToothPartEndIndicator1;
            if (symmetryRefToothPartEndIndicator != null)
            {
                if (symmetryControlColors == SymmetryControlColors.Default)
                {
                    symmetryRefToothPartEndIndicator.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls");
                    this.m_symmetryRefToothPartEndIndicator1.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls"));
                }
                else if (symmetryControlColors == SymmetryControlColors.Pinned)
                {
                    symmetryRefToothPartEndIndicator.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainControlSelected");
                    this.m_symmetryRefToothPartEndIndicator1.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainControlSelected"));
                }
                else if (symmetryControlColors == SymmetryControlColors.Unpinned)
                {
                    symmetryRefToothPartEndIndicator.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainControlUnselected");
                    this.m_symmetryRefToothPartEndIndicator1.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainControlUnselected"));
                }
            }
            // The second arrow is recolored last, so returning early inside its branches skips
            // nothing.
            ArrowObject symmetryRefToothPartEndIndicator2 = this.m_symmetryRefToothPartEndIndicator2;
            if (symmetryRefToothPartEndIndicator2 != null)
            {
                if (symmetryControlColors == SymmetryControlColors.Default)
                {
                    symmetryRefToothPartEndIndicator2.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls");
                    this.m_symmetryRefToothPartEndIndicator2.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls"));
                    return;
                }
                if (symmetryControlColors == SymmetryControlColors.Pinned)
                {
                    symmetryRefToothPartEndIndicator2.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainControlSelected");
                    this.m_symmetryRefToothPartEndIndicator2.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainControlSelected"));
                    return;
                }
                if (symmetryControlColors == SymmetryControlColors.Unpinned)
                {
                    symmetryRefToothPartEndIndicator2.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainControlUnselected");
                    this.m_symmetryRefToothPartEndIndicator2.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainControlUnselected"));
                }
            }
        }
    }
}
