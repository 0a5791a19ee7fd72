/*
 * Builds an interactive symmetry plane editor from four tooth parts per jaw, adds it to the scene
 * and turns the user's drags of that plane into transforms for the on-the-fly freeforming helper.
 * An Init overload checks its tooth lists, calls GetSymmetryPlaneLimits to get a center, an
 * orthonormal base and half-extents, and hands them to CreateSymmetryPlaneWithDecocators, which
 * replaces any earlier editor, places and colors it, and subscribes the edit event handlers. While
 * the user drags, the start handler records the placement, and each rotation or translation step
 * compares the current placement with the previously recorded one and passes the step to the
 * helper set through IATM. The plane's matrix and disk size can be written into tooth-part mesh
 * data and later read back to restore the placement. Dispose unhooks the handlers and disposes the
 * editor.
 */
using System;

using JawModeling;
using HelperOnTheFlyFreeforming;
using System.Drawing;

using DentalConfig;
using DentalData;

using System.Collections.Generic;

using DentalBaseDotNet;


namespace HelperOnTheFlySymmetry
{
    public partial class SymmetryPlaneWithControls : IDisposable
    {  
        /// <summary>
        /// Scene given to the constructor; the new editor is created in it, and it is told to
        /// ignore freeform events when a plane drag starts.
        /// </summary>
        [NonSerialized]
        private Scene m_Scene = null;

        // Symmetry plane for jaw with dedicated route
        private SymmetryForJaw m_forJaw = SymmetryForJaw.None;

        // Flying editor scene object
        private HelperOnTheFlyFreeforming.HelperOnTheFlyFreeforming m_IATM = null;

        // Manipulator tool doing symmetry flight
        private bool m_SymmetryPlaneWithDecocatorsShowControls = false;
        /// <summary>
        /// Placement snapshots taken at drag start and after each step. Matrix4.Zero and Vec3.NaN
        /// mark 'not recorded yet', and the step handler computes no delta while the previous
        /// matrix is still Zero.
        /// </summary>
        private Matrix4 m_startEventRefMat = Matrix4.Zero;
        private Vec3 m_startEventLocation = Vec3.NaN;
        private Matrix4 m_prevEventRefMat = Matrix4.Zero;
        private Vec3 m_prevEventLocation = Vec3.NaN;
        /// <summary>
        /// Cached disk size (x, y) and thickness (z) of the current editor; GetPlaneInfo reads x
        /// and y from here when the placement is saved, and a restore from metadata overwrites x
        /// and y.
        /// </summary>
        private Vec3 m_SymmetryPlaneWidthHeightThickness = new Vec3(0, 0, 0);
        /// <summary>
        /// Stays null until an Init call creates the editor and becomes null again on disposal;
        /// most members do nothing while it is null.
        /// </summary>
        [NonSerialized]
        private SymmetryPlaneEditInterface m_SymmetryPlaneWithDecocators = null;

        /// <summary>
        /// Only stores the scene and jaw; no editor exists until an Init overload succeeds.
        /// </summary>
        public SymmetryPlaneWithControls(Scene scene, SymmetryForJaw forJaw)
        {
            this.m_Scene = scene;
            this.m_forJaw = forJaw;
        }

        public void Dispose()
        {
            // Passing true releases the managed editor; suppressing finalization means the false
            // path is not reached through a finalizer for this object.
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The disposing flag selects between the managed cleanup and the unmanaged cleanup, which
        /// is empty.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // dispose of other managed resources.
                ReleaseManagedResources();
            }
            else
            {
                // free unmanaged resources.
                ReleaseUnmanagedResources();
            }
        }


        /// <summary>
        /// Detaches the editor in a fixed order: unsubscribe the three handlers, take it out of the
        /// viewer, dispose it, then clear the field. A second call finds the field null and does
        /// nothing.
        /// </summary>
        private void ReleaseManagedResources()
        {
            SymmetryPlaneEditInterface spwd = this.m_SymmetryPlaneWithDecocators;
            if (spwd != null)
            {
                // Handlers are removed before disposal so the editor holds no references back into
                // this object afterwards.
                this.m_SymmetryPlaneWithDecocators.EditActionStartEvent -= (_SymmetryPlaneWithDecocatorsTransformationActionStartEvent);
                this.m_SymmetryPlaneWithDecocators.EditActionFinishedEvent -= (_SymmetryPlaneWithDecocatorsTransformationActionFinishedEvent);
                this.m_SymmetryPlaneWithDecocators.EditActionSymmetryRotationStepEvent -= (_SymmetryPlaneWithDecocatorsRotationActionEditStepEvent);

                this.m_SymmetryPlaneWithDecocators.IsAddedToViewer = false;

                // The empty using block only serves to call Dispose on the editor.
                using (SymmetryPlaneEditInterface symmetryPlaneWithDecocators = this.m_SymmetryPlaneWithDecocators)
                {
                }
                this.m_SymmetryPlaneWithDecocators = null;
            }
        }
        private void ReleaseUnmanagedResources()
        {
        }
        
        /// <summary>
        /// Write-only; until a helper is assigned, plane drags still update the recorded placement
        /// but no mirroring is requested.
        /// </summary>
        public HelperOnTheFlyFreeforming.HelperOnTheFlyFreeforming IATM
        {
            set
            {
                this.m_IATM = value;
            }
        }

