// Stand-in for the CAD host's DentalData.ImplantPlanningCollisionObject (a mesh the implant
// planning tests collisions with, e.g. a segmented jawbone); not the host's code.
namespace DentalData
{
    public class ImplantPlanningCollisionObject : ImplantPlanningToothPart
    {
        public ImplantPlanningCollisionObject(ToothPartType partType, Scene scene)
            : base(partType, scene)
        {
        }
    }
}
