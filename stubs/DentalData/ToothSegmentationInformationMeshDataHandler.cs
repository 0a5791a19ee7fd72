// Stand-in for the CAD host's store of tooth information with a scan's mesh data
// (DentalData.ToothSegmentationInformationMeshDataHandler); not the host's code. Each tooth is kept as four numbers
// (tooth number, x, y, z) in a number array under the key.
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalData
{
    public static class ToothSegmentationInformationMeshDataHandler
    {
        /// <summary>The key of the teeth that came with the scan's file (its scan info).</summary>
        public const string ScanInfoImport = "ToothSegmentationInformation_ScanInfoImport";

        /// <summary>Whether the part keeps tooth information under the key.</summary>
        public static bool HasData(string key, ToothPart part)
        {
            return part?.GetMeshData_DoubleArray(key) != null;
        }

        /// <summary>Reads the tooth information kept under the key into the list (a new list; null when none is kept).</summary>
        public static void LoadData(string key, ToothPart part, ref List<ToothSegmentationInformation> list)
        {
            double[] numbers = part?.GetMeshData_DoubleArray(key);
            if (numbers == null)
            {
                list = null;
                return;
            }
            list = new List<ToothSegmentationInformation>();
            for (int i = 0; i + 3 < numbers.Length; i += 4)
                list.Add(new ToothSegmentationInformation { ToothNumber = (int)numbers[i], Position = new Vec3(numbers[i + 1], numbers[i + 2], numbers[i + 3]) });
        }
    }
}