        /// <summary>
        /// The getter returns the last value that reached an existing editor.
        /// </summary>
        public bool ShowControls
        {
            get
            {
                return this.m_SymmetryPlaneWithDecocatorsShowControls;
            }
            set
            {
                SymmetryPlaneEditInterface spwd = this.m_SymmetryPlaneWithDecocators;
                // With no editor the assignment is dropped, so the getter keeps reporting the
                // previous value.
                if (spwd != null)
                {
                    spwd.Enabled = value;
                    this.m_SymmetryPlaneWithDecocatorsShowControls = value;
                }
            }
        }


        /// <summary>
        /// Builds one plane spanning both jaws: each jaw's four teeth give a center, base and
        /// extents, six points taken from those are boxed, and the box's axes define the plane.
        /// Returns false if either list is not exactly four items or a limit computation fails.
        /// </summary>
        public bool InitSymmetryPlaneWithControls(ref List<ToothPart> symmetryTPsUpperJaw, ref List<ToothPart> symmetryTPsLowerJaw)
        {
            // Exactly four tooth parts are needed per jaw because GetSymmetryPlaneLimits reads
            // indices 0 to 3.
            if ((symmetryTPsUpperJaw == null) || (symmetryTPsUpperJaw.Count != 4))
            {
                return false;
            }
            if ((symmetryTPsLowerJaw == null) || (symmetryTPsLowerJaw.Count != 4))
            {
                return false;
            }

            Vec3 centerPUpper = Vec3.Zero;
            Vec3 upVUpper = Vec3.Zero;
            Vec3 rigthVUpper = Vec3.Zero;
            Vec3 frontVUpper = Vec3.Zero;
            double upV_heightUpper = 0;
            double frontV_heightUpper = 0;
            // Fills the upper-jaw center, up, right and front directions and the two half-extents
            // through the ref parameters.
            if (!GetSymmetryPlaneLimits(ref symmetryTPsUpperJaw, ref centerPUpper, ref upVUpper, ref rigthVUpper, ref frontVUpper, ref upV_heightUpper, ref frontV_heightUpper))
            {
                return false;
            }

            Vec3 centerPLower = Vec3.Zero;
            Vec3 upVLower = Vec3.Zero;
            Vec3 rigthVLower = Vec3.Zero;
            Vec3 frontVLower = Vec3.Zero;
            double upV_heightLower = 0;
            double frontV_heightLower = 0;
            if (!GetSymmetryPlaneLimits(ref symmetryTPsLowerJaw, ref centerPLower, ref upVLower, ref rigthVLower, ref frontVLower, ref upV_heightLower, ref frontV_heightLower))
            {
                return false;
            }

            // Upper and lower scene parameters
            Vec3 upVLower_Measured = upVLower;
            // Half of the lower up vector minus the upper up vector; it and the averaged front
            // direction are the second and third arguments of the OBox3 built from the six points
            // below.
            Vec3 centerPLowerShifted = (-upVUpper + upVLower_Measured) * 0.5;
            Vec3 frontVUpperLowerAvg = (frontVUpper + frontVLower) * 0.5;

            // Determine the rectangle of the plane
            List<Vec3> boxPoints = new List<Vec3>();

            // First point lies below the upper center along its up vector: center (0,0,10), up
            // (0,0,1) and height 3 give (0,0,7). The lower jaw gets the same treatment, then each
            // jaw adds its center plus and minus its scaled front vector.
            Vec3 normVectorMinus = upVUpper * upV_heightUpper;

            Vec3 usP1Keep = centerPUpper - normVectorMinus;
            boxPoints.Add(usP1Keep);

            Vec3 normVectorMinusLower = upVLower * upV_heightLower;
            Vec3 lsP1Keep = centerPLower - normVectorMinusLower;
            boxPoints.Add(lsP1Keep);

            Vec3 normVectorBackward = frontVUpper * frontV_heightUpper;
            Vec3 usP2Keep = centerPUpper + normVectorBackward;
            boxPoints.Add(usP2Keep);
            
            Vec3 usP3Keep = centerPUpper - normVectorBackward;
            boxPoints.Add(usP3Keep);

            Vec3 normVectorForward = frontVLower * frontV_heightLower;
            Vec3 lsP2Keep = centerPLower + normVectorForward;
            boxPoints.Add(lsP2Keep);
            
            Vec3 lsP3Keep = centerPLower - normVectorForward;
            boxPoints.Add(lsP3Keep);


            // The oriented box over all six points yields the axes and center used for the shared
            // plane.
            OBox3 bboxes = new OBox3(boxPoints, centerPLowerShifted, frontVUpperLowerAvg);

            // Determine the ortho normal base
            Vec3 normVectorSide = bboxes.GetAxis(2);
            // Box axis 2 gives the direction, and its length is also used as the plane's height
            // below; axis 0 likewise supplies the up direction and the width.
            Vec3 normal = normVectorSide.GetNormalized();

            Vec3 axisDirectionUp = bboxes.GetAxis(0);
            Vec3 up = axisDirectionUp.GetNormalized();

            // Determine the cener of the plane
            Vec3 location = bboxes.Center;

            Vec3 normVectorSide2 = bboxes.GetAxis(2);
            double height = normVectorSide2.GetLength();

            Vec3 axisDirectionUp2 = bboxes.GetAxis(0);
            double width = axisDirectionUp2.GetLength();

            // Construct the in-plane direction of the symmetry plane
            Vec3 vpos2m = normal.Cross(up);
            // Cross product of the axis-2 and axis-0 directions, perpendicular to both, used as
            // the plane normal.
            Vec3 vpos2 = vpos2m.GetNormalized();
            
            double upScaleFactor = DentalData.Config.ApplicationSettings.IATM_Symmetry_SymmetryPlaneUpScaleFactor;
            // Extents are doubled and scaled by the configured factor, with width and height taken
            // from axes 2 and 0 in that order: height 4, width 6 and factor 1.2 give (9.6, 14.4,
            // 0.1).
            Vec3 widthHeightThickness = new Vec3(height * 2 * upScaleFactor, width * 2 * upScaleFactor, 0.1);

            // Box axis 2 becomes the plane's up vector and the cross product its normal; the plane
            // is always created for both jaws, whatever jaw the constructor received.
            Vec3 planeUp = normal.GetNormalized();
            Vec3 planeNormal = vpos2.GetNormalized();

            // Create and init symmetry plane and set visibility per default
            CreateSymmetryPlaneWithDecocators(ref location, ref planeUp, ref planeNormal, ref widthHeightThickness, SymmetryForJaw.Both);
            GC.KeepAlive(this);
            return true;
        }


