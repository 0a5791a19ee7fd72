/*
 * Drives the step where the mandibular nerve canals of the lower jaw are defined and edited as
 * spline curves. PrepareAction sets up the session: it backs up the existing curves and radius,
 * creates one undo/redo tracker per side, switches the DICOM and panorama display, picks the side
 * to start on and stores the accepted collisions. Each nerve exists once in the primary scene and
 * as copies in the opened planning views, and UpdateNerveMesh, the visibility setters and the
 * undo/redo handler push changes from the primary out to those copies. FinalizeAction commits the
 * result, UndoAction rolls back to the prepared backups, and ShutDownImplantProcessor restores the
 * display settings.
 */
#region Usings

using DentalBaseDotNet;
using static DentalBaseDotNet.VoxelationObject;
using DentalConfig;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

#endregion

namespace DentalProcessors;

public partial class MandibularCanalDefinitionProcessor : ImplantPlanningProcessorBase
{
    #region Members

    /// <summary>
    /// Latch read and written through ChangedSomething; once true it cannot be set back to false
    /// through the property.
    /// </summary>
    private bool _changedSomething;

    private double _nerveDiameterBackupLeft;
    private double _nerveDiameterBackupRight;

    private bool _workingOnLeftNerve;
    private VisualizationMode _dicomVisualizationModePanoramaViewBackup;

    private List<Vec3> _leftNerveSplineBackup;
    private List<Vec3> _rightNerveSplineBackup;
    /// <summary>
    /// Nerve radius captured in PrepareAction and reapplied when a spline backup is restored; -1
    /// means no radius has been captured yet, and UpdateNerveMesh then keeps each nerve's current
    /// radius.
    /// </summary>
    private double _nerveRadiusBackup;

    private CollisionDetectionService m_collisionDetectionService;
    /// <summary>
    /// One undo/redo tracker per side, created in PrepareAction and detached and disposed by
    /// ReleaseUndoRedoControlInformation; the success handler does nothing while either one is
    /// null.
    /// </summary>
    public UndoRedoControlInformation m_UndoRedoControlInformationLeft;
    public UndoRedoControlInformation m_UndoRedoControlInformationRight;
    /// <summary>
    /// Added to the base control point radius to get the enlarged radius shown when the mouse is
    /// near a control point.
    /// </summary>
    private static double _nerveControlPointRadiusNearMouseOffset = 0.25;

    #endregion

    #region Constructor, Destructor

    /// <summary>
    /// The collision service is built here from GetJaw() and GetScene(). If any step throws before
    /// the flag is set, the finally block runs base.Dispose(true) and the exception still reaches
    /// the caller.
    /// </summary>
    public MandibularCanalDefinitionProcessor()
    {
        {
            _changedSomething = false;
            _nerveRadiusBackup = -1;
            var constructionSucceeded = false;
            try
            {
                ControlTypeName = "DentalProcessorControls.MandibularCanalDefinitionProcessorControl"; 
                m_DongleModuleID = 11;
                MultithreadAction = false; 
                _nerveDiameterBackupLeft = double.NaN;
                _nerveDiameterBackupRight = double.NaN;
                _workingOnLeftNerve = false;

                _dicomVisualizationModePanoramaViewBackup = VisualizationMode.NochNichtGesetzt;
                m_collisionDetectionService = new CollisionDetectionService(GetJaw(), GetScene(), true, false, true, false);
                constructionSucceeded = true;
                
            }
            finally
            {
                if (!constructionSucceeded)
                {
                    base.Dispose(true);
                }
            }

        }
    }



    /// <summary>
    /// Detaches the success handler from both trackers before disposing them, so disposal cannot
    /// raise a callback into this processor.
    /// </summary>
    private void ReleaseUndoRedoControlInformation()
    {
        var undoRedoControlInformationLeft = m_UndoRedoControlInformationLeft;
        if (undoRedoControlInformationLeft != null)
            undoRedoControlInformationLeft.OnUndoRedoActionSuccessEvent -=
                UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
        var undoRedoControlInformationRight = m_UndoRedoControlInformationRight;
        if (undoRedoControlInformationRight != null)
            undoRedoControlInformationRight.OnUndoRedoActionSuccessEvent -=
                UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
        // Each field is nulled before its tracker is cleaned up and disposed, so the success
        // handler, which needs both fields non-null, ignores any event raised during disposal.
        // Calling this twice is harmless because the second call finds both fields null.
        var leftInformationToDispose = m_UndoRedoControlInformationLeft;
        m_UndoRedoControlInformationLeft = null;
        leftInformationToDispose?.RemoveBackupsAfterUndoRedoControlInformationUsage();
        leftInformationToDispose?.Dispose();
        var rightInformationToDispose = m_UndoRedoControlInformationRight;
        m_UndoRedoControlInformationRight = null;
        rightInformationToDispose?.RemoveBackupsAfterUndoRedoControlInformationUsage();
        rightInformationToDispose?.Dispose();
        // Keeps this processor reachable until the cleanup above has finished; the same call ends
        // most methods here.
        GC.KeepAlive(this);
    }

    private void DisposeManagedResources()
    {
        ReleaseUndoRedoControlInformation();
    }

