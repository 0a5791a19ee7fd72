// Stand-in for the CAD host's DentalProcessors.Models.Interface.Services.IProcessorApplicableCheckerService (asks
// whether steps are applicable); not the host's code.
namespace DentalProcessors.Models.Interface.Services
{
    public interface IProcessorApplicableCheckerService
    {
    }
}