        /// <summary>
        /// Single-jaw variant: the limits of four teeth directly give the center, base and size,
        /// and the plane is created for the jaw stored in the constructor.
        /// </summary>
        public bool InitSymmetryPlaneWithControls(ref List<ToothPart> symmetryTPs)
        {
            // Same four-item requirement as GetSymmetryPlaneLimits.
            if ((symmetryTPs == null) || (symmetryTPs.Count != 4))
            {
                return false;
            }

            Vec3 centerP = Vec3.Zero;
            Vec3 upV = Vec3.Zero;
            Vec3 rigthV = Vec3.Zero;
            Vec3 frontV = Vec3.Zero;
            double upV_height = 0;
            double frontV_height = 0;
            if (!GetSymmetryPlaneLimits(ref symmetryTPs, ref centerP, ref upV, ref rigthV, ref frontV, ref upV_height, ref frontV_height))
            {
                return false;
            }

            // Determine the rectangle of the plane
            double upScaleFactor = DentalData.Config.ApplicationSettings.IATM_Symmetry_SymmetryPlaneUpScaleFactor;
            // Half-extents are doubled and scaled: upV_height 5, frontV_height 12 and factor 1
            // give (10, 24, 0.1), with thickness fixed at 0.1.
            Vec3 widthHeightThickness = new Vec3(upV_height * 2 * upScaleFactor, frontV_height * 2 * upScaleFactor, 0.1);

            SymmetryForJaw forJaw = this.m_forJaw;
            // Determine the ortho normal base
            Vec3 normal = rigthV.GetNormalized();
            // The right vector serves as the plane normal, so the plane contains the up and front
            // directions.
            Vec3 up = upV.GetNormalized();
          
            // Create and init symmetry plane and set visibility per default
            CreateSymmetryPlaneWithDecocators(ref centerP, ref up, ref normal,
                                              ref widthHeightThickness, forJaw);
            return true;
        }


        /// <summary>
        /// Writes the editor's current world matrix and cached disk size into both tooth parts
        /// under the same keys; does nothing unless the editor and both parts exist.
        /// </summary>
        public void SaveReferenceSymmetryPlaneMetaData(ToothPart metaDataTP1, ToothPart metaDataTP2)
        {
            SymmetryPlaneEditInterface spwd = this.m_SymmetryPlaneWithDecocators;
            if ((spwd != null) && (metaDataTP1 != null) && (metaDataTP2 != null))
            {
                Matrix4 trMat = spwd.MatrixToWorld;
                Vec3 planeLocation = Vec3.NaN;
                Vec3 planeUp = Vec3.NaN;
                Vec3 planeNormal = Vec3.NaN;
                double diskDimensionX = Double.NaN;
                double diskDimensionY = Double.NaN;
                // Only location and disk dimensions are filled on success; the up and normal
                // values stay NaN.
                GetPlaneInfo(ref planeLocation, ref planeUp, ref planeNormal, ref diskDimensionX, ref diskDimensionY);

                // Both parts receive identical data, so either can later be passed to
                // UpdatePlanePlacementFromMetaData.
                SaveSymmetryPlaneMetaData(metaDataTP1, ref trMat, planeLocation, planeUp, planeNormal, diskDimensionX, diskDimensionY);
                SaveSymmetryPlaneMetaData(metaDataTP2, ref trMat, planeLocation, planeUp, planeNormal, diskDimensionX, diskDimensionY);
            }
        }

