// Stand-in for the CAD host's DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning
// (the implant planning settings); not the host's code. Plain properties with the default that
// their callers imply.
namespace DentalData
{
    public static partial class ImplantPlanning
    {
        public class ApplicationSettingsProviderImplantPlanning
        {
            public static ApplicationSettingsProviderImplantPlanning Instance { get; } = new ApplicationSettingsProviderImplantPlanning();

            public bool StartImplantPlanningInInspectionMode { get; set; }

            /// <summary>Changing a safety distance shows the safety distance objects.</summary>
            public bool ShowSafetyDistancesWhenChangingDistanceValue { get; set; } = true;
        }
    }
}
