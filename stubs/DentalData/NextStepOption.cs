// Stand-in for the CAD host's choice of the next workflow step (DentalData.NextStepOption); not the host's code.
namespace DentalData
{
    public enum NextStepOption
    {
    }
}
