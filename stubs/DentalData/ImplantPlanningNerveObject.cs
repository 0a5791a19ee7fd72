// Stand-in for the CAD host's DentalData.ImplantPlanningNerveObject (a nerve canal of the implant planning); not the host's code.
namespace DentalData
{
    public class ImplantPlanningNerveObject : ImplantPlanningToothPart
    {
        public ImplantPlanningNerveObject(ToothPartType partType, Scene scene)
            : base(partType, scene)
        {
        }
    }
}
