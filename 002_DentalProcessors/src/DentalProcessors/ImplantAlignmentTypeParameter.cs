/*
 * Pivot choice for implant alignment, implant centre or reference point, with Undefined at 0.
 */
namespace DentalProcessors;

public enum ImplantAlignmentTypeParameter
{
    Undefined,
    PivotPointImplantCenter,
    PivotPointIsReferencePoint
}
