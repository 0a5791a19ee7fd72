// Stand-in for the CAD host's displayable object (DentalBaseDotNet.ViewerObject); not the host's code.
// Holds a native mesh (DentalBase.IMesh) and the display state that the code reads back; draws nothing.
using System;
using System.Collections.Generic;
using System.Threading;
using DentalBase;
using System.Linq;

namespace DentalBaseDotNet
{
    public unsafe class ViewerObject : IDisposable
    {
        private static int s_LastViewerObjectID;

        private IMesh* m_Mesh;

        public ViewerObject()
        {
            ViewerObjectID = Interlocked.Increment(ref s_LastViewerObjectID);
        }

        public int ViewerObjectID { get; }

        public string Name { get; set; }

        public string FileName { get; set; }

        public bool Visible { get; set; } = true;

        public double Opacity { get; set; } = 1.0;

        /// <summary>The opacity, negative while the object is hidden.</summary>
        public double OpacitySignedWithVisibility
        {
            get => Visible ? Opacity : -Opacity;
            // The sign (also of a zero) is the visibility, the size the opacity.
            set { Visible = BitConverter.DoubleToInt64Bits(value) >= 0; Opacity = Math.Abs(value); }
        }

        public virtual Matrix4 MatrixToWorld { get; set; } = Matrix4.Identity;

        public bool IsDisposedViewerObject { get; private set; }

        public IMesh* GetMesh()
        {
            return m_Mesh;
        }

        /// <summary>Takes over one reference of mesh and releases the mesh held before.</summary>
        public void SetMesh(IMesh* mesh)
        {
            if (mesh == m_Mesh)
                return;
            IMesh.Release(m_Mesh);
            m_Mesh = mesh;
        }

        public int TriangleCount => m_Mesh == null ? 0 : m_Mesh->TriangleCount;

        public int VertexCount => m_Mesh == null ? 0 : m_Mesh->VertexCount;

