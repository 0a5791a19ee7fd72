// Stand-in for the CAD host's DentalNesting.Reconstruction (parts that are nested together, as one piece, into a
// material block); not the host's code. Its size is the bounding box of the parts' meshes in world coordinates.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;

namespace DentalNesting
{
    public class Reconstruction
    {
        public unsafe Reconstruction(List<ToothPart> parts, string name)
        {
            Parts = parts.ToList();
            Name = name;
            var min = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue);
            var max = new Vec3(double.MinValue, double.MinValue, double.MinValue);
            foreach (ToothPart part in Parts)
            {
                DentalBase.IMesh* mesh = part.GetMesh();
                for (int i = 0; mesh != null && i < mesh->VertexCount; i++)
                {
                    Vec3 v = part.MatrixToWorld.Mult(mesh->GetVertex(i));
                    min = new Vec3(System.Math.Min(min.x, v.x), System.Math.Min(min.y, v.y), System.Math.Min(min.z, v.z));
                    max = new Vec3(System.Math.Max(max.x, v.x), System.Math.Max(max.y, v.y), System.Math.Max(max.z, v.z));
                }
            }
            BoundingBoxMin = min;
            BoundingBoxMax = max;
        }

        public List<ToothPart> Parts { get; }

        public string Name { get; }

        public Vec3 BoundingBoxMin { get; }

        public Vec3 BoundingBoxMax { get; }

        /// <summary>The bounding box's size; zero when the parts have no vertices.</summary>
        public Vec3 Size => BoundingBoxMax.x < BoundingBoxMin.x ? Vec3.Zero : BoundingBoxMax - BoundingBoxMin;

        /// <summary>Where the nesting put the bounding box's lower corner in its block; null while not nested.</summary>
        public Vec3? NestedPosition { get; set; }

        /// <summary>The file of the queue entry, once the reconstruction was enqueued.</summary>
        public string SaveFileName { get; set; }

        public string SaveFileNameForDisplay => SaveFileName == null ? Name : Path.GetFileName(SaveFileName);
    }
}
