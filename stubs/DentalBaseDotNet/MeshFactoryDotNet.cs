// Stand-in for the CAD host's mesh factory (DentalBaseDotNet.MeshFactoryDotNet); not the host's code.
using System;
using DentalBase;
namespace DentalBaseDotNet
{
    public static unsafe class MeshFactoryDotNet
    {
        /// <summary>
        /// Makes target (a new object when null) show the same mesh as source, at the same place,
        /// and returns it; the mesh is shared, not copied.
        /// </summary>
        public static unsafe ViewerObject CreateSharedMesh(ViewerObject source, ViewerObject target)
        {
            target = target ?? new ViewerObject();
            DentalBase.IMesh.AddRef(source.GetMesh());
            target.SetMesh(source.GetMesh());
            target.MatrixToWorld = source.MatrixToWorld;
            target.Viewer = source.Viewer;
            return target;
        }

        /// <summary>
        /// A closed cylinder of the radius and height, centred at pos along dir, with slices corners
        /// around and stacks rings along (at least three and one); added to the scene's viewer. The
        /// labels are the host's feature labels of its side and caps (kept nowhere here).
        /// </summary>
        public static ViewerObject CreateCylinder(DentalData.Scene scene, Vec3 pos, Vec3 dir, float radius, float height, int slices, int stacks, int capRings, FeatureLabel sideLabel, FeatureLabel topLabel, FeatureLabel bottomLabel)
        {
            slices = Math.Max(3, slices);
            stacks = Math.Max(1, stacks);
            Vec3 d = dir.GetNormalized();
            Vec3 u = d.Cross(Math.Abs(d.x) < 0.9 ? Vec3.AxisX : Vec3.AxisY).GetNormalized();
            Vec3 v = d.Cross(u);
            int rings = stacks + 1;
            IMesh* mesh = IMesh.Create(rings * slices + 2, 2 * stacks * slices + 2 * slices);
            for (int r = 0; r < rings; r++)
            {
                Vec3 centre = pos + d * (height * ((double)r / stacks - 0.5));
                for (int s = 0; s < slices; s++)
                {
                    double a = 2 * Math.PI * s / slices;
                    mesh->SetVertex(r * slices + s, centre + u * (radius * Math.Cos(a)) + v * (radius * Math.Sin(a)));
                }
            }
            int bottomCentre = rings * slices, topCentre = bottomCentre + 1;
            mesh->SetVertex(bottomCentre, pos - d * (height / 2.0));
            mesh->SetVertex(topCentre, pos + d * (height / 2.0));
            int t = 0;
            for (int r = 0; r < stacks; r++)
                for (int s = 0; s < slices; s++)
                {
                    int a = r * slices + s, b = r * slices + (s + 1) % slices;
                    int[] quad = { a, b, b + slices, a, b + slices, a + slices };
                    foreach (int corner in quad)
                        mesh->Triangles[t++] = corner;
                }
            for (int s = 0; s < slices; s++)
            {
                int[] caps = { bottomCentre, (s + 1) % slices, s, topCentre, stacks * slices + s, stacks * slices + (s + 1) % slices };
                foreach (int corner in caps)
                    mesh->Triangles[t++] = corner;
            }
            var cylinder = new ViewerObject();
            cylinder.SetMesh(mesh);
            scene.Viewer.Objects.Add(cylinder);
            cylinder.Viewer = scene.Viewer;
            cylinder.IsAddedToViewer = true;
            return cylinder;
        }

        /// <summary>
        /// Cuts the object's mesh to the box (world coordinates): keeps the triangles with all their
        /// corners in the box (with keepTrianglesCrossingTheBox, those with any corner in it) and the
        /// vertices they use.
        /// </summary>
        public static unsafe void CutMeshByBox(ViewerObject obj, OBox3 box, bool keepTrianglesCrossingTheBox)
        {
            DentalBase.IMesh* mesh = obj.GetMesh();
            if (mesh == null)
                return;
            Vec3[] world = obj.GetVerticesInWorld();
            var keep = new System.Collections.Generic.List<int>();
            for (int t = 0; t < mesh->TriangleCount; t++)
            {
                int inside = 0;
                for (int k = 0; k < 3; k++)
                    if (box.Contains(world[mesh->Triangles[3 * t + k]]))
                        inside++;
                if (keepTrianglesCrossingTheBox ? inside > 0 : inside == 3)
                    keep.Add(t);
            }
            var newIndex = new System.Collections.Generic.Dictionary<int, int>();
            foreach (int t in keep)
                for (int k = 0; k < 3; k++)
                    if (!newIndex.ContainsKey(mesh->Triangles[3 * t + k]))
                        newIndex[mesh->Triangles[3 * t + k]] = newIndex.Count;
            DentalBase.IMesh* cut = DentalBase.IMesh.Create(newIndex.Count, keep.Count);
            foreach (var entry in newIndex)
                cut->SetVertex(entry.Value, mesh->GetVertex(entry.Key));
            for (int i = 0; i < keep.Count; i++)
                for (int k = 0; k < 3; k++)
                    cut->Triangles[3 * i + k] = newIndex[mesh->Triangles[3 * keep[i] + k]];
            obj.SetMesh(cut);
        }

        /// <summary>
        /// How far the object's mesh reaches along the direction: the largest projection on it of the
        /// vertices in world coordinates, moved by the transformation; NaN without vertices.
        /// </summary>
        public static double GetMeshExtent(ViewerObject obj, Vec3 direction, Matrix4 transformation)
        {
            double extent = double.NaN;
            foreach (Vec3 v in obj.GetVerticesInWorld())
            {
                double d = transformation.Mult(v).Dot(direction);
                if (double.IsNaN(extent) || d > extent)
                    extent = d;
            }
            return extent;
        }

        /// <summary>Bakes the 2D texture into the object's vertex colours: no colours are kept per vertex here, so only the object's flags tell it.</summary>
        public static void SetVertexColorsFromTexture(ViewerObject obj, ITexture texture)
        {
        }
    }
}
