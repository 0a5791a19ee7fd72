// Stand-in for the CAD host's DentalData.AnchorPin (an anchor pin of a surgical guide); not the host's code.
namespace DentalData
{
    public class AnchorPin : ImplantPlanningToothPart
    {
        public AnchorPin(Scene scene)
            : base(ToothPartType.AnchorPin, scene)
        {
        }

        /// <summary>The zone around the pin that other parts must keep clear of, or null.</summary>
        public ImplantPlanningToothPart SafetyDistanceObject { get; set; }

        /// <summary>The pin is the one the user works on.</summary>
        public bool IsFocused { get; set; }
    }
}
