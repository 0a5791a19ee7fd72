namespace DentalProcessors;

/// <summary>
/// Releasing the native information of the intersection removal.
/// </summary>
public partial class RemoveIntersectionsBetweenJawScanData_Result
{
    /// <summary>
    /// Frees the native information and leaves none behind; touches no managed object, as the
    /// finalizer path calls it too.
    /// </summary>
    private unsafe void FreeResources()
    {
        if (m_pInfo == null)
            return;
        DentalArticulator.RemoveIntersectionsBetweenJawScanData_Info* info = m_pInfo;
        m_pInfo = null;
        Module1.delete(info, (ulong)sizeof(DentalArticulator.RemoveIntersectionsBetweenJawScanData_Info));
    }
}