        /// <summary>
        /// Restores a placement saved by SaveReferenceSymmetryPlaneMetaData: resets the editor
        /// transform, applies the stored matrix and restores the disk size.
        /// </summary>
        public void UpdatePlanePlacementFromMetaData(ToothPart metaDataTP)
        {
            if ((this.m_SymmetryPlaneWithDecocators != null) && (metaDataTP != null))
            {
                // Missing entries fall back to Zero or NaN, which the next check treats as 'no
                // saved placement'.
                Matrix4 trMat_ = metaDataTP.GetMeshData_Matrix4(@"OnTheFlySymmetry_PlaneTransform") ?? Matrix4.Zero;
                double diskDimensionX_ = metaDataTP.GetMeshData_Double(@"OnTheFlySymmetry_DiskDimensionX") ?? Double.NaN;
                double diskDimensionY_ = metaDataTP.GetMeshData_Double(@"OnTheFlySymmetry_DiskDimensionY") ?? Double.NaN;
                // If the matrix or either dimension is missing, the editor is left exactly as it
                // was.
                if ((trMat_ == Matrix4.Zero) || Double.IsNaN(diskDimensionX_) || Double.IsNaN(diskDimensionY_))
                {
                    return;
                }

                // Save inverse current plane location
                SymmetryPlaneEditInterface sPWDcurr = this.m_SymmetryPlaneWithDecocators;

                // Revert old translation state to zero
                Matrix4 revertMat = this.m_SymmetryPlaneWithDecocators.MatrixToWorld.Inverse();
                // A matrix times its own inverse, so the editor transform is reset to identity
                // before the stored one is applied.
                Matrix4 revertOld = this.m_SymmetryPlaneWithDecocators.MatrixToWorld * revertMat;

                sPWDcurr.MatrixToWorld = revertOld;

                // Do translation to new
                SymmetryPlaneEditInterface sPWDnew = this.m_SymmetryPlaneWithDecocators;
                // After the reset this is identity times the stored matrix, so the editor ends up
                // with the saved transform.
                Matrix4 doTransformMat = this.m_SymmetryPlaneWithDecocators.MatrixToWorld * trMat_;
                sPWDnew.MatrixToWorld = doTransformMat;

                // Do set the controllers
                this.m_SymmetryPlaneWithDecocators.DiskDimensions = new Vec3(diskDimensionX_, diskDimensionY_, 0);
                // Keeps the cache in step with the restored size so a later save writes these
                // dimensions; the thickness is kept.
                this.m_SymmetryPlaneWidthHeightThickness = new Vec3(diskDimensionX_, diskDimensionY_, this.m_SymmetryPlaneWidthHeightThickness.z);

                GC.KeepAlive(this);
            }
        }
        
        /// <summary>
        /// Forwards the opacity to the editor; expects an Init call to have created it, as the
        /// field is used directly.
        /// </summary>
        public void SetOccludedControlsOpacity(float opacity)
        {
            this.m_SymmetryPlaneWithDecocators.SetOccludedControlsOpacity(opacity);
            GC.KeepAlive(this);
        }


