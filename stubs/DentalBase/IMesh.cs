// Stand-in for the CAD host's native mesh (DentalBase.IMesh); not the host's code.
// A triangle mesh in unmanaged memory (Marshal.AllocHGlobal): vertex coordinates (x, y, z per
// vertex) and triangle corner indices (three per triangle), with a reference count.
using System;
using System.Runtime.InteropServices;
using DentalBaseDotNet;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct IMesh
    {
        public int VertexCount;
        public int TriangleCount;
        public double* Vertices;
        public int* Triangles;
        public int ReferenceCount;

        /// <summary>Allocates a mesh with room for the given counts; its reference count is one.</summary>
        public static IMesh* Create(int vertexCount, int triangleCount)
        {
            IMesh* mesh = (IMesh*)Marshal.AllocHGlobal(sizeof(IMesh));
            mesh->VertexCount = vertexCount;
            mesh->TriangleCount = triangleCount;
            mesh->Vertices = (double*)Marshal.AllocHGlobal(Math.Max(1, vertexCount) * 3 * sizeof(double));
            mesh->Triangles = (int*)Marshal.AllocHGlobal(Math.Max(1, triangleCount) * 3 * sizeof(int));
            mesh->ReferenceCount = 1;
            return mesh;
        }

        public static IMesh* Copy(IMesh* source)
        {
            if (source == null)
                return null;
            IMesh* mesh = Create(source->VertexCount, source->TriangleCount);
            Buffer.MemoryCopy(source->Vertices, mesh->Vertices, source->VertexCount * 3 * sizeof(double), source->VertexCount * 3 * sizeof(double));
            Buffer.MemoryCopy(source->Triangles, mesh->Triangles, source->TriangleCount * 3 * sizeof(int), source->TriangleCount * 3 * sizeof(int));
            return mesh;
        }

        public static void AddRef(IMesh* mesh)
        {
            if (mesh != null)
                mesh->ReferenceCount++;
        }

        /// <summary>Drops one reference; the memory is freed with the last one.</summary>
        public static void Release(IMesh* mesh)
        {
            if (mesh == null || --mesh->ReferenceCount > 0)
                return;
            Marshal.FreeHGlobal((IntPtr)mesh->Vertices);
            Marshal.FreeHGlobal((IntPtr)mesh->Triangles);
            Marshal.FreeHGlobal((IntPtr)mesh);
        }

        public Vec3 GetVertex(int index)
        {
            return new Vec3(Vertices[3 * index], Vertices[3 * index + 1], Vertices[3 * index + 2]);
        }

        public void SetVertex(int index, Vec3 v)
        {
            Vertices[3 * index] = v.x;
            Vertices[3 * index + 1] = v.y;
            Vertices[3 * index + 2] = v.z;
        }

        public static void Transform(IMesh* mesh, Matrix4 m)
        {
            for (int i = 0; i < mesh->VertexCount; i++)
                mesh->SetVertex(i, m.Mult(mesh->GetVertex(i)));
        }

        /// <summary>How strongly the texture of the id is mixed into the mesh's colours when drawn: nothing is drawn here.</summary>
        public void TextureMixTextureIDonly(int textureId, float mix)
        {
        }
    }
}
