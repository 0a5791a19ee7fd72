// Stand-in for the CAD host's DentalData.SurgicalGuide.DrillProtocol (the drill sequence of a kit for an implant); not the host's code.
namespace DentalData.SurgicalGuide
{
    public class DrillProtocol
    {
        /// <summary>The tooth the protocol is chosen for.</summary>
        public DentalData.Tooth Tooth { get; set; }

        /// <summary>Takes the protocol off its tooth (the tooth's configuration no longer holds it).</summary>
        public void RemoveFromTooth()
        {
            if (Tooth?.SurgicalGuideConfiguration != null && Tooth.SurgicalGuideConfiguration.DrillProtocol == this)
                Tooth.SurgicalGuideConfiguration.DrillProtocol = null;
            Tooth = null;
        }
    }
}
