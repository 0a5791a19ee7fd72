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

        public static bool FileExists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>Whether another process holds the file open: it cannot be opened for writing alone.</summary>
        public static bool IsFileLocked(string path)
        {
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    return false;
            }
            catch (IOException)
            {
                return true;
            }
            catch (System.UnauthorizedAccessException)
            {
                return true;
            }
        }

        /// <summary>Opens the file in the mode for reading and writing (the folder is made when the file is created).</summary>
        public static Stream OpenFile(string path, FileMode mode)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (mode != FileMode.Open)
                Directory.CreateDirectory(dir);
            return new FileStream(path, mode, FileAccess.ReadWrite);
        }
    }
}
