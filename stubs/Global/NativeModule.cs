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

    /// <summary>The shared three-state licence check (Module1's): 0 not asked yet, 1 refused (or asking), 2 granted.</summary>
    public static int DongleCheckState
    {
        get { return Module1.DongleCheckState; }
        set { Module1.DongleCheckState = value; }
    }

    /// <summary>What a failed licence check does: it reports the missing licence.</summary>
    public static void HandleMissingDongle()
    {
        Module1.OnDongleCheckFailed();
    }
}
