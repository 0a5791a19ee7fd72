/*
 * Holds the flags that configure sleeve and implant editing, including which measurements to show.
 */
namespace DentalProcessors;

/// <summary>
/// Being a struct, each copy holds its own flag values.
/// </summary>
public struct SurgicalGuideSleeveEditInterfaceSettings
{
    public bool SleeveMoveableElseImplant { get; set; }

    public bool IsPositionChangeAllowed { get; set; }

    public bool OpenActive { get; set; }

    public bool DisableRotationWhenImplantAndSleeveHaveMarker { get; set; }

    public bool ShowMeasurements { get; set; }

    public bool AlwaysShowImplantConnectionMeasurementIfApplicable { get; set; }

    public bool ShowDistanceBetweenImplantConnectionAndDrillStopElseBoneLevel { get; set; }
}
