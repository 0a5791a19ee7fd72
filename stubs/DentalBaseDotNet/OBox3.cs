// Stand-in for the CAD host's oriented box (DentalBaseDotNet.OBox3); not the host's code.
namespace DentalBaseDotNet
{
    public class OBox3
    {
        /// <summary>A box at center with its three half axes.</summary>
        public OBox3(Vec3 center, Vec3 halfAxisX, Vec3 halfAxisY, Vec3 halfAxisZ)
        {
            Center = center;
            HalfAxisX = halfAxisX;
            HalfAxisY = halfAxisY;
            HalfAxisZ = halfAxisZ;
        }

        public Vec3 Center { get; }

        public Vec3 HalfAxisX { get; }

        public Vec3 HalfAxisY { get; }

        public Vec3 HalfAxisZ { get; }

        /// <summary>The half axis by number: 0 x, 1 y, 2 z.</summary>
        public Vec3 GetAxis(int index)
        {
            return index == 0 ? HalfAxisX : index == 1 ? HalfAxisY : HalfAxisZ;
        }
    }
}