        protected virtual void Dispose(bool disposing)
        {
            SetMesh(null);
            IsDisposedViewerObject = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>The render effect the object is drawn with (e.g. "IntersectionLine"), or null.</summary>
        public string RenderEffect { get; private set; }

        public System.Drawing.Color ColorDiffuse { get; set; }

        public System.Drawing.Color ColorSpecular { get; set; }

        public void SetRenderEffect(string effect)
        {
            RenderEffect = effect;
        }

        public void SetColorDiffuseAndSpecular(System.Drawing.Color color)
        {
            ColorDiffuse = color;
            ColorSpecular = color;
        }

        private readonly System.Collections.Generic.Dictionary<string, object> m_MeshData = new System.Collections.Generic.Dictionary<string, object>();

        /// <summary>Stores a named number with the object's mesh data.</summary>
        public void SetMeshData_Double(string name, double? value) => SetMeshData(name, value);

        /// <summary>The named number of the mesh data, or null when it was never set.</summary>
        public double? GetMeshData_Double(string name) => GetMeshData<double>(name);

        // Named values kept with the part's mesh (the host saves them with it); null removes one.
        // A value of another kind reads as none.
        private T? GetMeshData<T>(string key) where T : struct
        {
            object value;
            return m_MeshData.TryGetValue(key, out value) ? value as T? : null;
        }

        private void SetMeshData<T>(string key, T? value) where T : struct
        {
            if (value.HasValue)
                m_MeshData[key] = value.Value;
            else
                m_MeshData.Remove(key);
        }

        public int? GetMeshData_Int(string key) => GetMeshData<int>(key);

        public void SetMeshData_Int(string key, int? value) => SetMeshData(key, value);

        public Matrix4? GetMeshData_Matrix4(string key) => GetMeshData<Matrix4>(key);

        public void SetMeshData_Matrix4(string key, Matrix4? value) => SetMeshData(key, value);

        public void ClearMeshData(string key)
        {
            m_MeshData.Remove(key);
        }

        private readonly System.Collections.Generic.Dictionary<int, ITexture> m_Textures = new System.Collections.Generic.Dictionary<int, ITexture>();

        private readonly System.Collections.Generic.Dictionary<int, TextureMaterialMode> m_TextureMaterialModes = new System.Collections.Generic.Dictionary<int, TextureMaterialMode>();

        /// <summary>The texture in the slot, or null.</summary>
        public ITexture GetTexture(int slot)
        {
            ITexture texture;
            return m_Textures.TryGetValue(slot, out texture) ? texture : null;
        }

        /// <summary>Puts the texture in the slot (null empties it).</summary>
        public void SetTexture(int slot, bool enable, ITexture texture)
        {
            if (texture == null)
                m_Textures.Remove(slot);
            else
                m_Textures[slot] = texture;
        }

        public void SetTextureMaterialMode(int slot, TextureMaterialMode mode)
        {
            m_TextureMaterialModes[slot] = mode;
        }

        public TextureMaterialMode GetTextureMaterialMode(int slot)
        {
            TextureMaterialMode mode;
            return m_TextureMaterialModes.TryGetValue(slot, out mode) ? mode : TextureMaterialMode.Diffuse;
        }

        /// <summary>Whether the texture's material replaces the object's (drawing only).</summary>
        public void SetMaterialOverrideForTextures(int slot, bool overrideMaterial)
        {
            m_MaterialOverrideForTextures[slot] = overrideMaterial;
        }

        /// <summary>Empties the slot and forgets its material mode.</summary>
        public void ResetTextureState(int slot)
        {
            m_Textures.Remove(slot);
            m_TextureMaterialModes.Remove(slot);
        }

        public bool FreeformingAllowed { get; set; }

        public RenderMaterial RenderMaterial { get; set; } = new RenderMaterial("Default");

        /// <summary>The material while freeforming is allowed.</summary>
        public RenderMaterial RenderMaterial_FreeformingAllowed { get; set; }

        /// <summary>The per-vertex data that a backup of the mesh keeps besides the positions.</summary>
        public AdditionalVertexDataFlags Backup_AdditionalVertexDataFlagsToStore { get; set; }

        /// <summary>The viewer that shows the object.</summary>
        public Viewer Viewer { get; set; } = new Viewer();

        /// <summary>The object's origin in world coordinates; setting it moves the object there.</summary>
        public Vec3 Location
        {
            get { return MatrixToWorld.Mult(Vec3.Zero); }
            set { MatrixToWorld = MatrixToWorld * Matrix4.Translation(value - Location); }
        }

        /// <summary>Releases the mesh; the object stays, empty.</summary>
        public void ClearMesh()
        {
            SetMesh(null);
        }

        /// <summary>The mesh's vertices in world coordinates (MatrixToWorld applied).</summary>
        public Vec3[] GetVerticesInWorld()
        {
            var result = new Vec3[VertexCount];
            for (int i = 0; i < result.Length; i++)
                result[i] = MatrixToWorld.Mult(m_Mesh->GetVertex(i));
            return result;
        }

        /// <summary>Whether the object is shown in the viewer (a tooth part answers from its scene).</summary>
        public virtual bool IsAddedToViewer { get; set; }

        /// <summary>The center of the mesh's bounding box, in world coordinates (through MatrixToWorld).</summary>
        public Vec3 GetCenter()
        {
            if (m_Mesh == null || m_Mesh->VertexCount == 0)
                return MatrixToWorld.Mult(Vec3.Zero);
            Vec3 min = m_Mesh->GetVertex(0), max = min;
            for (int i = 1; i < m_Mesh->VertexCount; i++)
            {
                Vec3 v = m_Mesh->GetVertex(i);
                min = new Vec3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vec3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            return MatrixToWorld.Mult((min + max) / 2);
        }

        private readonly System.Collections.Generic.Dictionary<int, Vertex> m_Vertices = new System.Collections.Generic.Dictionary<int, Vertex>();

        /// <summary>The vertex of the mesh at the index, with the data the host keeps per vertex.</summary>
        public Vertex GetVertexAt(int index)
        {
            Vertex vertex;
            if (!m_Vertices.TryGetValue(index, out vertex))
                m_Vertices[index] = vertex = new Vertex(this, index);
            return vertex;
        }

        public DrawStyle3D DrawStyle3D { get; set; }

        /// <summary>The object is not saved with the scene.</summary>
        public bool SerializationDisabled { get; set; }

        public MouseColliderState IsMouseCollider { get; set; }

        public bool Lighting { get; set; } = true;

        /// <summary>The axis-aligned box around the mesh in world coordinates; around the origin of an object without mesh.</summary>
        public unsafe ABox3 BoundingBox
        {
            get
            {
                if (m_Mesh == null || m_Mesh->VertexCount == 0)
                    return new ABox3(Location, Location);
                Vec3 min = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue), max = -min;
                for (int i = 0; i < m_Mesh->VertexCount; i++)
                {
                    Vec3 v = MatrixToWorld.Mult(m_Mesh->GetVertex(i));
                    min = new Vec3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                    max = new Vec3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
                }
                return new ABox3(min, max);
            }
        }

        public System.Drawing.Color ColorAmbient { get; set; }

        public double ColorShininess { get; set; }

        /// <summary>Raised when the mouse is pressed on the object.</summary>
        public event OnMouseDownObjectEvent OnMouseDownObject;

        /// <summary>The direction kept with the mesh data under the key (in the mesh's coordinates), in world coordinates when asked; null when none is kept.</summary>
        public Vec3? GetMeshData_Direction(string key, bool inWorldCoordinates)
        {
            object value;
            if (!m_MeshData.TryGetValue(key, out value) || !(value is MeshDirection))
                return null;
            Vec3 d = ((MeshDirection)value).Value;
            return inWorldCoordinates ? MatrixToWorld.MultDirMatrix(d) : d;
        }

        private readonly System.Collections.Generic.Dictionary<int, bool> m_MaterialOverrideForTextures = new System.Collections.Generic.Dictionary<int, bool>();

        /// <summary>Whether the texture's material replaces the object's in the slot (false unless set).</summary>
        public bool GetMaterialOverrideForTextures(int slot)
        {
            bool overrideMaterial;
            return m_MaterialOverrideForTextures.TryGetValue(slot, out overrideMaterial) && overrideMaterial;
        }

        public string GetMeshData_String(string name)
        {
            object value;
            return m_MeshData.TryGetValue(name, out value) ? value as string : null;
        }

        private readonly System.Collections.Generic.Dictionary<int, FeatureLabel> m_VertexFeatureLabels = new System.Collections.Generic.Dictionary<int, FeatureLabel>();

        /// <summary>The feature label of the mesh corner; None while it has none.</summary>
        public FeatureLabel GetVertexFeatureLabel(int index)
        {
            FeatureLabel label;
            return m_VertexFeatureLabels.TryGetValue(index, out label) ? label : FeatureLabel.None;
        }

        public void SetVertexFeatureLabel(int index, FeatureLabel label)
        {
            m_VertexFeatureLabels[index] = label;
        }

        /// <summary>
        /// Colours the object by its distances to the other object (nothing is drawn here) and
        /// returns the mean distance of its vertices to the nearest vertex of the other, each at most
        /// maxDist; NaN when either has no vertices.
        /// </summary>
        public static double VisualizeDistancesWithFalseColorsInTexture(ViewerObject visualize, ViewerObject distanceTo, int textureID, double maxDist)
        {
            Vec3[] from = visualize.GetVerticesInWorld(), to = distanceTo.GetVerticesInWorld();
            if (from.Length == 0 || to.Length == 0)
                return double.NaN;
            double sum = 0;
            foreach (Vec3 p in from)
            {
                double nearest = maxDist;
                foreach (Vec3 q in to)
                    nearest = Math.Min(nearest, p.distanceTo(q));
                sum += nearest;
            }
            return sum / from.Length;
        }

        /// <summary>After how many milliseconds the viewer takes the object away again; 0 or less: never.</summary>
        public int NumberOfMillisecondsUntilObjectIsRemovedFromViewer { get; set; }

        public ViewerObject(Viewer viewer)
            : this()
        {
            Viewer = viewer;
        }

        /// <summary>Whether the mouse is over the object; set as the mouse moves (never here).</summary>
        public bool MouseIsOnObject { get; set; }

        public event OnMeshChangedEvent OnMeshChanged;

        public event OnVisibilityChangedEvent OnVisibilityChanged;

        public event OnMouseInOutEvent OnMouseInOut;

        /// <summary>The mesh came in a protected format: it may only be written out forged, encrypted, or not at all.</summary>
        public bool OutputAsForgedMeshOnly { get; set; }

        public bool IsConfidential { get; set; }

        public bool SaveMeshToFileAllowCryptoOnly { get; set; }
    
        /// <summary>Whether the render effect is applied again at the next draw (nothing is drawn here).</summary>
        public bool ReapplyRenderEffectAtNextDraw { get; private set; }

        public void ReapplyRenderEffectOnNextDraw()
        {
            ReapplyRenderEffectAtNextDraw = true;
        }

        /// <summary>Empties the texture slot.</summary>
        public void RemoveTexture(int slot)
        {
            m_Textures.Remove(slot);
        }

        private readonly System.Collections.Generic.Dictionary<string, float> m_RenderEffectParameters = new System.Collections.Generic.Dictionary<string, float>();

        /// <summary>A parameter of the object's render effect, kept for reading back.</summary>
        public void SetRenderEffectParameter(string name, float value)
        {
            m_RenderEffectParameters[name] = value;
        }

        public float? GetRenderEffectParameter(string name)
        {
            float value;
            return m_RenderEffectParameters.TryGetValue(name, out value) ? value : (float?)null;
        }

        /// <summary>
        /// Reads the mesh of a mesh file: OBJ (v and f lines), OFF (counts, corners, faces; a tooth
        /// library's .eoff model is read as OFF text here) or STL
        /// (text or binary; each triangle with corners of its own); faces are split into
        /// triangles. Other formats are not read here: the mesh stays as it was and false is
        /// returned.
        /// </summary>
        public bool LoadMeshFromFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !System.IO.File.Exists(fileName))
                return false;
            var vertices = new System.Collections.Generic.List<double>();
            var faces = new System.Collections.Generic.List<int[]>();
            string ext = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
            byte[] bytes = ext == ".stl" ? System.IO.File.ReadAllBytes(fileName) : null;
            bool binaryStl = bytes != null && bytes.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(bytes, 80) == bytes.Length;
            string[] lines = binaryStl ? new string[0] : System.IO.File.ReadAllLines(fileName);
            var c = System.Globalization.CultureInfo.InvariantCulture;
            char[] blank = { ' ', '\t' };
            if (binaryStl)
            {
                for (int t = 0, n = (int)BitConverter.ToUInt32(bytes, 80); t < n; t++)
                {
                    for (int j = 0; j < 9; j++)
                        vertices.Add(BitConverter.ToSingle(bytes, 84 + 50 * t + 12 + 4 * j));
                    faces.Add(new[] { 3 * t, 3 * t + 1, 3 * t + 2 });
                }
            }
            else if (ext == ".stl")
            {
                foreach (string line in lines)
                {
                    string[] f = line.Trim().Split(blank, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length >= 4 && f[0] == "vertex")
                        vertices.AddRange(new[] { double.Parse(f[1], c), double.Parse(f[2], c), double.Parse(f[3], c) });
                }
                for (int t = 0; t < vertices.Count / 9; t++)
                    faces.Add(new[] { 3 * t, 3 * t + 1, 3 * t + 2 });
            }
            else if (ext == ".obj")
            {
                foreach (string line in lines)
                {
                    string[] f = line.Trim().Split(blank, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length >= 4 && f[0] == "v")
                        vertices.AddRange(new[] { double.Parse(f[1], c), double.Parse(f[2], c), double.Parse(f[3], c) });
                    else if (f.Length >= 4 && f[0] == "f")
                        faces.Add(f.Skip(1).Select(s => int.Parse(s.Split('/')[0], c) - 1).ToArray());
                }
            }
            else if (ext == ".off" || ext == ".eoff")
            {
                string[][] rows = lines.Select(l => l.Split('#')[0].Trim().Split(blank, StringSplitOptions.RemoveEmptyEntries)).Where(r => r.Length > 0).ToArray();
                if (rows.Length == 0 || rows[0][0] != "OFF")
                    return false;
                int nv = int.Parse(rows[1][0], c), nf = int.Parse(rows[1][1], c);
                for (int i = 0; i < nv; i++)
                    vertices.AddRange(rows[2 + i].Take(3).Select(s => double.Parse(s, c)));
                for (int i = 0; i < nf; i++)
                    faces.Add(rows[2 + nv + i].Skip(1).Take(int.Parse(rows[2 + nv + i][0], c)).Select(s => int.Parse(s, c)).ToArray());
            }
            else
                return false;
            int triangles = faces.Sum(f => Math.Max(0, f.Length - 2));
            IMesh* mesh = IMesh.Create(vertices.Count / 3, triangles);
            for (int i = 0; i < vertices.Count; i++)
                mesh->Vertices[i] = vertices[i];
            int k = 0;
            foreach (int[] f in faces)
                for (int i = 1; i + 1 < f.Length; i++)
                {
                    mesh->Triangles[k++] = f[0];
                    mesh->Triangles[k++] = f[i];
                    mesh->Triangles[k++] = f[i + 1];
                }
            SetMesh(mesh);
            return true;
        }

