/*
 * Feature points on a tooth: its centre, and two each of buccoocclusal cusps, linguoocclusal
 * cusps, antagonist cusp contacts and contact points. Also buccal, lingual and cervical points and
 * a control point.
 */
namespace JawModeling;

public enum FeaturePointType
{
    Undefined,
    ToothCenter,
    BuccoocclusalCusp1,
    BuccoocclusalCusp2,
    LinguoocclusalCusp1,
    LinguoocclusalCusp2,
    AntagonistCuspContact1,
    AntagonistCuspContact2,
    ContactPoint1,
    ContactPoint2,
    BuccalPoint,
    BuccocervicalPoint,
    LingualPoint,
    LinguocervicalPoint,
    ControlPoint
}