        // Get symmetry plane extension from the bounding boxes of the four teeth
        private bool GetSymmetryPlaneLimits(ref List<ToothPart> symmetryTPs,
            ref Vec3 centerP, ref Vec3 upV, ref Vec3 rigthV, ref Vec3 frontV, ref double upV_height, ref double frontV_height)
        {
            // List order matters: items 1 and 2 set the shared side direction and give the boxes
            // bbB1 and bbB2 for the forward end, items 0 and 3 give bbB3 and bbB4 for the back
            // end. Results come back through the ref parameters; false is returned only for a bad
            // list.
            if ((symmetryTPs == null) || (symmetryTPs.Count != 4))
            {
                return false;
            }
            ToothPart tP1 = symmetryTPs[0];
            ToothPart tP2 = symmetryTPs[1];
            ToothPart tP3 = symmetryTPs[2];
            ToothPart tP4 = symmetryTPs[3];

            // Get Directions
            Vec3 occDir1 = ((tP2.GetMeshData_Direction(@"OcclusalDirection", true)) ?? tP2.AxisOcclusal).GetNormalized();
            // Each direction comes from stored mesh data when present, otherwise from the tooth's
            // own axis, and is normalized.
            Vec3 mesDir1 = ((tP2.GetMeshData_Direction(@"MesialDirection", true)) ?? tP2.AxisMesial).GetNormalized();
            Vec3 vbucD1 = tP2.Tooth.CalculateAxisBuccal(mesDir1, occDir1);
            
            Vec3 occDir2 = ((tP3.GetMeshData_Direction(@"OcclusalDirection", true)) ?? tP3.AxisOcclusal).GetNormalized();
            Vec3 mesDir2 = ((tP3.GetMeshData_Direction(@"MesialDirection", true)) ?? tP3.AxisMesial).GetNormalized();
            Vec3 vbucD2 = tP3.Tooth.CalculateAxisBuccal(mesDir2, occDir2);

            // Normalized sum of the buccal axes of items 1 and 2; every box below is aligned to
            // it.
            Vec3 mesDirsAvg = (vbucD1 + vbucD2).GetNormalized();

            // Get Direction perpendicular to left of jaw 1
            Vec3 perpD1 = occDir1.Cross(mesDirsAvg);
            // Crossing twice keeps the part of mesDirsAvg perpendicular to the occlusal direction:
            // occlusal (0,0,1) and average (1,0,1) give perp (0,1,0) and then (1,0,0).
            Vec3 mesDir1_mod = perpD1.Cross(occDir1).GetNormalized();

            // Get Bounding box tooth 1
            OBox3 bbB1 = tP2.GetBoundingBoxO_XY(occDir1, mesDir1_mod, FeatureLabel.AllLabels, 
                            FeatureLabel.NO_Label);

            // Get Direction perpendicular to left of jaw 2
            Vec3 perpD2 = occDir2.Cross(mesDirsAvg);
            Vec3 mesDir2_mod = perpD2.Cross(occDir2).GetNormalized();

            // Get Bounding box tooth 2
            OBox3 bbB2 = tP3.GetBoundingBoxO_XY(occDir2, mesDir2_mod, FeatureLabel.AllLabels, 
                            FeatureLabel.NO_Label);

            // Get Directions
            Vec3 occDir3 = ((tP1.GetMeshData_Direction(@"OcclusalDirection", true)) ?? tP1.AxisOcclusal).GetNormalized();
         
            // Get Direction perpendicular to left of jaw 3
            Vec3 perpD3 = occDir3.Cross(mesDirsAvg);
            Vec3 mesDir3_mod = perpD3.Cross(occDir3).GetNormalized();

            // Get Bounding box tooth 3
            OBox3 bbB3 = tP1.GetBoundingBoxO_XY(occDir3, mesDir3_mod, FeatureLabel.AllLabels, 
                            FeatureLabel.NO_Label);

            // Items 0 and 3 only need their occlusal direction; the side direction is the shared
            // average.
            Vec3 occDir4 = ((tP4.GetMeshData_Direction(@"OcclusalDirection", true)) ?? tP4.AxisOcclusal).GetNormalized();

            // Get Direction perpendicular to left of jaw 4
            Vec3 perpD4 = occDir4.Cross(mesDirsAvg);
            Vec3 mesDir4_mod = perpD4.Cross(occDir4).GetNormalized();

            // Get Bounding box tooth 4
            OBox3 bbB4 = tP4.GetBoundingBoxO_XY(occDir4, mesDir4_mod, FeatureLabel.AllLabels, 
                            FeatureLabel.NO_Label);

            // 1) Determine the UpVector of the symmetry plane
            Vec3 normVectorTop2 = occDir1;
            Vec3 normVectorBottom2 = occDir2;
            Vec3 normVectorTop = occDir3;
            Vec3 normVectorBottom = occDir4;

            Vec3 midPTop_up = normVectorBottom2;
            Vec3 midPTop_up2 = normVectorTop2;
            Vec3 midPBottom_up = normVectorTop;
            Vec3 midPBottom_up2 = normVectorBottom;

            // Up vector is the mean of the four occlusal directions, normalized next.
            Vec3 addUpVector = (midPBottom_up + midPBottom_up2 + midPTop_up2 + midPTop_up) * 0.25;
            
            upV = addUpVector;
            upV.Normalize();

            // 1) Determine the length of the symmetry plane upVector
            Vec3 normVectorTopHeight = bbB3.GetAxis(2);
            Vec3 normVectorTopHeight2 = bbB2.GetAxis(2);
            Vec3 normVectorBottomHeight = bbB4.GetAxis(2);
            Vec3 normVectorBottomHeight2 = bbB1.GetAxis(2);

            double uPupperBottomHeight = normVectorBottomHeight.GetLength() + normVectorTopHeight.GetLength();
            double uPupperBottomHeight2 = normVectorBottomHeight2.GetLength() + uPupperBottomHeight;

            // Quarter of the summed axis-2 lengths of the four boxes: lengths 2, 3, 4 and 3 give
            // 12 / 4 = 3.
            upV_height = (normVectorTopHeight2.GetLength() + uPupperBottomHeight2) * 0.25;
            
            // 2) Determine the forward point of the symmetry plane
            Vec3 normVectorForwardSide1Height = bbB2.GetAxis(1);
            Vec3 normVectorForwardSide1 = mesDirsAvg * normVectorForwardSide1Height.GetLength();
            Vec3 centerForward1 = bbB2.Center;

            Vec3 normVectorForwardSide2Height = bbB1.GetAxis(1);
            Vec3 normVectorForwardSide2 = mesDirsAvg * normVectorForwardSide2Height.GetLength();
            // Midpoint of the two forward box centers, pushed along mesDirsAvg by the mean of
            // their axis-1 lengths.
            Vec3 posForwardTop = (bbB1.Center + normVectorForwardSide2 + centerForward1 + normVectorForwardSide1) * 0.5;

            // 2) Determine the backward point of the symmetry plane
            Vec3 normVectorBackSide2Height = bbB4.GetAxis(1);
            Vec3 normVectorBackSide2 = mesDirsAvg * normVectorBackSide2Height.GetLength();
            Vec3 centerBack2 = bbB4.Center;

            Vec3 normVectorBackSide1Height = bbB3.GetAxis(1);
            Vec3 normVectorBackSide1 = mesDirsAvg * normVectorBackSide1Height.GetLength();
            // Back point is built the same way from the other two boxes but pushed against
            // mesDirsAvg.
            Vec3 posBackBottom = (bbB3.Center - normVectorBackSide1 + centerBack2 - normVectorBackSide2) * 0.5;

            Vec3 backV1 = (posForwardTop - posBackBottom) * 0.5;
            frontV = backV1;
            // Half the distance between the forward and back points: forward (10,0,0) and back
            // (-6,0,0) give frontV (8,0,0) and height 8, measured before frontV is squared up
            // below.
            frontV_height = frontV.Length;

            // 3) Determine the rightVector of the symmetry plane
            Vec3 vpos1n = upV.GetNormalized();
            Vec3 vsivoe = frontV.GetNormalized();
            // Up crossed with front gives the right vector.
            Vec3 vpos2n = vpos1n.Cross(vsivoe);

            Vec3 rigthV1 = vpos2n.GetNormalized();

            rigthV = rigthV1;

            Vec3 vpos2 = upV.GetNormalized();
            // Front is recomputed as right crossed with up, which removes any part along up, so
            // up, right and front form an orthonormal base.
            Vec3 vpos3 = rigthV.Cross(vpos2);
            Vec3 frontV1 = vpos3.GetNormalized();

            frontV = frontV1;
              
            // Center P of plane:  start and end of symmetry plane
            Vec3 averagePoint = (posForwardTop + posBackBottom) * 0.5;
            // Midpoint of the forward and back points; the example above gives (2,0,0).
            centerP = averagePoint;

            GC.KeepAlive(this);
            return true;
        }


