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

        /// <summary>The object's origin in world coordinates; setting it moves the object there.</summary>
        public Vec3 Location
        {
            get { return MatrixToWorld.Mult(Vec3.Zero); }
            set { MatrixToWorld = Matrix4.Translation(value - Location) * MatrixToWorld; }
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
    }
}
