/*
 * Event payload class holding one public field, the new registration state.
 */
namespace DentalProcessors
{
    public class RegistrationStateChangedArguments
    {
        public RegisterDicomProcessorState NewRegistrationState;
    }
}
