// Stand-in for the CAD host's service locator (DentalConfig.Ioc.DependencyLocator); not the host's code.
// The host registers its services here; a service nobody registered is null.
using System;
using System.Collections.Generic;

namespace DentalConfig.Ioc
{
    public static class DependencyLocator
    {
        private static readonly Dictionary<Type, object> s_Dependencies = new Dictionary<Type, object>();

        public static void Register<T>(T service)
        {
            s_Dependencies[typeof(T)] = service;
        }

        /// <summary>The registered service of the type, or null when none is registered.</summary>
        public static T GetDependency<T>()
        {
            object service;
            return s_Dependencies.TryGetValue(typeof(T), out service) ? (T)service : default(T);
        }
    }
}
