// Stand-in for the CAD host's DentalData.ModuleAccessor (the state of the processor module the steps share); not the host's code.
namespace DentalData
{
    public static class ModuleAccessor
    {
        /// <summary>The module's state as the steps set and read it (0 until one sets it).</summary>
        public static int ProcessorState { get; set; }
    }
}
