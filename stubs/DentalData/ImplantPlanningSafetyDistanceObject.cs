// Stand-in for the CAD host's DentalData.ImplantPlanningSafetyDistanceObject (the zone around a planned
// implant or pin that other parts must keep clear of); not the host's code.
namespace DentalData
{
    public class ImplantPlanningSafetyDistanceObject : ImplantPlanningToothPart
    {
        public ImplantPlanningSafetyDistanceObject(ToothPartType partType, Scene scene)
            : base(partType, scene)
        {
        }
    }
}
