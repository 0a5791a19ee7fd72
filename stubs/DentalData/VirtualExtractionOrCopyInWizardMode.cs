// Stand-in for the CAD host's DentalData.VirtualExtractionOrCopyInWizardMode (how the wizard extracts or copies a tooth,
// kept as a number in the construction parameter of that name); not the host's code. Members: the names the sources use;
// a negative code marks a tooth missing from the scan.
namespace DentalData
{
    public enum VirtualExtractionOrCopyInWizardMode
    {
        NoVirtualExtraction = 0,
    }
}
