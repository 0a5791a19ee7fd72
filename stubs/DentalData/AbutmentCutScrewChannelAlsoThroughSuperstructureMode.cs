// Stand-in for the CAD host's DentalData.AbutmentCutScrewChannelAlsoThroughSuperstructureMode (whether the screw channel is cut through
// the suprastructure too); not the host's code. Members: every name the sources use; below 0 off, 0 not set, above 0 on.
namespace DentalData
{
    public enum AbutmentCutScrewChannelAlsoThroughSuperstructureMode
    {
        ForceOFF_ForAngulatedScrewChannels = -2,
        Off_AngulatedPart = -1,
        NotSpecified = 0,
        Undef = NotSpecified,
        On = 1,
    }
}
