/*
 * Chain modes: chain, tube, or single interaction, after Undefined.
 */
namespace JawModeling;

public enum ChainModeType
{
    Undefined,
    ChainMode,
    TubeMode,
    SingleInteractionMode
}
