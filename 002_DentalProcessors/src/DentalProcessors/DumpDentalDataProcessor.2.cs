/*
 * Declares a processor that keeps its action on a single thread and accepts teeth numbered zero.
 * It reports itself available in implant planning but not in the standalone surgical guide mode.
 */
using DentalHelperLib;
using DentalData;
using DentalBaseDotNet;
using DentalBase;

namespace DentalProcessors
{
    public class DumpDentalDataProcessor : IProcessor
    {
        public DumpDentalDataProcessor() : base()
        {
            MultithreadAction = false;
            AllowZeroToothNumber = true;
        }

        //always allowed
        public override bool IsAvailableInImplantPlanning
        {
            get
            {
                return true;
            }
        }

        public override bool IsAvailableInSurgicalGuideStandaloneMode
        {
            get
            {
                return false;
            }
        }
    }
}
