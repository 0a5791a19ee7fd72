// Stand-in for the CAD host's native module under the name NativeModule; not the host's code.
// A thin name: it hands on to Module1, the one class for the native module functions.
public static unsafe class NativeModule
{
    public static void SetNodeParent(void* node, void* parent)
    {
        Module1.SetNodeParent(node, parent);
    }

    public static bool DongleActivatorCheckSyncT(int moduleId, int flags)
    {
        return Module1.DongleActivatorCheckSyncT(moduleId, flags);
    }

    /// <summary>What a failed licence check calls: it reports the missing licence and returns.</summary>
    public static void ReportMissingLicense()
    {
        Module1.OnDongleCheckFailed();
    }

    public static solveren.threading.ProgressTracker* CreateProgressTracker(solveren.threading.Supervisor* supervisor)
    {
        return Module1.CreateProgressTracker(supervisor);
    }

    public static int SimplifyMesh(DentalBase.IMesh* mesh, float tolerance, int minimumTriangleCount, solveren.threading.IProgressTracker* tracker)
    {
        return Module1.SimplifyMesh(mesh, tolerance, minimumTriangleCount, tracker);
    }
}
