// Stand-in for the CAD host's DentalHelperLib.ToothLibraryFileNotFoundException (a tooth library model file is missing); not the host's code.
using System;
using DentalData;

namespace DentalHelperLib
{
    public class ToothLibraryFileNotFoundException : Exception
    {
        public ToothLibraryFileNotFoundException(string fileOrLibraryName)
            : base("Tooth library file not found: " + fileOrLibraryName)
        {
            FileName = fileOrLibraryName;
        }

        public ToothLibraryFileNotFoundException(Tooth tooth, string fileName)
            : this(fileName)
        {
            Tooth = tooth;
        }

        public string FileName { get; }

        public Tooth Tooth { get; }
    }
}
