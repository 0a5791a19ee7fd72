/*
 * Tooth library switch modes. None is -1, so the other three run from 0 to 2.
 */
namespace HelperToothLibrarySwitch;

public enum HelperToothLibrarySwitch_Mode
{
    None = -1,
    AsLoadCustomToothmodelProcessor,
    EachIndividualBridgeSeparately,
    FitEachIndividualToothSeparately
}
