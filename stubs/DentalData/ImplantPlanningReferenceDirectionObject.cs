// Stand-in for the CAD host's DentalData.ImplantPlanningReferenceDirectionObject (a reference
// direction of the implant planning: a cylinder between two handles); not the host's code.
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalData
{
    public class ImplantPlanningReferenceDirectionObject : ImplantPlanningToothPart
    {
        /// <summary>A reference direction with a copy of the mesh (and the placement) of the object.</summary>
        public unsafe ImplantPlanningReferenceDirectionObject(ViewerObject mesh, Scene scene)
            : base(ToothPartType.ImplantPlanningSlicingPlane, scene)
        {
            SetMesh(DentalBase.IMesh.Copy(mesh.GetMesh()));
            MatrixToWorld = mesh.MatrixToWorld;
        }

        /// <summary>The start and end handle.</summary>
        public KeyValuePair<Vec3, Vec3> Handles { get; set; }

        public double radius;

        /// <summary>The axis lines shown along the direction.</summary>
        public List<CanvasObject> axis = new List<CanvasObject>();

        public string ReferenceDirectionName { get; set; }
    }
}
