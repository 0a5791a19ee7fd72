// Stand-in for the CAD host's DentalBaseDotNet.ViewerObjectChangeNumbers (the change counters of an
// object at one moment); not the host's code.
namespace DentalBaseDotNet
{
    public class ViewerObjectChangeNumbers
    {
        /// <summary>The object's change counters now: the numbers of its mesh's vertices and triangles and its placement.</summary>
        public ViewerObjectChangeNumbers(ViewerObject obj)
        {
            VertexCount = obj?.VertexCount ?? 0;
            TriangleCount = obj?.TriangleCount ?? 0;
            MatrixToWorld = obj?.MatrixToWorld ?? Matrix4.Identity;
        }

        public int VertexCount { get; }

        public int TriangleCount { get; }

        public Matrix4 MatrixToWorld { get; }

        /// <summary>Whether the object changed since the counters were taken (other counters now than then).</summary>
        public static bool operator !=(ViewerObjectChangeNumbers numbers, ViewerObject obj)
        {
            var now = new ViewerObjectChangeNumbers(obj);
            return numbers is null || numbers.VertexCount != now.VertexCount || numbers.TriangleCount != now.TriangleCount || numbers.MatrixToWorld != now.MatrixToWorld;
        }

        public static bool operator ==(ViewerObjectChangeNumbers numbers, ViewerObject obj) => !(numbers != obj);

        public override bool Equals(object obj) => ReferenceEquals(this, obj);

        public override int GetHashCode() => base.GetHashCode();
    }
}
