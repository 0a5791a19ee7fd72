// Stand-in for the CAD host's DentalConfig.Utils.FileUtils (file helpers; here only its exception of an outdated library
// cache); not the host's code.
using System;

namespace DentalConfig.Utils
{
    public static class FileUtils
    {
        /// <summary>The library's cache no longer matches the library; the configuration that is valid now comes with it (or null).</summary>
        public class CacheInvalidException : Exception
        {
            public CacheInvalidException(string message, object validConfig)
                : base(message)
            {
                ValidConfig = validConfig;
            }

            public object ValidConfig { get; }
        }
    }
}