        /// <summary>The extent of the mesh (world coordinates) along the direction; 0 without a mesh.</summary>
        public double GetSizeInDirection(Vec3 direction)
        {
            Vec3 d = direction.GetNormalized();
            Vec3[] corners = VertexCount == 0 ? new Vec3[0] : GetVerticesInWorld();
            if (corners.Length == 0)
                return 0;
            return corners.Max(p => p.Dot(d)) - corners.Min(p => p.Dot(d));
        }

        /// <summary>
        /// The nearest crossing of the ray with the mesh's triangles (world coordinates) whose
        /// distance along the ray, in units of the ray's direction, lies between min and max; null
        /// when the ray misses.
        /// </summary>
        public ObjectPartInfo findRayIntersection(Ray ray, double min, double max)
        {
            if (VertexCount == 0)
                return null;
            Vec3[] p = GetVerticesInWorld();
            ObjectPartInfo best = null;
            double bestT = double.MaxValue;
            for (int i = 0; i < m_Mesh->TriangleCount; i++)
            {
                Vec3 a = p[m_Mesh->Triangles[3 * i]], b = p[m_Mesh->Triangles[3 * i + 1]], c = p[m_Mesh->Triangles[3 * i + 2]];
                Vec3 e1 = b - a, e2 = c - a, h = ray.Direction.Cross(e2);
                double det = e1.Dot(h);
                if (Math.Abs(det) < 1e-12)
                    continue;
                Vec3 s = ray.Origin - a, q = s.Cross(e1);
                double u = s.Dot(h) / det, v = ray.Direction.Dot(q) / det, t = e2.Dot(q) / det;
                if (u < 0 || v < 0 || u + v > 1 || t < min || t > max || t >= bestT)
                    continue;
                bestT = t;
                best = new ObjectPartInfo(this, true, ray.Origin + ray.Direction * t, e1.Cross(e2).GetNormalized(), -1, i);
            }
            return best;
        }

        /// <summary>The object's short name as shown in lists.</summary>
        public string NameShort { get; set; }

        /// <summary>The named list of numbers kept with the mesh (a copy), or null.</summary>
        public System.Collections.Generic.List<int> GetMeshData_IntArray(string key)
        {
            object value;
            return m_MeshData.TryGetValue(key, out value) && value is int[] numbers ? numbers.ToList() : null;
        }

        /// <summary>The length of the named list of numbers kept with the mesh, or null.</summary>
        public int? GetMeshData_IntArraySize(string key)
        {
            object value;
            return m_MeshData.TryGetValue(key, out value) && value is int[] numbers ? numbers.Length : (int?)null;
        }

        /// <summary>Keeps a copy of the list of numbers with the mesh; null removes it.</summary>
        public void SetMeshData_IntArray(string key, System.Collections.Generic.IEnumerable<int> numbers)
        {
            if (numbers == null)
                m_MeshData.Remove(key);
            else
                m_MeshData[key] = numbers.ToArray();
        }

        /// <summary>Applies the render effect again now: nothing is drawn here.</summary>
        public void ReapplyRenderEffect()
        {
        }

        private AdditionalVertexDataFlags m_BackupAdditionalVertexDataFlags;

        /// <summary>The kinds of per-vertex data the object's last backup holds.</summary>
        public AdditionalVertexDataFlags Backup_GetAdditionalVertexDataFlags() => m_BackupAdditionalVertexDataFlags;

        /// <summary>Backs up the objects' per-vertex data of the given kinds under the id (the kinds are what is kept here).</summary>
        public static void Backup_StoreData_And_Synchronize(System.Collections.Generic.List<ViewerObject> objects, ulong id, AdditionalVertexDataFlags flags)
        {
            foreach (ViewerObject o in objects)
                o.m_BackupAdditionalVertexDataFlags = flags;
        }

        // The mesh's deformation weights, one a vertex; null while all are 1.
        private double[] m_DeformationWeights;

        /// <summary>A copy of the deformation weights, one a vertex (1 where none was set).</summary>
        public double[] GetDeformationWeights()
        {
            double[] weights = new double[VertexCount];
            for (int i = 0; i < weights.Length; i++)
                weights[i] = m_DeformationWeights != null && i < m_DeformationWeights.Length ? m_DeformationWeights[i] : 1.0;
            return weights;
        }

        public void SetDeformationWeights(double[] weights)
        {
            m_DeformationWeights = (double[])weights.Clone();
        }

        /// <summary>Whether every vertex has the given deformation weight.</summary>
        public bool IsCommonDeformationWeight(double weight)
        {
            return System.Array.TrueForAll(GetDeformationWeights(), w => w == weight);
        }

        /// <summary>Stores numbers (e.g. one a vertex) with the object's mesh data; null removes them.</summary>
        public void SetMeshData_DoubleArray(string name, double[] values)
        {
            if (values == null)
                m_MeshData.Remove(name);
            else
                m_MeshData[name] = values.Clone();
        }

        public double[] GetMeshData_DoubleArray(string name)
        {
            object value;
            return m_MeshData.TryGetValue(name, out value) ? (value as double[])?.Clone() as double[] : null;
        }

        /// <summary>The group in the viewer's visibility selector the object belongs to.</summary>
        public string VisibilityGroupName { get; set; }

        private readonly System.Collections.Generic.List<ViewerObject> m_ChildObjects = new System.Collections.Generic.List<ViewerObject>();

        /// <summary>The objects attached to this one (they move with it); a copy, so the caller may detach while walking it.</summary>
        public System.Collections.Generic.List<ViewerObject> ChildObjects => new System.Collections.Generic.List<ViewerObject>(m_ChildObjects);