    /// <summary>
    /// Both branches release the undo/redo trackers first and pass the disposing flag on to the
    /// base class in a finally block, so the base cleanup runs even if the release throws.
    /// </summary>
    protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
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
                ReleaseUndoRedoControlInformation();
            }
            finally
            {
                base.Dispose(false);
            }
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Must run before the editing methods that use the undo/redo trackers, such as
    /// DeleteMandibularNerve and the success handler, because the trackers are created here.
    /// </summary>
    public override void PrepareAction()
    {
        base.PrepareAction();

        foreach (var dicomScan in GetJaw().DicomHeadScans)
        {
            dicomScan.VisualizationType = VisualizationMode.TransversaleSchichten2D;
            dicomScan.NotifyParametersChanged();
        }

        // Backups are taken before anything is changed. StoreSplineCurveBackup keeps an existing
        // backup, so a second PrepareAction does not overwrite the state that UndoAction will
        // restore.
        StoreSplineCurveBackup(true);
        StoreSplineCurveBackup(false);

        // The radius is captured only once, with the left nerve taking precedence; for example,
        // left 1.2 and right 1.4 store 1.2, and 1.4 only when no left nerve exists.
        if (LeftNerve != null && _nerveRadiusBackup < 0)
            _nerveRadiusBackup = LeftNerve.Radius;

        if (RightNerve != null && _nerveRadiusBackup < 0)
            _nerveRadiusBackup = RightNerve.Radius;

        m_UndoRedoControlInformationLeft = new UndoRedoControlInformation();
        m_UndoRedoControlInformationRight = new UndoRedoControlInformation();
        
        // Only the first panoramic view has its display mode saved and switched;
        // ShutDownImplantProcessor later restores that saved mode to the first panoramic view.
        foreach (var openedView in ImplantPlanningHelper.OpenedImplantPlanningViews)
        {
            if (!openedView.IsPanoramic)
                continue;

            DicomVisualizationModePanoramaViewBackup = openedView.DicomVisualizationMode;
            openedView.DicomVisualizationMode = VisualizationMode.GanzesDicomSpeicherzeug;
            break;
        }

        // Slice thickness 3 applies while this step runs; ShutDownImplantProcessor sets it to 5.
        ImplantPlanningHelper.SetSliceThickness(ImplantPlanningViewTypeCollection.All, 3);

        // Side chosen in this order: right if required, left if required, right if possible, left
        // if possible. When none applies and no debugger is attached, WorkingOnLeftNerve keeps its
        // earlier value.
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

        // While editing, the copies show the spline curve and hide the nerve mesh;
        // ShutDownImplantProcessor reverses both settings.
        this.SetNerveMeshVisibility(this.LeftNerve, false);
        this.SetNerveSplineCurveVisibility(this.LeftNerve, true);

        this.SetNerveMeshVisibility(this.RightNerve, false);
        this.SetNerveSplineCurveVisibility(this.RightNerve, true);

        var undoRedoControlInformationLeft = m_UndoRedoControlInformationLeft;
        if (undoRedoControlInformationLeft != null)
        {
            // Removing the handler before adding it ensures it is subscribed exactly once per
            // tracker.
            undoRedoControlInformationLeft.OnUndoRedoActionSuccessEvent -=
                UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
            m_UndoRedoControlInformationLeft.OnUndoRedoActionSuccessEvent +=
                UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
        }

        var undoRedoControlInformationRight = m_UndoRedoControlInformationRight;
        if (undoRedoControlInformationRight != null)
        {
            undoRedoControlInformationRight.OnUndoRedoActionSuccessEvent -=
                UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
            m_UndoRedoControlInformationRight.OnUndoRedoActionSuccessEvent +=
                UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
        }

        // The accepted collisions stored here are put back by UndoAction through
        // RestoreAcceptedCollisionsBackup.
        CollisionDetection.StoreAcceptedCollisionsBackup(GetJaw());
        CollisionDetectionService.UpdateNerveAndInvasivePartsCollisions(GetJaw(), GetScene(), false);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Does nothing when there is no jaw. For each side with a curve, it rebuilds the curve from
    /// its current control points.
    /// </summary>
    public override void FinalizeAction()
    {
        var jaw = GetJaw();
        if (jaw == null)
            return;

        if (LeftNerve != null && LeftNerve.NerveSplineCurve != null)
        {
            // The backup is cleared first so that StoreSplineCurveBackup captures the current
            // points rather than those from PrepareAction. The curve is then removed and
            // RestoreSplineCurveBackup creates a new one from them, which also re-adds the nerve
            // to the secondary views. The new backup stays set afterwards.
            _leftNerveSplineBackup = null;
            StoreSplineCurveBackup(true);
            LeftNerve.NerveSplineCurve.Viewer.RemoveObject(LeftNerve.NerveSplineCurve, true);
            LeftNerve.NerveSplineCurve = null;
            RestoreSplineCurveBackup(true);
        }

        if (RightNerve != null && RightNerve.NerveSplineCurve != null)
        {
            _rightNerveSplineBackup = null;
            StoreSplineCurveBackup(false);
            RightNerve.NerveSplineCurve.Viewer.RemoveObject(RightNerve.NerveSplineCurve, true);
            RightNerve.NerveSplineCurve = null;
            RestoreSplineCurveBackup(false);
        }

        // Records this processor's type on every DICOM scan and on every mandibular nerve part of
        // the jaw.
        foreach (var dicomScan in jaw.DicomHeadScans)
            dicomScan.SetProcessorUsed(GetType());

        foreach (var part in jaw.AllParts)
        {
            if (part.PartType == ToothPartType.MandibularNerveRight ||
                part.PartType == ToothPartType.MandibularNerveLeft)
                part.SetProcessorsUsed(GetType());
        }

        GC.KeepAlive(this);
    }

    /// <summary>
    /// Both nerves are removed before base.UndoAction runs. After that, the curves are rebuilt from
    /// the PrepareAction backups, or removed where there was no backup.
    /// </summary>
    public override void UndoAction()
    {
        DeleteMandibularNerve(true);
        DeleteMandibularNerve(false);
        base.UndoAction();

        RestoreSplineCurveBackup(true);
        RestoreSplineCurveBackup(false);

        // Clearing the backups lets the next PrepareAction take fresh ones.
        _leftNerveSplineBackup = null;
        _rightNerveSplineBackup = null;
        // When the wizard created this processor, the two imported-from-DICOM flags are reset to
        // null.
        if (_WizardManagerCreatedThisProcessor == true)
        {
            GetJaw().ImplantPlanningData.LeftMandibularCanalInformationFromDICOMDataWasImported = null;
            GetJaw().ImplantPlanningData.RightMandibularCanalInformationFromDICOMDataWasImported = null;
        }
        // Collision colouring is recomputed for the restored nerves, then the accepted collisions
        // saved in PrepareAction are put back.
        CollisionDetectionService.RunCollisionDetectionAndColorToothPartsAccordingly(
            ToothPartTypeCollection.TestForCollisionsInImplantPlanning, GetJaw(), GetScene());
        this.CollisionDetection.RestoreAcceptedCollisionsBackup();
        GC.KeepAlive(this);
    }
    
    /// <summary>
    /// Nerve display is switched back before the base shutdown runs. The view settings changed in
    /// PrepareAction are restored afterwards.
    /// </summary>
    public override void ShutDownImplantProcessor()
    {
        SetNerveMeshVisibility(LeftNerve, true);
        SetNerveSplineCurveVisibility(LeftNerve, false);

        SetNerveMeshVisibility(RightNerve, true);
        SetNerveSplineCurveVisibility(RightNerve, false);

        base.ShutDownImplantProcessor();
        
        foreach (var openedView in ImplantPlanningHelper.OpenedImplantPlanningViews)
        {
            // When the backup is still NochNichtGesetzt, PrepareAction found no panoramic view, so
            // no view mode is changed.
            if (!openedView.IsPanoramic ||
                DicomVisualizationModePanoramaViewBackup == VisualizationMode.NochNichtGesetzt)
                continue;

            openedView.DicomVisualizationMode = DicomVisualizationModePanoramaViewBackup;
            break;
        }

        ImplantPlanningHelper.SetSliceThickness(ImplantPlanningViewTypeCollection.All, 5);
        this.CollisionDetection.RestoreKeepsOriginalColorEvenOnCollisionBackup();
        this.CollisionDetection.UpdateNerveAndInvasivePartsCollisions(GetJaw(), GetScene());
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Chain of filters on the base result. The list is empty when there is no jaw or planning
    /// data, when the jaw plane is invalid, when there is no ridge curve, when planning mode is off
    /// or when no DICOM data is loaded. It is also empty when no candidate qualifies, or when any
    /// tooth currently being planned is not a candidate. The priority is set to 0 in inspection
    /// mode, when every kept tooth has an optional nerve definition, or when no kept tooth requires
    /// one.
    /// </summary>
    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
    {
        var candidateTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
        var teeth = new List<Tooth>();

        if (candidateTeeth.Count == 0 || candidateTeeth[0].Jaw == null || candidateTeeth[0].Jaw.ImplantPlanningData == null)
        {
            GC.KeepAlive(this);
            return teeth;
        }

        var jawPlane = candidateTeeth[0].Jaw.ImplantPlanningData.JawPlane;
        // All four conditions must hold, otherwise nothing is offered.
        if (!(jawPlane.IsValid && candidateTeeth[0].Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve != null &&
              DentalData.Config.ApplicationSettings.ImplantPlanningMode &&
              ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded()))
        {
            GC.KeepAlive(this);
            return teeth;
        }

        if (GetCurrentInspectionModeState(candidateTeeth[0].Jaw) == InspectionModeState.Inspection)
            priority = 0;

        var nerveDefinitionOptionalForAll = true;

        foreach (var tooth in candidateTeeth)
        {
            // In test mode with debug mode on, teeth are kept by implant type alone, and
            // nerveDefinitionOptionalForAll stays true, so the priority ends up 0 whenever any
            // tooth is kept.
            if (DentalData.Config.ApplicationSettings.SetMandibularCanalDefinitionProcessorToTestMode &&
                DentalData.Config.ApplicationSettings.ImplantPlanningDebugMode)
            {
                if (tooth != null && ImplantPlanningHelper.ImplantTypesToBeSet.Contains(tooth.ImplantType))
                    teeth.Add(tooth);
            }
            else if (tooth != null && ImplantPlanningHelper.NerveDefinitionPossible(tooth))
            {
                teeth.Add(tooth);
                // AND-accumulated: one tooth with a non-optional definition makes the flag false
                // for the whole list.
                nerveDefinitionOptionalForAll &= ImplantPlanningHelper.NerveDefinitionOptional(tooth);
            }
        }

        if (teeth.Count == 0)
        {
            GC.KeepAlive(this);
            return teeth;
        }

        if (nerveDefinitionOptionalForAll)
            priority = 0;

        // Every tooth already being planned must be among the candidates; the first one that is
        // not empties the result.
        foreach (var currentlyPlannedTooth in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
        {
            if (candidateTeeth.Contains(currentlyPlannedTooth))
                continue;

            GC.KeepAlive(this);
            return new List<Tooth>();
        }

        // In test mode the priority is dropped to 0 only when both nerves already exist.
        if (DentalData.Config.ApplicationSettings.SetMandibularCanalDefinitionProcessorToTestMode &&
            DentalData.Config.ApplicationSettings.ImplantPlanningDebugMode)
        {
            if (ImplantPlanningHelper.MandibularNerveAvailable(NerveType.Left) &&
                ImplantPlanningHelper.MandibularNerveAvailable(NerveType.Right))
                priority = 0;
        }
        else
        {
            // The first tooth that requires a nerve definition returns the list with the priority
            // unchanged. When none does, the loop ends and the priority becomes 0.
            using var enumerator = teeth.GetEnumerator();
            while (enumerator.MoveNext())
            {
                if (!ImplantPlanningHelper.NerveDefinitionRequired(enumerator.Current))
                    continue;

                GC.KeepAlive(this);
                return teeth;
            }
            priority = 0;
        }
        return teeth;
    }

    /// <summary>
    /// Returns without action when there is no jaw, no planning data or no nerve on that side.
    /// </summary>
    public void DeleteMandibularNerve([MarshalAs(UnmanagedType.U1)] bool left)
    {
        if (this.GetJaw() == null || this.GetJaw().ImplantPlanningData == null)
        {
            GC.KeepAlive(this);
            return;
        }
        ImplantPlanningNerveObject nerveObject;
        if (left)
            nerveObject = LeftNerve;
        else
            nerveObject = RightNerve;

        if (nerveObject == null)
        {
            GC.KeepAlive(this);
            return;
        }
        // Removes the nerve from the views, removes its spline curve from its viewer and from the
        // matching side's undo/redo tracker, and then deletes the part from the jaw. This expects
        // a curve to exist and the trackers from PrepareAction to be in place.
        ImplantPlanningHelper.RemoveObjectFromViews(nerveObject);
        nerveObject.NerveSplineCurve.Viewer.RemoveObject(nerveObject.NerveSplineCurve, true);
        if (nerveObject.IsLeftNerve)
            m_UndoRedoControlInformationLeft.RemovePart(nerveObject.NerveSplineCurve);
        else
            m_UndoRedoControlInformationRight.RemovePart(nerveObject.NerveSplineCurve);
        nerveObject.NerveSplineCurve = null;

        DeleteMandibularNerveFromJaw(left, this.GetJaw());
        GC.KeepAlive(this);
    }
    
    /// <summary>
    /// The nerve to remove is read from ImplantPlanningHelper for the given side, not looked up in
    /// the passed jaw; the jaw only supplies the part list it is removed from.
    /// </summary>
    public static void DeleteMandibularNerveFromJaw([MarshalAs(UnmanagedType.U1)] bool left, Jaw jaw)
    {
        if (jaw == null || jaw.ImplantPlanningData == null)
            return;
        ImplantPlanningNerveObject nerveObject;

        if (left)
            nerveObject = ImplantPlanningHelper.LeftNerve;
        else
            nerveObject = ImplantPlanningHelper.RightNerve;

        jaw.RemovePart(nerveObject);
    }

    /// <summary>
    /// Builds a hidden, mouse-clickable spline editor drawn in the side's nerve colour. Errors and
    /// the line use that colour, and selected control points use a separate configured colour.
    /// </summary>
    public SplineCurveDrawingInterface InitializeNerveSpline([MarshalAs(UnmanagedType.U1)] bool left,
        double controlPointBaseRadius)
    {
        var viewerObject = new SplineCurveDrawingInterface(GetScene(), true, false, 3);

        Color color;

        if (left)
            color = DentalData.Config.ColorParams.GetColor("MandibularNerveLeft");
        else
            color = DentalData.Config.ColorParams.GetColor("MandibularNerveRight");

        viewerObject.ColorOfControlPoints = color;

        Color colorOfSelectedControlPoint;

        if (left)
            colorOfSelectedControlPoint =
                DentalData.Config.ColorParams.GetColor("MandibularNerveLeftSelectedControlPointColor");
        else
            colorOfSelectedControlPoint =
                DentalData.Config.ColorParams.GetColor("MandibularNerveRightSelectedControlPointColor");

        viewerObject.ColorOfControlPointSelected = colorOfSelectedControlPoint;
        viewerObject.ColorOfErrors = color;

        viewerObject.ColorOfLine = color;

        viewerObject.ControlPointRadius = controlPointBaseRadius;
        // For example, a base radius of 0.5 gives 0.5 + 0.25 = 0.75 when the mouse is near a
        // point.
        viewerObject.ControlPointRadiusNearMouse =
            _nerveControlPointRadiusNearMouseOffset + controlPointBaseRadius;
        viewerObject.SkipProblemAnimation = true;
        // Starts hidden; visibility is controlled later through SetNerveSplineCurveVisibility.
        viewerObject.Visible = false;
        viewerObject.AllowControlPointMouseDownCallback = true;

        GC.KeepAlive(this);
        return viewerObject;
    }

    /// <summary>
    /// A newRadius of zero or less keeps the current radius and only rebuilds meshes that are out
    /// of date; a positive value sets that radius and forces every mesh to be rebuilt. Callers pass
    /// -1 for the first case.
    /// </summary>
    public void UpdateNerveMesh(ImplantPlanningNerveObject nerveToUpdate, double newRadius,
        [MarshalAs(UnmanagedType.U1)] bool updateInPrimaryViewerOnly)
    {
        if (nerveToUpdate == null)
            return;

        ImplantPlanningNerveObject primaryNerveToUpdate;

        // get primary nerve with updated mesh parameters
        {
            // The argument may be a secondary copy; if it belongs to a planning view, its primary
            // is looked up and the work is done from there.
            var imageView = ImplantPlanningHelper.GetImplantPlanningViewOfSecondaryViewerObject(nerveToUpdate);

            if (imageView == null)
                primaryNerveToUpdate = nerveToUpdate;
            else
                primaryNerveToUpdate = (ImplantPlanningNerveObject)imageView.GetPrimary(nerveToUpdate);

            // Example: with newRadius -1 and an up-to-date mesh this block is skipped; with
            // newRadius 2.0 the radius becomes 2.0 and the mesh is rebuilt.
            if (!primaryNerveToUpdate.MeshIsUpToDate || newRadius > 0)
            {
                if (newRadius > 0)
                {
                    primaryNerveToUpdate.Radius = newRadius;
                }

                primaryNerveToUpdate.ClearMesh();

                GenerateAndSetNerveMesh(primaryNerveToUpdate);
                this.GetScene().EnforceDrawSoon();
            }
        }

        // propagate to other three nerves.
        {
            // RestoreSplineCurveBackup passes true here because it re-adds the nerve to the
            // secondary views right afterwards.
            if (updateInPrimaryViewerOnly)
            {
                GC.KeepAlive(this);
                return;
            }

            foreach (var imgView in ImplantPlanningHelper.OpenedImplantPlanningViews)
            {
                var secondaryCurrentNerve =
                    (ImplantPlanningNerveObject)imgView.GetSecondary(primaryNerveToUpdate);

                if (secondaryCurrentNerve == null)
                {
                    // A missing copy throws only while a debugger is attached; otherwise that view
                    // is skipped.
                    if (Debugger.IsAttached)
                    {
                        throw new Exception(
                            $"No secondary nerve found for passed primary nerve in {imgView.ImplantPlanningViewType.ToString()}");
                    }

                    continue;
                }

                // Same rule as for the primary: skip a copy when its mesh is current and no new
                // radius was given.
                if (secondaryCurrentNerve.MeshIsUpToDate && newRadius <= 0)
                    continue;

                // Panoramic copies are not regenerated from a radius; their mesh is derived from
                // the primary's mesh mapped through the view's DICOM object, and is then marked as
                // updated.
                if (imgView.IsPanoramic)
                {
                    PanoramaMapMesh.UpdateTransformedMesh(imgView.DicomObject, secondaryCurrentNerve,
                        primaryNerveToUpdate, true, false);
                    secondaryCurrentNerve.MeshWasUpdated();
                }
                else
                {
                    // Non-panoramic copies take the new radius themselves and build their own
                    // mesh.
                    if (newRadius > 0)
                    {
                        secondaryCurrentNerve.Radius = newRadius;
                    }

                    secondaryCurrentNerve.ClearMesh();

                    GenerateAndSetNerveMesh(secondaryCurrentNerve);
                }

                imgView.SceneSecondary.EnforceDrawSoon();
            }

            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Macht die Objekte, mit denen die Nerven kollidieren, für die Kollisionsprüfung vorübergehend sichtbar.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool CheckNervesForCollisions()
    {
        // Rebuilds both nerve meshes everywhere first, so the collision queries below see current
        // geometry.
        var jaw = GetJaw();
        UpdateNerveMesh(LeftNerve, -1, false);
        UpdateNerveMesh(RightNerve, -1, false);

        {
            // Merges nerve collisions with invasive parts and with bone reduction profiles into
            // one list; when it is empty, or no collision is unacceptable, the method returns
            // false without showing anything.
            var nervePartsCollidingWithInvasivePartsList =
                CollisionDetectionService.GetNervePartsCollidingWithInvasivePartsAndInvasiveParts(this.GetJaw());
            var listOfPartTypesInNervesAreaCollision =
                CollisionDetectionService.GetNervePartsCollidingWithBoneReductionProfiles(jaw,
                    this.GetScene());
            nervePartsCollidingWithInvasivePartsList.AddRange(listOfPartTypesInNervesAreaCollision);

            var hiddenViewerObjectList = new List<ViewerObject>();

            // list exists
            if (nervePartsCollidingWithInvasivePartsList is {Count: > 0})
            {
                if (CollisionDetectionService.AreThereAnyUnacceptableCollisions(this.GetJaw(), this.GetScene(), true))
                {
                    foreach (var curPart in nervePartsCollidingWithInvasivePartsList)
                    {
                        // Hidden implants, anchor pins, their safety distance objects and nerves
                        // are made visible for the check, and each one that was hidden is recorded
                        // so it can be hidden again afterwards.
                        if (curPart.PartType == ToothPartType.ImplantPlanningImplant)
                        {
                            // An implant-typed part that is not exactly a PlanningImplant throws
                            // while debugging and is otherwise skipped.
                            if (curPart.GetType() != typeof(PlanningImplant))
                            {
                                if (Debugger.IsAttached)
                                {
                                    throw new Exception(
                                        "Tried to show safety distance object of implant which is no PlanningImplant.");
                                }

                                continue;
                            }

                            PlanningImplant curImp = (PlanningImplant) curPart;
                            if (curImp.Visible == false)
                            {
                                hiddenViewerObjectList.Add(curImp);
                                curImp.Visible = true;
                            }

                            if (curImp.SafetyDistanceObject.Visible == false)
                            {
                                hiddenViewerObjectList.Add(curImp.SafetyDistanceObject);
                                curImp.SafetyDistanceObject.Visible = true;
                            }
                        }
                        else if (curPart.PartType == ToothPartType.ImplantPlanningAnchorPin)
                        {
                            var curAnchorPin = (AnchorPin) curPart;
                            if (curAnchorPin != null)
                            {
                                if (curAnchorPin.Visible == false)
                                {
                                    hiddenViewerObjectList.Add(curAnchorPin);
                                    curAnchorPin.Visible = true;
                                }

                                if (curAnchorPin.SafetyDistanceObject.Visible == false)
                                {
                                    hiddenViewerObjectList.Add(curAnchorPin.SafetyDistanceObject);
                                    curAnchorPin.SafetyDistanceObject.Visible = true;
                                }
                            }
                        }
                        else if (curPart.GetType() == typeof(ImplantPlanningNerveObject))
                        {
                            // Matched by exact type, so subclasses of ImplantPlanningNerveObject
                            // are not handled here.
                            var curNerve = (ImplantPlanningNerveObject) curPart;
                            if (curNerve.Visible == false)
                            {
                                hiddenViewerObjectList.Add(curNerve);
                                curNerve.Visible = true;
                            }

                            SetNerveMeshVisibility(curNerve, true);
                        }
                    }

                    // Runs the check that informs the user, using the collision part set without
                    // the implant planning mouse collider.
                    var bRetVal = CollisionDetection.RunCollisionDetectionAndInformUserAboutResult(jaw,
                        this.GetScene(), this.CollisionDetectionToothParts, true);

                    // Only objects that were hidden before are hidden again; those that were
                    // already visible are left visible.
                    foreach (var elem in hiddenViewerObjectList)
                        elem.Visible = false;

                    // Nerve meshes in the copies are switched off again whatever their state was
                    // before the check.
                    foreach (var curPart in nervePartsCollidingWithInvasivePartsList)
                    {
                        if (curPart.GetType() == typeof(ImplantPlanningNerveObject))
                            SetNerveMeshVisibility((ImplantPlanningNerveObject) curPart, false);
                    }

                    // The result is the inverse of the service's return value.
                    return (!bRetVal);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// </summary>
    /// <param name="nerve">
    /// Can be in primary or one of the secondary viewers.
    /// </param>
    /// <returns>
    /// Sorted list of nerves. 1. Primary.
    /// If nerve was not found, empty list is returned.
    /// </returns>
    public List<ImplantPlanningNerveObject> GetNerves(ImplantPlanningNerveObject nerve)
    {
        // The primary nerve comes first, followed by one copy for each opened view that holds one.
        // The list is empty when the argument is null or has no primary.
        List<ImplantPlanningNerveObject> resultList = new List<ImplantPlanningNerveObject>();
        if (nerve == null)
            return resultList;

        ImplantPlanningNerveObject primaryNerve = GetNerveInPrimaryViewer(nerve);
        if (primaryNerve == null)
            return resultList;

        resultList.Add(primaryNerve);

        foreach (var imgView in ImplantPlanningHelper.OpenedImplantPlanningViews)
        {
            if (imgView.GetSecondary(primaryNerve) != null)
                resultList.Add((ImplantPlanningNerveObject) imgView.GetSecondary(primaryNerve));
        }

        GC.KeepAlive(this);
        return resultList;
    }

    /// <summary>
    /// Meant for primary nerves; a secondary nerve throws only when a debugger is attached. The
    /// primary's flag is always set to true, and only the copies in the opened views take
    /// drawNerveMesh.
    /// </summary>
    public void SetNerveMeshVisibility(ImplantPlanningNerveObject nerve, [MarshalAs(UnmanagedType.U1)] bool drawNerveMesh)
    {
        if (nerve == null || GetScene() == null)
        {
            GC.KeepAlive(this);
            return;
        }

        // check if passed visual object is received by primary viewer.
        if (!ReferenceEquals(nerve.Viewer, GetScene()) && Debugger.IsAttached)
            throw new Exception("Do NOT pass an ImplantPlanningNerveObject of a secondary view!");

        nerve.DrawNerveMesh = true;

        foreach (var imgView in ImplantPlanningHelper.OpenedImplantPlanningViews)
        {
            if (imgView.GetSecondary(nerve) != null)
                ((ImplantPlanningNerveObject) imgView.GetSecondary(nerve)).DrawNerveMesh = drawNerveMesh;
        }

        GC.KeepAlive(this);
    }

    /// <summary>
    /// Same pattern as SetNerveMeshVisibility, but the primary's curve flag is always set to false,
    /// and only the copies take drawNerveSplineCurve.
    /// </summary>
    public void SetNerveSplineCurveVisibility(ImplantPlanningNerveObject nerve,
        [MarshalAs(UnmanagedType.U1)] bool drawNerveSplineCurve)
    {
        if (nerve == null || GetScene() == null)
        {
            GC.KeepAlive(this);
            return;
        }

        // check if passed visual object is received by primary viewer.
        if (!ReferenceEquals(nerve.Viewer, GetScene()) && Debugger.IsAttached)
            throw new Exception("Do NOT pass an ImplantPlanningNerveObject of a secondary view!");

        nerve.DrawSplineCurve = false;

        foreach (var imgView in ImplantPlanningHelper.OpenedImplantPlanningViews)
        {
            if (imgView.GetSecondary(nerve) != null)
                ((ImplantPlanningNerveObject) imgView.GetSecondary(nerve)).DrawSplineCurve =
                    drawNerveSplineCurve;
        }

        GC.KeepAlive(this);
    }

    /// <summary>
    /// Three-state gate on DongleModule.CheckState. At 0 it moves to 1 and runs the check: on
    /// failure it reports and forbids all parts, leaving the state at 1; on success it moves to 2
    /// and forbids nothing. Later calls return all parts at state 1 and no parts at state 2.
    /// </summary>
    public override ToothPartTypeCollection GetForbiddenParts()
    {
        if (DongleModule.CheckState == 0)
        {
            DongleModule.CheckState = 1;
            if (!DongleModule.DongleActivatorCheckSyncT(11, 0))
            {
                DongleModule.ReportMissingDongle();
                ToothPartTypeCollection allParts = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return allParts;
            }

            DongleModule.CheckState = 2;
        }
        else if (DongleModule.CheckState == 1)
        {
            ToothPartTypeCollection allParts = ToothPartTypeCollection.All;
            GC.KeepAlive(this);
            return allParts;
        }

        ToothPartTypeCollection noParts = ToothPartTypeCollection.None;
        GC.KeepAlive(this);
        return noParts;
    }

    /// <summary>
    /// Only the two mandibular nerve part types count as modified by this step.
    /// </summary>
    public override ToothPartTypeCollection GetModifiedParts()
    {
        ToothPartTypeCollection modifiedParts =
            new ToothPartTypeCollection(ToothPartType.MandibularNerveRight, ToothPartType.MandibularNerveLeft);
        GC.KeepAlive(this);
        return modifiedParts;
    }

    public override bool? GetAutoAcceptOnWizardClose()
    {
        // True when either side requires a nerve definition but has no nerve yet.
        bool nerveDefinitionMissing =
            (ImplantPlanningHelper.NerveDefinitionRequired(NerveType.Right) &&
             !ImplantPlanningHelper.MandibularNerveAvailable(NerveType.Right)) ||
            (ImplantPlanningHelper.NerveDefinitionRequired(NerveType.Left) &&
             !ImplantPlanningHelper.MandibularNerveAvailable(NerveType.Left));

        // Auto-accepts in inspection mode, or when no required nerve is missing; for example, a
        // required but absent right nerve gives false outside inspection.
        return CurrentInspectionModeState == InspectionModeState.Inspection || !nerveDefinitionMissing;
    }

    #endregion

    #region PublicProperties

    public CollisionDetectionService CollisionDetection => m_collisionDetectionService;

    /// <summary>
    /// The implant planning collision test set without the implant planning mouse collider; this is
    /// the set CheckNervesForCollisions checks against.
    /// </summary>
    public ToothPartTypeCollection CollisionDetectionToothParts
    {
        get
        {
            ToothPartTypeCollection toothParts = ToothPartTypeCollection.TestForCollisionsInImplantPlanning
                .Minus(ToothPartType.MouseColliderImplantPlanning);
            GC.KeepAlive(this);
            return toothParts;
        }
    }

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
            // Only the change from false to true is applied, so assigning false never resets the
            // flag.
            if (!_changedSomething && value)
                _changedSomething = true;
        }
    }

    /// <summary>
    /// Holds NochNichtGesetzt until PrepareAction finds a panoramic view; ShutDownImplantProcessor
    /// skips the restore while it still holds that value.
    /// </summary>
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
    /// Read through from ImplantPlanningHelper on every access, so it always reflects the current
    /// nerve object there and may be null.
    /// </summary>
    public ImplantPlanningNerveObject LeftNerve
    {
        get
        {
            ImplantPlanningNerveObject leftNerve = ImplantPlanningHelper.LeftNerve;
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
    
    public override bool? DicomDataIsInputPart => true;

    protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset
    {
        get
        {
            ImplantPlanningVisualizationPreset defaultPreset =
                ImplantPlanningVisualizationPreset.MandibularCanalDefinitionProcessorDefaultPreset;
            GC.KeepAlive(this);
            return defaultPreset;
        }
    }

    protected override ToothPartTypeCollection DefaultToothPartVisibilities
    {
        get
        {
            ToothPartTypeCollection standardVisiblePartsWithoutStructureOut =
                ToothPartTypeCollection.VisibleInMandibularCanalDefinitionProcessor;
            GC.KeepAlive(this);
            return standardVisiblePartsWithoutStructureOut;
        }
    }

    protected override ViewerObjectVisibilities DefaultViewerObjectVisibilities
    {
        get
        {
            ViewerObjectVisibilities standardViewerObjectVisibilities =
                ViewerObjectVisibilities.MandibularCanalDefinitionProcessorVisibilities;
            GC.KeepAlive(this);
            return standardViewerObjectVisibilities;
        }
    }

    protected override ToothPartTypeCollection DefaultToothPartMouseColliders
    {
        get
        {
            ToothPartTypeCollection standardMouseColliders =
                ToothPartTypeCollection.MouseColliderInMandibularCanalDefinitionProcessor;
            GC.KeepAlive(this);
            return standardMouseColliders;
        }
    }

    protected override ViewerObjectMouseColliders DefaultViewerObjectMouseColliders
    {
        get
        {
            ViewerObjectMouseColliders standardViewerObjectMouseColliders =
                ViewerObjectMouseColliders.MandibularCanalDefinitionProcessorMouseColliders;
            GC.KeepAlive(this);
            return standardViewerObjectMouseColliders;
        }
    }

    /// <summary>
    /// A new empty collection each time, so no surgical guide parts are deleted with this step's
    /// output.
    /// </summary>
    protected override ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted =>
        new();

    public override List<ImplantPlanningVisualizationPreset> DefaultArrangementPresets
    {
        get
        {
            List<ImplantPlanningVisualizationPreset> presets =
                ImplantPlanningVisualizationPresetSet.MainWindowsPresetButtonsSetForMandibularCanalDefinitioProcessor4;
            GC.KeepAlive(this);
            return presets;
        }
    }

    public override JawType DefaultJawTypeForVisibleToothParts
    {
        get { return JawType.Mandible; }
    }

    #endregion

    #region Events

    /// <summary>
    /// Runs after a successful undo or redo on either tracker. It copies the changed primary spline
    /// out to the secondary views, rebuilds that side's meshes and recolours collisions.
    /// </summary>
    private void UndoRedoControlInformation_OnUndoRedoActionSuccessEvent(UndoRedoControlInformation sender,
        [MarshalAs(UnmanagedType.U1)] bool undoFailed_otherwise_redo_failed)
    {
        UndoRedoControlInformation urciL = m_UndoRedoControlInformationLeft;
        UndoRedoControlInformation urciR = m_UndoRedoControlInformationRight;

        // Events are ignored while either tracker is missing, for example after
        // ReleaseUndoRedoControlInformation has nulled the fields.
        if (urciL != null && urciR != null)
        {
            if (ReferenceEquals(sender, urciL))
            {
                {
                    // This assumes the side's nerve still exists when its tracker raises the
                    // event.
                    var splineCurveDrawingInterface = LeftNerve.NerveSplineCurve;
                    var nerveObject = LeftNerve;
                    this.SynchronizeSplineCurves(nerveObject, splineCurveDrawingInterface, false);
                    this.UpdateNerveMesh(LeftNerve, -1, false);
                }
                
            }
            else if (ReferenceEquals(sender, m_UndoRedoControlInformationRight))
            {
                {
                    var splineCurveDrawingInterface = RightNerve.NerveSplineCurve;
                    var nerveObject = RightNerve;
                    this.SynchronizeSplineCurves(nerveObject, splineCurveDrawingInterface, false);
                    this.UpdateNerveMesh(RightNerve, -1, false);
                }
            }
       
            // Recolouring runs for an event from either tracker, even when the sender matched
            // neither side.
            CollisionDetectionService.RunCollisionDetectionAndColorToothPartsAccordingly(
                ToothPartTypeCollection.TestForCollisionsInImplantPlanning, GetJaw(), GetScene());
            GC.KeepAlive(this);
        }
    }

    #endregion

    #region PrivateMethods

    /// <summary>
    /// </summary>
    /// <param name="nerve">
    /// nerve can be nerve of main viewer or secondary one
    /// </param>
    /// <returns>
    /// Nerve in primary viewer, can be null.
    /// </returns>
    private ImplantPlanningNerveObject GetNerveInPrimaryViewer(ImplantPlanningNerveObject nerve)
    {
        if (nerve == null)
            return null;

        ImplantPlanningNerveObject primaryNerve = null;

        // A nerve whose viewer is the main scene is already the primary. Otherwise the view whose
        // secondary scene holds it maps it back, and the result is null when no view does.
        if (ReferenceEquals(nerve.Viewer, GetScene()))
        {
            primaryNerve = nerve;
        }
        else if (ImplantPlanningHelper.OpenedImplantPlanningViews.Count > 0)
        {
            foreach (var imgView in ImplantPlanningHelper.OpenedImplantPlanningViews)
            {
                if (ReferenceEquals(nerve.Viewer, imgView.SceneSecondary))
                {
                    primaryNerve = (ImplantPlanningNerveObject) imgView.GetPrimary(nerve);
                    break;
                }
            }
        }

        GC.KeepAlive(this);
        return primaryNerve;
    }


    /// <summary>
    /// With no backup, any existing curve is removed. With a backup, the curve is created or
    /// emptied, refilled from the backup, and its internal backups are cleared. In both cases the
    /// mesh is refreshed in the primary only and the nerve is re-added to the secondary views that
    /// allow nerve definition.
    /// </summary>
    private void RestoreSplineCurveBackup([MarshalAs(UnmanagedType.U1)] bool left)
    {
        var nerve = left ? LeftNerve : RightNerve;
        var backup = left ? _leftNerveSplineBackup : _rightNerveSplineBackup;
        
        if (nerve != null)
        {
            if (backup == null)
            {
                if (nerve.NerveSplineCurve != null)
                {
                    nerve.NerveSplineCurve.Viewer.RemoveObject(nerve.NerveSplineCurve, true);
                    nerve.NerveSplineCurve = null;
                }
            }
            else
            {
                // A new curve takes its control point radius from the implant planning settings.
                if (nerve.NerveSplineCurve == null)
                    nerve.NerveSplineCurve = InitializeNerveSpline(left,
                        DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning.Instance
                            .NerveCanalControlPointRadius);
                else
                {
                    // Control points are removed one at a time from index 0 until the curve is
                    // empty, so the backup is not appended to old points.
                    if (nerve.NerveSplineCurve.ControlPoints.Count > 0)
                    {
                        do
                        {
                            nerve.NerveSplineCurve.RemoveControlPoint(0);
                        } while (nerve.NerveSplineCurve.ControlPoints.Count > 0);
                    }
                }
                
                // All points except the last use AddControlPoint and the last uses
                // AddControlPointManually; for example, 4 stored points add indices 0 to 2 and
                // then index 3. An empty backup leaves the curve with no points.
                for (int i = 0; i < backup.Count - 1; i++)
                {
                    nerve.NerveSplineCurve.AddControlPoint(backup[i], Vec3.AxisZ);
                }

                if (backup.Count > 0)
                    nerve.NerveSplineCurve.AddControlPointManually(backup[backup.Count - 1], Vec3.AxisZ);

                // Clears the curve's own backups so the restored points are its new starting
                // state.
                nerve.NerveSplineCurve.Backup_RemoveAll();
            }

            // Reapplies the radius captured in PrepareAction; when that is still -1 the current
            // radius is kept.
            this.UpdateNerveMesh(nerve, _nerveRadiusBackup, true);
            ImplantPlanningHelper.AddObjectToSecondaryViews(nerve,
                ImplantPlanningViewTypeCollection.NerveDefinitionAllowed);
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Copies the current control points into a new list for that side, but only when a curve
    /// exists and no backup is held yet; the first stored backup is kept until it is cleared.
    /// </summary>
    private void StoreSplineCurveBackup([MarshalAs(UnmanagedType.U1)] bool left)
    {
        var nerve = left ? LeftNerve : RightNerve;
        var backup = left ? _leftNerveSplineBackup : _rightNerveSplineBackup;

        if (nerve != null && nerve.NerveSplineCurve != null && backup == null)
        {
            if (left)
            {
                List<Vec3> leftNerveSplineBackup = new();
                _leftNerveSplineBackup = leftNerveSplineBackup;
            }
            else
            {
                List<Vec3> rightNerveSplineBackup = new();
                _rightNerveSplineBackup = rightNerveSplineBackup;
            }

            var backupList = left ? _leftNerveSplineBackup : _rightNerveSplineBackup;

            // The points are added one by one to a separate list, so later edits to the curve's
            // list do not change the backup.
            for (int i = 0; i < nerve.NerveSplineCurve.ControlPoints.Count; i++)
            {
                Vec3 controlPoint = nerve.NerveSplineCurve.ControlPoints[i];
                backupList.Add(controlPoint);
            }

            GC.KeepAlive(this);
        }
        else
            GC.KeepAlive(this);
    }



    #endregion
}
