// Stand-in for the CAD host's DentalHelperLib.IResetProcessorUsedCount (a step whose "worked on" marks
// the host can clear from outside); not the host's code.
using DentalData;

namespace DentalHelperLib
{
    public interface IResetProcessorUsedCount
    {
        void ResetProcessorUsedCountFromExternal(Jaw jaw, ToothPartTypeCollection tptobereseted);
    }
}
