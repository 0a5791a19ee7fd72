// Stand-in for the CAD host's DentalProcessors.Models.Interface.Services.DentalProcessorFactoryService (the
// processor factory the host registers: finds the processor class that stands for a processor
// interface among the loaded assemblies and creates it); not the host's code.
using System;
using System.Linq;

namespace DentalProcessors.Models.Interface.Services
{
    public class DentalProcessorFactoryService : IDentalProcessorFactoryService
    {
        /// <summary>The one class (not abstract) that implements T; null, or an exception when asked, when there is none. Classes that cannot be loaded here (WPF) are passed over.</summary>
        public Type GetConcreteTypeOfProcessor<T>(bool throwIfNotFound)
        {
            Type found = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .FirstOrDefault(t => { try { return t.IsClass && !t.IsAbstract && typeof(T).IsAssignableFrom(t); } catch (TypeLoadException) { return false; } });
            if (found == null && throwIfNotFound)
                throw new InvalidOperationException($"No processor class stands for {typeof(T).Name}.");
            return found;
        }

        public T CreateProcessor<T>(bool throwIfNotFound)
        {
            Type type = GetConcreteTypeOfProcessor<T>(throwIfNotFound);
            return type == null ? default(T) : (T)Activator.CreateInstance(type, true);
        }
    }
}
