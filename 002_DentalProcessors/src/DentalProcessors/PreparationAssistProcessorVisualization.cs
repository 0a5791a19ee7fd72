using System;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// Showing on a preparation how its walls stand to the tooth's insertion axis.
    /// </summary>
    public partial class PreparationAssistProcessor
    {
        /// <summary>
        /// Colours the part in the visualization channel by the taper of its surface against the
        /// insertion axis of the selected tooth: at each corner, 90 degrees less the angle between
        /// its normal and the axis (0 for a wall along the axis, negative in an undercut). A corner
        /// whose taper is at most the lower limit (degrees) gets the given false colour index, the
        /// others their taper over 90 degrees. Nothing is shown while the tooth has no insertion axis.
        /// </summary>
        public unsafe void VisualizeAngleFromInsertionAxis(float limitAngleLower, double falseColorIndexForLowerAngleLimit, ToothPart part)
        {
            IMesh* mesh = part?.GetMesh();
            if (mesh == null || !ToothHasInsertionAxis)
                return;
            PrepareTextureForVisualization(part);
            Vec3 axis = MyTooth.AxisInsertion.GetNormalized();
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
            for (int i = 0; i < p.Length; i++)
            {
                if (normals[i].isZeroVector)
                    continue;
                double cos = Math.Max(-1, Math.Min(1, normals[i].GetNormalized().Dot(axis)));
                double taper = 90 - Math.Acos(cos) * 180 / Math.PI;
                double u = taper <= limitAngleLower ? falseColorIndexForLowerAngleLimit : Math.Min(1, taper / 90);
                part.GetVertexAt(i).TextureCoord = new Vec3(u, 0, 0);
            }
        }
    }
}
