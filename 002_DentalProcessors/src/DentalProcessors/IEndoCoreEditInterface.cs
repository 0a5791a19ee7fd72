/*
 * Edit contract for an endo core abutment top. It exposes the axis and related parts, and writes
 * construction parameters to the abutment object. It also backs up edit state and stores or
 * restores that state in a tooth part.
 */
using DentalBaseDotNet;
using DentalData;
using System.Runtime.InteropServices;

namespace DentalProcessors;

public interface IEndoCoreEditInterface
{
    Vec3 GetAxisO();

    int GetInterfaceTypeFlagsOnConstruction();

    ToothPart GetBottomPart();

    ToothPart GetPreparationOrMinThicknessPart();

    void ReInitialize(ToothPart reloadConstructionParametersFromThisAbutmentTop);

    /// <summary>
    /// Each bool parameter marked U1 crosses to native code as a single byte.
    /// </summary>
    void WriteAbutmentTopConstructionParamsFromToothToAbutmentObject([MarshalAs(UnmanagedType.U1)] bool dontUpdateVisualsNow, ConstructionParamCollection onlyChangeTheseParams);

    RetVal Backup_StoreData([MarshalAs(UnmanagedType.U1)] bool removeRedoStepsAfterCurrentBackupID);

    float RoundEdgeSphereRadiusBottom { get; set; }

    bool IsEditEnabled { get; set; }

    RetVal RestoreAbutmentEditInformationFromToothPart(ToothPart tp, [MarshalAs(UnmanagedType.U1)] bool dontUpdateVisualsNow);

    void UpdateAbutmentTopAxis();

    bool StoreAbutmentEditInformationInToothPart(DentalData.ToothPart tp);

    DentalData.ToothPart GetAsToothPart();
}
