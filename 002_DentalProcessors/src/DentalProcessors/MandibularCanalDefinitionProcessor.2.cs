/*
 * Drives the step of an implant-planning workflow in which the left and right mandibular canals
 * (nerves) of the lower jaw are defined and edited. PrepareAction switches the DICOM scans and the
 * panoramic view into a display mode, sets the slice thickness, picks which side to work on, shows
 * nerves as spline curves instead of meshes and creates one undo/redo tracker per side;
 * ShutDownImplantProcessor reverses the display changes. Each nerve is a primary object in this
 * processor's scene, with secondary copies in every opened planning view, and the mesh and
 * visibility helpers resolve the primary and push changes to all copies. A successful undo or redo
 * re-synchronizes that side's curves, rebuilds meshes and reruns collision detection, while
 * CheckNervesForCollisions reports mandatory collisions to the user. The undo/redo trackers live
 * from PrepareAction until Dispose releases them.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;
using DentalHelperLib;
using DentalNesting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using VisualizationMode = DentalBaseDotNet.VoxelationObject.VisualizationMode;

namespace DentalProcessors
{
    public class MandibularCanalDefinitionProcessor : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// Tracks undoable edits of the left nerve's spline curve; created in PrepareAction and
        /// nulled and disposed by ReleaseUndoRedoControlInformation.
        /// </summary>
        public UndoRedoControlInformation m_UndoRedoControlInformationLeft;

        /// <summary>
        /// Added to the caller's base control-point radius to get the enlarged radius used when the
        /// mouse is near a control point.
        /// </summary>
        private static double _nerveControlPointRadiusNearMouseOffset = 0.25;

        /// <summary>
        /// Right-side counterpart of m_UndoRedoControlInformationLeft, with the same lifetime.
        /// </summary>
        public UndoRedoControlInformation m_UndoRedoControlInformationRight;

        private bool _changedSomething;

        private double _nerveDiameterBackupLeft;

        private double _nerveDiameterBackupRight;

        /// <summary>
        /// False means the right nerve is the one being edited; PrepareAction chooses the side.
        /// </summary>
        private bool _workingOnLeftNerve;

        /// <summary>
        /// Panoramic view's DICOM mode saved by PrepareAction; InputSlicesInEraseArea, the
        /// constructor value, means nothing was saved and ShutDownImplantProcessor then leaves the
        /// view alone.
        /// </summary>
        private VisualizationMode _dicomVisualizationModePanoramaViewBackup;

        public bool WorkingOnLeftNerve
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return _workingOnLeftNerve;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                _workingOnLeftNerve = value;
            }
        }

        /// <summary>
        /// Latching flag: once true it stays true for the life of the instance.
        /// </summary>
        public bool ChangedSomething
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return _changedSomething;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // Assigning false, or true when already set, is ignored, so nothing here can clear
                // the flag.
                if (!_changedSomething && value)
                {
                    _changedSomething = true;
                }
            }
        }

        public VisualizationMode DicomVisualizationModePanoramaViewBackup
        {
            get
            {
                return _dicomVisualizationModePanoramaViewBackup;
            }
            set
            {
                _dicomVisualizationModePanoramaViewBackup = value;
            }
        }

        /// <summary>
        /// Sets the control type, a fixed module id and single-threaded action, and starts with the
        /// right nerve and the panorama backup at its "nothing saved" value.
        /// </summary>
        public MandibularCanalDefinitionProcessor()
        {
            _changedSomething = false;
            try
            {
                base.ControlTypeName = "DentalProcessorControls.MandibularCanalDefinitionProcessorControl";
                m_DongleModuleID = 11;
                base.MultithreadAction = false;
                _nerveDiameterBackupLeft = double.NaN;
                _nerveDiameterBackupRight = double.NaN;
                _workingOnLeftNerve = false;
                _dicomVisualizationModePanoramaViewBackup = VisualizationMode.InputSlicesInEraseArea;
            }
            catch
            {
                // If setup throws, the base part is disposed before the exception propagates, so
                // the half-built instance does not keep base resources.
                base.Dispose(true);
                throw;
            }
        }

        private void DestroyProcessor()
        {
            ReleaseUndoRedoControlInformation();
        }

        /// <summary>
        /// This processor works only on the lower jaw, so tooth-part visibility defaults target it.
        /// </summary>
        public override JawType DefaultJawTypeForVisibleToothParts
        {
            get
            {
                return JawType.Lower;
            }
        }

        public ImplantPlanningNerveObject LeftNerve
        {
            get
            {
                ImplantPlanningNerveObject leftNerve = ImplantPlanningHelper.LeftNerve;
                // Keeps the processor reachable until the value is fetched; the same call closes
                // most members here.
                GC.KeepAlive(this);
                return leftNerve;
            }
        }

        public ImplantPlanningNerveObject RightNerve
        {
            get
            {
                ImplantPlanningNerveObject rightNerve = ImplantPlanningHelper.RightNerve;
                GC.KeepAlive(this);
                return rightNerve;
            }
        }

        public override bool? DicomDataIsInputPart
        {
            get
            {
                return true;
            }
        }

        protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset
        {
            get
            {
                ImplantPlanningVisualizationPreset mandibularCanalDefinitionProcessorDefaultPreset = ImplantPlanningVisualizationPreset.MandibularCanalDefinitionProcessorDefaultPreset;
                GC.KeepAlive(this);
                return mandibularCanalDefinitionProcessorDefaultPreset;
            }
        }

        protected override ToothPartTypeCollection DefaultToothPartVisibilities
        {
            get
            {
                ToothPartTypeCollection visibleInMandibularCanalDefinitionProcessor = ToothPartTypeCollection.VisibleInMandibularCanalDefinitionProcessor;
                GC.KeepAlive(this);
                return visibleInMandibularCanalDefinitionProcessor;
            }
        }

        protected override ViewerObjectVisibilities DefaultViewerObjectVisibilities
        {
            get
            {
                ViewerObjectVisibilities mandibularCanalDefinitionProcessorVisibilities = ViewerObjectVisibilities.MandibularCanalDefinitionProcessorVisibilities;
                GC.KeepAlive(this);
                return mandibularCanalDefinitionProcessorVisibilities;
            }
        }

        protected override ToothPartTypeCollection DefaultToothPartMouseColliders
        {
            get
            {
                ToothPartTypeCollection mouseColliderInMandibularCanalDefinitionProcessor = ToothPartTypeCollection.MouseColliderInMandibularCanalDefinitionProcessor;
                GC.KeepAlive(this);
                return mouseColliderInMandibularCanalDefinitionProcessor;
            }
        }

        protected override ViewerObjectMouseColliders DefaultViewerObjectMouseColliders
        {
            get
            {
                ViewerObjectMouseColliders mandibularCanalDefinitionProcessorMouseColliders = ViewerObjectMouseColliders.MandibularCanalDefinitionProcessorMouseColliders;
                GC.KeepAlive(this);
                return mandibularCanalDefinitionProcessorMouseColliders;
            }
        }

        /// <summary>
        /// A fresh empty collection on each call, so deleting this step's output removes no
        /// surgical-guide parts.
        /// </summary>
        protected override ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted
        {
            get
            {
                return new ToothPartTypeCollection();
            }
        }

        protected override List<ImplantPlanningVisualizationPreset> DefaultArrangementPresets
        {
            get
            {
                List<ImplantPlanningVisualizationPreset> mainWindowsPresetButtonsSetForMandibularCanalDefinitioProcessor = ImplantPlanningVisualizationPresetSet.MainWindowsPresetButtonsSetForMandibularCanalDefinitioProcessor4;
                GC.KeepAlive(this);
                return mainWindowsPresetButtonsSetForMandibularCanalDefinitioProcessor;
            }
        }

        /// <summary>
        /// Runs the base preparation first, then puts scans and views into the canal-editing state;
        /// ShutDownImplantProcessor undoes the view changes.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();
            // Each head scan is switched to VisualizationOnly and notified so its display
            // refreshes at once.
            using (List<DicomScan>.Enumerator enumerator = GetJaw().DicomHeadScans.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    DicomScan dScan = enumerator.Current;
                    dScan.VisualizationType = VisualizationMode.VisualizationOnly;
                    dScan.NotifyParametersChanged();
                }
            }
            // New per-side trackers for this session; event handlers are attached to them further
            // down.
            m_UndoRedoControlInformationLeft = new UndoRedoControlInformation();
            m_UndoRedoControlInformationRight = new UndoRedoControlInformation();
            // Only the first panoramic view found has its mode saved and replaced; other panoramic
            // views keep their mode.
            using (List<ImplantPlanningView>.Enumerator enumerator2 = ImplantPlanningHelper.OpenedImplantPlanningViews.GetEnumerator())
            {
                while (enumerator2.MoveNext())
                {
                    ImplantPlanningView current = enumerator2.Current;
                    if (current.IsPanoramic)
                    {
                        DicomVisualizationModePanoramaViewBackup = current.DicomVisualizationMode;
                        current.DicomVisualizationMode = VisualizationMode.VisualizationOnly_NotTransparentWhenIn3DView;
                        break;
                    }
                }
            }
            // Slice thickness for every view type during canal editing; shutdown sets it to 5.0.
            ImplantPlanningHelper.SetSliceThickness(ImplantPlanningViewTypeCollection.All, 3.0);
            // Side choice by priority: right if required, else left if required, else right if
            // possible, else left if possible. If none applies, a debugger session throws,
            // otherwise WorkingOnLeftNerve keeps its current value.
            if (ImplantPlanningHelper.NerveDefinitionRequired(NerveType.Right))
            {
                WorkingOnLeftNerve = false;
            }
            else if (ImplantPlanningHelper.NerveDefinitionRequired(NerveType.Left))
            {
                WorkingOnLeftNerve = true;
            }
            else if (ImplantPlanningHelper.NerveDefinitionPossible(NerveType.Right))
            {
                WorkingOnLeftNerve = false;
            }
            else if (ImplantPlanningHelper.NerveDefinitionPossible(NerveType.Left))
            {
                WorkingOnLeftNerve = true;
            }
            else if (Debugger.IsAttached)
            {
                throw new Exception("No nerve definition possible.");
            }
            // Both nerves are edited as curves: meshes hidden and spline curves shown in the
            // secondary views.
            SetNerveMeshVisibility(LeftNerve, drawNerveMesh: false);
            SetNerveSplineCurveVisibility(LeftNerve, drawNerveSplineCurve: true);
            SetNerveMeshVisibility(RightNerve, drawNerveMesh: false);
            SetNerveSplineCurveVisibility(RightNerve, drawNerveSplineCurve: true);
            UndoRedoControlInformation undoRedoControlInformation = m_UndoRedoControlInformationLeft;
            if (undoRedoControlInformation != null)
            {
                // Removing the handler before adding it keeps exactly one subscription per
                // tracker.
                undoRedoControlInformation.OnUndoRedoActionSuccessEvent -= UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
                m_UndoRedoControlInformationLeft.OnUndoRedoActionSuccessEvent += UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
            }
            undoRedoControlInformation = m_UndoRedoControlInformationRight;
            if (undoRedoControlInformation != null)
            {
                undoRedoControlInformation.OnUndoRedoActionSuccessEvent -= UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
                m_UndoRedoControlInformationRight.OnUndoRedoActionSuccessEvent += UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Stamps every DICOM head scan and every left or right canal part of the jaw with this
        /// processor's runtime type, so a subclass records itself; nothing happens without a jaw.
        /// </summary>
        public override void FinalizeAction()
        {
            if (GetJaw() != null)
            {
                using (List<DicomScan>.Enumerator enumerator = GetJaw().DicomHeadScans.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        enumerator.Current.SetProcessorUsed(GetType());
                    }
                }
                using (List<ToothPart>.Enumerator enumerator2 = GetJaw().AllParts.GetEnumerator())
                {
                    while (enumerator2.MoveNext())
                    {
                        ToothPart current = enumerator2.Current;
                        if (current.PartType == ToothPartType.MandibularCanalLeft || current.PartType == ToothPartType.MandibularCanalRight)
                        {
                            current.SetProcessorsUsed(GetType());
                        }
                    }
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// When the wizard manager created this processor, undoing also resets both "canal imported
        /// from DICOM" markers to null rather than false.
        /// </summary>
        public override void UndoAction()
        {
            base.UndoAction();
            if (_WizardManagerCreatedThisProcessor.GetValueOrDefault())
            {
                GetJaw().ImplantPlanningData.LeftMandibularCanalInformationFromDICOMDataWasImported = null;
                GetJaw().ImplantPlanningData.RightMandibularCanalInformationFromDICOMDataWasImported = null;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Restores mesh display and hides curves for both nerves before the base shutdown runs.
        /// </summary>
        public override void ShutDownImplantProcessor()
        {
            SetNerveMeshVisibility(LeftNerve, drawNerveMesh: true);
            SetNerveSplineCurveVisibility(LeftNerve, drawNerveSplineCurve: false);
            SetNerveMeshVisibility(RightNerve, drawNerveMesh: true);
            SetNerveSplineCurveVisibility(RightNerve, drawNerveSplineCurve: false);
            base.ShutDownImplantProcessor();
            // Restores only the first panoramic view, and only when PrepareAction stored a mode
            // different from the sentinel value; a stored mode equal to the sentinel is therefore
            // never written back.
            using (List<ImplantPlanningView>.Enumerator enumerator = ImplantPlanningHelper.OpenedImplantPlanningViews.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    ImplantPlanningView current = enumerator.Current;
                    if (current.IsPanoramic && DicomVisualizationModePanoramaViewBackup != VisualizationMode.InputSlicesInEraseArea)
                    {
                        current.DicomVisualizationMode = DicomVisualizationModePanoramaViewBackup;
                        break;
                    }
                }
            }
            ImplantPlanningHelper.SetSliceThickness(ImplantPlanningViewTypeCollection.All, 5.0);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Filters the base result to teeth where a nerve can be defined and lowers priority to 0
        /// when the step is not needed. The result is empty unless the jaw has a valid plane, a
        /// ridge spline curve, implant planning mode is on and DICOM objects are loaded.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> list = base.GetApplicableTeeth(tryTeeth, ref priority);
            List<Tooth> list2 = new List<Tooth>();
            if (list.Count != 0)
            {
                Jaw jaw = list[0].Jaw;
                if (((jaw != null) ? jaw.ImplantPlanningData : null) != null)
                {
                    CPlane jawPlane = list[0].Jaw.ImplantPlanningData.JawPlane;
                    if (jawPlane.IsValid && list[0].Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve != null && Config.ApplicationSettings.ImplantPlanningMode && ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded())
                    {
                        // Segmentation-purpose inspection always drops priority to 0, even if
                        // teeth are returned.
                        if (GetCurrentInspectionModeState(list[0].Jaw) == InspectionModeState.SegmentationPurpose)
                        {
                            priority = 0;
                        }
                        // Stays true only while every accepted tooth reports the nerve definition
                        // as optional; in test mode it is never updated and so stays true.
                        bool flag = true;
                        using (List<Tooth>.Enumerator enumerator = list.GetEnumerator())
                        {
                            while (enumerator.MoveNext())
                            {
                                Tooth current = enumerator.Current;
                                // Test mode (both settings on) accepts teeth by implant type
                                // instead of by nerve-definition rules.
                                if (Config.ApplicationSettings.SetMandibularCanalDefinitionProcessorToTestMode && Config.ApplicationSettings.ImplantPlanningDebugMode)
                                {
                                    if (current != null && ImplantPlanningHelper.ImplantTypesToBeSet.Contains(current.ImplantType))
                                    {
                                        list2.Add(current);
                                    }
                                }
                                else if (current != null && ImplantPlanningHelper.NerveDefinitionPossible(current))
                                {
                                    list2.Add(current);
                                    flag = (ImplantPlanningHelper.NerveDefinitionOptional(current) & flag);
                                }
                            }
                        }
                        if (list2.Count == 0)
                        {
                            GC.KeepAlive(this);
                            return list2;
                        }
                        // Example: three candidate teeth, two accepted and both optional, gives
                        // flag true and priority 0.
                        if (flag)
                        {
                            priority = 0;
                        }
                        // If any tooth of the jaw being planned is missing from the base result,
                        // the processor does not apply at all and an empty list is returned.
                        using (List<Tooth>.Enumerator enumerator2 = ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn.GetEnumerator())
                        {
                            while (enumerator2.MoveNext())
                            {
                                Tooth current2 = enumerator2.Current;
                                if (!list.Contains(current2))
                                {
                                    GC.KeepAlive(this);
                                    return new List<Tooth>();
                                }
                            }
                        }
                        // In test mode priority becomes 0 once both nerves exist; otherwise it
                        // becomes 0 when no accepted tooth requires a nerve definition.
                        if (Config.ApplicationSettings.SetMandibularCanalDefinitionProcessorToTestMode && Config.ApplicationSettings.ImplantPlanningDebugMode)
                        {
                            if (ImplantPlanningHelper.MandibularNerveAvailable(NerveType.Left) && ImplantPlanningHelper.MandibularNerveAvailable(NerveType.Right))
                            {
                                priority = 0;
                            }
                        }
                        else
                        {
                            bool nerveDefinitionRequired = false;
                            using (List<Tooth>.Enumerator enumerator3 = list2.GetEnumerator())
                            {
                                while (enumerator3.MoveNext())
                                {
                                    if (ImplantPlanningHelper.NerveDefinitionRequired(enumerator3.Current))
                                    {
                                        nerveDefinitionRequired = true;
                                        break;
                                    }
                                }
                            }
                            if (!nerveDefinitionRequired)
                            {
                                priority = 0;
                            }
                        }
                        GC.KeepAlive(this);
                        return list2;
                    }
                }
            }
            GC.KeepAlive(this);
            return list2;
        }

        /// <summary>
        /// Removes the chosen side's spline curve from undo/redo tracking and then deletes the
        /// nerve part from the jaw; without a jaw or planning data nothing changes.
        /// </summary>
        public void DeleteMandibularNerve([MarshalAs(UnmanagedType.U1)] bool left)
        {
            if (GetJaw() != null && GetJaw().ImplantPlanningData != null)
            {
                ImplantPlanningNerveObject implantPlanningNerveObject = (left ? LeftNerve : RightNerve);
                if (implantPlanningNerveObject != null)
                {
                    // The tracker is chosen by the nerve's own IsLeftNerve flag, not by the left
                    // argument.
                    if (implantPlanningNerveObject.IsLeftNerve)
                    {
                        m_UndoRedoControlInformationLeft.RemovePart(implantPlanningNerveObject.NerveSplineCurve);
                    }
                    else
                    {
                        m_UndoRedoControlInformationRight.RemovePart(implantPlanningNerveObject.NerveSplineCurve);
                    }
                    DeleteMandibularNerveFromJaw(left, GetJaw());
                    GC.KeepAlive(this);
                }
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Static so it can be used without a processor instance; the nerve is looked up through
        /// ImplantPlanningHelper and removed from the given jaw.
        /// </summary>
        public static void DeleteMandibularNerveFromJaw([MarshalAs(UnmanagedType.U1)] bool left, Jaw jaw)
        {
            if (jaw != null && jaw.ImplantPlanningData != null)
            {
                ImplantPlanningNerveObject part = (left ? ImplantPlanningHelper.LeftNerve : ImplantPlanningHelper.RightNerve);
                jaw.RemovePart(part);
            }
        }

        /// <summary>
        /// Builds a hidden spline-curve editor for one nerve side. Line and error colors equal the
        /// control-point color; e.g. a base radius of 0.5 gives a near-mouse radius of 0.75. The
        /// short name is "LeftMandibularNerveSpline_NerveDefProc" or the Right variant.
        /// </summary>
        public SplineCurveDrawingInterface InitializeNerveSpline([MarshalAs(UnmanagedType.U1)] bool left, double controlPointBaseRadius)
        {
            SplineCurveDrawingInterface splineCurveDrawingInterface = new SplineCurveDrawingInterface(GetScene(), true, false, 3);
            System.Drawing.Color color2 = (splineCurveDrawingInterface.ColorOfControlPoints = (left ? Config.ColorParams.GetColor("MandibularNerveLeft") : Config.ColorParams.GetColor("MandibularNerveRight")));
            splineCurveDrawingInterface.ColorOfControlPointSelected = (left ? Config.ColorParams.GetColor("MandibularNerveLeftSelectedControlPointColor") : Config.ColorParams.GetColor("MandibularNerveRightSelectedControlPointColor"));
            splineCurveDrawingInterface.ColorOfErrors = color2;
            splineCurveDrawingInterface.ColorOfLine = color2;
            splineCurveDrawingInterface.ControlPointRadius = controlPointBaseRadius;
            splineCurveDrawingInterface.ControlPointRadiusNearMouse = _nerveControlPointRadiusNearMouseOffset + controlPointBaseRadius;
            splineCurveDrawingInterface.SkipProblemAnimation = true;
            string text = "MandibularNerveSpline_NerveDefProc";
            string text2 = (left ? "Left" : "Right");
            splineCurveDrawingInterface.NameShort = text2 + text;
            splineCurveDrawingInterface.Visible = false;
            splineCurveDrawingInterface.AllowControlPointMouseDownCallback = true;
            GC.KeepAlive(this);
            return splineCurveDrawingInterface;
        }

        /// <summary>
        /// A newRadius above 0 sets the radius and forces a rebuild; 0 or below (callers pass -1.0)
        /// keeps the radius and rebuilds only meshes not up to date.
        /// </summary>
        public void UpdateNerveMesh(ImplantPlanningNerveObject nerveToUpdate, double newRadius, [MarshalAs(UnmanagedType.U1)] bool updateInPrimaryViewerOnly)
        {
            if (nerveToUpdate != null)
            {
                ImplantPlanningNerveObject nerve;
                // A secondary nerve is mapped back to its primary, so callers may pass a copy from
                // any view.
                ImplantPlanningView implantPlanningViewOfSecondaryViewerObject = ImplantPlanningHelper.GetImplantPlanningViewOfSecondaryViewerObject(nerveToUpdate);
                ImplantPlanningNerveObject primaryNerveObject = ((implantPlanningViewOfSecondaryViewerObject == null) ? nerveToUpdate : ((ImplantPlanningNerveObject)implantPlanningViewOfSecondaryViewerObject.GetPrimary(nerveToUpdate)));
                if (!primaryNerveObject.MeshIsUpToDate || newRadius > 0.0)
                {
                    if (newRadius > 0.0)
                    {
                        primaryNerveObject.Radius = newRadius;
                    }
                    // The old mesh is cleared before a new one is generated and set; the primary
                    // scene is then asked to redraw.
                    primaryNerveObject.ClearMesh();
                    GenerateAndSetNerveMesh(primaryNerveObject);
                    GetScene().EnforceDrawSoon();
                }
                if (!updateInPrimaryViewerOnly)
                {
                    using (List<ImplantPlanningView>.Enumerator enumerator = ImplantPlanningHelper.OpenedImplantPlanningViews.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            ImplantPlanningView current = enumerator.Current;
                            // Every opened view is expected to hold a copy; a missing one throws
                            // under a debugger and is otherwise skipped.
                            nerve = (ImplantPlanningNerveObject)current.GetSecondary(primaryNerveObject);
                            if (nerve == null)
                            {
                                if (Debugger.IsAttached)
                                {
                                    string text = ((ImplantPlanningViewType)current.ImplantPlanningViewType).ToString();
                                    throw new Exception("No secondary nerve found for passed primary nerve in " + text);
                                }
                                continue;
                            }
                            if (nerve.MeshIsUpToDate && newRadius <= 0.0)
                            {
                                continue;
                            }
                            // Panoramic copies are not regenerated from their own radius: their
                            // mesh is transformed from the primary's mesh through the view's DICOM
                            // object, so the primary must already be rebuilt above.
                            if (current != null && current.IsPanoramic)
                            {
                                PanoramaMapMesh.UpdateTransformedMesh(current.DicomObject, nerve, primaryNerveObject, true, false);
                                nerve.MeshWasUpdated();
                            }
                            else
                            {
                                if (newRadius > 0.0)
                                {
                                    nerve.Radius = newRadius;
                                }
                                nerve.ClearMesh();
                                GenerateAndSetNerveMesh(nerve);
                            }
                            current.SceneSecondary.EnforceDrawSoon();
                        }
                    }
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Returns true when the mandatory collision test finds any collision, after showing an
        /// information message; returns false with no message otherwise.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CheckNervesForCollisions()
        {
            // Both nerve meshes are refreshed everywhere first, so collision detection sees
            // current geometry.
            UpdateNerveMesh(LeftNerve, -1.0, updateInPrimaryViewerOnly: false);
            UpdateNerveMesh(RightNerve, -1.0, updateInPrimaryViewerOnly: false);
            Jaw jaw = GetJaw();
            List<ToothPart> list = ImplantPositioningProcessor.RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForMandatoryCollisionsInImplantPlanning, jaw);
            // Collects safety-distance objects shown only for the message, so exactly these are
            // hidden again afterwards.
            List<ViewerObject> list2 = new List<ViewerObject>();
            if (list != null && list.Count > 0)
            {
                using (List<ToothPart>.Enumerator enumerator = list.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        ToothPart current = enumerator.Current;
                        if (current.PartType == ToothPartType.Implant)
                        {
                            // An exact type match is required, so subclasses of PlanningImplant
                            // are skipped too (or throw under a debugger).
                            if (!current.GetType().Equals(typeof(PlanningImplant)))
                            {
                                if (Debugger.IsAttached)
                                {
                                    throw new Exception("Tried to show safety distance object of implant which is no PlanningImplant.");
                                }
                                continue;
                            }
                            PlanningImplant planningImplant = (PlanningImplant)current;
                            // Objects already visible are left out of the list and so stay visible
                            // after the message.
                            if (!planningImplant.SafetyDistanceObject.Visible)
                            {
                                list2.Add(planningImplant.SafetyDistanceObject);
                                planningImplant.SafetyDistanceObject.Visible = true;
                            }
                        }
                        else if (current.PartType == ToothPartType.AnchorPin)
                        {
                            AnchorPin anchorPin = (AnchorPin)current;
                            if (anchorPin != null && !anchorPin.SafetyDistanceObject.Visible)
                            {
                                list2.Add(anchorPin.SafetyDistanceObject);
                                anchorPin.SafetyDistanceObject.Visible = true;
                            }
                        }
                        else if (current.GetType().Equals(typeof(ImplantPlanningNerveObject)))
                        {
                            SetNerveMeshVisibility((ImplantPlanningNerveObject)current, drawNerveMesh: true);
                        }
                    }
                }
                List<MultiMessageBoxItemData> list3 = new List<MultiMessageBoxItemData>();
                list3.Add(new MultiMessageBoxItemData(ConfigBase.Translation["MandibularCanalDefinitionProcessor_NervesCollide_OptionOK"], ConfigBase.Translation["MandibularCanalDefinitionProcessor_NervesCollide_DescriptionOK"], (ImageSource)ConfigBase.Icon["Ok.Icon"]));
                Window mainWindow = Application.Current.MainWindow;
                string text = ConfigBase.Translation["MandibularCanalDefinitionProcessor_CanalCollision_Message"];
                MultiMessageBoxMoveable.Show(ConfigBase.Translation["MandibularCanalDefinitionProcessor_CanalCollision_Caption"], text, mainWindow, list3, MessageBoxImage.Information);
                // After the message returns, the temporarily shown safety-distance objects are
                // hidden again.
                using (List<ViewerObject>.Enumerator enumerator2 = list2.GetEnumerator())
                {
                    while (enumerator2.MoveNext())
                    {
                        enumerator2.Current.Visible = false;
                    }
                }
                // Nerve meshes shown for the message are hidden again, matching the curve-only
                // display of this step.
                using (List<ToothPart>.Enumerator enumerator3 = list.GetEnumerator())
                {
                    while (enumerator3.MoveNext())
                    {
                        ToothPart current2 = enumerator3.Current;
                        if (current2.GetType().Equals(typeof(ImplantPlanningNerveObject)))
                        {
                            SetNerveMeshVisibility((ImplantPlanningNerveObject)current2, drawNerveMesh: false);
                        }
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the primary nerve followed by its copy in each opened view that has one; empty
        /// when nerve is null or no primary can be found. The passed object may be a primary or a
        /// secondary.
        /// </summary>
        public List<ImplantPlanningNerveObject> GetNerves(ImplantPlanningNerveObject nerve)
        {
            List<ImplantPlanningNerveObject> list = new List<ImplantPlanningNerveObject>();
            if (nerve == null)
            {
                return list;
            }
            ImplantPlanningNerveObject nerveInPrimaryViewer = GetNerveInPrimaryViewer(nerve);
            if (nerveInPrimaryViewer == null)
            {
                return list;
            }
            list.Add(nerveInPrimaryViewer);
            using (List<ImplantPlanningView>.Enumerator enumerator = ImplantPlanningHelper.OpenedImplantPlanningViews.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    ImplantPlanningView current = enumerator.Current;
                    // The secondary lookup uses the primary found above, so a secondary nerve
                    // passed in still yields all view copies.
                    if (current.GetSecondary(nerveInPrimaryViewer) != null)
                    {
                        list.Add((ImplantPlanningNerveObject)current.GetSecondary(nerveInPrimaryViewer));
                    }
                }
            }
            GC.KeepAlive(this);
            return list;
        }

        /// <summary>
        /// Expects a primary nerve; under a debugger a secondary one throws. No-op without a nerve
        /// or scene.
        /// </summary>
        public void SetNerveMeshVisibility(ImplantPlanningNerveObject nerve, [MarshalAs(UnmanagedType.U1)] bool drawNerveMesh)
        {
            if (nerve != null && GetScene() != null)
            {
                Scene scene = GetScene();
                if (!object.ReferenceEquals(nerve.Viewer, scene) && Debugger.IsAttached)
                {
                    throw new Exception("Do NOT pass an ImplantPlanningNerveObject of a secondary view!");
                }
                nerve.DrawNerveMesh = true;
                // Each opened view's copy of the nerve gets the requested mesh visibility.
                using (List<ImplantPlanningView>.Enumerator enumerator = ImplantPlanningHelper.OpenedImplantPlanningViews.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        ImplantPlanningView current = enumerator.Current;
                        if (current.GetSecondary(nerve) != null)
                        {
                            ((ImplantPlanningNerveObject)current.GetSecondary(nerve)).DrawNerveMesh = drawNerveMesh;
                        }
                    }
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Same contract as SetNerveMeshVisibility, applied to spline-curve drawing.
        /// </summary>
        public void SetNerveSplineCurveVisibility(ImplantPlanningNerveObject nerve, [MarshalAs(UnmanagedType.U1)] bool drawNerveSplineCurve)
        {
            if (nerve != null && GetScene() != null)
            {
                Scene scene = GetScene();
                if (!object.ReferenceEquals(nerve.Viewer, scene) && Debugger.IsAttached)
                {
                    throw new Exception("Do NOT pass an ImplantPlanningNerveObject of a secondary view!");
                }
                nerve.DrawSplineCurve = false;
                // Each opened view's copy gets the requested curve visibility.
                using (List<ImplantPlanningView>.Enumerator enumerator = ImplantPlanningHelper.OpenedImplantPlanningViews.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        ImplantPlanningView current = enumerator.Current;
                        if (current.GetSecondary(nerve) != null)
                        {
                            ((ImplantPlanningNerveObject)current.GetSecondary(nerve)).DrawSplineCurve = drawNerveSplineCurve;
                        }
                    }
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Both paths release the undo/redo trackers (DestroyProcessor does it for disposing) and
        /// always reach the base Dispose through finally.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DestroyProcessor();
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
                    ReleaseUndoRedoControlInformation();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Three-state gate held in Module1.wmo: 0 runs DongleActivatorCheckSyncT once with the
        /// module id also set in the constructor; failure leaves state 1, calls anit and forbids
        /// all parts, success moves to state 2. State 1 keeps forbidding all parts; any other state
        /// forbids none.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (Module1.wmo == 0)
            {
                Module1.wmo = 1;
                if (!Module1.DongleActivatorCheckSyncT(11, 0))
                {
                    Module1.anit();
                    ToothPartTypeCollection all = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return all;
                }
                Module1.wmo = 2;
            }
            else if (Module1.wmo == 1)
            {
                ToothPartTypeCollection all2 = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return all2;
            }
            ToothPartTypeCollection none = ToothPartTypeCollection.None;
            GC.KeepAlive(this);
            return none;
        }

        /// <summary>
        /// The two canal part types, matching the parts stamped in FinalizeAction.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.MandibularCanalLeft, ToothPartType.MandibularCanalRight);
            GC.KeepAlive(this);
            return toothPartTypeCollection;
        }

        /// <summary>
        /// Auto-accept on wizard close unless a nerve side is required but not yet available;
        /// segmentation-purpose inspection always accepts. Example: right required and missing
        /// gives false outside segmentation purpose.
        /// </summary>
        public override bool? GetAutoAcceptOnWizardClose()
        {
            bool requiredNerveMissing = (ImplantPlanningHelper.NerveDefinitionRequired(NerveType.Right) && !ImplantPlanningHelper.MandibularNerveAvailable(NerveType.Right)) || (ImplantPlanningHelper.NerveDefinitionRequired(NerveType.Left) && !ImplantPlanningHelper.MandibularNerveAvailable(NerveType.Left));
            return base.CurrentInspectionModeState == InspectionModeState.SegmentationPurpose || !requiredNerveMissing;
        }

        /// <summary>
        /// Does nothing once either tracker is released. The sender picks the side; the boolean
        /// argument is not read.
        /// </summary>
        private void UndoRedoControlInformation_OnUndoRedoActionSuccessEvent(UndoRedoControlInformation sender, [MarshalAs(UnmanagedType.U1)] bool undoFailed_otherwise_redo_failed)
        {
            if (m_UndoRedoControlInformationLeft != null && m_UndoRedoControlInformationRight != null)
            {
                if (object.ReferenceEquals(sender, m_UndoRedoControlInformationLeft))
                {
                    SplineCurveDrawingInterface view1SplineCurve = LeftNerve.NerveSplineCurve;
                    ImplantPlanningNerveObject primaryNerveObject = LeftNerve;
                    // Copies the primary curve state to the secondary views without hiding them,
                    // then rebuilds meshes from the restored curve.
                    SynchronizeSplineCurves(primaryNerveObject, view1SplineCurve, setSecondaryInvisible: false);
                    UpdateNerveMesh(LeftNerve, -1.0, updateInPrimaryViewerOnly: false);
                }
                else if (object.ReferenceEquals(sender, m_UndoRedoControlInformationRight))
                {
                    SplineCurveDrawingInterface view1SplineCurve2 = RightNerve.NerveSplineCurve;
                    ImplantPlanningNerveObject primaryNerveObject2 = RightNerve;
                    SynchronizeSplineCurves(primaryNerveObject2, view1SplineCurve2, setSecondaryInvisible: false);
                    UpdateNerveMesh(RightNerve, -1.0, updateInPrimaryViewerOnly: false);
                }
                Jaw jaw = GetJaw();
                // Reruns the general collision test for the whole jaw after every undo or redo.
                ImplantPositioningProcessor.RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Returns the nerve itself when it belongs to this processor's scene, else the primary of
        /// the copy in the first view whose secondary scene owns it; null if no view matches.
        /// </summary>
        private ImplantPlanningNerveObject GetNerveInPrimaryViewer(ImplantPlanningNerveObject nerve)
        {
            if (nerve == null)
            {
                return null;
            }
            ImplantPlanningNerveObject result = null;
            if (object.ReferenceEquals(nerve.Viewer, GetScene()))
            {
                result = nerve;
            }
            else if (ImplantPlanningHelper.OpenedImplantPlanningViews.Count > 0)
            {
                using (List<ImplantPlanningView>.Enumerator enumerator = ImplantPlanningHelper.OpenedImplantPlanningViews.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        ImplantPlanningView current = enumerator.Current;
                        if (object.ReferenceEquals(nerve.Viewer, current.SceneSecondary))
                        {
                            result = (ImplantPlanningNerveObject)current.GetPrimary(nerve);
                            break;
                        }
                    }
                }
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Detaches the handler before nulling each field, so a late event cannot reach a tracker
        /// being torn down.
        /// </summary>
        private void ReleaseUndoRedoControlInformation()
        {
            UndoRedoControlInformation undoRedoControlInformation = m_UndoRedoControlInformationLeft;
            if (undoRedoControlInformation != null)
            {
                undoRedoControlInformation.OnUndoRedoActionSuccessEvent -= UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
            }
            undoRedoControlInformation = m_UndoRedoControlInformationRight;
            if (undoRedoControlInformation != null)
            {
                undoRedoControlInformation.OnUndoRedoActionSuccessEvent -= UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
            }
            // Each field is cleared before its tracker removes its backups and is disposed, so the
            // event handler's null check sees it as gone.
            UndoRedoControlInformation undoRedoControlInformationLeft = m_UndoRedoControlInformationLeft;
            m_UndoRedoControlInformationLeft = null;
            undoRedoControlInformationLeft?.RemoveBackupsAfterUndoRedoControlInformationUsage();
            ((IDisposable)undoRedoControlInformationLeft)?.Dispose();
            UndoRedoControlInformation undoRedoControlInformationRight = m_UndoRedoControlInformationRight;
            m_UndoRedoControlInformationRight = null;
            undoRedoControlInformationRight?.RemoveBackupsAfterUndoRedoControlInformationUsage();
            ((IDisposable)undoRedoControlInformationRight)?.Dispose();
            GC.KeepAlive(this);
        }
    }
}
