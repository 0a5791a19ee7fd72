/*
 * Which side a feature tooth part is bound to: none, left, or right.
 */
namespace JawModeling;

public enum FeatureToothPartBoundSide
{
    None,
    Left,
    Right
}
