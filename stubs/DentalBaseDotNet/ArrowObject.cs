// Stand-in for the CAD host's arrow shown in the viewer (DentalBaseDotNet.ArrowObject); not the host's code.
namespace DentalBaseDotNet
{
    public class ArrowObject : ViewerObject
    {
        public ArrowObject(Vec3 from, Vec3 to)
        {
            From = from;
            To = to;
            MatrixToWorld = Matrix4.Translation(from);
        }

        public Vec3 From { get; }

        public Vec3 To { get; }

        /// <summary>The shaft's radius as a share of the arrow's length.</summary>
        public double BodyRadiusToLengthRatio { get; set; }
    }
}
