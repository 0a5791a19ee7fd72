/*
 * Lets the user draw margin spline curves on a jaw scene for the surgical guide top part, stores
 * those curves as mesh metadata on guide parts, and sets up a reduction profile controller.
 * PrepareAction gathers the teeth, reloads margins from the working jaw's result part and makes
 * sure an open margin exists. It then creates the controller with offsets that depend on the jaw,
 * hooks the scene mouse events and limits mouse hits to a few part types. Clicks start a new
 * margin once every margin is closed, and double clicks first close open margins that have enough
 * points. FinalizeAction and Dispose unhook the events and dispose the margins, masks and
 * constraint splines. A hash of the margins' change values is recorded when margins are stored or
 * restored, so later code can tell whether they were edited.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Security.Permissions;

using DentalBaseDotNet;
using DentalData;
using DentalConfig;
using DentalHelperLib;

namespace DentalProcessors
{
    public partial class SurgicalGuideTopProcessor : GuideDesignProcessorBase, IReductionProfileProcessor
    {
        #region construction

        /// <summary>
        /// Sets fixed processor settings; if any step throws before the flag is set, the finally
        /// block disposes the base so a half-built instance releases what the base constructor
        /// acquired.
        /// </summary>
        public SurgicalGuideTopProcessor()
            : base()
        {
            bool constructed = false;
            try
            {
                // GetForbiddenParts and GetApplicableTeeth check this module ID: without permanent
                // activation every part is forbidden and no tooth is applicable.
                m_DongleModuleID = 34;
                ControlTypeName = "DentalProcessorControls.SurgicalGuide.SurgicalGuideTopProcessorControl";
                JawMovementAllowed = false;
                MultithreadAction = false;
                // Stays null until PrepareAction decides the jaw; PrepareAction casts it to bool
                // right after setting it.
                m_RunOnLowerJaw = null;
                // Null means no margin list is loaded; RestoreMargins and CreateNewMargin allocate
                // it on demand.
                m_Margins = null;
                m_Running = false;
                UndoRedoControlInformation = new UndoRedoControlInformation();
                // Stays null until StoreMargins or RestoreMargins records the hash of the current
                // margins.
                m_HashOfAllMarginChangeTIMEVALUES = null;
                AsyncSettings.EnableCancel = true;
                AsyncSettings.ShowBusyControlWhileRunning = false;
                AsyncSettings.RenderCopiesForModifiedParts = false;
                GC.KeepAlive(this);
                constructed = true;
            }
            finally
            {
                if (!constructed)
                    base.Dispose(true);
            }
        }


        #endregion


        #region dispose

        /// <summary>
        /// Both branches pass the same flag to the base in a finally block, so base cleanup still
        /// runs if the local cleanup throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManagedResources();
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
                    DisposeNativeResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// There is no managed-only work, so this delegates to the shared native cleanup.
        /// </summary>
        private void DisposeManagedResources()
        {
            DisposeNativeResources();
        }


        /// <summary>
        /// Disposes the undo/redo information, detaches the two mouse handlers from the scene, then
        /// disposes the margins; RemoveMargins also disposes the constraint splines.
        /// </summary>
        private void DisposeNativeResources()
        {
            if (UndoRedoControlInformation != null)
            {
                if (UndoRedoControlInformation != null) UndoRedoControlInformation.Dispose();
                UndoRedoControlInformation = null;
            }

            if (GetScene() != null)
            {
                GetScene().MouseDoubleClick -= OnMouseDoubleClick;
                GetScene().MouseClick -= OnMouseClick;
            }

            RemoveMargins();
        }


        #endregion



        #region parts and implants

        /// <summary>
        /// Margin i is stored under this prefix plus i with a suffix, for example index 2 gives
        /// "SurgicalGuideMargin2_Points", "SurgicalGuideMargin2_Types" and so on.
        /// </summary>
        public static string MetaDataKeyPrefixForMargins = "SurgicalGuideMargin";
        /// <summary>
        /// Holds the number of stored margins, which tells StoreMargins how many indexed keys to
        /// clear and RestoreMargins how many to read.
        /// </summary>
        public static string MetaDataKeyForMarginCount = "SurgicalGuideMarginCount";


        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(GuideDesignResultCounterPartType);
        }


        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection ptc = new ToothPartTypeCollection(
                GuideDesignResultPartType, GuideDesignResultCounterPartType
                );

            GC.KeepAlive(this);
            return ptc;
        }


        /// <summary>
        /// GuideDesignResultPartType is SurgicalGuideTop in this class, and that type is also
        /// listed explicitly, so the duplicate is removed before returning.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection ptc =
            new ToothPartTypeCollection(
                GuideDesignResultPartType,
                GuideDesignResultCounterPartType,
                ToothPartType.SurgicalGuideTop,
                ToothPartType.MaxillSkin_Surfix,
                ToothPartType.OralScanMaxillOpposingJaw_OnlyForBoneSupportedGuideDesign_Surfix,
                ToothPartType.OralScanMandibleOpposingJaw_OnlyForBoneSupportedGuideDesign_Surfix
                );

            ptc.RemoveDuplictates();

            GC.KeepAlive(this);
            return ptc;
        }


        /// <summary>
        /// Without permanent module activation every part type is forbidden; otherwise only the
        /// merged surgical guide parts are.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (Dongle.DongleModuleActivePermanently(m_DongleModuleID) == false)
            {
                GC.KeepAlive(this);
                return ToothPartTypeCollection.All;
            }

            GC.KeepAlive(this);
            return ToothPartTypeCollection.SurgicalGuideMergedParts;
        }

        /// <summary>
        /// Narrows the base result to an empty list when the base finds no teeth, when the module
        /// is not permanently active, or when this processor's bone-reduction flag differs from
        /// what the jaw requests. Because the flag is false here, teeth are returned only for jaws
        /// that do not request bone reduction.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> ret = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (ret.Count == 0)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            // The jaw of the first returned tooth decides the bone-reduction check for the whole
            // list.
            Jaw firstToothJaw = ret[0].Jaw;

            if (Dongle.DongleModuleActivePermanently(m_DongleModuleID) == false)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            if (IsUsedForBoneReductionGuideDesign != GetIsBoneReductionRequested(firstToothJaw))
                return new List<Tooth>();

            return ret;
        }

        #endregion

        #region prepare

        public override void PrepareAction()
        {
            // Fixes the jaw side before the loop, so only teeth on the same side as the already
            // applicable lower teeth are added.
            bool onLowerJaw = ApplicableTeethLower.Count > 0;

            // A tooth that carries a mandible skin part and is not yet applicable is added when
            // its IsLower matches the chosen side; a tooth with unknown IsLower is skipped.
            foreach (Tooth tooth in GetJaw().Teeth)
            {
                if (tooth.ContainsPartType(ToothPartType.MandibleSkin_Surfix) && ApplicableTeeth.Contains(tooth) == false)
                {
                    if (tooth.IsLower != null && (bool)tooth.IsLower == onLowerJaw)
                    {
                        AddPossiblyApplicableTooth(tooth);
                    }
                }
            }

            // Recomputed after the loop, and the value later cast to bool to pick the mask
            // offsets.
            m_RunOnLowerJaw = ApplicableTeethLower.Count > 0;

            base.PrepareAction();

            // Removing first matters because RestoreMargins appends to the list; without it,
            // preparing twice would load every stored margin twice.
            RemoveMargins();
            RestoreMargins();

            // Ensures at least one open margin is ready for drawing: one is created when none were
            // restored or all restored ones are closed.
            if (m_Margins.Count == 0 || IsAnyMarginOpen() == false)
                CreateNewMargin();


            // A new controller is created each time the action is prepared; the offset pairs
            // mirror each other, (-15, 5) for the lower jaw and (-5, 15) for the upper.
            rpc = new ReductionProfileController(this);
            if ((bool)m_RunOnLowerJaw)
            {
                rpc.SetReductionMaskOffsets(-15, 5);
            }
            else
            {
                rpc.SetReductionMaskOffsets(-5, 15);
            }


            // Unsubscribing before subscribing keeps a single handler attached even if
            // PrepareAction runs more than once.
            GetScene().MouseDoubleClick -= OnMouseDoubleClick;
            GetScene().MouseDoubleClick += OnMouseDoubleClick;
            GetScene().MouseClick -= OnMouseClick;
            GetScene().MouseClick += OnMouseClick;

            // Only the counterpart, the merged occlusal artifact and the artificial occlusal
            // surface take mouse hits; every other part of the jaw is switched off.
            var typesForSCP = new ToothPartTypeCollection(
                GuideDesignResultCounterPartType,
                ToothPartType.OcclusalArtifactMERGED
            );
            typesForSCP.Add(ToothPartType.ArtificialOcclusalSurface);

            foreach (ToothPart tp in GetJaw().AllParts)
            {
                if (typesForSCP.Contains(tp.PartType))
                {
                    tp.IsMouseCollider = MouseColliderState.On;
                }
                else
                {
                    tp.IsMouseCollider = MouseColliderState.Off;
                }
            }

            GC.KeepAlive(this);
        }


        #endregion

        #region finalize


        /// <summary>
        /// Mouse handlers are detached first so no click can start a margin while margins, masks
        /// and constraint splines are being removed.
        /// </summary>
        public override void FinalizeAction()
        {
            GetScene().MouseDoubleClick -= OnMouseDoubleClick;
            GetScene().MouseClick -= OnMouseClick;

            RemoveMargins();
            RemoveAllMasks();
            ClearConstraintSpheres();

            base.FinalizeAction();
        }


        /// <summary>
        /// Both the original and the counterpart jaw are reported as changed.
        /// </summary>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            ConstructionParamCollection pc = new
                ConstructionParamCollection(
                    ConstructionParam.OriginalJawModified,
                    ConstructionParam.CounterpartJawModified);
            return pc;
        }


        #endregion


        #region undo redo

        public UndoRedoControlInformation UndoRedoControlInformation { get; set; }

        /// <summary>
        /// The result part is taken out of the non-panoramic implant planning views before the base
        /// undo and put back after it, so the views show the restored part. The break limits this
        /// to the first applicable tooth that holds the part.
        /// </summary>
        public override void UndoAction()
        {
            foreach (Tooth tooth in ApplicableTeeth)
            {
                if (tooth[GuideDesignResultPartType] != null)
                {
                    ImplantPlanningViewTypeCollection viewTypes = ImplantPlanningViewTypeCollection.AllExceptPanoramics;
                    ImplantPlanningHelper.RemoveObjectFromViews(tooth[GuideDesignResultPartType], viewTypes);
                    break;
                }
            }

            base.UndoAction();

            foreach (Tooth tooth in ApplicableTeeth)
            {
                if (tooth[GuideDesignResultPartType] != null)
                {
                    ImplantPlanningViewTypeCollection viewTypes = ImplantPlanningViewTypeCollection.AllExceptPanoramics;
                    ImplantPlanningHelper.AddObjectToSecondaryViews(tooth[GuideDesignResultPartType], viewTypes);
                    break;
                }
            }

            RemoveAllMasks();
        }
        #endregion


        #region constraint spheres
        /// <summary>
        /// Owned by this processor: ClearConstraintSpheres disposes and empties the list, which
        /// happens on every control point add or change and whenever margins are removed.
        /// </summary>
        protected readonly List<SplineCurveDrawingInterface> m_ConstrainVisualizationSplines = new List<SplineCurveDrawingInterface>();

        public void ClearConstraintSpheres()
        {
            foreach (SplineCurveDrawingInterface sci in m_ConstrainVisualizationSplines)
            {
                if (sci != null)
                    sci.Dispose();
            }
            m_ConstrainVisualizationSplines.Clear();
            GC.KeepAlive(this);
        }


        #endregion


        #region reduction

        /// <summary>
        /// Returns NotImplemented here; the method is virtual so derived processors can supply the
        /// mesh work.
        /// </summary>
        public virtual unsafe RetVal CreateOrUpdateReducedGuideTopParts(DentalBase.IMesh* topMesh, ToothPartType boneReductionPartType, AsyncOperationWatchDog watchDog)
        {
            return RetVal.NotImplemented;
        }

        #endregion


        #region abstract methods

        public override bool IsAvailableInImplantPlanning
        {
            get
            {
                return true;
            }
        }
        public override bool IsAvailableInSurgicalGuideStandaloneMode
        {
            get
            {
                return true;
            }
        }
        public override bool DicomObjectRequiredForProcessor
        {
            get
            {
                return false;
            }
        }

        public override ImplantTypeCollection GetRequiredImplantTypes()
        {
            return new ImplantTypeCollection(
                ImplantType.DENTSPLYAnthogyrRapidWide4mmImplant5mm,
                ImplantType.DENTSPLYAnthogyrRapidWide4mmImplant,
                ImplantType.AstraOsseospeedImplantTX4,
                ImplantType.AstraOsseospeedImplantTX35,
                ImplantType.NobelBioCellaSC5005,
                ImplantType.AstraOsseospeedImplantTX45,
                ImplantType.CondensedBoneImplant4p3mmX9p5mm
                );
        }



        /// <summary>
        /// Reads the design information of the jaw passed in, not of the working jaw.
        /// </summary>
        public override SurgicalGuideData.SurgicalGuideDesignInformationManipulator GetGuideDesignInformation(Jaw jaw)
        {
            SurgicalGuideData.SurgicalGuideDesignInformationManipulator info = jaw.SurgicalGuideData.SurgicalGuideDesignInformation;
            GC.KeepAlive(this);
            return info;
        }
        #endregion


        #region output parts

        /// <summary>
        /// Also drives GetInputParts, GetModifiedParts, UndoAction and the part RestoreMargins
        /// reads from.
        /// </summary>
        public override ToothPartType GuideDesignResultPartType
        {
            get
            {
                return ToothPartType.SurgicalGuideTop;
            }
        }

        /// <summary>
        /// Combined with GetApplicableTeeth, this keeps the processor off jaws that request bone
        /// reduction.
        /// </summary>
        public override bool IsUsedForBoneReductionGuideDesign
        {
            get
            {
                return false;
            }
        }
        #endregion

        #region margins

        public List<SplineCurveDrawingInterface> Margins
        {
            get
            {
                return m_Margins;
            }
            set
            {
                m_Margins = value;
            }
        }

        protected List<SplineCurveDrawingInterface> m_Margins;

        protected string m_HashOfAllMarginChangeTIMEVALUES;

        /// <summary>
        /// Writes the margins to every guide part of the chosen types: the fixation plate type for
        /// fixation guides, otherwise the guide top and bottom. The old entries are cleared by the
        /// old count first: with 3 stored and 2 current, keys 0 to 2 are cleared, then the count 2
        /// and keys 0 and 1 are written, so no index 2 entry is left behind.
        /// </summary>
        protected void StoreMargins()
        {

            if (m_Margins != null && GetJaw() != null && GetJaw().SurgicalGuideData != null)
            {
                ToothPartTypeCollection ptc;
                if (IsUsedForFixationGuideDesign)
                    ptc = new ToothPartTypeCollection(ToothPartType.OssificationMioplateFixVictor);
                else
                    ptc = new ToothPartTypeCollection(ToothPartType.SurgicalGuideTop, ToothPartType.SurgicalGuideBottom);

                // The flag passed is true only when the working jaw is the master jaw.
                foreach (ToothPart tp in GetJaw().AllPartsOfTypes(ptc, CurrentWorkingJaw == JawType.Master ? true : false))
                {
                    //first clear
                    int oldCount = tp.GetMeshData_Int(MetaDataKeyForMarginCount) ?? 0;

                    for (int i = 0; i < oldCount; ++i)
                    {
                        string key = MetaDataKeyPrefixForMargins + i;
                        tp.ClearMeshData(key + "_Points");
                        tp.ClearMeshData(key + "_Directions");
                        tp.ClearMeshData(key + "_Types");
                        tp.ClearMeshData(key + "_closedCurve");
                        tp.ClearMeshData(key + "_splineType");
                    }

                    //store
                    tp.SetMeshData_Int(MetaDataKeyForMarginCount, m_Margins.Count);
                    for (int i = 0; i < m_Margins.Count; ++i)
                    {
                        SplineCurveDrawingInterface margin = m_Margins[i];
                        string key = MetaDataKeyPrefixForMargins + i;
                        margin.StoreSplineCurveToMeshMetaData(tp, key);
                    }
                }

                // Recording the hash here makes HasAnyMarginChangedSinceLastUpdate report no
                // change until a margin is edited again.
                m_HashOfAllMarginChangeTIMEVALUES = ComputeHashOfAllMarginLastChangeTIMEVALUES();
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Reads margins only from the working jaw's result part and appends them to the list. An
        /// entry that fails to restore is skipped, so the list can hold fewer margins than the
        /// stored count.
        /// </summary>
        protected void RestoreMargins()
        {
            if (GetJaw() != null && GetJaw().SurgicalGuideData != null)
            {
                if (m_Margins == null)
                {
                    m_Margins = new List<SplineCurveDrawingInterface>();
                }
                ToothPart tp = GuideDesignResultPartForWorkingJaw;
                if (tp != null)
                {
                    int marginCount = tp.GetMeshData_Int(MetaDataKeyForMarginCount) ?? 0;
                    for (int i = 0; i < marginCount; ++i)
                    {
                        SplineCurveDrawingInterface margin = SplineCurveDrawingInterface.RestoreSplineCurveFromMeshMetaData(tp, MetaDataKeyPrefixForMargins + i, true);
                        if (margin != null)
                        {
                            // Restored margins get the same colors, click targets, event handlers
                            // and undo registration as new ones.
                            SetupMarginDrawingInterface(margin);
                            m_Margins.Add(margin);
                        }
                    }
                }

                m_HashOfAllMarginChangeTIMEVALUES = ComputeHashOfAllMarginLastChangeTIMEVALUES();
            }
            else
            {
                GC.KeepAlive(this);
            }
        }


        /// <summary>
        /// Closes every open margin that has at least three control points; a margin with two
        /// points stays open, which keeps IsAnyMarginOpen true and stops a new margin from being
        /// started.
        /// </summary>
        protected void TryToCloseOpenMargins()
        {
            if (m_Margins != null)
            {
                foreach (SplineCurveDrawingInterface margin in m_Margins)
                {
                    if (margin.ClosedSpline == false &&
                        margin.ControlPointCount >= 3
                        )
                    {
                        margin.ClosedSpline = true;
                    }
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Leaves m_Margins null, so later code must reallocate it; RestoreMargins and
        /// CreateNewMargin do so.
        /// </summary>
        public void RemoveMargins()
        {
            ClearConstraintSpheres();
            var margins = m_Margins;
            if (margins != null)
            {
                foreach (var margin in margins)
                {
                    if (margin != null) margin.Dispose();
                }
                m_Margins.Clear();
                m_Margins = null;
            }
        }


        /// <summary>
        /// Applies display settings, click targets, event handlers and undo registration to a
        /// margin; a null margin is ignored.
        /// </summary>
        protected void SetupMarginDrawingInterface(SplineCurveDrawingInterface margin)
        {
            if (margin != null)
            {
                margin.ControlPointRadius = 0.2f;
                margin.ControlPointRadiusNearMouse = 0.25;

                margin.ColorOfLine = Config.ColorParams.GetColor("SurgicalGuideMargin");
                // Errors are drawn in the line color, so they do not stand out from the curve.
                margin.ColorOfErrors = margin.ColorOfLine;

                margin.ColorOfControlPoints = Config.ColorParams.GetColor("SurgicalGuideMarginControlPoints");

                margin.IgnoreMouseEventsOnHiddenControlPoints = true;
                margin.DisallowRemovingPointsByClickingBothButtonsWithoutHoveringOverAControlPoint = true;
                margin.SerializationDisabled = true;

                margin.IsMouseCollider = MouseColliderState.Default;


                var clickTargetObjects = new List<ViewerObject>();
                ToothPartTypeCollection ptc = new ToothPartTypeCollection(
                    ToothPartType.OcclusalArtifactMERGED,
                    GuideDesignResultCounterPartType);
                // The gingiva contact surface becomes a click target only when the working jaw
                // defines one.
                if (DefineGingivaContactSurfaceForWorkingJaw)
                    ptc.Add(ToothPartType.GingivaContactSurfacePartType_ForContactSurfaceCreation);


                ptc.AddRange(ToothPartTypeCollection.ScanData);
                ptc.AddRange(ToothPartTypeCollection.BaseMeshPartTypesForBoneSupportedSurgicalGuides);



                ptc.Add(ToothPartType.ArtificialOcclusalSurface);
                ptc.Add(ToothPartType.AutoMargin);

                // Click targets are collected once here, from the parts of the listed types that
                // exist on the jaw at setup time.
                foreach (ToothPart tp in GetJaw().AllPartsOfTypes(ptc))
                {
                    clickTargetObjects.Add(tp);
                }

                margin.RecomputeRenderPoints();
                margin.SetCurrentClickTargetObjects(clickTargetObjects);
                margin.CurrentClickTargetObjectDoNotProjectRenderPoints = true;

                margin.OnSplineCurveDrawingInterfaceAddControlPoint -= OnSplineCurveDrawingInterfaceAddControlPoint;
                margin.OnSplineCurveDrawingInterfaceAddControlPoint += OnSplineCurveDrawingInterfaceAddControlPoint;

                // CreateNewMargin also subscribes this handler before calling this method; the
                // unsubscribe here leaves exactly one subscription.
                margin.OnSplineCurveDrawingInterfaceChangedControlPoint -=
                    OnSplineCurveDrawingInterfaceChangedControlPoint;
                margin.OnSplineCurveDrawingInterfaceChangedControlPoint +=
                    OnSplineCurveDrawingInterfaceChangedControlPoint;


                UndoRedoControlInformation.AddPart(margin, false);
                GC.KeepAlive(this);
            }
        }



        /// <summary>
        /// Looks along the negative occlusal axis of the counterpart and zooms to a box around the
        /// input parts and the parts to modify. Nothing changes when the scene, jaw or counterpart
        /// is missing, when the axis is zero, NaN or infinite, or when the box is empty.
        /// </summary>
        public void SetViewFromInsertionDirection()
        {
            Scene scene = GetScene();
            ToothPart counterPart = this.GuideDesignResultCounterPartForWorkingJaw;

            if (scene != null && GetJaw() != null && counterPart != null)
            {
                if (counterPart.AxisOcclusal.isNaN_Or_Infinity == false && counterPart.AxisOcclusal.isZeroVector == false)
                {
                    ABox3 partsBoundingBox = new ABox3();

                    List<ToothPart> partsForBox = GetJaw().AllPartsOfTypes(GetInputParts());
                    partsForBox.AddRange(GetAllPartsToModify(false));

                    foreach (ToothPart tp2 in partsForBox)
                    {
                        partsBoundingBox.ExtendBy(tp2.BoundingBox);
                    }

                    if (partsBoundingBox.IsEmpty == false)
                    {
                        scene.ViewDirection = -counterPart.AxisOcclusal;
                        scene.SetRotationCenter(partsBoundingBox.Center, false);
                        scene.ZoomToBox(partsBoundingBox);
                        scene.EnforceDrawNow();
                    }

                    GC.KeepAlive(this);
                    return;
                }
            }

            GC.KeepAlive(this);
        }




        /// <summary>
        /// Sets both IsActive and Visible; the mouse handlers check the first margin's IsActive, so
        /// hiding the margins also stops clicks from starting new ones.
        /// </summary>
        public void SetShowHideMargins(bool trueForActiveOrFalseForInactive)
        {
            var margins = m_Margins;
            if (margins != null)
            {
                foreach (var margin in margins)
                {
                    margin.IsActive = trueForActiveOrFalseForInactive;
                    margin.Visible = trueForActiveOrFalseForInactive;
                }

                GC.KeepAlive(this);
            }
        }
        #endregion



        /// <summary>
        /// The jaw argument is not used; the reduction parts are removed whatever it is.
        /// </summary>
        public virtual void RevertReduction(JawType jawToWorkOn)
        {
            RemoveSurgicalGuideTopReductionToothParts();
        }

        /// <summary>
        /// Uses the controller created in PrepareAction.
        /// </summary>
        public virtual void RemoveAllMasks()
        {
            rpc.RemoveAllMasks();
            GC.KeepAlive(this);
        }


        /// <summary>
        /// Replaces all margins with one fresh empty margin and clears the mesh of the working
        /// jaw's result part; nothing happens when the jaw or its guide data is missing.
        /// </summary>
        public virtual void ClearOutput()
        {
            if (GetJaw() != null && GetJaw().SurgicalGuideData != null)
            {
                RemoveMargins();
                CreateNewMargin();

                ToothPart outputPart = GuideDesignResultPartForWorkingJaw;
                if (outputPart != null)
                {
                    outputPart.ClearMesh();
                }
                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }
        }


        public virtual void ClearParts()
        {
        }


        /// <summary>
        /// Closes the eligible open margins first, so the new margin becomes the one being drawn,
        /// then creates, sets up and appends a spline on the current scene.
        /// </summary>
        public SplineCurveDrawingInterface CreateNewMargin()
        {
            if (m_Margins == null)
            {
                m_Margins = new List<SplineCurveDrawingInterface>();
            }
            TryToCloseOpenMargins();
            SplineCurveDrawingInterface margin = new SplineCurveDrawingInterface(GetScene(), true, false, 4);
            margin.OnSplineCurveDrawingInterfaceChangedControlPoint -= OnSplineCurveDrawingInterfaceChangedControlPoint;
            margin.OnSplineCurveDrawingInterfaceChangedControlPoint += OnSplineCurveDrawingInterfaceChangedControlPoint;
            SetupMarginDrawingInterface(margin);
            m_Margins.Add(margin);
            GC.KeepAlive(this);
            return margin;
        }



        /// <summary>
        /// Compares the current hash with the value recorded when margins were last stored or
        /// restored; any difference counts as a change.
        /// </summary>
        public bool HasAnyMarginChangedSinceLastUpdate()
        {
            string storedHash = m_HashOfAllMarginChangeTIMEVALUES;
            bool changed = (ComputeHashOfAllMarginLastChangeTIMEVALUES()) != storedHash;
            GC.KeepAlive(this);
            return changed;
        }


        /// <summary>
        /// While true, both mouse handlers ignore clicks.
        /// </summary>
        protected bool m_Running;



        /// <summary>
        /// Returns false when no margin list exists, and true as soon as one margin is not a closed
        /// spline.
        /// </summary>
        protected bool IsAnyMarginOpen()
        {
            if (Margins == null) return false;

            bool isOpen = false;
            foreach (SplineCurveDrawingInterface margin in m_Margins)
            {
                if (margin.ClosedSpline == false)
                {
                    isOpen = true;
                    break;
                }
            }
            GC.KeepAlive(this);
            return isOpen;
        }


        /// <summary>
        /// For a left double click on an active first margin: a margin with 5 points is closed,
        /// none stay open and a new margin is started; a margin with 2 points stays open and no new
        /// one is made.
        /// </summary>
        protected void OnMouseDoubleClick(object sender, MouseEventArgs e)
        {
            if(!WasDisposed)
            {
                if (e.Button == MouseButtons.Left)
                {
                    if (m_Margins != null && m_Margins.Count > 0 && m_Margins[0].IsActive && m_Running == false)
                    {
                        TryToCloseOpenMargins();
                        if (IsAnyMarginOpen() == false)
                            CreateNewMargin();
                    }
                }
            }
        }


        /// <summary>
        /// A single click never closes margins; it only starts a new margin when every existing one
        /// is already closed.
        /// </summary>
        protected void OnMouseClick(object sender, MouseEventArgs e)
        {
            if(!WasDisposed)
            {
                if (e.Button == MouseButtons.Left)
                {
                    if (m_Margins != null && m_Margins.Count > 0 && m_Margins[0].IsActive && m_Running == false)
                    {
                        if (IsAnyMarginOpen() == false)
                            CreateNewMargin();
                    }
                }
            }
        }

        /// <summary>
        /// Adding a control point makes the constraint visualization out of date, so it is
        /// discarded.
        /// </summary>
        protected void OnSplineCurveDrawingInterfaceAddControlPoint(
            SplineCurveDrawingInterface drawInterface,
            int controlPointID,
            Vec3 position,
            bool beforePointWasSet,
            ref bool doNotSetThisPoint)
        {
            ClearConstraintSpheres();
        }


        /// <summary>
        /// Any change to a control point discards the constraint visualization for the same reason.
        /// </summary>
        protected void OnSplineCurveDrawingInterfaceChangedControlPoint(SplineCurveDrawingInterface drawInterface,
            int controlPointID,
            ControlPointEventType eventType)
        {
            ClearConstraintSpheres();
        }


        /// <summary>
        /// Null until PrepareAction has created the controller.
        /// </summary>
        public virtual ReductionProfileController ProfileController
        {
            get { return rpc; }
        }


        protected ReductionProfileController rpc;

        /// <summary>
        /// Input and output are the same part type, so the reduction reads and writes the guide
        /// top.
        /// </summary>
        public virtual Enum ReductionInputToothPartType {
            get
            {
                return ToothPartType.SurgicalGuideTop;
            }
        }

        public virtual Enum ReductionOutputToothPartType
        {
            get
            {
                return ToothPartType.SurgicalGuideTop;
            }
        }


        /// <summary>
        /// Builds the metadata key for a mask, for example id 3 gives "ReductionMask_3".
        /// </summary>
        public static string Masks_GetMetaDataKey(int id)
        {
            return "ReductionMask" + "_" + id;
        }
    }
}
