/*
 * Declares an empty ServiceMapping class, plus two global-namespace partial classes implementing
 * service interfaces.
 */
namespace DentalProcessors
{
    class ServiceMapping
    {

    }
}

partial class InProcessBiteSplintService : DentalServices.IBiteSplintService
{

}

sealed partial class InProcessCrownDesignService : DentalServices.ICrownDesignService
{

}
