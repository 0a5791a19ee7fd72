// Stand-in for the CAD host's DentalHelperLib.ModuleType (the licence modules by name); not the host's code.
// The number is the module's id in the licence, as the processors' other texts give it.
namespace DentalHelperLib
{
    public enum ModuleType
    {
        _3dPrintNesting = 3,
    }
}
