// Stand-in for the CAD host's event arguments of a tooth part change (DentalData.OnToothPartChangedEventArgs); not the host's code.
using System;

namespace DentalData
{
    public class OnToothPartChangedEventArgs : EventArgs
    {
        /// <summary>A change made by the processor of the type.</summary>
        public OnToothPartChangedEventArgs(Type processorType)
        {
            ProcessorType = processorType;
        }

        public OnToothPartChangedEventArgs()
        {
        }

        /// <summary>The processor that changed the part, or null.</summary>
        public Type ProcessorType { get; }
    }
}