        /// <summary>The object this one is attached to, or null.</summary>
        public ViewerObject ChildObjectParent { get; private set; }

        /// <summary>The attached objects, theirs after each, depth first.</summary>
        public System.Collections.Generic.List<ViewerObject> ChildObjectsRecursive
        {
            get
            {
                var all = new System.Collections.Generic.List<ViewerObject>();
                foreach (ViewerObject child in m_ChildObjects)
                {
                    all.Add(child);
                    all.AddRange(child.ChildObjectsRecursive);
                }
                return all;
            }
        }

        /// <summary>Attaches the object to this one, taking it from its former parent.</summary>
        public void AttachViewerObject(ViewerObject child)
        {
            if (child == null || child == this)
                return;
            child.ChildObjectParent?.ChildObjectRemove(child);
            m_ChildObjects.Add(child);
            child.ChildObjectParent = this;
        }

        /// <summary>Detaches the object from this one (nothing happens when it is not attached here).</summary>
        public void ChildObjectRemove(ViewerObject child)
        {
            if (child != null && m_ChildObjects.Remove(child))
                child.ChildObjectParent = null;
        }

        public void DeattachViewerObject(ViewerObject child)
        {
            ChildObjectRemove(child);
        }

        /// <summary>Detaches every attached object.</summary>
        public void ChildObjectRemoveAll()
        {
            foreach (ViewerObject child in ChildObjects)
                ChildObjectRemove(child);
        }

        public double RenderDepthOffset { get; set; }

        /// <summary>Takes the mesh of the other object: the same mesh (shared) or a copy of it.</summary>
        public void SetMeshFrom(ViewerObject source, bool shareMesh)
        {
            if (source == this)
                return;
            IMesh* mesh = source.GetMesh();
            if (shareMesh)
                IMesh.AddRef(mesh);
            SetMesh(shareMesh ? mesh : IMesh.Copy(mesh));
        }

        /// <summary>Takes the other object's render effect, material, colours, opacity, visibility and draw style.</summary>
        public void SetRenderEffectAndRenderMaterialAndAllVisualPropertiesFrom(ViewerObject source)
        {
            SetRenderEffect(source.RenderEffect);
            RenderMaterial = source.RenderMaterial;
            ColorDiffuse = source.ColorDiffuse;
            ColorSpecular = source.ColorSpecular;
            ColorAmbient = source.ColorAmbient;
            ColorShininess = source.ColorShininess;
            Opacity = source.Opacity;
            Visible = source.Visible;
            DrawStyle3D = source.DrawStyle3D;
        }

        public long? GetMeshData_Int64(string key) => GetMeshData<long>(key);

        public void SetMeshData_Int64(string key, long? value) => SetMeshData(key, value);

        public void SetMeshData_String(string key, string value)
        {
            if (value != null)
                m_MeshData[key] = value;
            else
                m_MeshData.Remove(key);
        }

        // Directions and points are kept in the mesh's coordinates, so that they move with the mesh.
        private sealed class MeshDirection
        {
            public Vec3 Value;
        }

        private sealed class MeshPoint
        {
            public Vec3 Value;
        }

        public void SetMeshData_Direction(string key, Vec3? value, bool inWorldCoordinates, bool normalize)
        {
            if (!value.HasValue)
            {
                m_MeshData.Remove(key);
                return;
            }
            Vec3 d = normalize ? value.Value.GetNormalized() : value.Value;
            m_MeshData[key] = new MeshDirection { Value = inWorldCoordinates ? MatrixToWorld.Inverse().MultDirMatrix(d) : d };
        }

        public Vec3? GetMeshData_Point(string key, bool inWorldCoordinates)
        {
            object value;
            if (!m_MeshData.TryGetValue(key, out value) || !(value is MeshPoint))
                return null;
            Vec3 p = ((MeshPoint)value).Value;
            return inWorldCoordinates ? MatrixToWorld.Mult(p) : p;
        }

        public void SetMeshData_Point(string key, Vec3? value, bool inWorldCoordinates)
        {
            if (!value.HasValue)
                m_MeshData.Remove(key);
            else
                m_MeshData[key] = new MeshPoint { Value = inWorldCoordinates ? MatrixToWorld.Inverse().Mult(value.Value) : value.Value };
        }

        /// <summary>Makes the data kept with the mesh a copy of the source's.</summary>
        protected void CopyMeshDataFrom(ViewerObject source)
        {
            m_MeshData.Clear();
            foreach (var data in source.m_MeshData)
            {
                object value = data.Value;
                if (value is MeshDirection)
                    value = new MeshDirection { Value = ((MeshDirection)value).Value };
                else if (value is MeshPoint)
                    value = new MeshPoint { Value = ((MeshPoint)value).Value };
                m_MeshData[data.Key] = value;
            }
        }

        /// <summary>Moves the directions and points kept with the mesh as the mesh is moved by m.</summary>
        protected void TransformMeshData(Matrix4 m)
        {
            foreach (object value in m_MeshData.Values)
            {
                if (value is MeshDirection)
                    ((MeshDirection)value).Value = m.MultDirMatrix(((MeshDirection)value).Value);
                else if (value is MeshPoint)
                    ((MeshPoint)value).Value = m.Mult(((MeshPoint)value).Value);
            }
        }

        private int m_DisappearLocks;

        /// <summary>Whether some holder keeps the object out of sight (a disappear lock is held on it).</summary>
        public bool HasDisappearLock() => m_DisappearLocks > 0;

        /// <summary>Takes a disappear lock on the object; disposing it gives it back.</summary>
        public DisappearLock AcquireDisappearLock() => new DisappearLock(this);

        /// <summary>Keeps the object out of sight while held: the object counts the locks held on it; each is given back once.</summary>
        public sealed class DisappearLock : System.IDisposable
        {
            private ViewerObject m_Object;

            public DisappearLock(ViewerObject obj)
            {
                m_Object = obj;
                if (obj != null)
                    obj.m_DisappearLocks++;
            }

            public void Dispose()
            {
                if (m_Object != null)
                    m_Object.m_DisappearLocks--;
                m_Object = null;
            }
        }

        /// <summary>Whether the object is drawn even where it is clipped away (drawing only).</summary>
        public bool AlwaysDrawUnclipped { get; set; }

        /// <summary>Whether triangles facing away are left out when drawing (drawing only).</summary>
        public bool TriangleBackfaceCulling { get; set; }

        /// <summary>The id of the object's stored backup, -1 while none is stored (a tooth part keeps backups).</summary>
        public int Backup_FindBackupID()
        {
            return (this as DentalData.ToothPart)?.Backup_FindBackupID() ?? -1;
        }

        /// <summary>Stores one new synchronized backup of the tooth parts among the objects, when there are any.</summary>
        public static void Backup_StoreData_And_Synchronize_With_New_Backup_For_All_If_Required(System.Collections.Generic.List<ViewerObject> objects)
        {
            DentalData.ToothPart.Backup_StoreData_And_Synchronize_With_New_Backup_For_All_If_Required(objects.ConvertAll(o => o as DentalData.ToothPart).FindAll(p => p != null));
        }

        /// <summary>The number of locks that keep the object's changes from being backed up.</summary>
        public int BackupTemporarilyDisabledCount { get; private set; }

        /// <summary>While held, the object's changes are not backed up.</summary>
        public sealed class Backup_TemporarilyDisabledLock : IDisposable
        {
            private ViewerObject m_Object;

            public Backup_TemporarilyDisabledLock(ViewerObject obj)
            {
                m_Object = obj;
                m_Object.BackupTemporarilyDisabledCount++;
            }

