// Stand-in for the CAD host's DentalData.IRemoveIntersectionsBetweenJawScanData_Result (the result of removing intersections between the jaw scans); not the host's code.
namespace DentalData
{
    public interface IRemoveIntersectionsBetweenJawScanData_Result
    {
    }
}
