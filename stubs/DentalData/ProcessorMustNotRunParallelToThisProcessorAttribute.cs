// Stand-in for the CAD host's DentalData.ProcessorMustNotRunParallelToThisProcessorAttribute (names the processors
// that the host must not run while this one runs); not the host's code.
using System;

namespace DentalData
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessorMustNotRunParallelToThisProcessorAttribute : Attribute
    {
        public ProcessorMustNotRunParallelToThisProcessorAttribute(Type[] processorTypes)
        {
            ProcessorTypes = processorTypes;
        }

        public Type[] ProcessorTypes { get; }
    }
}
