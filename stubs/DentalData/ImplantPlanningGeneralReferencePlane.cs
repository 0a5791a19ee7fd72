// Stand-in for the CAD host's DentalData.ImplantPlanningGeneralReferencePlane (a reference plane of
// the implant planning); not the host's code.
namespace DentalData
{
    public class ImplantPlanningGeneralReferencePlane : ImplantPlanningToothPart
    {
        public ImplantPlanningGeneralReferencePlane(Scene scene)
            : base(ToothPartType.ImplantPlanningSlicingPolyline, scene)
        {
        }
    }
}
