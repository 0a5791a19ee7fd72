// Reads and writes the start's case files: a plain text list of teeth and their parts, each part
// with a mesh in an OBJ file beside the case file.
//
//   setting <ApplicationSettings name> <value>   (a folder setting, ...Dir, is taken from the case's folder)
//   tooth <number> <ReconstructionType> [<ImplantType>]   (a tooth with an implant type gets an implant configuration)
//   part <ToothPartType> <mesh.obj> [<number of another tooth that shares the part> ...]
//   param <ConstructionParam> <value>          (a construction parameter of the tooth above)
//   move <dx> <dy> <dz>                         (the part above was moved there by the user: its matrix)
//   move <m00> <m01> ... <m33>                  (the part above was placed so by the user, e.g. turned: its matrix, row by row)
//   click                                       (the user started the step on the part above: the step's start location)
//   matrix <name> <m00> <m01> ... <m33>         (a matrix kept with the mesh data of the part above, row by row)
//   implant <ImplantConfig property> <value>   (of the implant configuration of the tooth above)
//   jaw <Jaw property> <value>                  (a flag of the case)
//   planning <ImplantPlanningData property> <value>  (the case's implant planning data, made by its first line)
//   dicom <nx> <ny> <nz> <voxel size> <density>      (a DICOM volume, every voxel of the density in HU; after a planning line it gets its registration information)
//   voxels <i0> <j0> <k0> <i1> <j1> <k1> <density>   (a box of voxels of the volume above, corners included)
//   axis <Tooth axis property> <x> <y> <z>      (an axis of the tooth above, e.g. AxisOcclusal, AxisInsertion)
//   partaxis <ToothPart axis property> <x> <y> <z>  (an axis of the part above, as a library part brings it, e.g. AxisOcclusal)
//   flag <Tooth property> <value>               (a flag of the tooth above, e.g. ConnectToMesialNeighbor)
//
// A param, implant or part line belongs to the tooth line above it. Blank lines and lines starting with # are skipped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using DentalBase;
using DentalData;

