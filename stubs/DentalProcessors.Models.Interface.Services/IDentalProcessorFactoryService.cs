// Stand-in for the CAD host's DentalProcessors.Models.Interface.Services.IDentalProcessorFactoryService (finds the
// processor class that stands for a processor interface); not the host's code.
using System;

namespace DentalProcessors.Models.Interface.Services
{
    public interface IDentalProcessorFactoryService
    {
        Type GetConcreteTypeOfProcessor<T>(bool throwIfNotFound);

        /// <summary>A new processor of the class that stands for the processor interface T.</summary>
        T CreateProcessor<T>(bool throwIfNotFound);
    }
}
