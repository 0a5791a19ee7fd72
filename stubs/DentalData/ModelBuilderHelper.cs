// Stand-in for the CAD host's DentalData.ModelBuilderHelper (helpers of the model builder); not the host's
// code. The digital waxups are written as OBJ files (world coordinates).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DentalBaseDotNet;

namespace DentalData
{
    public static class ModelBuilderHelper
    {
        /// <summary>Whether one of the scans belongs to the upper (or lower) jaw.</summary>
        public static bool JawPresent(bool upper, List<ToothPart> scans)
        {
            return scans != null && scans.Any(p => p != null && p.IsUpper == upper);
        }

        /// <summary>
        /// Writes the parts of the types (of the teeth given, else of the whole jaw) into one mesh file per
        /// jaw: the upper jaw's to upperPath, the lower jaw's to lowerPath; a jaw without a path or parts is
        /// not written.
        /// </summary>
        public static unsafe void SaveModelDigitalWaxups(Jaw jaw, List<Tooth> teeth, string upperPath, string lowerPath, ToothPartTypeCollection types)
        {
            List<ToothPart> parts = (teeth ?? jaw.Teeth).SelectMany(t => t.GetAllPartsByType(types)).Distinct().ToList();
            foreach (var (path, upper) in new[] { (upperPath, true), (lowerPath, false) })
            {
                List<ToothPart> jawParts = parts.Where(p => p.IsUpper == upper && p.GetMesh() != null).ToList();
                if (string.IsNullOrEmpty(path) || jawParts.Count == 0)
                    continue;
                using (var writer = new StreamWriter(path))
                {
                    int offset = 1;
                    foreach (ToothPart part in jawParts)
                    {
                        foreach (Vec3 v in part.GetVerticesInWorld())
                            writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}", v.x, v.y, v.z));
                        DentalBase.IMesh* mesh = part.GetMesh();
                        for (int t = 0; t < mesh->TriangleCount; t++)
                            writer.WriteLine($"f {mesh->Triangles[3 * t] + offset} {mesh->Triangles[3 * t + 1] + offset} {mesh->Triangles[3 * t + 2] + offset}");
                        offset += mesh->VertexCount;
                    }
                }
            }
        }
    }
}