namespace ProcessorHost
{
    public static class CaseFile
    {
        public static Scene Load(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException($"Case file not found: {path}", path);
            var scene = new Scene();
            Jaw jaw = scene.Jaw;
            jaw.ProjectName = Path.GetFileNameWithoutExtension(path);
            jaw.ProjectDir = Path.GetDirectoryName(Path.GetFullPath(path));
            Tooth tooth = null;
            ToothPart placed = null;
            int lineNumber = 0;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                lineNumber++;
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (f[0])
                    {
                        case "setting":
                            SetSetting(f[1], f[1].EndsWith("Dir") ? Path.Combine(jaw.ProjectDir, f[2]) : f[2]);
                            break;
                        case "tooth":
                            tooth = new Tooth(int.Parse(f[1], CultureInfo.InvariantCulture));
                            tooth.ReconstructionType = Parse<ReconstructionType>(f[2]);
                            if (f.Length > 3)
                                tooth.ImplantType = Parse<ImplantType>(f[3]);
                            if (tooth.ImplantType != ImplantType.None)
                                tooth.ImplantConfig = new ImplantConfig();
                            jaw.AddTooth(tooth);
                            break;
                        case "param":
                            if (tooth == null)
                                throw new FormatException("a param needs a tooth line above it");
                            tooth.SetConstructionParam(Parse<ConstructionParam>(f[1]), double.Parse(f[2], CultureInfo.InvariantCulture));
                            break;
                        case "implant":
                            if (tooth?.ImplantConfig == null)
                                throw new FormatException("an implant line needs a tooth with an implant type above it");
                            SetProperty(tooth.ImplantConfig, f[1], f[2]);
                            break;
                        case "part":
                            if (tooth == null)
                                throw new FormatException("a part needs a tooth line above it");
                            var part = new ToothPart(Parse<ToothPartType>(f[1]), scene);
                            part.FileName = Path.Combine(jaw.ProjectDir, f[2]);
                            LoadObj(part);
                            // The host marks scans whose file name says they still have to be registered.
                            if (part.IsUnregisteredFilename(true))
                                part.IsUnregistered = true;
                            tooth.AddPart(part);
                            foreach (string other in f.Skip(3))
                                jaw.Teeth.First(t => t.ToothNumber == int.Parse(other, CultureInfo.InvariantCulture)).AddPart(part);
                            scene.AddObject(part);
                            placed = part;
                            break;
                        case "axis":
                        case "partaxis":
                            object owner = f[0] == "axis" ? (object)tooth : placed;
                            if (owner == null)
                                throw new FormatException($"{f[0]} needs a {(f[0] == "axis" ? "tooth" : "part")} line above it");
                            var axis = owner.GetType().GetProperty(f[1]);
                            if (axis == null || axis.PropertyType != typeof(DentalBaseDotNet.Vec3))
                                throw new FormatException($"no {f[0]} '{f[1]}'");
                            axis.SetValue(owner, new DentalBaseDotNet.Vec3(double.Parse(f[2], CultureInfo.InvariantCulture), double.Parse(f[3], CultureInfo.InvariantCulture), double.Parse(f[4], CultureInfo.InvariantCulture)));
                            break;
                        case "flag":
                            if (tooth == null)
                                throw new FormatException("a flag needs a tooth line above it");
                            SetProperty(tooth, f[1], f[2]);
                            break;
                        case "move":
                            placed.MatrixToWorld = f.Length == 17 ? RowByRow(f.Skip(1)) : DentalBaseDotNet.Matrix4.Translation(new DentalBaseDotNet.Vec3(double.Parse(f[1], CultureInfo.InvariantCulture), double.Parse(f[2], CultureInfo.InvariantCulture), double.Parse(f[3], CultureInfo.InvariantCulture)));
                            break;
                        case "click":
                            scene.ObjectsUnderCursor.Add(new DentalBaseDotNet.ObjectUnderCursor(placed));
                            break;
                        case "matrix":
                            placed.SetMeshData_Matrix4(f[1], RowByRow(f.Skip(2)));
                            break;
                        case "jaw":
                            SetProperty(jaw, f[1], f[2]);
                            break;
                        case "planning":
                            jaw.ImplantPlanningData = jaw.ImplantPlanningData ?? new ImplantPlanningData();
                            if (f.Length > 2)
                                SetProperty(jaw.ImplantPlanningData, f[1], f[2]);
                            break;
                        case "dicom":
                            int[] n = f.Skip(1).Take(3).Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                            var dicom = new DicomScan(n[0], n[1], n[2], double.Parse(f[4], CultureInfo.InvariantCulture), DentalBaseDotNet.Vec3.Zero);
                            for (int i = 0; i < dicom.Densities.Length; i++)
                                dicom.Densities[i] = float.Parse(f[5], CultureInfo.InvariantCulture);
                            jaw.DicomHeadScans.Add(dicom);
                            // The host keeps how a loaded volume is aligned in the case's planning data.
                            if (jaw.ImplantPlanningData != null && jaw.ImplantPlanningData.RegistrationInformation == null)
                                jaw.ImplantPlanningData.RegistrationInformation = new DicomRegistrationInformation { DicomScan = dicom };
                            break;
                        case "voxels":
                            int[] b = f.Skip(1).Take(6).Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                            for (int k = b[2]; k <= b[5]; k++)
                                for (int j = b[1]; j <= b[4]; j++)
                                    for (int i = b[0]; i <= b[3]; i++)
                                        jaw.DicomHeadScans.Last()[i, j, k] = float.Parse(f[7], CultureInfo.InvariantCulture);
                            break;
                        default:
                            throw new FormatException($"unknown line kind '{f[0]}'");
                    }
                }
                catch (Exception e) when (!(e is FileNotFoundException))
                {
                    throw new FormatException($"{path}({lineNumber}): {e.Message}", e);
                }
            }
            // The host's implant planning works on the case when the case has planning data.
            if (jaw.ImplantPlanningData != null)
                DentalHelperLib.ImplantPlanningHelper.Jaw = jaw;
            return scene;
        }

        private static T Parse<T>(string name) where T : struct
        {
            T value;
            if (!Enum.TryParse(name, out value))
                throw new FormatException($"'{name}' is no {typeof(T).Name}");
            return value;
        }

        private static readonly Dictionary<PropertyInfo, object> DefaultSettings = typeof(Config.ApplicationSettings)
            .GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.CanWrite && p.CanRead)
            .ToDictionary(p => p, p => p.GetValue(null));

        /// <summary>Puts every setting back to its default, as a new start of the host has them.</summary>
        public static void ResetSettings()
        {
            foreach (var setting in DefaultSettings)
                setting.Key.SetValue(null, setting.Value);
        }

        private static void SetSetting(string name, string value)
        {
            var property = typeof(Config.ApplicationSettings).GetProperty(name);
            if (property == null)
                throw new FormatException($"no setting '{name}'");
            property.SetValue(null, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
        }

        private static void SetProperty(object target, string name, string value)
        {
            var property = target.GetType().GetProperty(name);
            if (property == null)
                throw new FormatException($"no property '{name}' of {target.GetType().Name}");
            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            property.SetValue(target, type.IsEnum ? Enum.Parse(type, value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
        }

        /// <summary>Reads the part's OBJ file (v and f lines; faces are split into triangles).</summary>
        private static unsafe void LoadObj(ToothPart part)
        {
            if (!File.Exists(part.FileName))
                throw new FileNotFoundException($"Mesh file not found: {part.FileName}", part.FileName);
            var vertices = new List<double>();
            var triangles = new List<int>();
            foreach (string rawLine in File.ReadAllLines(part.FileName))
            {
                string[] f = rawLine.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0)
                    continue;
                if (f[0] == "v")
                    vertices.AddRange(f.Skip(1).Take(3).Select(s => double.Parse(s, CultureInfo.InvariantCulture)));
                else if (f[0] == "f")
                {
                    int[] corners = f.Skip(1).Select(s => int.Parse(s.Split('/')[0], CultureInfo.InvariantCulture) - 1).ToArray();
                    for (int i = 1; i + 1 < corners.Length; i++)
                        triangles.AddRange(new[] { corners[0], corners[i], corners[i + 1] });
                }
            }
            if (triangles.Any(i => i < 0 || i >= vertices.Count / 3))
                throw new FormatException($"{part.FileName}: a face names a vertex the file does not have");
            IMesh* mesh = IMesh.Create(vertices.Count / 3, triangles.Count / 3);
            for (int i = 0; i < vertices.Count; i++)
                mesh->Vertices[i] = vertices[i];
            for (int i = 0; i < triangles.Count; i++)
                mesh->Triangles[i] = triangles[i];
            part.SetMesh(mesh);
        }

        /// <summary>
        /// Writes the case: the jaw's flags, every tooth with its parameters, axes, flags and implant configuration (those not
        /// as a new one has them) and its parts, each mesh as OBJ beside the case file with its move (its whole matrix when
        /// it is turned), axes and the matrices kept with its mesh; a shared part under the last of its teeth, an unregistered
        /// scan under a file name with the mark.
        /// </summary>
        public static unsafe void Save(Jaw jaw, string path)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            string name = Path.GetFileNameWithoutExtension(path);
            var lines = new List<string>();
            var written = new Dictionary<ToothPart, string>();
            lines.AddRange(Properties("jaw", jaw, new Jaw(null), "ProjectName ProjectDir"));
            foreach (Tooth t in jaw.Teeth)
            {
                lines.Add($"tooth {t.ToothNumber} {t.ReconstructionType} {t.ImplantType}");
                foreach (ConstructionParam param in Enum.GetValues(typeof(ConstructionParam)).Cast<ConstructionParam>().Distinct())
                    if (t.GetConstructionParamOrNullIfNotDefined(param) is double value)
                        lines.Add(string.Format(CultureInfo.InvariantCulture, "param {0} {1:R}", param, value));
                lines.AddRange(Properties("flag", t, new Tooth(t.ToothNumber), "ToothNumber ReconstructionType ImplantType"));
                if (t.ImplantConfig != null)
                    lines.AddRange(Properties("implant", t.ImplantConfig, new ImplantConfig(), ""));
                foreach (ToothPart p in t.Parts)
                {
                    // A shared part is written under the last of its teeth: a part line names teeth above it.
                    if (written.ContainsKey(p) || p.Teeth.Any(o => jaw.Teeth.IndexOf(o) > jaw.Teeth.IndexOf(t)))
                        continue;
                    string meshFile = $"{name}.{written.Count}.{p.PartType}{(p.IsUnregistered == true ? ToothPart.UnregisteredFileNameMark : "")}.obj";
                    written[p] = meshFile;
                    WriteObj(p.GetMesh(), Path.Combine(dir, meshFile));
                    string sharedWith = string.Join(" ", p.Teeth.Where(o => o != t).Select(o => o.ToothNumber));
                    lines.Add($"part {p.PartType} {meshFile} {sharedWith}".TrimEnd());
                    DentalBaseDotNet.Vec3 move = p.MatrixToWorld.Mult(DentalBaseDotNet.Vec3.Zero);
                    if (!p.MatrixToWorld.Equals(DentalBaseDotNet.Matrix4.Identity))
                        lines.Add(p.MatrixToWorld.Equals(DentalBaseDotNet.Matrix4.Translation(move)) ? string.Format(CultureInfo.InvariantCulture, "move {0:R} {1:R} {2:R}", move.x, move.y, move.z) : "move " + RowByRow(p.MatrixToWorld));
                    lines.AddRange(Properties("partaxis", p, new ToothPart(p.PartType, null), "Location"));
                    foreach (string key in p.GetMeshDataKeys())
                        if (p.GetMeshData_Matrix4(key) is DentalBaseDotNet.Matrix4 kept)
                            lines.Add($"matrix {key} {RowByRow(kept)}");
                }
            }
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// The object's properties that Load reads back (a tooth's or part's axes; flags that are enums, numbers or words) and that
        /// are set (no unset backing field m_...) and not as a new object has them, as lines of the kind; the skipped ones are
        /// written by other lines.
        /// </summary>
        private static IEnumerable<string> Properties(string kind, object target, object fresh, string skipped)
        {
            foreach (PropertyInfo property in target.GetType().GetProperties().Where(q => q.CanWrite && q.GetIndexParameters().Length == 0 && !skipped.Contains(q.Name)))
            {
                Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                object value = property.GetValue(target);
                if (value == null || Equals(value, property.GetValue(fresh)) || target.GetType().GetField("m_" + property.Name, BindingFlags.NonPublic | BindingFlags.Instance) is FieldInfo backing && backing.GetValue(target) == null)
                    continue;
                if (value is DentalBaseDotNet.Vec3 v && (kind == "flag" || kind == "partaxis"))
                    yield return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2:R} {3:R} {4:R}", kind == "flag" ? "axis" : kind, property.Name, v.x, v.y, v.z);
                else if (kind != "partaxis" && (type.IsEnum || type.IsPrimitive || type == typeof(string)))
                    yield return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", kind, property.Name, value is double d ? d.ToString("R", CultureInfo.InvariantCulture) : value);
            }
        }

        /// <summary>The matrix of the values, row by row (as a case line gives them).</summary>
        private static DentalBaseDotNet.Matrix4 RowByRow(IEnumerable<string> values)
        {
            double[] m = values.Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return new DentalBaseDotNet.Matrix4(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
        }

        /// <summary>The matrix's values, row by row.</summary>
        private static string RowByRow(DentalBaseDotNet.Matrix4 m) => string.Join(" ", Enumerable.Range(0, 16).Select(i => m[i / 4, i % 4].ToString("R", CultureInfo.InvariantCulture)));

        private static unsafe void WriteObj(IMesh* mesh, string path)
        {
            using (var w = new StreamWriter(path))
            {
                if (mesh == null)
                    return;
                for (int i = 0; i < mesh->VertexCount; i++)
                {
                    var v = mesh->GetVertex(i);
                    w.WriteLine(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}", v.x, v.y, v.z));
                }
                for (int i = 0; i < mesh->TriangleCount; i++)
                    w.WriteLine($"f {mesh->Triangles[3 * i] + 1} {mesh->Triangles[3 * i + 1] + 1} {mesh->Triangles[3 * i + 2] + 1}");
            }
        }
    }
}