        /// <summary>
        /// Replaces any existing editor with a new one oriented by up and normal, placed at
        /// location, sized by widthHeightThickness, colored and named for the jaw, then shown with
        /// its edit handlers attached.
        /// </summary>
        private bool CreateSymmetryPlaneWithDecocators(ref Vec3 location, ref Vec3 up, ref Vec3 normal, ref Vec3 widthHeightThickness, SymmetryForJaw forJaw)
        {
            String title;

            // Remove existing symmetry plane editors
            if (this.m_SymmetryPlaneWithDecocators != null)
            {
                // The old editor is taken out of the viewer and disposed before the field is
                // reused.
                this.m_SymmetryPlaneWithDecocators.IsAddedToViewer = false;

                using (SymmetryPlaneEditInterface symmetryPlaneWithDecocators = this.m_SymmetryPlaneWithDecocators)
                {
                }
                this.m_SymmetryPlaneWithDecocators = null;
            }

            // Add symmetry editor to scene
            this.m_SymmetryPlaneWithDecocators = CreateSymmetryPlaneEditInterface(ref location, ref up, ref normal);
            if (this.m_SymmetryPlaneWithDecocators == null)
            {
                return false;
            }

            SymmetryPlaneEditInterface spwd = this.m_SymmetryPlaneWithDecocators;
            if (spwd != null)
            {
                Matrix4 oldMat = spwd.MatrixToWorld; 
                
                Vec3 posBase1 = Vec3.Zero;
                Vec3 normBase1 = normal.GetNormalized();
                Vec3 normBase2 = normal.GetNormalized();
                Vec3 updirBase = up.GetNormalized();
                Vec3 binormBase = normBase2.Cross(updirBase);
                Vec3 upiedBase = binormBase.GetNormalized();
                // Rotation whose axes are up, the normalized cross of normal and up, and normal,
                // with zero origin; position is set separately through Location.
                Matrix4 trMatBase = Matrix4.TransformationToCoordinateSystem(up.GetNormalized(), upiedBase, normBase1, posBase1);

                Matrix4 centerInvMat = this.m_SymmetryPlaneWithDecocators.MatrixToWorld.Inverse();
                Matrix4 centerForBaseMat = centerInvMat * trMatBase * oldMat;
                // The leading matrix and its inverse cancel, so the result equals trMatBase times
                // the editor's initial matrix.
                Matrix4 resultMat = this.m_SymmetryPlaneWithDecocators.MatrixToWorld * centerForBaseMat;
                spwd.MatrixToWorld = resultMat;

                this.m_SymmetryPlaneWithDecocators.Location = location;
                this.m_SymmetryPlaneWithDecocators.DiskDimensions = widthHeightThickness; 
                // Cached so later saves write the size this editor was created with.
                this.m_SymmetryPlaneWidthHeightThickness = widthHeightThickness;

                // Interactor to lower jaw has to be colored in another color
                if (forJaw == SymmetryForJaw.Lower)
                {
                    // Only the lower jaw gets its own colors, read from configuration with
                    // built-in defaults; other jaws keep the editor's colors.
                    SymmetryPlaneEditInterface.ColorConfig symmetryPlaneColor = this.m_SymmetryPlaneWithDecocators.Colors;
                    
                    symmetryPlaneColor.disk = 
                        DentalData.Config.ColorParams.GetColor(@"ToothSymmetryPlaneEditObjectLower.Disk", Color.FromArgb(160, 128, 0, 0));
                    symmetryPlaneColor.rim = 
                        DentalData.Config.ColorParams.GetColor(@"ToothSymmetryPlaneEditObjectLower.Rim", Color.Red);

                    symmetryPlaneColor.circleX = 
                        DentalData.Config.ColorParams.GetColor(@"ToothSymmetryPlaneEditObjectLower.CircleX", Color.MediumBlue);
                    symmetryPlaneColor.rotSphereX = 
                        DentalData.Config.ColorParams.GetColor(@"ToothSymmetryPlaneEditObjectLower.RotSphereX", Color.LightBlue);
                    symmetryPlaneColor.rotArrowX =
                        DentalData.Config.ColorParams.GetColor(@"ToothSymmetryPlaneEditObjectLower.RotArrowX", Color.MediumBlue);

                    symmetryPlaneColor.circleY = 
                        DentalData.Config.ColorParams.GetColor(@"ToothSymmetryPlaneEditObjectLower.CircleY", Color.Magenta);
                    symmetryPlaneColor.rotSphereY = 
                        DentalData.Config.ColorParams.GetColor(@"ToothSymmetryPlaneEditObjectLower.RotSphereY", Color.LightBlue);
                    symmetryPlaneColor.rotArrowY = 
                        DentalData.Config.ColorParams.GetColor(@"ToothSymmetryPlaneEditObjectLower.RotArrowY", Color.Magenta);

                    symmetryPlaneColor.movementArrows = 
                        DentalData.Config.ColorParams.GetColor(@"ToothSymmetryPlaneEditObjectLower.MovementArrows", Color.Lime);
                    
                    this.m_SymmetryPlaneWithDecocators.Colors = symmetryPlaneColor;
                }

                // Goes through the property, which records the flag because the editor now exists.
                this.ShowControls = true; // Show the new symmetry editor

                title = "";
                // Title stays empty for any jaw value other than Upper, Lower or Both, leaving the
                // name as the translated prefix plus a space.
                if (forJaw == SymmetryForJaw.Upper)
                {
                    string buJa = @"OnTheFlySymmetry.UpperJaw"; title = ConfigBase.Translation[buJa];
                }
                else if (forJaw == SymmetryForJaw.Lower)
                {
                    string buJa = @"OnTheFlySymmetry.LowerJaw"; title = ConfigBase.Translation[buJa];
                }
                else if (forJaw == SymmetryForJaw.Both)
                {
                    string buJa = @"OnTheFlySymmetry.BothJaws"; title = ConfigBase.Translation[buJa];
                }

                string blaP = @" "; String uiStringSymPlane = @"JawModelingProcessor.ToothSymmetryPlaneEditObject";
                string pre = ConfigBase.Translation[uiStringSymPlane] + blaP + title;

                // Set display properties
                this.m_SymmetryPlaneWithDecocators.VisibilityGroupName = "";
                this.m_SymmetryPlaneWithDecocators.NameShort = pre;

                // The editor joins the viewer only after transform, size, colors and name are set.
                this.m_SymmetryPlaneWithDecocators.IsAddedToViewer = true;
                this.m_SymmetryPlaneWithDecocators.Visible = true;

                // Removing before adding keeps at most one subscription per handler; removing a
                // handler that is not attached does nothing.
                this.m_SymmetryPlaneWithDecocators.EditActionStartEvent -= (_SymmetryPlaneWithDecocatorsTransformationActionStartEvent);
                this.m_SymmetryPlaneWithDecocators.EditActionStartEvent +=
                    new EditActionEventHandler(_SymmetryPlaneWithDecocatorsTransformationActionStartEvent);

                this.m_SymmetryPlaneWithDecocators.EditActionFinishedEvent -= (_SymmetryPlaneWithDecocatorsTransformationActionFinishedEvent);
                this.m_SymmetryPlaneWithDecocators.EditActionFinishedEvent +=
                    new EditActionEventHandler(_SymmetryPlaneWithDecocatorsTransformationActionFinishedEvent);

                this.m_SymmetryPlaneWithDecocators.EditActionSymmetryRotationStepEvent -= (_SymmetryPlaneWithDecocatorsRotationActionEditStepEvent);
                this.m_SymmetryPlaneWithDecocators.EditActionSymmetryRotationStepEvent +=
                    new SymmetryPlaneEditInterface.SymmetryEditStepDelegate(_SymmetryPlaneWithDecocatorsRotationActionEditStepEvent);
                
            }
            GC.KeepAlive(this);
            return true;
        }
     

