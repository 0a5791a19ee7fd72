using System.Drawing;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// The undercuts of a part against an insertion axis, shown in a texture slot of the part (as
    /// the bite splint and prosthetic base bottom steps show them): each vertex whose normal faces
    /// away from the axis gets texture coordinate 1 (the undercut colour), the others 0.
    /// </summary>
    internal static class UndercutTextureCoordinates
    {
        /// <summary>Sets the undercut texture on the slot and the vertices' coordinates; returns how many vertices lie in an undercut.</summary>
        public static unsafe int Show(ToothPart part, Vec3 insertionAxis, int textureSlot)
        {
            IMesh* mesh = part?.GetMesh();
            if (mesh == null)
                return 0;
            Vec3[] p = part.GetVerticesInWorld();
            var normals = new Vec3[p.Length];
            for (int i = 0; i < mesh->TriangleCount; i++)
            {
                int a = mesh->Triangles[3 * i], b = mesh->Triangles[3 * i + 1], c = mesh->Triangles[3 * i + 2];
                Vec3 n = (p[b] - p[a]).Cross(p[c] - p[a]);
                normals[a] += n;
                normals[b] += n;
                normals[c] += n;
            }
            int undercuts = 0;
            for (int i = 0; i < p.Length; i++)
            {
                bool undercut = normals[i].Dot(insertionAxis) < -1e-12;
                part.GetVertexAt(i).TextureCoord = new Vec3(undercut ? 1 : 0, 0, 0);
                if (undercut)
                    undercuts++;
            }
            part.SetTexture(textureSlot, true, ITexture.CreateTwoColorTexture1D(part.Viewer, Color.White, Color.Red, false));
            part.SetMaterialOverrideForTextures(textureSlot, false);
            return undercuts;
        }
    }
}
