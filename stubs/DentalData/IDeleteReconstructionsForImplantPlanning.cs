// Stand-in for the CAD host's DentalData.IDeleteReconstructionsForImplantPlanning (marks the delete step of the
// implant planning); not the host's code. Nothing is called through it.
namespace DentalData
{
    public interface IDeleteReconstructionsForImplantPlanning
    {
    }
}
