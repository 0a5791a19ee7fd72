// Stand-in for the CAD host's displayable object (DentalBaseDotNet.ViewerObject); not the host's code.
// Holds a native mesh (DentalBase.IMesh) and the display state that the code reads back; draws nothing.
using System;
using System.Threading;
using DentalBase;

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
        public double OpacitySignedWithVisibility => Visible ? Opacity : -Opacity;

        public Matrix4 MatrixToWorld { get; set; } = Matrix4.Identity;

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
        public void SetMeshData_Double(string name, double? value)
        {
            m_MeshData[name] = value;
        }

        /// <summary>The named number of the mesh data, or null when it was never set.</summary>
        public double? GetMeshData_Double(string name)
        {
            object value;
            return m_MeshData.TryGetValue(name, out value) ? value as double? : null;
        }

        public void SetMeshData_Int(string name, int? value)
        {
            m_MeshData[name] = value;
        }

        /// <summary>The named whole number of the mesh data, or null when it was never set.</summary>
        public int? GetMeshData_Int(string name)
        {
            object value;
            return m_MeshData.TryGetValue(name, out value) ? value as int? : null;
        }

        public string GetMeshData_String(string name)
        {
            object value;
            return m_MeshData.TryGetValue(name, out value) ? value as string : null;
        }

        public Matrix4? GetMeshData_Matrix4(string name)
        {
            object value;
            return m_MeshData.TryGetValue(name, out value) ? value as Matrix4? : null;
        }

        /// <summary>The viewer that shows the object, or null.</summary>
        public Viewer Viewer { get; set; }

        /// <summary>The centre of the mesh's bounding box in world coordinates; NaN without a mesh.</summary>
        public Vec3 GetCenter()
        {
            if (VertexCount == 0)
                return Vec3.NaN;
            Vec3 min = MatrixToWorld.Mult(m_Mesh->GetVertex(0)), max = min;
            for (int i = 1; i < VertexCount; i++)
            {
                Vec3 v = MatrixToWorld.Mult(m_Mesh->GetVertex(i));
                min = new Vec3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vec3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            return (min + max) / 2;
        }

        /// <summary>Where the object is: the centre of its mesh in world coordinates.</summary>
        public Vec3 Location => GetCenter();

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
    }
}
