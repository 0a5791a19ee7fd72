/*
 * Tooth chain modes. Undefined is -1, so Scalable is 0, followed by the full denture layouts.
 */
namespace JawModelingHelper;

public enum TeethChainModeType
{
    Undefined = -1,
    Scalable,
    FullDenturePosteriorsInABlock,
    FullDenturePosteriorsInSeparateChains,
    FullDenturePosteriorsSynchronInSeparateChains,
    FullDentureSingleArchChain
}
