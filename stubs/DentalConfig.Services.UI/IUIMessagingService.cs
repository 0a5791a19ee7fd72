// Stand-in for the CAD host's messages to the user (DentalConfig.Services.UI.IUIMessagingService); not the host's code.
namespace DentalConfig.Services.UI
{
    public interface IUIMessagingService
    {
        /// <summary>Reports a condition that should not happen (to the developer's trace).</summary>
        void TraceAssert(string message);
    }
}
