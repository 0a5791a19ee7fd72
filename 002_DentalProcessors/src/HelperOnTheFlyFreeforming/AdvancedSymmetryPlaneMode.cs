namespace HelperOnTheFlyFreeforming
{
    /// <summary>How the symmetry planes are laid: none, one per jaw, or one for a single jaw.</summary>
    public enum AdvancedSymmetryPlaneMode
    {
        ASPM_None,
        None = ASPM_None,
        ASPM_BothJawsEachOneWithIndependantUpAndDownVector,
        ASPM_SingleJawWithIndependantUpAndDownVector,
        ASPM_SingleJawWithCombinedUpAndDownVector
    }
}
