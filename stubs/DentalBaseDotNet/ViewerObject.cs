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

        /// <summary>The viewer that shows this object, or null.</summary>
        public Viewer Viewer { get; set; }

        /// <summary>Whether the object is shown in the viewer.</summary>
        public bool IsAddedToViewer { get; set; }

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

        public System.Drawing.Color ColorAmbient { get; set; }

        public System.Drawing.Color ColorDiffuse { get; set; }

        public System.Drawing.Color ColorSpecular { get; set; }

        public double ColorShininess { get; set; }

        public void SetColorDiffuseAndSpecular(System.Drawing.Color color)
        {
            ColorDiffuse = color;
            ColorSpecular = color;
        }

        /// <summary>How the mouse hits the object.</summary>
        public MouseColliderState IsMouseCollider { get; set; }

        /// <summary>Raised when the mouse is pressed on the object.</summary>
        public event OnMouseDownObjectEvent OnMouseDownObject;

        /// <summary>What the viewer does when the mouse is pressed on the object: it tells the handlers.</summary>
        public void RaiseMouseDownObject(OnMouseDownObjectArgs args)
        {
            OnMouseDownObject?.Invoke(this, args);
        }

        private readonly System.Collections.Generic.Dictionary<string, Vec3> m_MeshDataDirections = new System.Collections.Generic.Dictionary<string, Vec3>();

        /// <summary>Stores a direction with the mesh under the key (in the mesh's own coordinates).</summary>
        public void SetMeshData_Direction(string key, Vec3 direction)
        {
            m_MeshDataDirections[key] = direction;
        }

        /// <summary>The direction stored under the key, in world coordinates when asked; null when none is stored.</summary>
        public Vec3? GetMeshData_Direction(string key, bool inWorldCoordinates)
        {
            Vec3 direction;
            if (!m_MeshDataDirections.TryGetValue(key, out direction))
                return null;
            return inWorldCoordinates ? MatrixToWorld.MultDirMatrix(direction) : direction;
        }
    }
}
