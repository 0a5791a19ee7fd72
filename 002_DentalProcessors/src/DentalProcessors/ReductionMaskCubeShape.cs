using System.ComponentModel;
using DentalBase;
using DentalBaseDotNet;
using DentalConstruction;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// The reduction mask's native side: its edit object (outline, direction, bottom and top), the
    /// prism mesh built from it (in world coordinates) and its shape in the mask's own frame, whose
    /// Z axis is the reduction direction.
    /// </summary>
    public partial class ReductionMaskCube : INotifyPropertyChanged
    {
        /// <summary>The mask is the one selected for editing.</summary>
        public bool selected;

        /// <summary>The mask's handles can be used (mask editing is on).</summary>
        public bool active = true;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>A mask of the edit object, which it takes over (and frees when disposed).</summary>
        public unsafe ReductionMaskCube(Scene scene, GingivaMaskEditObject* maskEditObject, bool isUpperJaw)
            : base(ToothPartType.None, scene)
        {
            _scene = scene;
            _isUpperJaw = isUpperJaw;
            shapeobj = maskEditObject;
            arc = &maskEditObject->Arc;
            shape = new BasicEditInterface();
            UpdateMesh();
        }

        protected void raise_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(sender, e);
        }

        /// <summary>Valid: an outline of three or more corners that encloses an area, and a top above the bottom.</summary>
        public unsafe bool is_valid()
        {
            return !vanishes() && shapeobj->Depth > 0 && NativeMethods.GetOutlineArea(shapeobj) > 0;
        }

        private unsafe void ReleaseNative()
        {
            NativeMethods.DeleteGingivaMaskEditObject(shapeobj);
            shapeobj = null;
            arc = null;
        }

        /// <summary>
        /// Builds the mask's mesh: its outline, laid into the plane of the first corner, swept along
        /// the direction from bottom to top (sides and both caps); the shape gets the same mesh in the
        /// mask's frame.
        /// </summary>
        public unsafe void UpdateMesh()
        {
            if (shapeobj == null)
                return;
            update_arc();
            int n = shapeobj->Arc.PointCount;
            Vec3 d = shapeobj->Arc.Direction;
            Vec3 origin = n > 0 ? shapeobj->Arc.GetPoint(0) : Vec3.Zero;
            var triangles = new System.Collections.Generic.List<int>();
            if (n >= 3)
            {
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    triangles.AddRange(new[] { i, j, n + j, i, n + j, n + i });
                }
                for (int i = 1; i + 1 < n; i++)
                    triangles.AddRange(new[] { 0, i + 1, i, n, n + i, n + i + 1 });
            }
            IMesh* mesh = IMesh.Create(2 * n, triangles.Count / 3);
            for (int i = 0; i < n; i++)
            {
                Vec3 p = shapeobj->Arc.GetPoint(i);
                p = p - d * NativeMethods.GetHeight(shapeobj, p);
                mesh->SetVertex(i, p + d * shapeobj->Bottom);
                mesh->SetVertex(n + i, p + d * shapeobj->Top);
            }
            for (int i = 0; i < triangles.Count; i++)
                mesh->Triangles[i] = triangles[i];
            SetMesh(mesh);

            Vec3 u, v;
            NativeMethods.GetFrame(d, out u, out v);
            shape.MatrixToWorld = new Matrix4(u.x, v.x, d.x, origin.x, u.y, v.y, d.y, origin.y, u.z, v.z, d.z, origin.z, 0, 0, 0, 1);
            IMesh* local = IMesh.Copy(mesh);
            for (int i = 0; i < local->VertexCount; i++)
            {
                Vec3 w = local->GetVertex(i) - origin;
                local->SetVertex(i, new Vec3(w.Dot(u), w.Dot(v), w.Dot(d)));
            }
            shape.SetMesh(local);
        }
    }
}
