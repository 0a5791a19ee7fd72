// Stand-in for the CAD host's native module functions (the global Module1); not the host's code.
// Native objects live in memory from Marshal.AllocHGlobal, so deleting frees that memory.
using System;
using System.Runtime.InteropServices;

public static unsafe class Module1
{
    /// <summary>operator delete with the object's size.</summary>
    public static void delete(void* ptr, ulong size)
    {
        if (ptr != null)
            Marshal.FreeHGlobal((IntPtr)ptr);
    }

    /// <summary>Releases the object a reference holder points at and clears the holder.</summary>
    public static void anhz(DentalHelperCPP.ReferenceBase* holder)
    {
        if (holder == null || holder->Reference == null)
            return;
        Marshal.FreeHGlobal((IntPtr)holder->Reference);
        holder->Reference = null;
    }

    /// <summary>Frees a native string made by the string marshalling.</summary>
    public static void aumz(sbyte* str)
    {
        if (str != null)
            Marshal.FreeHGlobal((IntPtr)str);
    }

    /// <summary>
    /// Links a scene-graph node to its parent. The stand-in keeps the parent pointer in the node's
    /// second eight bytes (the node's native layout is not known here); a null node is ignored.
    /// </summary>
    public static void SetNodeParent(void* node, void* parent)
    {
        if (node != null)
            *(void**)((byte*)node + 8) = parent;
    }

    /// <summary>The licence question for a module: handed on to DongleChecks, which refuses.</summary>
    public static bool DongleActivatorCheckSyncT(int moduleId, int flags)
    {
        return DentalHelperLib.DongleChecks.DongleActivatorCheckSyncT(moduleId, flags);
    }

    /// <summary>What a failed licence check calls: it reports the missing licence and returns.</summary>
    public static void OnDongleCheckFailed()
    {
        DentalHelperLib.DongleChecks.ReportMissingLicense(0);
    }

    // The three-state licence checks that processors keep here: 0 not asked yet, 1 being asked
    // (or refused), 2 granted.
    public static int DongleCheckState;

    public static int ApplicableTeethDongleCheckState;

    public static int ApplicableTeethLicenseCheckState;

    public static int ForbiddenPartsDongleCheckState;

    public static int ForbiddenPartsLicenseCheckState;

    // The licence check state of the dynamic occlusions (0 not asked yet, 1 being asked or refused, 2 granted).
    public static int sny;

    /// <summary>What a failed licence check calls (the native module's own name): it reports the missing licence and returns.</summary>
    public static void auog()
    {
        OnDongleCheckFailed();
    }

    /// <summary>
    /// The file of the bite decoration (the bite registration's contact areas) of the lower or upper
    /// jaw, or null when the case has none: the host keeps it beside the case; nothing here has one.
    /// </summary>
    public static string GetBiteDecorationFileName(bool lower)
    {
        return null;
    }

    // Three-state licence checks of single processors under the native module's own names: 0 not
    // asked yet, 1 being asked (or refused), 2 granted.
    public static int rkv;

    /// <summary>Switches a symmetry plane's edit object on or off; a null object is ignored.</summary>
    public static void awnp(DentalBase.JawModeling.SymmetryPlaneEditObject* editObject, bool enabled)
    {
        if (editObject != null)
            editObject->Enabled = enabled;
    }

    /// <summary>Sets the size of a symmetry plane's disk; a null object is ignored.</summary>
    public static void awno(DentalBase.JawModeling.SymmetryPlaneEditObject* editObject, float x, float y)
    {
        if (editObject == null)
            return;
        editObject->DiskDimensionX = x;
        editObject->DiskDimensionY = y;
    }

    /// <summary>Sets the opacity of a symmetry plane's occluded controls; a null object is ignored.</summary>
    public static void awnn(DentalBase.JawModeling.SymmetryPlaneEditObject* editObject, float opacity)
    {
        if (editObject != null)
            editObject->OccludedControlsOpacity = opacity;
    }

    public static int wxy;

    public static bool DongleActivatorCheckSyncT(int moduleId, long flags)
    {
        return DongleActivatorCheckSyncT(moduleId, (int)flags);
    }

    // The three-state licence checks of the bone reduction and reference object steps (0 not
    // asked yet, 1 being asked or refused, 2 granted).
    public static int BoneReductionLicenseCheckState;

    public static int ReferenceObjectsLicenseCheckState;

    /// <summary>What a failed licence check calls: it reports the missing licence and returns.</summary>
    public static void ReportMissingLicense()
    {
        OnDongleCheckFailed();
    }
}
