// Stand-in for the CAD host's file helpers (DentalConfig.Utils.FileUtil); not the host's code.
using System.IO;

namespace DentalConfig.Utils
{
    public static class FileUtil
    {
        /// <summary>File operations that accept long paths: the plain System.IO ones here.</summary>
        public static class FileIOLongPath
        {
            public static bool DirectoryExists(string path)
            {
                return Directory.Exists(path);
            }

            public static void CreateDirectory(string path)
            {
                Directory.CreateDirectory(path);
            }
        }
    }
}