            public void Dispose()
            {
                if (m_Object != null)
                    m_Object.BackupTemporarilyDisabledCount--;
                m_Object = null;
            }
        }

        public Backup_TemporarilyDisabledLock GetBackup_TemporarilyDisabledLock()
        {
            return new Backup_TemporarilyDisabledLock(this);
        }

        /// <summary>Whether the two objects show the same mesh.</summary>
        public bool IsSharedMeshOf(ViewerObject other)
        {
            return other != null && m_Mesh != null && m_Mesh == other.m_Mesh;
        }

        /// <summary>The hit nearest to the ray's start, or null.</summary>
        public ObjectPartInfo findRayIntersection(Ray ray)
        {
            ObjectPartInfo hit = findRayIntersection(ray, 0, double.MaxValue);
            if (hit != null && hit.TriangleID >= 0)
            {
                // The vertex there: the corner of the hit triangle nearest to the hit point.
                Vec3[] p = GetVerticesInWorld();
                int best = m_Mesh->Triangles[3 * hit.TriangleID];
                for (int k = 1; k < 3; k++)
                {
                    int v = m_Mesh->Triangles[3 * hit.TriangleID + k];
                    if (p[v].distanceTo(hit.LocationGlobal) < p[best].distanceTo(hit.LocationGlobal))
                        best = v;
                }
                hit.VertexID = best;
                hit.Vertex = GetVertexAt(best);
            }
            return hit;
        }

        private readonly System.Collections.Generic.Dictionary<long, bool> m_TextureClamping = new System.Collections.Generic.Dictionary<long, bool>();

        /// <summary>Whether the texture in the slot is clamped in the dimension (coordinates outside 0..1 take the end colours).</summary>
        public void SetTextureClamping(int slot, int dimension, bool clamp)
        {
            m_TextureClamping[((long)slot << 32) | (uint)dimension] = clamp;
        }

        /// <summary>The object gets no entry in the viewer's context menu.</summary>
        public bool DontCreateContextMenuEntry { get; set; }

        /// <summary>The object gets a copy of the mesh (its placement stays).</summary>
        public void CopyMeshFrom(IMesh* mesh)
        {
            SetMesh(IMesh.Copy(mesh));
        }

        /// <summary>The object gets a copy of the other's mesh, placed as the other is.</summary>
        public void CopyMeshFrom(ViewerObject source)
        {
            SetMesh(DentalBase.IMesh.Copy(source.GetMesh()));
            MatrixToWorld = source.MatrixToWorld;
        }

        /// <summary>Redraws the object from its data: nothing is drawn here.</summary>
        public void Refresh(bool mesh, bool colors, bool normals, bool textures)
        {
        }

        /// <summary>Shows each vertex's value (its deformation weight) within [min, max] as its 1D texture coordinate (x), times the scale; nothing is drawn.</summary>
        public void VisualizeVertexValuesByTextureCoordinates1D(int slot, double min, double max, float scale, FeatureLabel includeLabels, FeatureLabel excludeLabels)
        {
            double[] weights = GetDeformationWeights();
            for (int i = 0; i < weights.Length; i++)
                GetVertexAt(i).TextureCoord = new Vec3(scale * (weights[i] - min) / (max - min), 0, 0);
        }

        /// <summary>An object of the scene's viewer.</summary>
        public ViewerObject(DentalData.Scene scene)
            : this((Viewer)scene)
        {
        }

        /// <summary>Moves the mesh's vertices to where the object's matrix puts them, and resets the matrix.</summary>
        public void ApplyTransformationToMesh()
        {
            OnApplyTransformationToMesh?.Invoke(this, MatrixToWorld);
            if (m_Mesh != null)
                DentalBase.IMesh.Transform(m_Mesh, MatrixToWorld);
            MatrixToWorld = Matrix4.Identity;
        }

        /// <summary>
        /// The distance colours with the range's lower end and offset and whether to colour signed
        /// distances: the colouring is not drawn here, so the mean distance is that of the plain form.
        /// </summary>
        public static double VisualizeDistancesWithFalseColorsInTexture(ViewerObject visualize, ViewerObject distanceTo, int textureID, double maxDist, double minDist, double offset, bool signed)
        {
            return VisualizeDistancesWithFalseColorsInTexture(visualize, distanceTo, textureID, maxDist);
        }

        private float[] m_MeshDeformationWeights = new float[0];

        /// <summary>Gives every vertex the same weight in a deformation of the mesh.</summary>
        public void ResetMeshDeformationWeights(float weight)
        {
            m_DeformationWeights = System.Linq.Enumerable.Repeat((double)weight, VertexCount).ToArray();
        }

        /// <summary>
        /// Gives the surface type to the vertices that carry a label of includeLabels (any vertex when None) and none
        /// of excludeLabels.
        /// </summary>
        public void SetSurfaceLabelToMesh(SurfaceType surfaceType, FeatureLabel includeLabels, FeatureLabel excludeLabels)
        {
            for (int i = 0; i < VertexCount; i++)
            {
                int label = (int)GetVertexFeatureLabel(i);
                if ((includeLabels == FeatureLabel.None || (label & (int)includeLabels) != 0) && (label & (int)excludeLabels) == 0)
                    GetVertexAt(i).SurfaceType = surfaceType;
            }
        }

        /// <summary>Gives the vertices labelled with the old label the new one.</summary>
        public void SetFeatureLabels(FeatureLabel newLabel, FeatureLabel oldLabel)
        {
            foreach (int index in System.Linq.Enumerable.ToList(m_VertexFeatureLabels.Keys))
            {
                if (m_VertexFeatureLabels[index] == oldLabel)
                    m_VertexFeatureLabels[index] = newLabel;
            }
        }

        /// <summary>Raised as the mouse moves over the object (by the viewer; never here).</summary>
        public event OnMouseMoveOverObjectEvent OnMouseMoveOverObject;

        /// <summary>Raised when the mouse leaves the object (by the viewer; never here).</summary>
        public event OnMouseLeaveObjectEvent OnMouseLeaveObject;

        /// <summary>The smallest box about the object's vertices (world coordinates) whose z axis is the direction.</summary>
        public OBox3 GetBoundingBoxO_XY(Vec3 zDirection)
        {
            Vec3 x = zDirection.GetOrthogonalVector();
            return new OBox3(new System.Collections.Generic.List<Vec3>(GetVerticesInWorld()), x, zDirection.Cross(x));
        }

        /// <summary>Whether the object is disposed or being disposed (disposal here is at once).</summary>
        public bool IsDisposedViewerObjectOrIsDisposalInProgress => IsDisposedViewerObject;

        /// <summary>Whether the object is attached to this one.</summary>
        public bool IsAttachedViewerObject(ViewerObject child)
        {
            return child != null && m_ChildObjects.Contains(child);
        }

        /// <summary>The attached objects (and theirs), in whatever viewer they are shown.</summary>
        public System.Collections.Generic.List<ViewerObject> ChildObjectsRecursiveInAnyViewer => ChildObjectsRecursive;

        /// <summary>The box around the object's mesh in world coordinates (along the world axes).</summary>
        public OBox3 BoundingBoxO => BoundingBox;

        /// <summary>Keeps the direction (given in mesh coordinates unless said otherwise); the host's change notifications are not raised here.</summary>
        public void SetMeshData_Direction(string key, Vec3? value, bool preventNotifications, bool parentPropertyChanged, bool inWorldCoordinates = false)
        {
            SetMeshData_Direction(key, value, inWorldCoordinates, false);
        }

        /// <summary>The direction as it was kept (mesh coordinates), or null.</summary>
        public Vec3? GetMeshData_Direction(string key)
        {
            return GetMeshData_Direction(key, false);
        }

