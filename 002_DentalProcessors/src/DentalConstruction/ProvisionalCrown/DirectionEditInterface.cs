namespace DentalConstruction.ProvisionalCrown;

using DentalBaseDotNet;

/// <summary>
/// The control with which the user turns a direction in the viewer (the pontic bottom's).
/// </summary>
public class DirectionEditInterface : BasicEditInterface
{
}
