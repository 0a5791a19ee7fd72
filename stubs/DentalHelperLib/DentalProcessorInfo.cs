// Stand-in for the CAD host's description of a processor the host can start (DentalHelperLib.DentalProcessorInfo);
// not the host's code.
using System;

namespace DentalHelperLib
{
    public class DentalProcessorInfo
    {
        public DentalProcessorInfo(Type type)
        {
            Type = type;
        }

        /// <summary>The processor's class.</summary>
        public Type Type { get; }
    }
}