        /// <summary>Attaches the object to this one (detached from its parent before).</summary>
        public void ChildObjectAdd(ViewerObject child)
        {
            AttachViewerObject(child);
        }

        /// <summary>Detaches the object from its parent, if it has one.</summary>
        public void ChildObjectRemoveFromParent()
        {
            ChildObjectParent?.ChildObjectRemove(this);
        }

        /// <summary>
        /// Keeps other threads from changing the object while it lives: holds the object's lock
        /// (waiting at most the timeout in ms, when one is given) until disposed.
        /// </summary>
        public class MultiThreadModificationLock : IDisposable
        {
            private readonly ViewerObject m_Object;
            private bool m_Taken;

            public MultiThreadModificationLock(ViewerObject obj)
                : this(obj, System.Threading.Timeout.Infinite)
            {
            }

            public MultiThreadModificationLock(ViewerObject obj, int timeoutMilliseconds)
            {
                m_Object = obj;
                if (obj != null)
                    System.Threading.Monitor.TryEnter(obj, timeoutMilliseconds, ref m_Taken);
            }

            /// <summary>Whether the lock was got.</summary>
            public bool IsLocked => m_Taken;

            public void Dispose()
            {
                if (m_Taken)
                    System.Threading.Monitor.Exit(m_Object);
                m_Taken = false;
            }
        }

        /// <summary>Turns the mesh inside out: each triangle's corners in the other order (its normal points the other way).</summary>
        public void InvertMeshOrientation()
        {
            if (m_Mesh == null)
                return;
            for (int t = 0; t < m_Mesh->TriangleCount; t++)
            {
                int second = m_Mesh->Triangles[3 * t + 1];
                m_Mesh->Triangles[3 * t + 1] = m_Mesh->Triangles[3 * t + 2];
                m_Mesh->Triangles[3 * t + 2] = second;
            }
        }

        /// <summary>The transformation from the world into the object's own frame (the inverse of MatrixToWorld).</summary>
        public Matrix4 MatrixFromWorld => MatrixToWorld.Inverse();

        /// <summary>Takes the source's mesh data over (an entry the object already has only when overwriting).</summary>
        public void SetMeshData_FromMesh(ViewerObject source, bool overwriteExisting)
        {
            foreach (System.Collections.Generic.KeyValuePair<string, object> entry in source.m_MeshData)
            {
                if (overwriteExisting || !m_MeshData.ContainsKey(entry.Key))
                    m_MeshData[entry.Key] = entry.Value;
            }
        }

        /// <summary>The object's vertex colours were baked from a 2D texture.</summary>
        public bool HasVertexColoringLike2DTexture { get; set; }

        /// <summary>The object is drawn with its vertex colours.</summary>
        public bool UseVertexColoring { get; set; }

        /// <summary>Whether a texture is set in the slot.</summary>
        public bool IsTextureEnabled(int slot)
        {
            return GetTexture(slot) != null;
        }

        /// <summary>What the undo backup keeps of the object besides its mesh; the stand-in keeps nothing more (null).</summary>
        public virtual System.Collections.Generic.Dictionary<string, object> GetMetaDataBackup()
        {
            return null;
        }

        /// <summary>Called after the undo backup put its data back into the object.</summary>
        public virtual void Backup_OnDataLoadedToViewerObject()
        {
        }

        /// <summary>Raised when the mouse is released over the object.</summary>
        public event OnMouseUpObjectEvent OnMouseUpObject;

        /// <summary>Whether the object lies in the part of the view that is drawn: every visible object does here.</summary>
        public bool Visible_InDrawArea => Visible;

        /// <summary>An object of the viewer with the mesh read from the file (an empty mesh when it cannot be read), added to the viewer when addToViewer.</summary>
        public ViewerObject(Viewer viewer, string fileName, bool addToViewer, bool showErrors)
            : this(viewer)
        {
            LoadMeshFromFile(fileName);
            FileName = fileName;
            if (addToViewer)
                viewer?.AddObject(this);
        }

        /// <summary>The mesh data point kept under the key, in mesh coordinates (as GetMeshData_Direction(key)), or null.</summary>
        public Vec3? GetMeshData_Point(string key)
        {
            return GetMeshData_Point(key, false);
        }

        /// <summary>Keeps the point (in mesh coordinates) under the key.</summary>
        public void SetMeshData_Point(string key, Vec3? value)
        {
            SetMeshData_Point(key, value, false);
        }

        /// <summary>The centre of the vertices that carry a bit of the label (the whole mesh's centre when none does), in world coordinates.</summary>
        public Vec3 GetCenter(FeatureLabel label)
        {
            var sum = Vec3.Zero;
            int n = 0;
            for (int i = 0; i < VertexCount; i++)
                if ((GetVertexFeatureLabel(i) & label) != 0)
                {
                    sum = sum + MatrixToWorld.Mult(m_Mesh->GetVertex(i));
                    n++;
                }
            return n == 0 ? GetCenter() : sum / n;
        }

        /// <summary>Redraws the object (now when asked): nothing is drawn here.</summary>
        public void Refresh(bool mesh, bool colors, bool normals, bool textures, bool now)
        {
            Refresh(mesh, colors, normals, textures);
        }

        /// <summary>Makes the object a child of this one (it then moves with it); the flag says whether the child keeps its place in the world.</summary>
        public void ChildObjectAdd(ViewerObject child, bool keepWorldPlacement)
        {
            AttachViewerObject(child);
        }

        /// <summary>The keys of the data kept with the mesh (a copy).</summary>
        public System.Collections.Generic.List<string> GetMeshDataKeys()
        {
            return m_MeshData.Keys.ToList();
        }

        /// <summary>Whether the file's name alone marks it confidential: a certified library file (".csdfa", ".lcsdfa").</summary>
        public bool IsConfidentialByFileNameCheckOnly
        {
            get
            {
                string name = FileName?.ToLowerInvariant() ?? "";
                return name.EndsWith(".csdfa") || name.EndsWith(".lcsdfa");
            }
        }

        /// <summary>The vertex nearest to the point (world coordinates), or null without a mesh.</summary>
        public ObjectPartInfo findNearestPoint(Vec3 pos)
        {
            Vec3[] vertices = GetVerticesInWorld();
            int nearest = -1;
            for (int i = 0; i < vertices.Length; i++)
                if (nearest < 0 || vertices[i].distanceTo(pos) < vertices[nearest].distanceTo(pos))
                    nearest = i;
            return nearest < 0 ? null : new ObjectPartInfo(this) { VertexID = nearest, Vertex = GetVertexAt(nearest), LocationGlobal = vertices[nearest] };
        }

        /// <summary>The vertex nearest to the other object's vertices within the distance (world coordinates), or null.</summary>
        public ObjectPartInfo findNearestPoint(ViewerObject other, double maxDistance)
        {
            Vec3[] vertices = GetVerticesInWorld(), others = other.GetVerticesInWorld();
            int nearest = -1;
            double best = maxDistance;
            for (int i = 0; i < vertices.Length; i++)
                foreach (Vec3 o in others)
                    if (vertices[i].distanceTo(o) <= best)
                    {
                        best = vertices[i].distanceTo(o);
                        nearest = i;
                    }
            return nearest < 0 ? null : new ObjectPartInfo(this) { VertexID = nearest, Vertex = GetVertexAt(nearest), LocationGlobal = vertices[nearest] };
        }

        /// <summary>How transparent the object is drawn by stippling (0 none, 1 fully).</summary>
        public double StippleTransparency { get; set; }

