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

        /// <summary>Turns a tooth model into a pontic shape: its open bottom (every hole of the mesh) is closed, as a pontic's is.</summary>
        public static void ToothModelToPontic(DentalBaseDotNet.ViewerObject toothModel)
        {
            toothModel.CloseHoles(DentalBaseDotNet.FeatureLabel.None, DentalBaseDotNet.FeatureLabel.None, DentalBaseDotNet.CloseHoleType.chtAll, DentalBaseDotNet.FeatureLabel.ClosedHole, float.MaxValue);
        }

        /// <summary>The library's name (its folder's name).</summary>
        public string Name { get; set; }

        /// <summary>Whether the library's reduced models are unlocked; null when the library does not say.</summary>
        public bool? IsUnlocked_Reduced { get; set; }

        /// <summary>The folders of the installed tooth and pontic libraries (under the library folder).</summary>
        public static string BaseTeethDir => Path.Combine(Config.ApplicationSettings.LibDir ?? "", "teeth");

        public static string BasePonticDir => Path.Combine(Config.ApplicationSettings.LibDir ?? "", "pontics");

        /// <summary>The library a model file belongs to: the folder below the teeth or pontic folder that holds it; null outside them.</summary>
        public static ToothLibrary FindToothLibraryByMeshFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;
            string full = Path.GetFullPath(fileName);
            foreach (string baseDir in new[] { BaseTeethDir, BasePonticDir })
            {
                string root = Path.GetFullPath(baseDir) + Path.DirectorySeparatorChar;
                if (full.StartsWith(root, System.StringComparison.OrdinalIgnoreCase))
                {
                    string rest = full.Substring(root.Length);
                    int slash = rest.IndexOf(Path.DirectorySeparatorChar);
                    return new ToothLibrary { Name = slash > 0 ? rest.Substring(0, slash) : Path.GetFileNameWithoutExtension(rest) };
                }
            }
            return null;
        }

        /// <summary>Whether the model file is a pontic (it lies in a pontic folder: true) or a tooth (a teeth folder: false); null when its path does not tell.</summary>
        public static bool? IsPonticOrToothLibraryFileNameGuesswork(string fileName, Jaw jaw)
        {
            string lower = (fileName ?? "").Replace('\\', '/').ToLowerInvariant();
            if (lower.Contains("/pontic"))
                return true;
            if (lower.Contains("/teeth"))
                return false;
            return null;
        }

        /// <summary>The file the part's model was loaded from (its file name as kept).</summary>
        public static string GetToothModelFileNameWithOriginalExtension(ToothPart part, bool inCurrentInstallation)
        {
            return part?.FileName;
        }
    }
}
