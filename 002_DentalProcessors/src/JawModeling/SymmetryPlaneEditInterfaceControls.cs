namespace JawModeling;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Making a symmetry plane editor and the look of its controls (kept for the viewer, which draws
/// nothing here).
/// </summary>
public partial class SymmetryPlaneEditInterface
{
    /// <summary>A plane editor in the scene's viewer, its disk of the given size; its native edit object is made here.</summary>
    public unsafe SymmetryPlaneEditInterface(DentalData.Scene scene, double diskDimensionX, double diskDimensionY)
    {
        Viewer = scene?.Viewer;
        var editObject = (DentalBase.JawModeling.SymmetryPlaneEditObject*)Marshal.AllocHGlobal(sizeof(DentalBase.JawModeling.SymmetryPlaneEditObject));
        *editObject = default(DentalBase.JawModeling.SymmetryPlaneEditObject);
        SetObject3D(editObject);
        Module1.awno(editObject, (float)diskDimensionX, (float)diskDimensionY);
    }

    /// <summary>The colours of the disk, rim, rotation circles, spheres and arrows.</summary>
    public ColorConfig Colors { get; set; }

    /// <summary>How far the rotation arrows sit from the rotation circles.</summary>
    public double RotationControlArrowOffset { get; set; }

    public double RotationControlSphereRadius { get; set; }

    public double RotationControlArrowSize { get; set; }
}