        /// <summary>An object of the scene with the mesh read from the file (an empty mesh when it cannot be read), its mesh
        /// moved so that its bounding box is centred at the origin when centralize; added to the scene when addToViewer.</summary>
        public ViewerObject(DentalData.Scene scene, string fileName, bool addToViewer, bool centralize)
            : this(scene)
        {
            LoadMeshFromFile(fileName);
            FileName = fileName;
            if (centralize && m_Mesh != null && m_Mesh->VertexCount > 0)
            {
                ABox3 box = BoundingBox;
                IMesh.Transform(m_Mesh, Matrix4.Translation(MatrixToWorld.Inverse().Mult((box.Min + box.Max) * 0.5) * -1.0));
            }
            if (addToViewer)
                scene?.AddObject(this);
        }

        /// <summary>The user presses the mouse on the object where the mouse ray hits it (raises OnMouseDownObject).</summary>
        public void MouseDownOnObject(Vec3 collisionPoint)
        {
            OnMouseDownObject?.Invoke(this, new OnMouseDownObjectArgs(collisionPoint));
        }

        /// <summary>Raised when the object's render effect changed.</summary>
        public event OnRenderEffectChangedEvent OnRenderEffectChanged;

        /// <summary>Holds the object's lighting of the kind until the hold is disposed (nothing is lit here).</summary>
        public IDisposable AcquireIllumination(IlluminationAcquirationType type)
        {
            return new IlluminationAcquiration(this, type);
        }

        /// <summary>Raised when the object's matrix is applied to its mesh, with that matrix (before the vertices move).</summary>
        public event OnApplyTransformationToMeshEvent OnApplyTransformationToMesh;

        /// <summary>Raised after an undo or redo put a backup back into the object, while its undo/redo handlers are bound.</summary>
        public event Action<ViewerObject> Backup_OnUndoRedoEvent;

        private bool m_BackupUndoRedoEventHandlersBound;

        /// <summary>Binds (or unbinds) the object's undo/redo handlers: only bound objects raise Backup_OnUndoRedoEvent.</summary>
        public void Backup_BindUndoRedoEventHandlersToNativeObject3D(bool bind)
        {
            m_BackupUndoRedoEventHandlersBound = bind;
        }

        /// <summary>Raises Backup_OnUndoRedoEvent when the handlers are bound.</summary>
        protected void Backup_RaiseOnUndoRedoEvent()
        {
            if (m_BackupUndoRedoEventHandlersBound)
                Backup_OnUndoRedoEvent?.Invoke(this);
        }

        private System.Drawing.Color[] m_VertexColors;

        /// <summary>Gives every vertex the colour (drawn when UseVertexColoring is on).</summary>
        public void SetVertexColors(System.Drawing.Color color)
        {
            m_VertexColors = Enumerable.Repeat(color, VertexCount).ToArray();
        }

        /// <summary>Gives every vertex the colour; the refresh of the drawing (nothing is drawn here) is the second argument.</summary>
        public void SetVertexColors(System.Drawing.Color color, bool refresh)
        {
            SetVertexColors(color);
        }

