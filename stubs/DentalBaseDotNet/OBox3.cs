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

        /// <summary>The box that holds nothing (no extent).</summary>
        public static OBox3 EmptyBox => new OBox3(Vec3.Zero, Vec3.Zero, Vec3.Zero, Vec3.Zero);

        /// <summary>The box's full size along its three axes.</summary>
        public Vec3 Extends => new Vec3(2 * HalfAxisX.Length, 2 * HalfAxisY.Length, 2 * HalfAxisZ.Length);

        /// <summary>An axis-aligned box as an oriented one.</summary>
        public static implicit operator OBox3(ABox3 box)
        {
            Vec3 half = box.Extends / 2.0;
            return new OBox3(box.Center, new Vec3(half.x, 0, 0), new Vec3(0, half.y, 0), new Vec3(0, 0, half.z));
        }
    }
}
