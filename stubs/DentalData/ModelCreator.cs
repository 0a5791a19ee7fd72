// Stand-in for the CAD host's DentalData.ModelCreator (the state of the model creator mode); not the host's code.
namespace DentalData
{
    public static class ModelCreator
    {
        /// <summary>Set while the model creator asks to freeform mock-up teeth only; not set here.</summary>
        public static bool ModelCreatorModeInterceptFreeformRequested { get; set; }
    }
}
