/*
 * The trim of a tooth's bracket (its plan device, else its bracket): the triangles whose centre lies
 * inside the tooth's model (the antagonist-delta tooth model the brackets are placed on) are taken
 * off, so the bracket's pad ends at the tooth surface.
 */
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class OrthoBracketProcessor
    {
        private static void TrimToTooth(Tooth t)
        {
            ToothPart part = t[ToothPartType.OrthoPlanDevice] ?? t[ToothPartType.OrthoBracket];
            ToothPart model = t[ToothPartType.ToothModelAntagonistDelta];
            if (part == null || model == null || part.TriangleCount == 0 || model.TriangleCount == 0)
                return;
            KeepTrianglesOutside(part, model, t.AxisOcclusal.isNaN_Or_Infinity ? Vec3.AxisZ : t.AxisOcclusal);
            part.Refresh(true, false, true, false);
        }
    }
}