        /// <summary>
        /// At drag start, stores the placement as both start and previous snapshot, so the first
        /// step measures from here, and marks the scene and helper to ignore the mouse-up that ends
        /// this drag.
        /// </summary>
        private void _SymmetryPlaneWithDecocatorsTransformationActionStartEvent(BasicEditInterface sender)
        {
            SymmetryPlaneEditInterface spwd = this.m_SymmetryPlaneWithDecocators;
            if (spwd != null)
            {
                // Remember the placement before the transformation
                m_startEventRefMat = this.m_SymmetryPlaneWithDecocators.MatrixToWorld;
                m_startEventLocation = this.m_SymmetryPlaneWithDecocators.Location;
                this.m_prevEventRefMat = m_SymmetryPlaneWithDecocators.MatrixToWorld;
                this.m_prevEventLocation = m_SymmetryPlaneWithDecocators.Location;

                Scene scene = this.m_Scene;
                if (scene != null)
                {
                    // Freeform input is suppressed until the next mouse-up so the drag is not also
                    // taken as a freeform edit.
                    scene.FreeformSetIgnoreEventsUntilNextMouseUp();
                }
                HelperOnTheFlyFreeforming.HelperOnTheFlyFreeforming ift = this.m_IATM;
                if (ift != null)
                {
                    ift.OnTheFlySymmetry_AtPlaneAction_AvoidAnyMouseUpReaction = true;
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Handles each rotation or translation step: builds a transform from the previous and
        /// current placement, hands it to the helper for mirroring, then stores the current
        /// placement as the new previous one.
        /// </summary>
        private void _SymmetryPlaneWithDecocatorsRotationActionEditStepEvent(SymmetryPlaneEditInterface sender, SymmetryPlaneEditInterface.InteractionType type, int rotationMode)
        {

            if (this.m_SymmetryPlaneWithDecocators != null)
            {
                if ((type == SymmetryPlaneEditInterface.InteractionType.Rotation) ||
                     (type == SymmetryPlaneEditInterface.InteractionType.Translation))
                {
                    Matrix4 transform = Matrix4.Identity;
                    // For translations and rotation modes 1 and -1 the transform is derived; for
                    // other rotation modes identity is passed on.
                    if ((type == SymmetryPlaneEditInterface.InteractionType.Translation) ||
                        (rotationMode == 1) || (rotationMode == -1))
                    {
                        // Without a recorded previous matrix the step stays identity.
                        if ((this.m_prevEventRefMat != Matrix4.Zero) && (this.m_prevEventLocation != Vec3.NaN))
                        {
                            Matrix4 matRN3o = this.m_prevEventRefMat;

                            // X and Z axes of the previous matrix, normalized, define its frame
                            // together with the previous location.
                            Vec3 matRNZAxis = matRN3o.MultDirMatrix(Vec3.AxisZ);
                            Vec3 matRNZAxisN = matRNZAxis.GetNormalized();

                            Vec3 matRNXAxis = matRN3o.MultDirMatrix(Vec3.AxisX);
                            Vec3 matRNXAxisN = matRNXAxis.GetNormalized();

                            matRN3o.Mult(Vec3.Zero);
                            
                            Matrix4 matRN3n = Matrix4.TransformationFromCoordinateSystem(matRNXAxisN, Vec3.Zero, matRNZAxisN, 
                                this.m_prevEventLocation);

                            // Orthonormalizing the 3x3 part removes scale and skew picked up from
                            // the editor matrix.
                            Matrix4 matRN3 = matRN3n.GetOrthonormalized3(false);

                            Matrix4 matRA3m = this.m_SymmetryPlaneWithDecocators.MatrixToWorld;
                            Vec3 matRAZAxis = matRA3m.MultDirMatrix(Vec3.AxisZ);
                            Vec3 matRAZAxisN = matRAZAxis.GetNormalized();

                            Matrix4 matRA3xm = this.m_SymmetryPlaneWithDecocators.MatrixToWorld;
                            Vec3 matRAXAxis = matRA3xm.MultDirMatrix(Vec3.AxisX);
                            Vec3 matRAXAxisN = matRAXAxis.GetNormalized();

                            Matrix4 matRA3p = this.m_SymmetryPlaneWithDecocators.MatrixToWorld;
                            Vec3 matRAP = Vec3.Zero;
                            matRA3p.Mult(matRAP);
                            Vec3 matRALoc = this.m_SymmetryPlaneWithDecocators.Location;

                            // Same frame built from the current matrix and location, using
                            // TransformationToCoordinateSystem instead.
                            Matrix4 matRA3n = Matrix4.TransformationToCoordinateSystem(matRAXAxisN, Vec3.Zero,
                                matRAZAxisN, matRALoc);

                            Matrix4 matRA3 = matRA3n.GetOrthonormalized3(false);

                            // Product of the previous-frame and current-frame matrices, handed on
                            // as this step's transform.
                            Matrix4 trans3 = matRN3 * matRA3;


                            transform = trans3;
                        }
                    }

                    HelperOnTheFlyFreeforming.HelperOnTheFlyFreeforming ift = this.m_IATM;
                    if (ift != null)
                    {
                        // The helper mirrors according to this transform for the jaw stored in the
                        // constructor.
                        ift.MirrorAccordingToTransformationMatrix(m_forJaw, ref transform);
                    }

                    // Save the current situation for later on
                    Matrix4 matL3m = this.m_SymmetryPlaneWithDecocators.MatrixToWorld;
                    // Updating the snapshot after every step means each step only covers movement
                    // since the previous one.
                    this.m_prevEventRefMat = matL3m;

                    this.m_prevEventLocation = this.m_SymmetryPlaneWithDecocators.Location;
                }

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Creates the editor in the scene, out of the viewer and disabled, so the caller can
        /// configure it before it raises events; location, up and normal are not used here.
        /// </summary>
        private SymmetryPlaneEditInterface CreateSymmetryPlaneEditInterface(ref Vec3 location, ref Vec3 up, ref Vec3 normal)
        {
            SymmetryPlaneEditInterface centerCoordinateSystems =
              new SymmetryPlaneEditInterface(this.m_Scene, 10, 10);

            // Disable, so that we can modify some values before everyone gets flooded with events.
            centerCoordinateSystems.IsAddedToViewer = false;
            centerCoordinateSystems.Enabled = false;

            // Size and offset of the rotation handles, relative to the editor's own units.
            centerCoordinateSystems.RotationControlArrowOffset = 0.8;
            centerCoordinateSystems.RotationControlSphereRadius = 0.6;
            centerCoordinateSystems.RotationControlArrowSize = 1;

            GC.KeepAlive(this);

            return centerCoordinateSystems;
        }


        /// <summary>
        /// Returns false and NaN outputs when no editor exists; otherwise the location comes from
        /// the editor and the dimensions from the cached size.
        /// </summary>
        private Boolean GetPlaneInfo(ref Vec3 planeLocation, ref Vec3 planeUp, ref Vec3 planeNormal, ref Double diskDimensionX, ref Double diskDimensionY)
        {
            if (this.m_SymmetryPlaneWithDecocators == null)
            {
                planeLocation = Vec3.NaN;
                planeUp = Vec3.NaN;
                planeNormal = Vec3.NaN;
                diskDimensionX = Double.NaN;
                diskDimensionY = Double.NaN;
                return false;
            }

            planeLocation = this.m_SymmetryPlaneWithDecocators.Location;

            // Taken from the size stored when the editor was created or last restored.
            diskDimensionX = this.m_SymmetryPlaneWidthHeightThickness.x;
            diskDimensionY = this.m_SymmetryPlaneWidthHeightThickness.y;
            return true;
        }


        /// <summary>
        /// Writes the matrix and both disk dimensions under the keys
        /// UpdatePlanePlacementFromMetaData reads; location, up and normal are accepted but not
        /// stored.
        /// </summary>
        private void SaveSymmetryPlaneMetaData(ToothPart metaDataTP, ref Matrix4 trMat,  Vec3 planeLocation,
                                            Vec3 planeUp, Vec3 planeNormal, Double diskDimensionX, Double diskDimensionY)
        {
            if (metaDataTP != null)
            {
                // Key names must match those read in UpdatePlanePlacementFromMetaData, or a
                // restore finds nothing and leaves the plane unchanged.
                metaDataTP.SetMeshData_Matrix4(@"OnTheFlySymmetry_PlaneTransform", trMat);
                metaDataTP.SetMeshData_Double(@"OnTheFlySymmetry_DiskDimensionX", diskDimensionX);
                metaDataTP.SetMeshData_Double(@"OnTheFlySymmetry_DiskDimensionY", diskDimensionY);

                GC.KeepAlive(this);
                return;
            }
        }
    }
}
