// Stand-in for the CAD host's tooth library (DentalData.ToothLibrary); not the host's code.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DentalData
{
    public class ToothLibrary
    {
        /// <summary>
        /// Writes each edited library model to its file name: its mesh, as the part holds it, as
        /// Wavefront OBJ text (the format of this repository's sample meshes). Parts without a
        /// file name or mesh are skipped.
        /// </summary>
        public static unsafe void SaveEditedToothLibraryModels(ICollection<ToothPart> parts)
        {
            foreach (ToothPart part in parts)
            {
                DentalBase.IMesh* mesh = part.GetMesh();
                if (string.IsNullOrWhiteSpace(part.FileName) || mesh == null)
                    continue;
                var lines = new List<string>();
                for (int i = 0; i < mesh->VertexCount; i++)
                {
                    var v = mesh->GetVertex(i);
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}", v.x, v.y, v.z));
                }
                for (int i = 0; i < mesh->TriangleCount; i++)
                    lines.Add($"f {mesh->Triangles[3 * i] + 1} {mesh->Triangles[3 * i + 1] + 1} {mesh->Triangles[3 * i + 2] + 1}");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(part.FileName)));
                File.WriteAllLines(part.FileName, lines);
            }
        }

        /// <summary>Turns a tooth model into a pontic shape: a kernel step; the stand-in leaves the mesh as it is.</summary>
        public static void ToothModelToPontic(DentalBaseDotNet.ViewerObject toothModel)
        {
        }
    }
}
