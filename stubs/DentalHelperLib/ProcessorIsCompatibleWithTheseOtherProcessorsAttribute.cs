// Stand-in for the CAD host's DentalHelperLib.ProcessorIsCompatibleWithTheseOtherProcessorsAttribute (names the processors
// that may stay open while the marked one runs); not the host's code.
using System;

namespace DentalHelperLib
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessorIsCompatibleWithTheseOtherProcessorsAttribute : Attribute
    {
        public ProcessorIsCompatibleWithTheseOtherProcessorsAttribute(params Type[] processorTypes)
        {
            ProcessorTypes = processorTypes;
        }

        public Type[] ProcessorTypes { get; }
    }
}
