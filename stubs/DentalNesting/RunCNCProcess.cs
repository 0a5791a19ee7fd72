// Stand-in for the CAD host's DentalNesting.RunCNCProcess (hands nested blanks to the milling machine's CAM);
// not the host's code. No machine is connected here.
namespace DentalNesting
{
    public static class RunCNCProcess
    {
        public static bool IsInitialized { get; private set; }

        public static void InitStatic()
        {
            IsInitialized = true;
        }
    }
}
