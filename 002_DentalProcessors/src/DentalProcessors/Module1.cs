/*
 * Declares an empty mapping class and two internal crown-design and bite-splint service
 * implementations without members.
 */
using DentalServices;

namespace DentalProcessors
{
    internal class ServiceMapping
    {
        public ServiceMapping()
        {
        }
    }
}

internal sealed class InProcessCrownDesignService : ICrownDesignService
{
}

internal class InProcessBiteSplintService : IBiteSplintService
{
}
