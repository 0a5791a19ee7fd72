// Stand-in for the CAD host's DentalData.VirtualExtractionInWizardMode (how the wizard treats a tooth's virtual
// extraction, kept as a number in the construction parameter of that name); not the host's code.
// Members: the codes the sources test (3 to 7); 6 is the set-up routine tooth, as a caller notes.
namespace DentalData
{
    public enum VirtualExtractionInWizardMode
    {
        Setup = 3,
        WizardProvisional = 4,
        BiteSplint = 5,
        SetupRoutineTooth = 6,
        SpecialCaseNoProvisional = 7,

        /// <summary>No virtual extraction (a negative code marks a tooth missing from the scan).</summary>
        NoVirtualExtraction = 0,

        /// <summary>A tooth made by copy and paste (its number is named nowhere: a code of its own).</summary>
        CreatedByCopyAndPaste = 8,
    }
}
