/*
 * How teeth react to the antagonist: not at all, avoiding or sticking, each optionally with back
 * correction.
 */
namespace JawModelingHelper;

public enum AntagonistReactionType
{
    None,
    AvoidCollision,
    StickTo,
    AvoidCollisionWithBackCorrection,
    StickToWithBackCorrection
}
