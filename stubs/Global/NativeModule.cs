// Stand-in for the CAD host's native module under the name NativeModule; not the host's code.
// A thin name: its functions hand on to Module1, the one class for the native module functions; its licence latch
// (DongleCheckState, the model alignment's) is its own.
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

    /// <summary>The model alignment step's three-state licence check: 0 not asked yet, 1 refused (or asking), 2 granted.</summary>
    public static int DongleCheckState;

    /// <summary>What a failed licence check does: it reports the missing licence.</summary>
    public static void HandleMissingDongle()
    {
        Module1.OnDongleCheckFailed();
    }

    /// <summary>operator new: a zeroed native block of the size.</summary>
    public static void* OperatorNew(ulong size)
    {
        return Module1.@new(size);
    }

    /// <summary>operator delete with the object's size.</summary>
    public static void OperatorDelete(void* ptr, ulong size)
    {
        Module1.delete(ptr, size);
    }

    public static DentalData.ToothChainConstrainer* ConstructToothChainConstrainer(DentalData.ToothChainConstrainer* constrainer, int pointCount)
    {
        return Module1.ConstructToothChainConstrainer(constrainer, pointCount);
    }

    public static void DestroyToothChainConstrainer(DentalData.ToothChainConstrainer* constrainer)
    {
        Module1.DestroyToothChainConstrainer(constrainer);
    }

    public static void SetConstrainerMask(DentalData.ToothChainConstrainer* constrainer, uint mask)
    {
        Module1.SetConstrainerMask(constrainer, mask);
    }

    public static void SetConstrainerFirstWeight(DentalData.ToothChainConstrainer* constrainer, float weight, uint mask)
    {
        Module1.SetConstrainerFirstWeight(constrainer, weight, mask);
    }

    public static void SetConstrainerSecondWeight(DentalData.ToothChainConstrainer* constrainer, float weight, uint mask)
    {
        Module1.SetConstrainerSecondWeight(constrainer, weight, mask);
    }

    public static DentalBaseDotNet.RetVal SolveConstrainer(DentalData.ToothChainConstrainer* constrainer, DentalBase.PointArray* limits, DentalBase.PointArray* results, float* scaleFactors)
    {
        return Module1.SolveConstrainer(constrainer, limits, results, scaleFactors);
    }

    public static DentalBase.LaplacianMeshProcessor* CreateLaplacianMeshProcessor()
    {
        return Module1.CreateLaplacianMeshProcessor();
    }

    public static DentalBase.IMesh* CreateMesh()
    {
        return Module1.CreateMesh();
    }

    public static void InitializePlaneMesh(DentalBase.IMesh* mesh, float size, int divisionsX, int divisionsY, float z)
    {
        Module1.InitializePlaneMesh(mesh, size, divisionsX, divisionsY, z);
    }
}
