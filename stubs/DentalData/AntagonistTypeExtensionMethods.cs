// Stand-in for the CAD host's DentalData.AntagonistTypeExtensionMethods; not the host's code.
namespace DentalData
{
    public static class AntagonistTypeExtensionMethods
    {
        /// <summary>
        /// Whether the antagonist is placed by an articulator transfer (face bow, transfer table or
        /// recorded articulator path); the conventional articulator counts apart, as its callers
        /// ask for it separately.
        /// </summary>
        public static bool IsArticulatorType(this AntagonistType type)
        {
            return type == AntagonistType.ArticulatorArticVisionFace
                || type == AntagonistType.ArticulatorArticVisionTransfer
                || type == AntagonistType.ArticulatorMovementPathData;
        }
    }
}
