// Stand-in for the CAD host's DentalHelperLib.ImplantPlanningHelper (helpers of the implant
// planning views); not the host's code. No implant planning view is open here; the render effects
// are kept on the objects and nothing is drawn.
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography;
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib
{
    public static class ImplantPlanningHelper
    {
        /// <summary>The implant planning views that are open.</summary>
        public static List<ImplantPlanningView> OpenedImplantPlanningViews { get; } = new List<ImplantPlanningView>();

        /// <summary>Redraws the sleeves with their render effects: nothing is drawn here.</summary>
        public static void UpdateSleeveRenderEffects()
        {
        }

        /// <summary>Shows the object in a metal material of the given colour.</summary>
        public static void ApplyMetalMaterialColorRenderEffect(ViewerObject obj, Color color)
        {
            obj.SetRenderEffect("Metal");
            obj.SetColorDiffuseAndSpecular(color);
        }

        /// <summary>A checksum (MD5, hex) over the part's vertices and triangles in world coordinates.</summary>
        public static unsafe string GetChecksumOfMesh(ToothPart part)
        {
            DentalBase.IMesh* mesh = part.GetMesh();
            var data = new List<byte>();
            if (mesh != null)
            {
                for (int i = 0; i < mesh->VertexCount; i++)
                {
                    Vec3 v = part.MatrixToWorld.Mult(mesh->GetVertex(i));
                    data.AddRange(System.BitConverter.GetBytes(v.x));
                    data.AddRange(System.BitConverter.GetBytes(v.y));
                    data.AddRange(System.BitConverter.GetBytes(v.z));
                }
                for (int i = 0; i < mesh->TriangleCount * 3; i++)
                    data.AddRange(System.BitConverter.GetBytes(mesh->Triangles[i]));
            }
            using (MD5 md5 = MD5.Create())
                return System.BitConverter.ToString(md5.ComputeHash(data.ToArray())).Replace("-", "");
        }
    }
}
