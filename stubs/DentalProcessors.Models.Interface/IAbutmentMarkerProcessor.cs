// Stand-in for the CAD host's interface of the scan-abutment marker step (DentalProcessors.Models.Interface.IAbutmentMarkerProcessor); not the host's code.
namespace DentalProcessors.Models.Interface
{
    public interface IAbutmentMarkerProcessor
    {
    }
}
