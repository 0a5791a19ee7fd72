// Stand-in for the CAD host's DentalBaseDotNet.MeshGenerationToolsWrapper (native mesh tools of the merge); not the host's
// code. The stand-in's native meshes hold vertices and triangles only: labels and attachment data are kept on the viewer
// objects, so the tools that work on those find nothing to do.
using System;
using System.Collections.Generic;

namespace DentalBaseDotNet
{
    public static unsafe class MeshGenerationToolsWrapper
    {
        /// <summary>How close (mm) two meshes' vertices come for the meshes to count as meeting.</summary>
        public const double IntersectionTolerance = 0.1;

        /// <summary>
        /// Whether two gingiva parts meet: their boxes overlap and a vertex of the one lies within IntersectionTolerance of a
        /// vertex of the other (the meshes in the same coordinates). False for a missing or empty mesh.
        /// </summary>
        public static bool GingivaIntersectionExistsBetweenToothParts(DentalBase.IMesh* a, DentalBase.IMesh* b)
        {
            if (a == null || b == null || a->VertexCount == 0 || b->VertexCount == 0)
                return false;
            double t = IntersectionTolerance;
            var cells = new Dictionary<(long, long, long), List<Vec3>>();
            Func<Vec3, (long, long, long)> cellOf = p => ((long)Math.Floor(p.x / t), (long)Math.Floor(p.y / t), (long)Math.Floor(p.z / t));
            for (int i = 0; i < a->VertexCount; i++)
            {
                Vec3 p = a->GetVertex(i);
                var c = cellOf(p);
                if (!cells.TryGetValue(c, out List<Vec3> list))
                    cells[c] = list = new List<Vec3>();
                list.Add(p);
            }
            for (int i = 0; i < b->VertexCount; i++)
            {
                Vec3 q = b->GetVertex(i);
                var c = cellOf(q);
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        for (long dz = -1; dz <= 1; dz++)
                            if (cells.TryGetValue((c.Item1 + dx, c.Item2 + dy, c.Item3 + dz), out List<Vec3> list))
                                foreach (Vec3 p in list)
                                    if (p.distanceTo(q) <= t)
                                        return true;
            }
            return false;
        }

        /// <summary>Labels the surface where an adapted coronal model meets the unadapted one: the native mesh carries no labels here, so nothing changes.</summary>
        public static void SetSurfaceLabelsBetweenAdaptedAndUnadaptedCoronaryModel(DentalBase.IMesh* mesh, bool adaptedSide)
        {
        }

        /// <summary>Copies the attachment data of the source mesh into the target: the native meshes carry none here (it is kept on the viewer objects); returns OK.</summary>
        public static int CopyAttachmentDataFromSourcePartIntoTargetPart(DentalBase.IMesh* target, IntPtr source, bool onlyIfMissing, bool removeFromSource)
        {
            return (int)RetVal.OK;
        }
    }
}
