/*
 * How teeth react to neighbours: not at all, avoiding collision, or sticking to them.
 */
namespace JawModelingHelper;

public enum NeighborsReactionType
{
    None,
    AvoidCollision,
    StickTo
}
