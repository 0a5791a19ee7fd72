/*
 * Drives the abutment-matching step for a single implant tooth: it decides when the step may run,
 * which parts it reads, changes or forbids, and what happens before and after the user's action.
 * PrepareAction undoes any earlier marker extraction on CurrentTooth before base setup runs.
 * FinalizeAction may build a shared registration reference part from the matched parts of one arch
 * and then resets the default screw channel. ApplyMeasuringInfoIfAvailable can move the support
 * part to a position and axis stored on a measured model. GetMatchingPartType and
 * GetSupportPartTypes are virtual, and every part-type query here goes through them, so a subclass
 * can retarget all of these rules at once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalData;
using DentalConfig;
using DentalServices;
using DentalHelperLib;
using DentalProcessors.Models.Interface;

namespace DentalProcessors;

public partial class AbutmentMarkerProcessor : IProcessor, IAbutmentMarkerProcessor
{
    /// <summary>
    /// The tooth being worked on; PrepareAction, FinalizeAction and the screw-channel helper all
    /// read it, and Dispose clears it.
    /// </summary>
    public Tooth CurrentTooth { get; set; }

    protected bool _invertGeometryDiscardFactor;

    /// <summary>
    /// A value at or below single-precision epsilon turns geometry refinement off, so the default
    /// of zero leaves it disabled.
    /// </summary>
    protected float _refineMaxEdgeLength;

    protected bool _canChangeClickpoint;

    protected bool _targetIsCADData;

    protected bool _matchExactGeometry;

    public string MatchExactGeometryHintString = null;

    /// <summary>
    /// A public hook, not read anywhere in this class, for filtering implant library entries on top
    /// of the normal rules.
    /// </summary>
    public Predicate<IImplantLibraryEntry> AdditionalImplantLibraryEntryFilter;

    public bool InvertGeometryDiscardFactor => _invertGeometryDiscardFactor;

    /// <summary>
    /// A strict comparison with float epsilon, so 0 or tiny rounding leftovers count as "no
    /// refinement".
    /// </summary>
    public bool RefineGeometryBeforeMatching => _refineMaxEdgeLength > 1.1920929e-07f;

    public float RefineMaxEdgeLength => _refineMaxEdgeLength;

    public bool CanChangeClickpoint => _canChangeClickpoint;

    public bool TargetIsCADData
    {
        get
        {
            return _targetIsCADData;
        }
    }

    public bool MatchExactGeometry => _matchExactGeometry;

    /// <summary>
    /// The base class has no fallback and returns null; subclasses may override it to supply a
    /// matrix for exact-geometry matching.
    /// </summary>
    public virtual Matrix4? GetMatchExactGeometryFallbackMatrix(Tooth t, ToothPart abutmentSupportLoaded, ImplantConfig implantConfigIfAvailable)
    {
        return null;
    }

    /// <summary>
    /// Mirrors MatchExactGeometry: whenever exact matching is on, the click position is reported as
    /// ignored.
    /// </summary>
    public bool MatchExactGeometryIgnoresClickPosition => MatchExactGeometry;

    /// <summary>
    /// The module id set here is the same value 2 that GetForbiddenParts passes to the activator
    /// check.
    /// </summary>
    public AbutmentMarkerProcessor()
    {
        base.ControlTypeName = "DentalProcessorControls.AbutmentMarkerProcessorControl";
        base.ModifiesOnlyOnePart = true;
        base.JawMovementAllowed = false;
        base.AddingPartsByOtherBackgroundComponentsIsAllowed = false;
        base.m_DongleModuleID = 2;
        // Limits when this processor is offered: a high-priority tooth, or exactly one applicable
        // tooth.
        ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable = true;
    }

    public override void PrepareAction()
    {
        // The previous extraction on CurrentTooth is undone before base preparation, with
        // extracted parts discarded (keepExtractedParts is false).
        UndoMarkerExtraction();
        base.PrepareAction();
        ImplantLibrary.ResetUnsignedWarningMessages();
    }

    public override void FinalizeAction()
    {
        if (CurrentTooth != null)
        {
            ToothPart prefPart = CurrentTooth[ToothPartType.Pref];
            // The reference-object work only happens for a Pref part that carries an unregistered
            // state, or when the setting always allows manual post-registration.
            if (prefPart != null && (prefPart.IsUnregistered.HasValue || Config.ApplicationSettings.SupportImplantReferenceAlwaysAllowManualPostRegistration))
            {
                ToothPart referenceObject = CurrentTooth[ToothPartType.DevSimple];
                // An existing DevSimple part is only touched if this processor type used it and it
                // carries the creation marker; otherwise it belongs to something else and is left
                // alone.
                if (referenceObject == null || (referenceObject.GetProcessorsUsed(GetType()) && referenceObject.GetMeshData_Int("ImplantReferenceObjectForRegistration_CreatedByAbutmentMarkerProcessor").GetValueOrDefault() > 0))
                {
                    // Without a matching part on the current tooth, no reference can be built, so
                    // a reference this processor made earlier is removed.
                    if (CurrentTooth[GetMatchingPartType()] == null)
                    {
                        if (referenceObject != null)
                        {
                            referenceObject.ClearMesh();
                            referenceObject.RemovePart();
                        }
                    }
                    else
                    {
                        List<Tooth> archTeeth = ((CurrentTooth.IsUpper == true) ? CurrentTooth.Jaw.UpperTeeth : CurrentTooth.Jaw.LowerTeeth);
                        bool allMatched = true;
                        // Every arch tooth that has a Pref part must also have a matching part;
                        // the first one missing it removes the reference and stops the loop.
                        foreach (Tooth archTooth in archTeeth)
                        {
                            if (archTooth[ToothPartType.Pref] != null && archTooth[GetMatchingPartType()] == null)
                            {
                                if (referenceObject != null)
                                {
                                    referenceObject.ClearMesh();
                                    referenceObject.RemovePart();
                                }
                                allMatched = false;
                                break;
                            }
                        }
                        if (allMatched)
                        {
                            // A new DevSimple part is created in the matched part's scene, or an
                            // existing one is emptied so the copies below are not added twice.
                            if (referenceObject == null)
                            {
                                referenceObject = new ToothPart(ToothPartType.DevSimple, CurrentTooth[GetMatchingPartType()].Scene);
                            }
                            else
                            {
                                referenceObject.ClearMesh();
                            }
                            // The marker and processor record written here are exactly what the
                            // check above looks for, so a later finalize pass may rebuild or
                            // remove this part.
                            referenceObject.SetMeshData_Int("ImplantReferenceObjectForRegistration_CreatedByAbutmentMarkerProcessor", 1);
                            referenceObject.SetProcessorsUsed(GetType());
                            referenceObject.ApplyTransformationToMeshUsingJawMatrix();
                            List<Tooth> archTeethToCopy = ((CurrentTooth.IsUpper == true) ? CurrentTooth.Jaw.UpperTeeth : CurrentTooth.Jaw.LowerTeeth);
                            // The meshes of all matched parts in the arch are merged into one
                            // reference mesh, and each contributing tooth gets the same part added
                            // once.
                            foreach (Tooth archTooth in archTeethToCopy)
                            {
                                ToothPart matchingPart = archTooth[GetMatchingPartType()];
                                if (matchingPart != null && archTooth[ToothPartType.Pref] != null)
                                {
                                    referenceObject.CopyIntoMesh(matchingPart, true, FeatureLabel.none, FeatureLabel.none);
                                    if (!archTooth.IsPart(referenceObject))
                                    {
                                        archTooth.AddPart(referenceObject);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The suppression flag is reset before and after, so the default screw channel is
            // computed with a fresh flag and the flag ends cleared even if the call throws.
            AbutmentBottomProcessor.ResetIsScrewChannelDirectionOutOfAngulationPlaneErrorMessageSuppressed();
            try
            {
                DisplayDefaultScrewChannelIfAngulated();
            }
            finally
            {
                AbutmentBottomProcessor.ResetIsScrewChannelDirectionOutOfAngulationPlaneErrorMessageSuppressed();
            }
        }
        base.FinalizeAction();
        ImplantLibrary.ResetUnsignedWarningMessages();
        if (CurrentTooth != null && CurrentTooth[ToothPartType.AbutmentBottom] != null)
        {
            // Runs after base finalization and marks the abutment bottom so its design is updated
            // for the new match.
            CurrentTooth[ToothPartType.AbutmentBottom].SetMeshData_Int("AbutmentBottomNeedsDesignUpdate", 1);
        }
    }

    public override ConstructionParamCollection GetModifiedConstructionParameters()
    {
        return new ConstructionParamCollection();
    }

    public ToothPartTypeCollection AdditionalPartsToLoadOnAccept
    {
        get
        {
            // Library implant parts that are loaded on accept, minus the support types, which
            // GetModifiedParts adds separately.
            ToothPartTypeCollection toothPartTypePref = 
				DentalData.ToothPartTypeCollection.ImplantPartsToLoadFromLibrary;
            ToothPartTypeCollection supportTypeCollection = GetSupportPartTypes();
            return toothPartTypePref.Minus(supportTypeCollection);
        }
    }

    public override ImplantTypeCollection GetForbiddenImplantTypes()
    {
        // Block-on apply and save types are excluded from this processor.
        ImplantType[] implantTypes = 
		[
			ImplantType.ApplyAbutmentBlockOn,
			ImplantType.SaveAbutmentBlockOn
		];
        return new ImplantTypeCollection(implantTypes);
    }

    public override ToothPartTypeCollection GetModifiedParts()
    {
        ToothPartTypeCollection modifiedParts = new ToothPartTypeCollection(GetMatchingPartType(), ToothPartType.DevSimple, GetMatchingPartType());
        // The result is the matching part and the DevSimple reference plus every library part and
        // support type that accept may load or change.
        return modifiedParts.Join(AdditionalPartsToLoadOnAccept).Join(GetSupportPartTypes());
    }

    public override void FinalizeActionForTooth(Tooth t)
    {
        // After finalizing, the segment borders of the tooth's abutment support, if it has one,
        // are recomputed.
        ToothPart toothPart = t[ToothPartType.AbutmentSupport];
        if (toothPart != null)
        {
            AbutmentBottomProcessor.AbutmentSupportSegmentBorders(toothPart);
        }
    }

    public override ToothPartTypeCollection GetForbiddenParts()
    {
        // A three-state check: 0 means not checked yet, 1 means checking or failed, 2 means
        // passed. A failed check leaves the state at 1, so later calls forbid all parts without
        // checking again.
        if (DongleModule.DongleCheckState == 0)
        {
            DongleModule.DongleCheckState = 1;
            if (!DongleModule.DongleActivatorCheckSyncT(2, 0))
            {
                DongleModule.ReportDongleMissing();
                return ToothPartTypeCollection.All;
            }
            DongleModule.DongleCheckState = 2;
        }
        else if (DongleModule.DongleCheckState == 1)
        {
            return ToothPartTypeCollection.All;
        }
        // Once the check has passed, only the abutment bottom is forbidden, unless the setting
        // allows matching with an existing bottom, in which case the merged parts are forbidden
        // instead.
        if (Config.ApplicationSettings.AbutmentMatchingAllowWithExistingBottom)
        {
            return ToothPartTypeCollection.MergedParts;
        }
        return new ToothPartTypeCollection(ToothPartType.AbutmentBottom);
    }

    /// <summary>
    /// Static so that callers can get the four readable part types without having an instance.
    /// </summary>
    public static ToothPartTypeCollection GetInputPartsStatic()
    {
        return new ToothPartTypeCollection(new ToothPartType[]
		{
			ToothPartType.Pref, ToothPartType.Model, ToothPartType.PrefShape,
			ToothPartType.Scan
		});
    }

    public override ToothPartTypeCollection GetInputParts()
    {
        return GetInputPartsStatic();
    }

    /// <summary>
    /// Short form that calls the full overload with false, 0 and false for the trailing options.
    /// </summary>
    public static double Register(Tooth t, ToothPart scan, ToothPart geom, double geomDiscardHeightFactor, Vec3 clickPos, ref Matrix4 out_matrix)
    {
        return Register(t, scan, geom, geomDiscardHeightFactor, clickPos, ref out_matrix, false, 0f, false);
    }

    public static double VisualizeDistances(ToothPart pVisualize, ToothPart pDistanceTo, int textureID, double maxDist)
    {
        return ViewerObject.VisualizeDistancesWithFalseColorsInTexture(pVisualize, pDistanceTo, textureID, maxDist);
    }

    public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
    {
        // This is an exact type test, so only the base class steps aside when the new processor is
        // selected in settings; subclasses are not affected.
        if (GetType() == typeof(AbutmentMarkerProcessor) && Config.ApplicationSettings.AbutmentMarkerProcessorUseNewProcessor)
        {
            return false;
        }
        // A loaded library with no entries rejects the tooth; a null entry list does not.
        if (ImplantLibrary.Entries != null && ImplantLibrary.Entries.Count <= 0)
        {
            return false;
        }
        if (t.HasValidToothNumber != true)
        {
            return false;
        }
        // Only teeth whose implant type is outside the listed approved, merged, abutment and none
        // states, and not marked for manual screw-channel definition, can qualify; every other
        // tooth falls through to the final false.
        if (t.ImplantType != ImplantType.Abutment && t.ImplantType != ImplantType.None && t.ImplantType != ImplantType.LibraryApproved && t.ImplantType != ImplantType.ImplantPositionApproved && t.ImplantType != ImplantType.MergedApproved && t.ImplantType != ImplantType.MergedManual && !t.ImplantTypeForManualScrewChannelDefinition)
        {
            ToothPart supportPart = t[ToothPartType.AbutmentSupport];
            // A tooth with neither a support part nor a static view gets HighPriority, which works
            // with the "high priority or exactly one tooth" display rule.
            toothPriority = ((supportPart == null && t[ToothPartType.AbutmentStaticView] == null) ? HighPriority : 0);
            ToothPart matchingPart = t[GetMatchingPartType()];
            if (matchingPart != null)
            {
                // A matching part loaded from an implant position file with a nonzero flag blocks
                // the tooth.
                int? loadedByImplantPositionXml = matchingPart.GetMeshData_Int("ImplantPartLoadedByImplantPositionXml");
                if (loadedByImplantPositionXml.GetValueOrDefault() != 0)
                {
                    return false;
                }
            }
            if (supportPart != null && supportPart.GetProcessorsUsed(typeof(SetScrewChannelProcessor)))
            {
                return false;
            }
            // An existing planning implant blocks matching in planning mode, when the setting
            // forbids it, or when the tooth has no Model part.
            if (t[ToothPartType.PlanningImplant] != null)
            {
                if (Config.ApplicationSettings.ImplantPlanningMode)
                {
                    return false;
                }
                if (!Config.ApplicationSettings.AbutmentMatchingAllowedWithExistingPlanningImplant)
                {
                    return false;
                }
                if (t[ToothPartType.Model] == null)
                {
                    return false;
                }
            }
            // The only path that does not reject the tooth returns null rather than true.
            return null;
        }
        return false;
    }
	[return: MarshalAs(UnmanagedType.U1)]
	public bool ApplyMeasuringInfoIfAvailable(Tooth t)
    {
        if (t == null)
        {
            return false;
        }
        ToothPart matchingPart = t[GetMatchingPartType()];
        // The count is checked before indexing, so a tooth with no support part returns false
        // instead of throwing.
        if (t.GetPartsOfTypes(GetSupportPartTypes()).Count == 0)
        {
            return false;
        }
        ToothPart supportPart = t.GetPartsOfTypes(GetSupportPartTypes())[0];
        if (supportPart != null && supportPart.TriangleCount != 0)
        {
            if (matchingPart != null)
            {
                // The support part first takes the matched part's placement, so the measured
                // correction below starts from the matched pose.
                supportPart.MatrixToWorld = matchingPart.MatrixToWorld;
            }
            foreach (ToothPart modelPart in t.GetAllPartsByType(ToothPartType.Model))
            {
                // Only the first Model part processed by MeasuringPointsProcessor is examined; if
                // it yields no usable position the method returns false without trying any other
                // model part.
                if (modelPart.GetProcessorsUsed(typeof(MeasuringPointsProcessor)))
                {
                    Vec3 vec = new Vec3(0.0, 0.0, 0.0);
                    Vec3 pos = ((matchingPart == null) ? supportPart.Location : matchingPart.Location);
                    // The nearest vertex to the matched part's location, or the support part's
                    // location if there is no matched part, is searched with no distance limit.
                    ObjectPartInfo objectPartInfo = modelPart.findNearestPoint(pos, float.MaxValue, FeatureLabel.none, FeatureLabel.none, vec);
                    if (objectPartInfo == null || objectPartInfo.VertexID < 0)
                    {
                        continue;
                    }
                    Vertex vertex = objectPartInfo.Vertex;
                    // The vertex surface type encodes the measuring point index; for example, 1005
                    // gives index 5, which reads the key ending in "_5". Results outside 0..999
                    // are rejected.
                    int measuringIndex = (short)vertex.SurfaceType - 1000;
                    if (measuringIndex < 1000 && measuringIndex >= 0)
                    {
                        Vec3? meshData_Point = modelPart.GetMeshData_Point("MeasuringImplantPositionInformation_" + measuringIndex, true);
                        Vec3 value = meshData_Point ?? Vec3.NaN;
                        if (!value.isNaN_Or_Infinity)
                        {
                            Matrix4 matrixToWorld = supportPart.MatrixToWorld;
                            Matrix4? meshData_Matrix = supportPart.GetMeshData_Matrix4("ImplantMatrixOnFileLoad");
                            Matrix4 identity = Matrix4.Identity;
                            // Each matrix has a default of identity, used when the support part
                            // carries no stored file-load or library matrix.
                            Matrix4 matrix = meshData_Matrix.GetValueOrDefault(identity) * matrixToWorld;
                            matrixToWorld = supportPart.MatrixToWorld;
                            Matrix4? meshData_Matrix2 = supportPart.GetMeshData_Matrix4("ImplantMatrixLibrary");
                            Matrix4 identity2 = Matrix4.Identity;
                            Matrix4 matrix2 = meshData_Matrix2.GetValueOrDefault(identity2) * matrixToWorld;
                            Vec3? meshData_Direction = modelPart.GetMeshData_Direction("MeasuringImplantAxisInformation_" + measuringIndex, true);
                            Vec3 measuredAxis = meshData_Direction ?? Vec3.NaN;
                            // Without a stored measured axis, the support part's occlusal axis is
                            // used, which keeps the current direction.
                            if (measuredAxis.isNaN_Or_Infinity)
                            {
                                measuredAxis = supportPart.AxisOcclusal;
                            }
                            matrix2.MultDirMatrix(Vec3.AxisY);
                            Vec3 a = matrix * Vec3.Zero;
                            // The rotation is built from the library Z direction, the measured
                            // axis and the measured position; the translation then moves the
                            // file-load origin a onto the measured position.
                            Matrix4 m = Matrix4.Rotation(matrix2.MultDirMatrix(Vec3.AxisZ), measuredAxis, value);
                            Matrix4 m2 = Matrix4.Translation(value - a) * m;
                            Matrix4 matrixToWorld2 = supportPart.MatrixToWorld * m2;
                            supportPart.MatrixToWorld = matrixToWorld2;
                            // Decorator parts and the matched part are given the corrected support
                            // placement so that every implant part stays aligned.
                            foreach (ToothPart alignedPart in t.GetAllPartsByType(ToothPartTypeCollection.ImplantDecorators.Join(GetMatchingPartType())))
                            {
                                matrixToWorld2 = supportPart.MatrixToWorld;
                                alignedPart.MatrixToWorld = matrixToWorld2;
                            }
                            return true;
                        }
                    }
                    return false;
                }
            }
            return false;
        }
        return false;
    }

    /// <summary>
    /// Virtual; the base processor matches on AbutmentTop, and the other members here read the type
    /// only through this call.
    /// </summary>
    public virtual ToothPartType GetMatchingPartType()
    {
        return ToothPartType.AbutmentTop;
    }

    public virtual ToothPartTypeCollection GetSupportPartTypes()
    {
        return new ToothPartTypeCollection(ToothPartType.AbutmentSupport, ToothPartType.AbutmentStaticView);
    }

    public static void UpdateScanAbutmentScanUsedMarkers(List<Tooth> onlyUpdateTheseTeeth)
    {
        // Convenience form that targets AbutmentSupport and passes false for both flags.
        UpdateScanAbutmentScanUsedMarkers(onlyUpdateTheseTeeth, ToothPartType.AbutmentSupport, false, false);
    }

    public static void UpdateScanAbutmentScanUsedMarkers(List<Tooth> onlyUpdateTheseTeeth, ToothPartType supportType, [MarshalAs(UnmanagedType.U1)] bool replaceScanAbutment)
    {
        UpdateScanAbutmentScanUsedMarkers(onlyUpdateTheseTeeth, supportType, replaceScanAbutment, false);
    }

    public static void UndoMarkerExtractions(List<Tooth> teeth, [MarshalAs(UnmanagedType.U1)] bool keepExtractedParts)
    {
        foreach (Tooth tooth in teeth)
        {
            // Null entries in the list are skipped.
            if (tooth != null)
            {
                UndoMarkerExtraction(tooth, keepExtractedParts);
            }
        }
    }

    private void UndoMarkerExtraction()
    {
        UndoMarkerExtraction(CurrentTooth, false);
    }

    private void DisplayDefaultScrewChannelIfAngulated()
    {
        // Only runs when angled screw channels are allowed and the tooth has a support part; an
        // existing screw channel part is removed first.
        if (Config.ApplicationSettings.ImplantLibraryAllowScrewChannelAngles && CurrentTooth[ToothPartType.AbutmentSupport] != null)
        {
            CurrentTooth.RemovePartByType(ToothPartType.ScrewChannel);
            double? selectedAxisScrewChannelMinUserAngle = CurrentTooth.ImplantConfig.SelectedAxisScrewChannelMinUserAngle;
            // A default is set when the abutment already has an angulated channel or a nonzero
            // minimum user angle is chosen; a null angle does not count. The direction is stored
            // only if setting the default succeeds.
            if ((AbutmentBottomProcessor.HasAngulatedScrewChannel(CurrentTooth) || (selectedAxisScrewChannelMinUserAngle.HasValue && selectedAxisScrewChannelMinUserAngle != 0.0)) && AbutmentBottomProcessor.SetScrewChannelDirectionToDefault(CurrentTooth))
            {
                Vec3 axisOcclusal = CurrentTooth[ToothPartType.ScrewChannel].AxisOcclusal;
                // The new channel's occlusal axis is stored on the support part, recording that
                // this direction was set from code.
                CurrentTooth[ToothPartType.AbutmentSupport].SetMeshData_Direction("ScrewChannelDirectionSetFromCode", axisOcclusal, true, true);
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        try
        {
            // The tooth reference is dropped first, and base disposal still runs if that throws.
            CurrentTooth = null;
        }
        finally
        {
            base.Dispose(disposing);
        }
    }
}
