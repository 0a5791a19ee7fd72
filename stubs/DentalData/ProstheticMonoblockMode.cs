// Stand-in for the CAD host's DentalData.ProstheticMonoblockMode (how a denture's teeth and base become one piece); not the host's code.
// Members: every name the sources use; a construction parameter holds the value as a number (0: not set).
namespace DentalData
{
    public enum ProstheticMonoblockMode
    {
        UndefinedByConstructionParameter = 0,
        Undef = UndefinedByConstructionParameter,
        Unknown = UndefinedByConstructionParameter,
        Unspecified = UndefinedByConstructionParameter,
        WithoutAdaptationBlockout,
        Adapted,
        UseModelWithMonoblockIfSupported,
        UseModelWithMonoblockIfSupportedAndAdaptModelToPockets,
        PreferModelWithMonoblockIfSupported,
        PreferModelWithMonoblockIfSupportedAndAdaptModelToPockets,
        MillMonoblockInsteadOfSlmSuprastructure,
        GenerateSlmMonoblockInsteadOfSlmSuprastructure,
        MergeToMillMonoblockInToothPocket,
        MergeToSlmMonoblockInToothPocket,
        ProsthesisMonoblock,
        OnlyProsthesisMonoblock,
        OnlyGingivaMonoblock,
        MixedMode,
    }
}
