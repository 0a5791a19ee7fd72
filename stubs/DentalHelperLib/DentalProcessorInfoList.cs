// Stand-in for the CAD host's list of processors it can start (DentalHelperLib.DentalProcessorInfoList); not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalHelperLib
{
    public class DentalProcessorInfoList : List<DentalProcessorInfo>
    {
        /// <summary>The processors of the class names (full, or in the processors' namespace), in their order; a name no loaded processor class has is left out.</summary>
        public static DentalProcessorInfoList FromProcessorNames(IEnumerable<string> names)
        {
            var list = new DentalProcessorInfoList();
            foreach (string name in names ?? Enumerable.Empty<string>())
            {
                Type type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(name) ?? a.GetType("DentalProcessors." + name))
                    .FirstOrDefault(t => t != null && typeof(IProcessor).IsAssignableFrom(t) && !t.IsAbstract);
                if (type != null)
                    list.Add(new DentalProcessorInfo(type));
            }
            return list;
        }
    }
}
