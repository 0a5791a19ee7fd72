using DentalBase;

namespace DentalConstruction
{
    public static unsafe partial class NativeMethods
    {
        /// <summary>The licence check under this name: it hands on to Module1 (no flags: 0).</summary>
        public static bool DongleActivatorCheckSyncT(int moduleId, int? flags)
        {
            return Module1.DongleActivatorCheckSyncT(moduleId, flags ?? 0);
        }

        /// <summary>Cuts holes of the radius into the splint where the bottom touches it. The stand-in keeps the splint as it is (no contact is computed).</summary>
        public static void ApplyContactPointHoles(IMesh* splint, IMesh* bottom, float radius)
        {
        }
    }
}
