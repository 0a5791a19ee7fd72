// Stand-in for the CAD host's DentalHelperLib.ApplicationModule (the licence modules of the application's steps); not the host's code.
namespace DentalHelperLib
{
    public static class ApplicationModule
    {
        /// <summary>The virtual preparation: the module the virtual preparation margin step names (43).</summary>
        public const uint VirtualPreparation = 43;
    }
}
