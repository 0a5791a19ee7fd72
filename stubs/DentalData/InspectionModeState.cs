// Stand-in for the CAD host's DentalData.InspectionModeState (the inspection mode of the implant
// planning); not the host's code. Members: every name the sources use; None (0) is off.
namespace DentalData
{
    public enum InspectionModeState
    {
        None,
        Active,
        AskForVirtualJawAndImplantArrangements,
        BridgeUpdate,
        Design,
        Evaluation,
        ImplantPositioning,
        Inactive,
        InspectMesh,
        InspectModeOn,
        InspectingImplantPlacementOnly,
        InspectingTotalOutputData,
        InspectingWithUndoOnly,
        Inspection,
        InspectionModeIsCurrentlyActive,
        InteractiveMode,
        InverseDataSetActive,
        IsEnabled,
        MaxilloMandibularRelation,
        ModeJawPlaneProspective,
        NotLimited,
        ObservingInspection,
        Off,
        On,
        STLFile,
        SegmentationPurpose,
        SetAnchorPins,
        SinusDefinition,
        Teeth,
        Underconstruction,
    }
}
