// Stand-in for the CAD host's DentalData.ImplantPlanning.PlanningImplant (a planned implant); not the host's code.
namespace DentalData
{
    public static partial class ImplantPlanning
    {
        public class PlanningImplant : ImplantPlanningToothPart
        {
            public PlanningImplant(Scene scene)
                : base(ToothPartType.Implant, scene)
            {
            }

            /// <summary>The zone around the implant that other parts must keep clear of, or null.</summary>
            public ImplantPlanningToothPart SafetyDistanceObject { get; set; }

            /// <summary>Set once the output data (the top construction) was made for the implant.</summary>
            public bool IsOutputDataGeneratedForMe { get; set; }

            /// <summary>Set once the surgical guide output was made for the implant.</summary>
            public bool IsSurgicalGuideOutputDataGeneratedForMe { get; set; }
        }
    }
}
