// Stand-in for the CAD host's DentalData.JawType; not the host's code.
// The sources name the same jaw in several spellings: those are aliases of one value. The static jaw
// of a dual-jaw case is the lower jaw, the moving jaw the upper (as the guide design steps read them).
namespace DentalData
{
    public enum JawType
    {
        None = 0, NONE = None, JAWTYPE_NONE = None,
        Upper = 1, UPPER = Upper, UpperJaw = Upper, UPPER_JAW = Upper, Maxilla = Upper, MaxillaryJaw = Upper, MaxillaOnly = Upper, JT_Upper = Upper,
        Lower = 2, LOWER = Lower, LowerJaw = Lower, LOWER_JAW = Lower, LOWERJAW = Lower, Mandible = Lower, Mandibular = Lower, MandibularJaw = Lower, MandibleOnly = Lower, JT_Lower = Lower,
        Both = 3, BOTH = Both, BothJaws = Both, BOTH_JAWS = Both, UpperAndLower = Both, UpperAndLowerJaw = Both, All = Both, FullMouth = Both,
        Static = Lower, STATIC = Static, StaticJaw = Static,
        Moving = Upper, MovingJaw = Moving, MOVING_JAW = Moving, Dynamic = Moving,
        LowerOrStaticJaw = 6,
        Master = 7,
        OPPOSING_JAW = 8,
        Edentulous = 9,
        PartUsedForGuideDesign = 10,
    }
}
