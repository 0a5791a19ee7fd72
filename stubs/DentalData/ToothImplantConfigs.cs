// Stand-in for the CAD host's implant configurations of a tooth (Tooth.ImplantConfigs: one configuration
// per role of the implant system); not the host's code.
namespace DentalData
{
    public class ToothImplantConfigs
    {
        /// <summary>The implant planned for the tooth in the implant planning, or null.</summary>
        public ImplantConfig ImplantForImplantPlanningConfig { get; set; }

        /// <summary>The stock abutment chosen for the tooth's implant, or null.</summary>
        public ImplantConfig StockAbutmentConfig { get; set; }

        /// <summary>The abutment's interface (titanium base) chosen for the tooth's implant, or null.</summary>
        public ImplantConfig AbutmentInterfaceConfig { get; set; }

        /// <summary>The abutment support (the titanium base loaded as the abutment's support) chosen for the tooth's implant, or null.</summary>
        public ImplantConfig AbutmentSupportConfig { get; set; }
    }
}
