// Stand-in for the CAD host's viewer utilities (DentalBaseDotNet.Other); not the host's code.
namespace DentalBaseDotNet
{
    public static class Other
    {
        /// <summary>Saves a picture of the viewer to the file and returns the file's name; nothing is drawn here, so no file is written.</summary>
        public static string SaveImage(string fileName)
        {
            return fileName;
        }
    }
}
