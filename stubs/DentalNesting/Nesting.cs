// Stand-in for the CAD host's DentalNesting.Nesting (the nesting engine: places parts into material blocks);
// not the host's code.
using System;

namespace DentalNesting
{
    public class Nesting : IDisposable
    {
        public static bool IsInitialized { get; private set; }

        public static bool BlankLibraryAndMachineDescriptorsInitialized { get; private set; }

        public static void InitStatic()
        {
            IsInitialized = true;
        }

        public static void InitBlankLibraryAndMachineDescriptors()
        {
            BlankLibraryAndMachineDescriptorsInitialized = true;
        }

        public void Dispose()
        {
        }
    }
}
