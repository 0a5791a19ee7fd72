// Stand-in for the CAD host's DentalHelperLib.Utils (small helpers of the processors); not the host's code.
namespace DentalHelperLib
{
    public static class Utils
    {
        /// <summary>What a failed licence check calls: it reports the missing licence module and returns.</summary>
        public static void ShowAccessError(int moduleId)
        {
            DongleChecks.ReportMissingLicense(moduleId);
        }

        /// <summary>File helpers.</summary>
        public static class FileUtil
        {
            /// <summary>Opens the file (read and write) in the mode, making its folder first when the mode creates it.</summary>
            public static System.IO.FileStream OpenFile(string path, System.IO.FileMode mode)
            {
                string folder = System.IO.Path.GetDirectoryName(path);
                if (mode != System.IO.FileMode.Open && mode != System.IO.FileMode.Truncate && !string.IsNullOrEmpty(folder))
                    System.IO.Directory.CreateDirectory(folder);
                return new System.IO.FileStream(path, mode, System.IO.FileAccess.ReadWrite);
            }
        }
    }
}
