// Stand-in for the CAD host's DentalData.ScanInfoWriter (writes the case's scan information beside the case); not the host's code.
using System.IO;
using System.Linq;

namespace DentalData
{
    public static class ScanInfoWriter
    {
        /// <summary>The user asked for the scan information to be exported (off unless set).</summary>
        public static bool ExportDesired { get; set; }

        /// <summary>When desired, writes each scan part of the jaw (type, vertices, triangles) to ScanInfo.txt in the case's folder.</summary>
        public static void ExportScanInfoIfDesired(Jaw jaw)
        {
            if (!ExportDesired || jaw?.ProjectDir == null)
                return;
            File.WriteAllLines(Path.Combine(jaw.ProjectDir, "ScanInfo.txt"),
                jaw.AllPartsOfTypes(ToothPartTypeCollection.ScanData).Select(p => p.ToString()));
        }
    }
}
