// Stand-in for the CAD host's DentalData.SurgicalGuide.SurgicalGuideConfiguration (a tooth's sleeve, kit and drill protocol); not the host's code.
namespace DentalData.SurgicalGuide
{
    public class SurgicalGuideConfiguration
    {
        public Sleeve Sleeve { get; set; }

        public Kit SurgicalKitData { get; set; }

        public DrillProtocol DrillProtocol { get; set; }

        /// <summary>A new configuration holding the same sleeve, kit and protocol.</summary>
        public SurgicalGuideConfiguration CloneShallow()
        {
            return (SurgicalGuideConfiguration)MemberwiseClone();
        }
    }
}