        /// <summary>The vertex colours take the object's opacity as their alpha.</summary>
        public void Opacity_UpdateToVertexColoring()
        {
            if (m_VertexColors == null)
                return;
            int alpha = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, Opacity)) * 255);
            for (int i = 0; i < m_VertexColors.Length; i++)
                m_VertexColors[i] = System.Drawing.Color.FromArgb(alpha, m_VertexColors[i]);
        }

        /// <summary>Makes the texture coordinates again from the object's textures: nothing is drawn here, so nothing to do.</summary>
        public void RefreshTextureCoordinates()
        {
        }

        /// <summary>
        /// A new object (out of the viewer) with the triangles none of whose corners carries one of the excluded labels and,
        /// unless includeLabels is None, all of whose corners carry one of the included; the matrix and corner labels are kept.
        /// </summary>
        public ViewerObject ExtractMeshPart(FeatureLabel excludeLabels, FeatureLabel includeLabels)
        {
            var part = new ViewerObject { MatrixToWorld = MatrixToWorld };
            if (m_Mesh == null)
                return part;
            var newIndex = new System.Collections.Generic.Dictionary<int, int>();
            var triangles = new System.Collections.Generic.List<int>();
            for (int t = 0; t < m_Mesh->TriangleCount; t++)
            {
                bool keep = true;
                for (int k = 0; k < 3; k++)
                {
                    FeatureLabel label = GetVertexFeatureLabel(m_Mesh->Triangles[3 * t + k]);
                    keep &= (label & excludeLabels) == 0 && (includeLabels == FeatureLabel.None || (label & includeLabels) != 0);
                }
                if (!keep)
                    continue;
                for (int k = 0; k < 3; k++)
                {
                    int corner = m_Mesh->Triangles[3 * t + k];
                    if (!newIndex.ContainsKey(corner))
                        newIndex.Add(corner, newIndex.Count);
                    triangles.Add(newIndex[corner]);
                }
            }
            IMesh* mesh = IMesh.Create(newIndex.Count, triangles.Count / 3);
            foreach (var pair in newIndex)
            {
                mesh->SetVertex(pair.Value, m_Mesh->GetVertex(pair.Key));
                part.SetVertexFeatureLabel(pair.Value, GetVertexFeatureLabel(pair.Key));
            }
            for (int i = 0; i < triangles.Count; i++)
                mesh->Triangles[i] = triangles[i];
            part.SetMesh(mesh);
            return part;
        }

        /// <summary>The object's mesh becomes the objects' meshes put together (in world coordinates when applyMatrices, the matrix then the identity).</summary>
        public void SetMeshByMerging(System.Collections.Generic.List<ViewerObject> objects, bool applyMatrices)
        {
            int vertexCount = 0, triangleCount = 0;
            foreach (ViewerObject o in objects)
            {
                vertexCount += o.VertexCount;
                triangleCount += o.TriangleCount;
            }
            IMesh* mesh = IMesh.Create(vertexCount, triangleCount);
            int v0 = 0, t0 = 0;
            foreach (ViewerObject o in objects)
            {
                IMesh* m = o.GetMesh();
                for (int i = 0; i < o.VertexCount; i++)
                    mesh->SetVertex(v0 + i, applyMatrices ? o.MatrixToWorld.Mult(m->GetVertex(i)) : m->GetVertex(i));
                for (int i = 0; i < 3 * o.TriangleCount; i++)
                    mesh->Triangles[3 * t0 + i] = v0 + m->Triangles[i];
                v0 += o.VertexCount;
                t0 += o.TriangleCount;
            }
            SetMesh(mesh);
            if (applyMatrices)
                MatrixToWorld = Matrix4.Identity;
        }

        /// <summary>The host writes the mesh to a debug file in its debug builds only; nothing is written here.</summary>
        public void __SaveToDebugFile(string fileName)
        {
        }

        /// <summary>The mesh's triangles as corner triples that no triangle of repeated corners is among.</summary>
        private System.Collections.Generic.List<int[]> ProperTriangles()
        {
            var result = new System.Collections.Generic.List<int[]>();
            for (int t = 0; m_Mesh != null && t < m_Mesh->TriangleCount; t++)
            {
                int a = m_Mesh->Triangles[3 * t], b = m_Mesh->Triangles[3 * t + 1], c = m_Mesh->Triangles[3 * t + 2];
                if (a != b && b != c && a != c)
                    result.Add(new[] { a, b, c });
            }
            return result;
        }

        /// <summary>The mesh made of the given triangles of this mesh: only the corners they use, in their order.</summary>
        private IMesh* MeshOf(System.Collections.Generic.List<int[]> triangles)
        {
            var index = new System.Collections.Generic.Dictionary<int, int>();
            foreach (int v in triangles.SelectMany(t => t))
                if (!index.ContainsKey(v))
                    index[v] = index.Count;
            IMesh* mesh = IMesh.Create(index.Count, triangles.Count);
            foreach (var v in index)
                mesh->SetVertex(v.Value, m_Mesh->GetVertex(v.Key));
            for (int t = 0; t < triangles.Count; t++)
                for (int k = 0; k < 3; k++)
                    mesh->Triangles[3 * t + k] = index[triangles[t][k]];
            return mesh;
        }

        /// <summary>The connected pieces of the mesh (triangles joined by shared corners), each as its triangles.</summary>
        private System.Collections.Generic.List<System.Collections.Generic.List<int[]>> Components()
        {
            var triangles = ProperTriangles();
            var parent = Enumerable.Range(0, m_Mesh == null ? 0 : m_Mesh->VertexCount).ToArray();
            Func<int, int> find = null;
            find = i => parent[i] == i ? i : (parent[i] = find(parent[i]));
            foreach (int[] t in triangles)
            {
                parent[find(t[0])] = find(t[1]);
                parent[find(t[1])] = find(t[2]);
            }
            return triangles.GroupBy(t => find(t[0])).Select(g => g.ToList()).ToList();
        }

        /// <summary>
        /// Closes the mesh's holes whose border is no longer than maxLength: each border loop gets a
        /// vertex at its centre and a fan of triangles to it. The labels are not kept on the meshes here.
        /// </summary>
        public unsafe void CloseHoles(DentalBaseDotNet.FeatureLabel includeLabels, DentalBaseDotNet.FeatureLabel excludeLabels, DentalBaseDotNet.CloseHoleType type, DentalBaseDotNet.FeatureLabel newLabel, float maxLength)
        {
            DentalBase.IMesh* mesh = GetMesh();
            if (mesh == null)
                return;
            var edges = new HashSet<(int, int)>();
            for (int i = 0; i < mesh->TriangleCount; i++)
                for (int c = 0; c < 3; c++)
                    edges.Add((mesh->Triangles[3 * i + c], mesh->Triangles[3 * i + (c + 1) % 3]));
            var next = new Dictionary<int, int>();
            foreach ((int a, int b) in edges)
                if (!edges.Contains((b, a)))
                    next[b] = a;
            var loops = new List<List<int>>();
            var visited = new HashSet<int>();
            foreach (int start in next.Keys)
            {
                var loop = new List<int>();
                for (int v = start; visited.Add(v) && next.ContainsKey(v); v = next[v])
                    loop.Add(v);
                double length = 0;
                for (int i = 0; i < loop.Count; i++)
                    length += mesh->GetVertex(loop[i]).distanceTo(mesh->GetVertex(loop[(i + 1) % loop.Count]));
                if (loop.Count >= 3 && length <= maxLength)
                    loops.Add(loop);
            }
            if (loops.Count == 0)
                return;
            int vertices = mesh->VertexCount, triangles = mesh->TriangleCount, added = 0;
            foreach (List<int> loop in loops)
                added += loop.Count;
            DentalBase.IMesh* closed = DentalBase.IMesh.Create(vertices + loops.Count, triangles + added);
            for (int i = 0; i < vertices; i++)
                closed->SetVertex(i, mesh->GetVertex(i));
            for (int i = 0; i < 3 * triangles; i++)
                closed->Triangles[i] = mesh->Triangles[i];
            int k = 3 * triangles;
            for (int l = 0; l < loops.Count; l++)
            {
                Vec3 centre = Vec3.Zero;
                foreach (int v in loops[l])
                    centre += mesh->GetVertex(v);
                closed->SetVertex(vertices + l, centre / loops[l].Count);
                for (int i = 0; i < loops[l].Count; i++)
                {
                    closed->Triangles[k++] = loops[l][i];
                    closed->Triangles[k++] = loops[l][(i + 1) % loops[l].Count];
                    closed->Triangles[k++] = vertices + l;
                }
            }
            SetMesh(closed);
        }

        /// <summary>
        /// Analyses the mesh: its connected pieces, its border edges (edges of one triangle; given as the holes' length and as
        /// the border), the most triangles meeting at one edge (2 for a closed surface) and the corners no triangle uses.
        /// </summary>
        public void AnalyzeMeshAndFindHoles(ref int componentCount, ref int holeLength, ref int borderEdgeCount, ref int mostTrianglesAtAnEdge, ref int solitaryVertexCount, object progress)
        {
            var triangles = ProperTriangles();
            var edges = new System.Collections.Generic.Dictionary<long, int>();
            foreach (int[] t in triangles)
                for (int k = 0; k < 3; k++)
                {
                    long key = (long)Math.Min(t[k], t[(k + 1) % 3]) * int.MaxValue + Math.Max(t[k], t[(k + 1) % 3]);
                    edges[key] = edges.TryGetValue(key, out int n) ? n + 1 : 1;
                }
            componentCount = Components().Count;
            holeLength = borderEdgeCount = edges.Values.Count(n => n == 1);
            mostTrianglesAtAnEdge = edges.Count == 0 ? 0 : edges.Values.Max();
            solitaryVertexCount = (m_Mesh == null ? 0 : m_Mesh->VertexCount) - triangles.SelectMany(t => t).Distinct().Count();
        }

        /// <summary>Drops the corners that no triangle uses.</summary>
        public void RemoveSolitaryVertices()
        {
            if (m_Mesh != null)
                SetMesh(MeshOf(ProperTriangles()));
        }

        /// <summary>The connected pieces of the mesh as objects of their own (placed as this one), the largest first when sorted.</summary>
        public System.Collections.Generic.List<ViewerObject> GetMeshComponents(bool sortBySize)
        {
            var components = Components();
            if (sortBySize)
                components = components.OrderByDescending(c => c.Count).ToList();
            return components.Select(c =>
            {
                var piece = new ViewerObject { MatrixToWorld = MatrixToWorld };
                piece.SetMesh(MeshOf(c));
                return piece;
            }).ToList();
        }

        /// <summary>As SetMeshFrom(source, shareMesh); the third flag (keeping this object's placement) changes nothing here.</summary>
        public void SetMeshFrom(ViewerObject source, bool shareMesh, bool keepPlacement)
        {
            SetMeshFrom(source, shareMesh);
        }

        /// <summary>A kernel repair: here the mesh loses its triangles of repeated corners and the corners no triangle uses; holes stay.</summary>
        public void RepairMesh(bool fillHoles, FeatureLabel includeLabels, FeatureLabel excludeLabels)
        {
            RemoveSolitaryVertices();
        }

        /// <summary>Writes the mesh (in its own coordinates) as OFF text: counts, corners, triangles. OK, or Error when it cannot be written.</summary>
        public RetVal SaveToFile(MeshFileFormat format, string fileName)
        {
            if (m_Mesh == null)
                return RetVal.Error;
            var c = System.Globalization.CultureInfo.InvariantCulture;
            var lines = new System.Collections.Generic.List<string> { "OFF", m_Mesh->VertexCount + " " + m_Mesh->TriangleCount + " 0" };
            for (int i = 0; i < m_Mesh->VertexCount; i++)
            {
                Vec3 v = m_Mesh->GetVertex(i);
                lines.Add(string.Format(c, "{0} {1} {2}", v.x, v.y, v.z));
            }
            for (int t = 0; t < m_Mesh->TriangleCount; t++)
                lines.Add("3 " + m_Mesh->Triangles[3 * t] + " " + m_Mesh->Triangles[3 * t + 1] + " " + m_Mesh->Triangles[3 * t + 2]);
            try
            {
                System.IO.File.WriteAllLines(fileName, lines);
                return RetVal.OK;
            }
            catch (System.IO.IOException)
            {
                return RetVal.Error;
            }
        }
    }
}
