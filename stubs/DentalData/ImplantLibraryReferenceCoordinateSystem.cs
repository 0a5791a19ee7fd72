// Stand-in for the CAD host's DentalData.ImplantLibraryReferenceCoordinateSystem (a frame given by its z and y axes
// and its origin); not the host's code. The x axis is y x z (mirrored: z x y).
using DentalBaseDotNet;

namespace DentalData
{
    public class ImplantLibraryReferenceCoordinateSystem
    {
        public ImplantLibraryReferenceCoordinateSystem(Vec3 zAxis, Vec3 yAxis, Vec3 origin, bool mirrored)
        {
            AxisZ = zAxis.GetNormalized();
            AxisY = (yAxis - AxisZ * yAxis.Dot(AxisZ)).GetNormalized();
            AxisX = mirrored ? AxisZ.Cross(AxisY) : AxisY.Cross(AxisZ);
            Origin = origin;
        }

        public Vec3 AxisX { get; }

        public Vec3 AxisY { get; }

        public Vec3 AxisZ { get; }

        public Vec3 Origin { get; }

        /// <summary>The transformation that carries this frame onto the other (a point at coordinates in this frame goes to the same coordinates in the other).</summary>
        public Matrix4 GetTransformationTo(ImplantLibraryReferenceCoordinateSystem other)
        {
            return Matrix4.TransformationFromCoordinateSystem(AxisX, AxisY, AxisZ, Origin) * Matrix4.TransformationToCoordinateSystem(other.AxisX, other.AxisY, other.AxisZ, other.Origin);
        }
    }
}
