/*
 * Which connector size measures apply: area only, width and height only, or all three.
 */
namespace DentalProcessors;

public enum ConnectorSizeType
{
    AreaOnly,
    WidthAndHeightOnly,
    AreaAndWidthAndHeight
}
