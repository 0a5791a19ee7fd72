// Stand-in for the CAD host's DentalData.AntagonistType (how the antagonist jaw of a case was
// acquired); not the host's code. Members: every name the sources use.
namespace DentalData
{
    public enum AntagonistType
    {
        None,
        NotSet,
        Undefined,
        Unspecified,
        Unknown,
        Normal,
        Other,
        Scan,
        NoAntagonist,
        RealAntagonist,
        VirtualAntagonist,
        UpperJaw,
        LowerJaw,
        UpperIsModel,
        LowerIsModel,
        UpperIsBiteToModelScan,
        LowerIsBiteToModelScan,
        ModelToModel,
        ModelToModelManual,
        BiteRegistration,
        AlignDefined,
        Tilt,
        ZAxisTilt,
        StayUp,
        JawMovementPathData,
        ArticulatorMovementPathData,
        ArticulatorArticVisionConventional,
        ArticulatorArticVisionFace,
        ArticulatorArticVisionTransfer,
        BabyDangeroske,
        Welnodor,
    }
}
