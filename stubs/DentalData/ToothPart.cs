// Stand-in for the CAD host's tooth part (DentalData.ToothPart): a mesh of one type that belongs to
// one or more teeth; not the host's code.
using System;
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalData
{
    public class ToothPart : ViewerObject
    {
        private readonly Dictionary<Type, int> m_ProcessorsUsed = new Dictionary<Type, int>();

        public ToothPart(Scene scene)
            : this(ToothPartType.None, scene)
        {
        }

        public ToothPart(ToothPartType partType, Scene scene)
        {
            PartType = partType;
            Scene = scene;
        }

        public ToothPartType PartType { get; set; }

        public Scene Scene { get; set; }

        /// <summary>The teeth that hold this part.</summary>
        /// <summary>The teeth that hold the part, as a new list each time (taking the part off its teeth leaves the list a caller holds as it was).</summary>
        public List<Tooth> Teeth => new List<Tooth>(HeldByTeeth);

        /// <summary>The first tooth that holds this part, or null.</summary>
        public Tooth Tooth => Teeth.Count > 0 ? Teeth[0] : null;

        /// <summary>The first of the part's teeth that is among the teeth given, or null.</summary>
        public Tooth ToothSharedWith(List<Tooth> teeth)
        {
            return teeth == null ? null : Teeth.Find(teeth.Contains);
        }

        public Jaw Jaw => Tooth?.Jaw;

        /// <summary>Set for scans that still have to be registered; null when it does not apply.</summary>
        public bool? IsUnregistered { get; set; }

        public bool? IsUpper => Tooth?.IsUpper;

        /// <summary>The parts that were merged into this one.</summary>
        public List<ToothPart> MergedPartSourceToothParts { get; } = new List<ToothPart>();

        /// <summary>Takes the part off every tooth that holds it.</summary>
        public void RemovePart()
        {
            foreach (Tooth t in Teeth.ToArray())
                t.RemovePart(this);
        }

        public void ClearProcessorsUsed(Type processorType)
        {
            m_ProcessorsUsed.Remove(processorType);
        }

        public override string ToString()
        {
            return $"{PartType} ({VertexCount} vertices, {TriangleCount} triangles)";
        }

        public bool? IsLower => IsUpper.HasValue ? !IsUpper : null;

        /// <summary>The jaw of the part's first tooth: upper, lower, or none for a part of tooth 0.</summary>
        public JawType JawType => IsUpper == true ? JawType.Upper : IsUpper == false ? JawType.Lower : JawType.None;

        /// <summary>As ApplyTransformationToMesh: the jaw has no matrix of its own here.</summary>
        public unsafe void ApplyTransformationToMeshUsingJawMatrix()
        {
            ApplyTransformationToMesh();
        }

        /// <summary>A part whose mesh is read from the file (the formats ViewerObject.LoadMeshFromFile reads; others leave it empty).</summary>
        public ToothPart(ToothPartType partType, Scene scene, string fileName)
            : this(partType, scene)
        {
            FileName = fileName;
            LoadMeshFromFile(fileName);
        }

        /// <summary>Whether the part is shown in the scene's viewer; setting it adds or removes it there.</summary>
        public override bool IsAddedToViewer
        {
            get { return Scene != null && Scene.ViewerObjects.Contains(this); }
            set
            {
                if (value)
                    Scene?.AddObject(this);
                else
                    Scene?.RemoveObject(this);
            }
        }

        public bool FlatShadingOnly { get; set; }

        /// <summary>Whether a processor of the type has worked on this part.</summary>
        public bool GetProcessorsUsed(Type processorType)
        {
            return m_ProcessorsUsed.ContainsKey(processorType);
        }

        public void SetProcessorsUsed(Type processorType)
        {
            int count;
            m_ProcessorsUsed.TryGetValue(processorType, out count);
            m_ProcessorsUsed[processorType] = count + 1;
        }

        /// <summary>The processors that worked on the part, with how often (for the processor's undo backup).</summary>
        internal Dictionary<Type, int> ProcessorsUsed => m_ProcessorsUsed;

        /// <summary>The mark in the file name of a scan that still has to be registered.</summary>
        public const string UnregisteredFileNameMark = "_unregistered";

        /// <summary>Whether the part's file name carries the unregistered mark.</summary>
        public bool IsUnregisteredFilename(bool ignoreCase)
        {
            return FileName != null && FileName.IndexOf(UnregisteredFileNameMark, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) >= 0;
        }

        /// <summary>Moves the mesh's vertices, and the directions and points kept with it, to where the part's matrix puts them, and resets the matrix.</summary>
        public unsafe void ApplyTransformationToMesh()
        {
            DentalBaseDotNet.Matrix4 m = MatrixToWorld;
            if (GetMesh() != null)
                DentalBase.IMesh.Transform(GetMesh(), m);
            TransformMeshData(m);
            MatrixToWorld = DentalBaseDotNet.Matrix4.Identity;
        }

        /// <summary>The search structures over the mesh; the stand-in searches the mesh itself, so there is nothing to build.</summary>
        public void InitMeshAccelerators()
        {
        }

        /// <summary>Colours are the viewer's; nothing is drawn here.</summary>
        public void SetColorAndOpacityByType()
        {
        }

        /// <summary>How often a processor of the type has worked on this part.</summary>
        public int GetProcessorsUsedCount(Type processorType)
        {
            int count;
            return m_ProcessorsUsed.TryGetValue(processorType, out count) ? count : 0;
        }

        /// <summary>Raised when the part's mesh was changed.</summary>
        public event EventHandler<OnToothPartChangedEventArgs> OnToothPartMeshModified;

        public void RaiseOnToothPartMeshModified(OnToothPartChangedEventArgs args)
        {
            OnToothPartMeshModified?.Invoke(this, args);
        }

        private DentalBaseDotNet.Vec3? m_AxisOcclusal;

        /// <summary>The part's occlusal axis; NaN unless set (its callers test for that and take their own fallbacks).</summary>
        public DentalBaseDotNet.Vec3 AxisOcclusal
        {
            get { return m_AxisOcclusal ?? DentalBaseDotNet.Vec3.NaN; }
            set { m_AxisOcclusal = value; }
        }


        /// <summary>The tooth's mesial direction.</summary>
        public Vec3 AxisMesial { get; set; } = new Vec3(1, 0, 0);

        /// <summary>The name of the library tooth set a prosthetic tooth was taken from, or null.</summary>
        public string ToothSetName { get; set; }

        /// <summary>Whether the user may move and deform the part.</summary>
        public bool FreeformingAllowed { get; set; } = true;

        /// <summary>The engine build that made the part (0: not known).</summary>
        public int WasCreatedByEngineBuild { get; set; }

        private static int s_LastBackupID;

        private double[] m_BackupVertices;

        /// <summary>The id of the part's stored backup, -1 while none is stored.</summary>
        public int Backup_FindBackupID()
        {
            return BackupID;
        }

        private int BackupID { get; set; } = -1;

        /// <summary>Stores each part's mesh corners as its backup, under one new id for all of them.</summary>
        public static unsafe void Backup_StoreData_And_Synchronize(List<ToothPart> parts)
        {
            int id = System.Threading.Interlocked.Increment(ref s_LastBackupID);
            foreach (ToothPart part in parts)
            {
                DentalBase.IMesh* mesh = part.GetMesh();
                part.m_BackupVertices = new double[mesh == null ? 0 : mesh->VertexCount * 3];
                for (int i = 0; i < part.m_BackupVertices.Length; i++)
                    part.m_BackupVertices[i] = mesh->Vertices[i];
                part.BackupID = id;
                part.BackupHistoryStore(id);
            }
        }

        /// <summary>Redraws the part from its data: nothing is drawn here.</summary>
        public void Refresh(bool mesh, bool colors, bool normals, bool textures, bool now)
        {
        }

        /// <summary>Applies the render effect again at the next draw: nothing is drawn here.</summary>
        public void ReapplyRenderEffectOnNextDraw()
        {
        }

        /// <summary>The numbers of the teeth that hold the part, e.g. "11, 12".</summary>
        public string ToothNumberString => string.Join(", ", Teeth.ConvertAll(t => t.ToothNumberForDisplay));

        // Directions and points are kept in the mesh's coordinates, so that they move with the mesh.

        /// <summary>
        /// Appends the source's mesh to this part's mesh: its vertices go where they are in the world
        /// (inWorldCoordinates, else as the source holds them), into this part's coordinates. The
        /// feature labels name vertices to leave out; the meshes hold no labels here.
        /// </summary>
        public unsafe void CopyIntoMesh(ToothPart source, bool inWorldCoordinates, DentalBaseDotNet.FeatureLabel includeLabels, DentalBaseDotNet.FeatureLabel excludeLabels)
        {
            DentalBase.IMesh* add = source.GetMesh();
            if (add == null)
                return;
            DentalBase.IMesh* own = GetMesh();
            int vertices = own == null ? 0 : own->VertexCount, triangles = own == null ? 0 : own->TriangleCount;
            DentalBase.IMesh* merged = DentalBase.IMesh.Create(vertices + add->VertexCount, triangles + add->TriangleCount);
            DentalBaseDotNet.Matrix4 toHere = MatrixToWorld.Inverse() * (inWorldCoordinates ? source.MatrixToWorld : DentalBaseDotNet.Matrix4.Identity);
            for (int i = 0; i < vertices; i++)
                merged->SetVertex(i, own->GetVertex(i));
            for (int i = 0; i < 3 * triangles; i++)
                merged->Triangles[i] = own->Triangles[i];
            for (int i = 0; i < add->VertexCount; i++)
                merged->SetVertex(vertices + i, toHere.Mult(add->GetVertex(i)));
            for (int i = 0; i < 3 * add->TriangleCount; i++)
                merged->Triangles[3 * triangles + i] = vertices + add->Triangles[i];
            SetMesh(merged);
        }

        /// <summary>The vertex nearest to the point (world coordinates) within the distance, or null. Labels and normal do not narrow the search here.</summary>
        public DentalBaseDotNet.ObjectPartInfo findNearestPoint(DentalBaseDotNet.Vec3 pos, float maxDistance, DentalBaseDotNet.FeatureLabel includeLabels, DentalBaseDotNet.FeatureLabel excludeLabels, DentalBaseDotNet.Vec3 normal)
        {
            DentalBaseDotNet.Vec3[] vertices = GetVerticesInWorld();
            int nearest = -1;
            for (int i = 0; i < vertices.Length; i++)
                if (vertices[i].distanceTo(pos) <= maxDistance && (nearest < 0 || vertices[i].distanceTo(pos) < vertices[nearest].distanceTo(pos)))
                    nearest = i;
            if (nearest < 0)
                return null;
            return new DentalBaseDotNet.ObjectPartInfo(this) { VertexID = nearest, Vertex = GetVertexAt(nearest), LocationGlobal = vertices[nearest] };
        }



        /// <summary>Sets how often the processor has been used on this part; 0 clears the mark.</summary>
        public void SetProcessorsUsedCount(Type processorType, int count)
        {
            if (count > 0)
                m_ProcessorsUsed[processorType] = count;
            else
                m_ProcessorsUsed.Remove(processorType);
        }

        /// <summary>The material the part is made of, as chosen for the tooth; null when none was chosen.</summary>
        public string Material { get; set; }

        /// <summary>The material's display name; null when none was chosen.</summary>
        public string MaterialName { get; set; }

        public bool MergedPartSourceToothPartExists(ToothPart source)
        {
            return MergedPartSourceToothParts.Contains(source);
        }

        public void MergedPartSourceToothPartAdd(ToothPart source)
        {
            if (!MergedPartSourceToothParts.Contains(source))
                MergedPartSourceToothParts.Add(source);
        }

        /// <summary>The teeth of this part that are also in the list.</summary>
        /// <summary>The teeth this part shares with the other part.</summary>
        public List<Tooth> TeethSharedWith(ToothPart other)
        {
            return TeethSharedWith(other.Teeth);
        }

        public List<Tooth> TeethSharedWith(List<Tooth> teeth)
        {
            return Teeth.FindAll(teeth.Contains);
        }

        /// <summary>Whether a processor of the named class has worked on this part (the host knows processors by class name).</summary>
        public bool GetProcessorsUsed(string processorClassName)
        {
            foreach (Type type in m_ProcessorsUsed.Keys)
                if (type.Name == processorClassName)
                    return true;
            return false;
        }

        /// <summary>When the part was last changed (ms); the host sets it on every change.</summary>
        public long LastChangedTimeInMs { get; set; }


        /// <summary>Set when the part is not to be saved for production.</summary>
        public bool SaveFileForProductionDisabledForThisPart { get; set; }

        /// <summary>Frees the mesh's additional vertex data (colours, tangents); the stand-in's meshes have none.</summary>
        public void ClearMeshData()
        {
        }

        /// <summary>Makes the placement relative to the frame m (the frame of a parent edit handle): the world placement stays m times the new placement.</summary>
        public void ApplyTransformationToMeshRelative(DentalBaseDotNet.Matrix4 m)
        {
            MatrixToWorld = m.Inverse() * MatrixToWorld;
        }

        /// <summary>Redraws the part at its corners' new positions: nothing is drawn here.</summary>
        public void RefreshPositions()
        {
        }

        /// <summary>Bakes the placement into the mesh (as ApplyTransformationToMesh does) and turns the part's mesial axis with it.</summary>
        public void ApplyTransformationToMeshAndToothPartAxes()
        {
            AxisMesial = MatrixToWorld.MultDirMatrix(AxisMesial);
            if (m_AxisOcclusal.HasValue)
                m_AxisOcclusal = MatrixToWorld.MultDirMatrix(m_AxisOcclusal.Value);
            // A library part keeps the matrix from its file's coordinates to its mesh's: it takes the baked placement.
            DentalBaseDotNet.Matrix4? onFileLoad = GetMeshData_Matrix4("ImplantMatrixOnFileLoad");
            if (onFileLoad.HasValue)
                SetMeshData_Matrix4("ImplantMatrixOnFileLoad", onFileLoad.Value * MatrixToWorld);
            ApplyTransformationToMesh();
        }

        /// <summary>The teeth that hold the part; Tooth.AddPart and RemovePart keep it.</summary>
        internal List<Tooth> HeldByTeeth { get; } = new List<Tooth>();

        /// <summary>The vertex of the part nearest to the point (world coordinates), or null without a mesh.</summary>
        public DentalBaseDotNet.ObjectPartInfo findNearestPoint(DentalBaseDotNet.Vec3 pos)
        {
            return findNearestPoint(pos, float.MaxValue, default(DentalBaseDotNet.FeatureLabel), default(DentalBaseDotNet.FeatureLabel), DentalBaseDotNet.Vec3.NaN);
        }

        /// <summary>The name shown for the part instead of its type's, or null.</summary>
        public string NameOverrideForDisplay { get; set; }

        /// <summary>The name shown for the part: its display name, else its name.</summary>
        public string NameOverrideForDisplayOrName => string.IsNullOrWhiteSpace(NameOverrideForDisplay) ? Name : NameOverrideForDisplay;

        /// <summary>The parts ordered by the names shown for them.</summary>
        public static IEnumerable<ToothPart> OrderByNameOverrideForDisplayOrName(IEnumerable<ToothPart> parts)
        {
            return System.Linq.Enumerable.OrderBy(parts, p => p.NameOverrideForDisplayOrName ?? p.PartType.ToString(), StringComparer.CurrentCulture);
        }

        /// <summary>The names shown for the parts (their type where they have none), with the separator between them.</summary>
        public static string GenerateUserConsolidatedReadableStringForListOfToothParts(List<ToothPart> parts, string separator)
        {
            return string.Join(separator, parts.ConvertAll(p => p.NameOverrideForDisplayOrName ?? p.PartType.ToString()));
        }

        /// <summary>Gives the part a short name from its type when it has none.</summary>
        public void UpdateShortName()
        {
            if (string.IsNullOrWhiteSpace(NameShort))
                NameShort = PartType.ToString();
        }

        /// <summary>
        /// Makes this part a copy of the source: its type, a copy of its mesh, its placement, the data kept with
        /// the mesh and its look (colours, opacity, material, visibility).
        /// </summary>
        public unsafe void CopyMeshAndAllDataAndAllMetaDataAndRenderPropertiesFrom(ToothPart source)
        {
            PartType = source.PartType;
            SetMesh(DentalBase.IMesh.Copy(source.GetMesh()));
            MatrixToWorld = source.MatrixToWorld;
            CopyMeshDataFrom(source);
            ColorDiffuse = source.ColorDiffuse;
            ColorSpecular = source.ColorSpecular;
            ColorAmbient = source.ColorAmbient;
            Opacity = source.Opacity;
            RenderMaterial = source.RenderMaterial;
            Visible = source.Visible;
        }

        /// <summary>The parts for a session event: each part's type with its teeth ("OrthoPlanModel(11), ..."), or "none".</summary>
        public static string GenerateSessionInfoConsolidatedStringForListOfToothParts(List<ToothPart> parts)
        {
            return parts.Count == 0 ? "none" : string.Join(", ", parts.ConvertAll(p => p.PartType + "(" + p.ToothNumberString + ")"));
        }

        /// <summary>The thickness a part shown as a line is drawn with.</summary>
        public double LineThickness { get; set; } = 1.0;

        /// <summary>The points of the curve the part shows instead of a mesh (set by SetObject3D), or null.</summary>
        public System.Collections.Generic.List<DentalBaseDotNet.Vec3> CurvePoints { get; private set; }

        /// <summary>The part shows the curve (its points are kept; the curve may be disposed afterwards).</summary>
        public void SetObject3D(DentalBaseDotNet.MeshCurveObjectDotNet curve)
        {
            CurvePoints = new System.Collections.Generic.List<DentalBaseDotNet.Vec3>(curve.PointsGlobal);
        }

        /// <summary>Whether the part belongs to the tooth's jaw (upper or lower).</summary>
        public bool IsInSameJaw(Tooth tooth)
        {
            return tooth != null && IsUpper == tooth.IsUpper;
        }

        /// <summary>Whether the jaw disposes the part once it took it off; a part that keeps no native edit object is left to the garbage collector.</summary>
        public virtual bool DisposeToothPartAfterRemoveFromJaw => false;

        /// <summary>Called when the viewer sends the part a message (for example after the teeth moved).</summary>
        public virtual void OnViewerCallbackMessage(object sender, string message)
        {
        }

        /// <summary>Called by the tooth when it takes the part off.</summary>
        public virtual void OnRemovedFromTooth(Tooth tooth)
        {
        }

        /// <summary>
        /// The box around the mesh (world coordinates) with its z axis along zAxis (x and y across
        /// it); an empty box for a part without vertices.
        /// </summary>
        public unsafe DentalBaseDotNet.OBox3 GetBoundingBoxO_XY(DentalBaseDotNet.Vec3 zAxis)
        {
            var box = new DentalBaseDotNet.OBox3();
            Vec3[] vertices = GetVerticesInWorld();
            if (vertices.Length == 0 || zAxis.isNaN_Or_Infinity || zAxis.isZeroVector)
                return box;
            Vec3 z = zAxis.GetNormalized(), x = z.GetOrthogonalVector().GetNormalized(), y = z.Cross(x);
            Vec3 min = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue), max = -min;
            foreach (Vec3 v in vertices)
            {
                var local = new Vec3(v.Dot(x), v.Dot(y), v.Dot(z));
                min = new Vec3(Math.Min(min.x, local.x), Math.Min(min.y, local.y), Math.Min(min.z, local.z));
                max = new Vec3(Math.Max(max.x, local.x), Math.Max(max.y, local.y), Math.Max(max.z, local.z));
            }
            Vec3 c = (min + max) / 2, h = (max - min) / 2;
            box.ExtendBy(new DentalBaseDotNet.OBox3(x * c.x + y * c.y + z * c.z, x * h.x, y * h.y, z * h.z), true);
            return box;
        }

        /// <summary>Moves the camera back until the part is in view; nothing is drawn here.</summary>
        public void ZoomOutUntilCompletelyVisible()
        {
        }

        /// <summary>Forgets the part's stored backup.</summary>
        public void Backup_RemoveCurrent()
        {
            m_BackupVertices = null;
            BackupID = -1;
        }

        /// <summary>Stores one new synchronized backup of all the parts when one of them has none.</summary>
        public static void Backup_StoreData_And_Synchronize_With_New_Backup_For_All_If_Required(List<ToothPart> parts)
        {
            if (parts.Exists(p => p.Backup_FindBackupID() < 0))
                Backup_StoreData_And_Synchronize(parts);
        }

        /// <summary>
        /// The box around the part's vertices (world coordinates) with its x axis along the mesial
        /// direction (made at right angles to the occlusal one), its z axis along the occlusal
        /// direction and its y axis at right angles to both. The meshes hold no feature labels
        /// here, so every vertex counts.
        /// </summary>
        public DentalBaseDotNet.OBox3 GetBoundingBoxO_XY(Vec3 occlusal, Vec3 mesial, DentalBaseDotNet.FeatureLabel include, DentalBaseDotNet.FeatureLabel exclude)
        {
            Vec3 z = occlusal.GetNormalized();
            Vec3 x = (mesial - z * mesial.Dot(z)).GetNormalized();
            Vec3 y = z.Cross(x);
            Vec3 min = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue), max = -min;
            foreach (Vec3 p in GetVerticesInWorld())
            {
                var local = new Vec3(p.Dot(x), p.Dot(y), p.Dot(z));
                min = new Vec3(Math.Min(min.x, local.x), Math.Min(min.y, local.y), Math.Min(min.z, local.z));
                max = new Vec3(Math.Max(max.x, local.x), Math.Max(max.y, local.y), Math.Max(max.z, local.z));
            }
            if (VertexCount == 0)
                min = max = new Vec3(Location.Dot(x), Location.Dot(y), Location.Dot(z));
            Vec3 c = (min + max) / 2, h = (max - min) / 2;
            return new DentalBaseDotNet.OBox3(x * c.x + y * c.y + z * c.z, x * h.x, y * h.y, z * h.z);
        }

        public DentalBaseDotNet.OBox3 GetBoundingBoxO_XY(Vec3 occlusal, Vec3 mesial)
        {
            return GetBoundingBoxO_XY(occlusal, mesial, DentalBaseDotNet.FeatureLabel.AllLabels, DentalBaseDotNet.FeatureLabel.NO_Label);
        }

        public static List<ToothPart> GetUpperJawParts(List<ToothPart> parts)
        {
            return parts.FindAll(p => p.IsUpper == true);
        }

        public static List<ToothPart> GetLowerJawParts(List<ToothPart> parts)
        {
            return parts.FindAll(p => p.IsUpper == false);
        }

        public string ToothNumberStringForDisplay => ToothNumberString;

        /// <summary>
        /// Appends the source's mesh to this part's mesh: its vertices go where they are in the world
        /// (inWorldCoordinates, else as the source holds them), into this part's coordinates. The
        /// feature labels name vertices to leave out; the meshes hold no labels here.
        /// </summary>
        public unsafe void CopyIntoMesh(DentalBaseDotNet.ViewerObject source, bool inWorldCoordinates, DentalBaseDotNet.FeatureLabel includeLabels, DentalBaseDotNet.FeatureLabel excludeLabels)
        {
            DentalBase.IMesh* add = source.GetMesh();
            if (add == null)
                return;
            DentalBase.IMesh* own = GetMesh();
            int vertices = own == null ? 0 : own->VertexCount, triangles = own == null ? 0 : own->TriangleCount;
            DentalBase.IMesh* merged = DentalBase.IMesh.Create(vertices + add->VertexCount, triangles + add->TriangleCount);
            DentalBaseDotNet.Matrix4 toHere = MatrixToWorld.Inverse() * (inWorldCoordinates ? source.MatrixToWorld : DentalBaseDotNet.Matrix4.Identity);
            for (int i = 0; i < vertices; i++)
                merged->SetVertex(i, own->GetVertex(i));
            for (int i = 0; i < 3 * triangles; i++)
                merged->Triangles[i] = own->Triangles[i];
            for (int i = 0; i < add->VertexCount; i++)
                merged->SetVertex(vertices + i, toHere.Mult(add->GetVertex(i)));
            for (int i = 0; i < 3 * add->TriangleCount; i++)
                merged->Triangles[3 * triangles + i] = vertices + add->Triangles[i];
            SetMesh(merged);
        }

        /// <summary>
        /// Splits the triangles with edges longer than the length (the kernel's remeshing): the stand-in leaves the mesh as it
        /// is, no triangle being split.
        /// </summary>
        public void SubdivideTooLargeTriangles(double maxEdgeLength, DentalBaseDotNet.FeatureLabel includeLabels, DentalBaseDotNet.FeatureLabel excludeLabels, bool keepBorders, int maxIterations, bool smooth)
        {
        }

        /// <summary>Redraws the part (mesh, colours, normals, textures), not at once.</summary>
        public void Refresh(bool mesh, bool colors, bool normals, bool textures)
        {
            Refresh(mesh, colors, normals, textures, false);
        }

        /// <summary>Whether the part belongs to teeth of both jaws (e.g. a bite scan).</summary>
        public bool IsInBothJaws => Teeth.Exists(t => t.IsUpper == true) && Teeth.Exists(t => t.IsUpper == false);

        /// <summary>The occlusal axis the implant library gives for the configuration, in world coordinates when asked; null when it gives none.</summary>
        public DentalBaseDotNet.Vec3? AxisOcclusalFromLibrary(ImplantConfig config, bool inWorldCoordinates)
        {
            DentalBaseDotNet.Vec3? axis = config?.SelectedAxisOcclusalFromLibrary;
            return axis.HasValue && inWorldCoordinates ? MatrixToWorld.MultDirMatrix(axis.Value) : axis;
        }

        /// <summary>A copy of the other part's mesh, with its placement.</summary>
        public unsafe void CopyMeshFrom(ToothPart source)
        {
            SetMesh(DentalBase.IMesh.Copy(source.GetMesh()));
            MatrixToWorld = source.MatrixToWorld;
        }

        /// <summary>Forgets every processor that used the part.</summary>
        public void ClearProcessorsUsed()
        {
            m_ProcessorsUsed.Clear();
        }

        /// <summary>Whether the part carries a tooth set identifier ("ProstheticToothSetUniqueIdentifier") and its tooth belongs to the set (posterior left or right, anterior upper or lower).</summary>
        public bool HasToothSetUniqueIdentifier(DentalHelperLib.ProstheticReportingHelper.TypeOfSet typeOfSet)
        {
            Tooth t = Tooth;
            if (t == null || string.IsNullOrEmpty(GetMeshData_String("ProstheticToothSetUniqueIdentifier")))
                return false;
            bool posterior = Tooth.IsMolarOrPremolar(t.ToothNumber);
            switch (typeOfSet)
            {
                case DentalHelperLib.ProstheticReportingHelper.TypeOfSet.PosteriorLeft: return posterior && t.IsLeft == true;
                case DentalHelperLib.ProstheticReportingHelper.TypeOfSet.PosteriorRight: return posterior && t.IsRight == true;
                case DentalHelperLib.ProstheticReportingHelper.TypeOfSet.AnteriorUpper: return !posterior && t.IsUpper == true;
                default: return !posterior && t.IsLower == true;
            }
        }

        /// <summary>Whether the part is screwed onto its implant.</summary>
        public bool IsScrewRetained { get; set; }

        /// <summary>The feature labels of the part's vertices that freeforming keeps in place.</summary>
        public DentalBaseDotNet.FeatureLabel FreeformStaticFeatureLabels { get; set; }

        /// <summary>The label bits among them that are only temporary (not saved with a scene file).</summary>
        public DentalBaseDotNet.FeatureLabel FreeformStaticFeatureLabelsIgnoreThisBitmaskWhenSavingASceneFileForTemporaryLabels { get; set; }

        /// <summary>Whether the part keeps information on how it follows others passively while freeformed.</summary>
        public bool HasPassiveDeformationInformation { get; set; }

        /// <summary>Drops the information on how the part follows others passively while freeformed.</summary>
        public void FreeformDestroyPassiveDeformationInformation(bool alsoForSharedParts)
        {
            HasPassiveDeformationInformation = false;
        }

        /// <summary>Reads what the scan plugins keep in the part's mesh metadata; no scan plugin is installed here, so there is nothing to read.</summary>
        public void ScanPluginsParseFromMetaData(bool showErrors)
        {
        }

        /// <summary>The part type as shown to the user (its name here).</summary>
        public string PartTypeForDisplay => PartType.ToString();

        /// <summary>Stores the part's mesh as its backup (as Backup_StoreData_And_Synchronize does for several).</summary>
        public virtual RetVal Backup_StoreData(bool synchronize)
        {
            Backup_StoreData_And_Synchronize(new List<ToothPart> { this });
            return RetVal.OK;
        }

        /// <summary>The box around the mesh as it lies: the mesh's own axis-aligned box carried into the world by the part's matrix.</summary>
        public unsafe DentalBaseDotNet.OBox3 BoundingBoxO
        {
            get
            {
                DentalBase.IMesh* mesh = GetMesh();
                if (mesh == null || mesh->VertexCount == 0)
                    return new DentalBaseDotNet.OBox3(Location, Vec3.Zero, Vec3.Zero, Vec3.Zero);
                Vec3 min = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue), max = -min;
                for (int i = 0; i < mesh->VertexCount; i++)
                {
                    Vec3 v = mesh->GetVertex(i);
                    min = new Vec3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                    max = new Vec3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
                }
                Vec3 half = (max - min) / 2;
                return new DentalBaseDotNet.OBox3(MatrixToWorld.Mult((min + max) / 2), MatrixToWorld.MultDirMatrix(new Vec3(half.x, 0, 0)), MatrixToWorld.MultDirMatrix(new Vec3(0, half.y, 0)), MatrixToWorld.MultDirMatrix(new Vec3(0, 0, half.z)));
            }
        }

        /// <summary>The volume the mesh encloses (from its triangles' signed tetrahedra), in world units; made positive unless signed is asked.</summary>
        public unsafe double CalculateVolume(bool signed)
        {
            DentalBase.IMesh* mesh = GetMesh();
            if (mesh == null)
                return 0;
            Vec3[] world = GetVerticesInWorld();
            double volume = 0;
            for (int i = 0; i < mesh->TriangleCount; i++)
                volume += world[mesh->Triangles[3 * i]].Dot(world[mesh->Triangles[3 * i + 1]].Cross(world[mesh->Triangles[3 * i + 2]])) / 6;
            return signed ? volume : Math.Abs(volume);
        }

        /// <summary>
        /// Puts the part's mesh corners back where its backup has them, when the backup is the one with
        /// the id (and the mesh still has as many corners); else nothing changes.
        /// </summary>
        public virtual unsafe RetVal Backup_RestoreData(int backupID)
        {
            DentalBase.IMesh* mesh = GetMesh();
            if (backupID != BackupID || m_BackupVertices == null || mesh == null || m_BackupVertices.Length != mesh->VertexCount * 3)
                return RetVal.NOTHING_TO_DO;
            for (int i = 0; i < m_BackupVertices.Length; i++)
                mesh->Vertices[i] = m_BackupVertices[i];
            Backup_OnDataLoadedToViewerObject();
            return RetVal.OK;
        }

        /// <summary>Called by the host for each part after a scene was read from its file; the part takes up its work again.</summary>
        public virtual void InvokeOnRestartAfterDeserialization()
        {
        }

        /// <summary>A part without a scene yet (an edit interface sets its scene later).</summary>
        public ToothPart()
            : this(ToothPartType.None, null)
        {
        }

        // The stored backups, oldest first (id and mesh corners); the current one is BackupID's.
        private readonly List<KeyValuePair<int, double[]>> m_BackupHistory = new List<KeyValuePair<int, double[]>>();

        private void BackupHistoryStore(int id)
        {
            Backup_RemoveAllAfterCurrent(true);
            m_BackupHistory.Add(new KeyValuePair<int, double[]>(id, (double[])m_BackupVertices.Clone()));
        }

        /// <summary>The number of backups stored for the part.</summary>
        public int Backup_GetCount()
        {
            return m_BackupHistory.Count;
        }

        /// <summary>Drops the backups stored after the current one (the redo steps).</summary>
        public void Backup_RemoveAllAfterCurrent(bool alsoForSharedParts)
        {
            int index = m_BackupHistory.FindIndex(b => b.Key == BackupID);
            if (index >= 0)
                m_BackupHistory.RemoveRange(index + 1, m_BackupHistory.Count - index - 1);
        }

        /// <summary>Drops the backups stored after the one with the id.</summary>
        public void Backup_RemoveAllAfterID(int backupID)
        {
            m_BackupHistory.RemoveAll(b => b.Key > backupID);
            if (BackupID > backupID)
                BackupID = m_BackupHistory.Count > 0 ? m_BackupHistory[m_BackupHistory.Count - 1].Key : -1;
        }

        /// <summary>Marks the mesh as changed since its current backup: no backup is current until the next is stored.</summary>
        public void Backup_InvalidateCurrentId()
        {
            BackupID = -1;
        }

        /// <summary>Goes back to the backup before the current one and puts its mesh corners back; NOTHING_TO_DO when there is none.</summary>
        public DentalBaseDotNet.RetVal Backup_Undo()
        {
            int index = m_BackupHistory.FindIndex(b => b.Key == BackupID);
            if (index <= 0)
                return DentalBaseDotNet.RetVal.NOTHING_TO_DO;
            m_BackupVertices = (double[])m_BackupHistory[index - 1].Value.Clone();
            BackupID = m_BackupHistory[index - 1].Key;
            DentalBaseDotNet.RetVal result = Backup_RestoreData(BackupID);
            Backup_RaiseOnUndoRedoEvent();
            return result;
        }

        /// <summary>Whether undo and redo also put the mesh's file name back.</summary>
        public bool Backup_RestoreMeshFileNameInUndoRedo { get; set; }

        /// <summary>The number of vertices whose label has a bit of the label (exactly the label when exact).</summary>
        public int CountFeatureLabelVertices(DentalBaseDotNet.FeatureLabel label, bool exact)
        {
            int count = 0;
            for (int i = 0; i < VertexCount; i++)
            {
                DentalBaseDotNet.FeatureLabel l = GetVertexFeatureLabel(i);
                if (exact ? l == label : (l & label) != 0)
                    count++;
            }
            return count;
        }

        /// <summary>Takes the part's mesial and occlusal axes from its metadata ("AxisMesial", "AxisOcclusal"), where they are kept.</summary>
        public void UpdateMesialAndOcclusalAxisFromMetaData(Tooth t)
        {
            Vec3? mesial = GetMeshData_Direction("AxisMesial", true);
            Vec3? occlusal = GetMeshData_Direction("AxisOcclusal", true);
            if (mesial.HasValue)
                AxisMesial = mesial.Value;
            if (occlusal.HasValue)
                AxisOcclusal = occlusal.Value;
        }

        /// <summary>
        /// Reads the mesh from the file as LoadMeshFromFile does. A file that comes with a certificate is
        /// signed library data: its signature check refuses here, so nothing is read.
        /// </summary>
        public DentalBaseDotNet.RetVal LoadMeshFromFileWithCert(string fileName, bool keepOldMeshOnError, bool showErrors, DentalBaseDotNet.MeshFileFormat format, string certFileName)
        {
            if (!string.IsNullOrEmpty(certFileName))
            {
                Console.WriteLine($"The signature of {System.IO.Path.GetFileName(fileName)} cannot be checked: the library file is not loaded.");
                IsMeshForbiddenToBeUsedForLibraryPurposesBecauseOfLicenseIssues = true;
                return DentalBaseDotNet.RetVal.ERR_MESSAGE_ALREADY_GIVEN_BY_LOAD_MESH_FROM_FILE_WITH_CERT__INVALID_ENCRYPTION;
            }
            return LoadMeshFromFile(fileName) ? DentalBaseDotNet.RetVal.OK : DentalBaseDotNet.RetVal.OBJECT_NOT_FOUND;
        }

        /// <summary>Set when the mesh may not serve as library data (its licence check refused it).</summary>
        public bool IsMeshForbiddenToBeUsedForLibraryPurposesBecauseOfLicenseIssues { get; private set; }

        /// <summary>Keeps the SHA-256 hash of the file the mesh was read from (mesh data "HashFromFileOnLoad").</summary>
        public void HashFromFileOnLoad_StoreNow(string fileName)
        {
            SetMeshData_HashSHAFromFile(fileName, "HashFromFileOnLoad", false, false);
        }

        /// <summary>Keeps the file's SHA-256 hash (hex) under the key; nothing when the file does not exist.</summary>
        public void SetMeshData_HashSHAFromFile(string fileName, string key, bool showErrors, bool includeMetaData)
        {
            if (string.IsNullOrEmpty(fileName) || !System.IO.File.Exists(fileName))
                return;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = System.IO.File.OpenRead(fileName))
                SetMeshData_String(key, BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""));
        }

        /// <summary>Whether the user selected the part.</summary>
        public bool IsSelected { get; set; }

        /// <summary>Whether the part is a tooth model copied from the scan (mesh data "CreatedByCopyAndPaste" positive).</summary>
        public bool? IsCopiedToothModel()
        {
            return GetMeshData_Int("CreatedByCopyAndPaste") > 0;
        }

        /// <summary>The distance from the point to the nearest vertex of the part (world coordinates); infinity without vertices.</summary>
        public double distanceTo(Vec3 point)
        {
            double best = double.PositiveInfinity;
            foreach (Vec3 v in GetVerticesInWorld())
                best = Math.Min(best, (v - point).GetLength());
            return best;
        }

        /// <summary>Drops the smile design texture of the part; the stand-in keeps none.</summary>
        public void ClearTruSmile()
        {
        }

        /// <summary>Whether the part's material overrides the lighting's colour settings (drawing only).</summary>
        public bool LightingOverrideLightColorSettingsMaterialEnabled { get; set; }

        /// <summary>Redraws the part's colours: nothing is drawn here.</summary>
        public void RefreshColors()
        {
        }

        /// <summary>Whether the part's type is one of the types.</summary>
        public bool PartTypeIsIn(ToothPartTypeCollection types)
        {
            return types != null && types.Contains(PartType);
        }

        /// <summary>Whether one of the parts' types is one of the types.</summary>
        public static bool PartTypeIsIn(List<ToothPart> parts, ToothPartTypeCollection types)
        {
            return parts != null && parts.Exists(p => p != null && p.PartTypeIsIn(types));
        }

        /// <summary>Keeps the box under the key (its centre and half axes as points and directions).</summary>
        public void SetMeshData_OBox3(string key, DentalBaseDotNet.OBox3 box)
        {
            SetMeshData_Point(key + ".Center", box?.Center, false);
            SetMeshData_Direction(key + ".HalfAxisX", box?.HalfAxisX, false, false);
            SetMeshData_Direction(key + ".HalfAxisY", box?.HalfAxisY, false, false);
            SetMeshData_Direction(key + ".HalfAxisZ", box?.HalfAxisZ, false, false);
        }

        /// <summary>The box around the mesh in the part's own XY plane (z along the part's occlusal axis).</summary>
        public DentalBaseDotNet.OBox3 BoundingBoxO_XY => GetBoundingBoxO_XY(AxisOcclusal.isNaN_Or_Infinity ? new Vec3(0, 0, 1) : AxisOcclusal);

        /// <summary>Makes the confidential flag of the part take effect now.</summary>
        public void IsConfidentialActivateNow()
        {
            IsConfidential = true;
        }

        /// <summary>
        /// Counts the mesh's holes (open border loops, with the fewest and most border edges of a loop) and its
        /// closed and open connected pieces.
        /// </summary>
        public unsafe void AnalyzeMeshAndFindHoles(ref int holeCount, ref int smallestHoleSize, ref int largestHoleSize, ref int closedComponentCount, ref int openComponentCount, object progress)
        {
            holeCount = closedComponentCount = openComponentCount = 0;
            smallestHoleSize = largestHoleSize = 0;
            DentalBase.IMesh* mesh = GetMesh();
            if (mesh == null || mesh->TriangleCount == 0)
                return;
            var edgeUse = new Dictionary<long, int>();
            for (int t = 0; t < mesh->TriangleCount; t++)
                for (int k = 0; k < 3; k++)
                {
                    int a = mesh->Triangles[3 * t + k], b = mesh->Triangles[3 * t + (k + 1) % 3];
                    long key = (long)Math.Min(a, b) * int.MaxValue + Math.Max(a, b);
                    edgeUse[key] = edgeUse.TryGetValue(key, out int n) ? n + 1 : 1;
                }
            // Border edges (used once) form the holes' loops; pieces are found by joining vertices along edges.
            var parent = new int[mesh->VertexCount];
            for (int i = 0; i < parent.Length; i++)
                parent[i] = i;
            Func<int, int> find = null;
            find = i => parent[i] == i ? i : (parent[i] = find(parent[i]));
            var borderNext = new Dictionary<int, List<int>>();
            foreach (KeyValuePair<long, int> e in edgeUse)
            {
                int a = (int)(e.Key / int.MaxValue), b = (int)(e.Key % int.MaxValue);
                parent[find(a)] = find(b);
                if (e.Value == 1)
                {
                    (borderNext.TryGetValue(a, out var la) ? la : borderNext[a] = new List<int>()).Add(b);
                    (borderNext.TryGetValue(b, out var lb) ? lb : borderNext[b] = new List<int>()).Add(a);
                }
            }
            var visited = new HashSet<int>();
            var openRoots = new HashSet<int>();
            foreach (int start in borderNext.Keys)
            {
                if (!visited.Add(start))
                    continue;
                int edges = 1, current = start;
                while (borderNext[current].Exists(v => !visited.Contains(v)))
                {
                    current = borderNext[current].Find(v => !visited.Contains(v));
                    visited.Add(current);
                    edges++;
                }
                holeCount++;
                openRoots.Add(find(start));
                smallestHoleSize = holeCount == 1 ? edges : Math.Min(smallestHoleSize, edges);
                largestHoleSize = Math.Max(largestHoleSize, edges);
            }
            var roots = new HashSet<int>();
            for (int t = 0; t < mesh->TriangleCount; t++)
                roots.Add(find(mesh->Triangles[3 * t]));
            openComponentCount = System.Linq.Enumerable.Count(roots, r => openRoots.Contains(r));
            closedComponentCount = roots.Count - openComponentCount;
        }

        /// <summary>Whether the part is screwed onto the implant of the tooth: the part is screw retained and the tooth holds it.</summary>
        public bool IsScrewRetainedInTooth(Tooth tooth)
        {
            return IsScrewRetained && IsInTooth(tooth);
        }

        /// <summary>Whether the tooth holds the part.</summary>
        public bool IsInTooth(Tooth tooth)
        {
            return tooth != null && HeldByTeeth.Contains(tooth);
        }

        public void MergedPartSourceToothPartClear()
        {
            MergedPartSourceToothParts.Clear();
        }

        public void MergedPartSourceToothPartsAddList(List<ToothPart> sources)
        {
            foreach (ToothPart source in sources)
                MergedPartSourceToothPartAdd(source);
        }

        /// <summary>The number of source parts, disposed ones among them.</summary>
        public int MergedPartSourceToothPartCountIncludingDisposedElements => MergedPartSourceToothParts.Count;

        /// <summary>A hash of the mesh corners (in world coordinates when withMatrix, else as the mesh holds them) and triangles.</summary>
        public unsafe long GetMeshGeometryHashWithMatrix(bool inMeshCoordinates)
        {
            DentalBase.IMesh* mesh = GetMesh();
            if (mesh == null)
                return 0;
            long hash = 17;
            for (int i = 0; i < mesh->VertexCount; i++)
            {
                Vec3 v = inMeshCoordinates ? mesh->GetVertex(i) : MatrixToWorld.Mult(mesh->GetVertex(i));
                hash = hash * 31 + v.x.GetHashCode();
                hash = hash * 31 + v.y.GetHashCode();
                hash = hash * 31 + v.z.GetHashCode();
            }
            for (int i = 0; i < mesh->TriangleCount * 3; i++)
                hash = hash * 31 + mesh->Triangles[i];
            return hash;
        }

        /// <summary>Whether the part may not be saved for production because its mesh may only be written encrypted.</summary>
        public bool SaveFileForProductionDisabledForThisPartBecauseOfCryptoOnly => SaveMeshToFileAllowCryptoOnly && SaveFileForProductionDisabledForThisPart;

        /// <summary>From now on the mesh may only be written encrypted.</summary>
        public void SaveMeshToFileAllowCryptoOnlyEnforceNow()
        {
            SaveMeshToFileAllowCryptoOnly = true;
        }

        /// <summary>Moves the part by the matrix (its placement after the move: first the old one, then the matrix).</summary>
        public void Transform(DentalBaseDotNet.Matrix4 m)
        {
            MatrixToWorld = MatrixToWorld * m;
        }

        /// <summary>The vertex of the part nearest to the point within the distance (world coordinates), or null.</summary>
        public DentalBaseDotNet.ObjectPartInfo findNearestPoint(DentalBaseDotNet.Vec3 pos, float maxDistance)
        {
            return findNearestPoint(pos, maxDistance, default(DentalBaseDotNet.FeatureLabel), default(DentalBaseDotNet.FeatureLabel), DentalBaseDotNet.Vec3.NaN);
        }

        /// <summary>Bakes the part's placement, followed by the jaw's movement, into its mesh.</summary>
        public void ApplyTransformationToMeshUsingJawMatrix(DentalBaseDotNet.Matrix4 jawMatrix)
        {
            MatrixToWorld = MatrixToWorld * jawMatrix;
            ApplyTransformationToMesh();
        }

        /// <summary>
        /// Smooths the mesh: each vertex moves toward the mean of the vertices within the radius (mm) by the strength (0..1);
        /// vertices with the second label take the strength times its factor, those with the first label (Connected: every
        /// vertex) the strength. Other vertices stay.
        /// </summary>
        public unsafe void SmoothVM(double strength, double radius, FeatureLabel label, double secondFactor, FeatureLabel secondLabel)
        {
            DentalBase.IMesh* mesh = GetMesh();
            if (mesh == null || mesh->VertexCount == 0 || !(radius > 0))
                return;
            int n = mesh->VertexCount;
            var points = new Vec3[n];
            for (int i = 0; i < n; i++)
                points[i] = mesh->GetVertex(i);
            // Vertices in cells of the radius' size, so the neighbours are found in the 27 cells around.
            var cells = new Dictionary<(long, long, long), List<int>>();
            Func<Vec3, (long, long, long)> cellOf = p => ((long)Math.Floor(p.x / radius), (long)Math.Floor(p.y / radius), (long)Math.Floor(p.z / radius));
            for (int i = 0; i < n; i++)
            {
                var c = cellOf(points[i]);
                if (!cells.TryGetValue(c, out List<int> list))
                    cells[c] = list = new List<int>();
                list.Add(i);
            }
            for (int i = 0; i < n; i++)
            {
                FeatureLabel own = GetVertexFeatureLabel(i);
                double weight = own == secondLabel ? strength * secondFactor : (label == FeatureLabel.Connected || own == label) ? strength : 0;
                weight = Math.Max(0, Math.Min(1, weight));
                if (weight == 0)
                    continue;
                var c = cellOf(points[i]);
                Vec3 sum = Vec3.Zero;
                int count = 0;
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        for (long dz = -1; dz <= 1; dz++)
                            if (cells.TryGetValue((c.Item1 + dx, c.Item2 + dy, c.Item3 + dz), out List<int> list))
                                foreach (int k in list)
                                    if (points[k].distanceTo(points[i]) <= radius)
                                    {
                                        sum += points[k];
                                        count++;
                                    }
                if (count > 1)
                    mesh->SetVertex(i, points[i] + (sum / count - points[i]) * weight);
            }
        }

        /// <summary>The part's extent along the axis (world coordinates): the spread of its vertices projected on it.</summary>
        public double EstimateHeight(DentalBaseDotNet.Vec3 axis)
        {
            DentalBaseDotNet.Vec3 a = axis.GetNormalized();
            DentalBaseDotNet.Vec3[] vertices = GetVerticesInWorld();
            if (vertices.Length == 0)
                return 0;
            double min = double.MaxValue, max = double.MinValue;
            foreach (DentalBaseDotNet.Vec3 v in vertices)
            {
                min = System.Math.Min(min, v.Dot(a));
                max = System.Math.Max(max, v.Dot(a));
            }
            return max - min;
        }

        // The native emergence profile of an emergence profile part, freed with its holder.
        private EmergenceProfileObjectHolder m_EmergenceProfileObject;

        /// <summary>The native emergence profile of an emergence profile part (made when first asked); null for other parts and disposed ones.</summary>
        public unsafe EmergenceProfileObject* GetEmergenceProfileObject()
        {
            if (PartType != ToothPartType.EmergenceProfilePart || IsDisposedViewerObject)
                return null;
            if (m_EmergenceProfileObject == null)
                m_EmergenceProfileObject = new EmergenceProfileObjectHolder();
            return m_EmergenceProfileObject.Object;
        }

        /// <summary>
        /// Writes the tooth's emergence profile parameters into the part's native profile: the border height as the
        /// material height on the gingiva, the support radius as the abutment support's offset radius (each when the
        /// tooth has it); the profile's mesh is rebuilt when asked.
        /// </summary>
        public unsafe void WriteConstructionParamsFromToothToEmergenceObject(bool updateVisuals)
        {
            EmergenceProfileObject* profile = GetEmergenceProfileObject();
            Tooth tooth = Tooth;
            if (profile == null || tooth == null)
                return;
            double height = tooth.GetConstructionParam(ConstructionParam.EmergenceProfileBorderHeight0, false);
            if (!double.IsNaN(height))
                profile->SetAdditionalMaterialHeightOnGingiva((float)height, true);
            double radius = tooth.GetConstructionParam(ConstructionParam.EmergenceProfileSupportRadius0, false);
            if (!double.IsNaN(radius))
                profile->SetAbutmentSupportOffsetRadius((float)radius, true);
            if (updateVisuals)
                profile->UpdateVisuals(false, false);
        }

        private sealed unsafe class EmergenceProfileObjectHolder
        {
            public readonly EmergenceProfileObject* Object = EmergenceProfileObject.Create();

            ~EmergenceProfileObjectHolder()
            {
                EmergenceProfileObject.Free(Object);
            }
        }

        /// <summary>
        /// The parts' names joined as the two-argument form; lastSeparator, when given, joins the last two; with
        /// placeStandardPartsAtBeginning the parts shown by their type (no name of their own) come first. The parts carry no
        /// transaction number here (useTransactionNumber adds none).
        /// </summary>
        public static string GenerateUserConsolidatedReadableStringForListOfToothParts(List<ToothPart> parts, string separator, string lastSeparator, bool useTransactionNumber, bool placeStandardPartsAtBeginning)
        {
            List<ToothPart> ordered = parts;
            if (placeStandardPartsAtBeginning)
            {
                ordered = parts.FindAll(p => p.NameOverrideForDisplayOrName == null);
                ordered.AddRange(parts.FindAll(p => p.NameOverrideForDisplayOrName != null));
            }
            List<string> names = ordered.ConvertAll(p => p.NameOverrideForDisplayOrName ?? p.PartType.ToString());
            if (lastSeparator == null || names.Count < 2)
                return string.Join(separator, names);
            return string.Join(separator, names.GetRange(0, names.Count - 1)) + lastSeparator + names[names.Count - 1];
        }
    }
}
