// Stand-in for the CAD host's DentalData.TreatmentPlanOptions (which plans of a treatment plan case the interactive
// session shows); not the host's code. Unset (null) says nothing.
namespace DentalData
{
    public class TreatmentPlanOptions
    {
        public bool? InteractiveSessionIncludeOrthoPlans { get; set; }

        public bool? InteractiveSessionIncludeVirtualGingiva { get; set; }

        public bool? InteractiveSessionIncludeInitialSituation { get; set; }

        public bool? InteractiveSessionIncludeRestorations { get; set; }

        public bool? InteractiveSessionIncludeCrown { get; set; }

        public bool? InteractiveSessionIncludeVeneer { get; set; }
    }
}
