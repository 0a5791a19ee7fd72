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

        /// <summary>Whether the object is shown in the viewer (kept, nothing is drawn).</summary>
        public bool IsAddedToViewer { get; set; }

        /// <summary>After how many milliseconds the viewer takes the object away again; 0 or less: never.</summary>
        public int NumberOfMillisecondsUntilObjectIsRemovedFromViewer { get; set; }

        /// <summary>The viewer that shows the object.</summary>
        public Viewer Viewer { get; set; }
    }
}
