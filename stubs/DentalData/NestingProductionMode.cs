// Stand-in for the CAD host's DentalData.NestingProductionMode (how a tooth's restoration is produced from
// its nested blank; kept as a construction parameter); not the host's code. DISABLED and below mean no
// production, NONE means not chosen, higher modes are produced.
namespace DentalData
{
    public enum NestingProductionMode
    {
        DISABLED = -1,
        NONE = 0,
        TOUCHES_EACH_OTHER_SINGLE_CROWNS = 1,
    }
}
