// Stand-in for the CAD host's DentalBaseDotNet.ObjectPartInfo (a location on a viewer object, e.g.
// where the user clicked); not the host's code.
namespace DentalBaseDotNet
{
    public class ObjectPartInfo
    {
        public ObjectPartInfo(ViewerObject viewerObject)
        {
            ViewerObject = viewerObject;
        }

        public ViewerObject ViewerObject { get; set; }

        /// <summary>The index of the vertex there; -1 when none.</summary>
        public int VertexID { get; set; } = -1;

        public Vertex Vertex { get; set; }

        /// <summary>A location on the object: whether it is valid, the point and the surface normal there (world coordinates), and the vertex and triangle there (-1: none).</summary>
        public ObjectPartInfo(ViewerObject viewerObject, bool valid, Vec3 locationGlobal, Vec3 normalGlobal, int vertexId, int triangleId)
            : this(viewerObject)
        {
            Valid = valid;
            LocationGlobal = locationGlobal;
            NormalGlobal = normalGlobal;
            VertexID = vertexId;
            TriangleID = triangleId;
        }

        public bool Valid { get; set; }

        /// <summary>The point (world coordinates); NaN when not known.</summary>
        public Vec3 LocationGlobal { get; set; } = Vec3.NaN;

        /// <summary>The surface normal there (world coordinates); NaN when not known.</summary>
        public Vec3 NormalGlobal { get; set; } = Vec3.NaN;

        /// <summary>The index of the triangle there; -1 when none.</summary>
        public int TriangleID { get; set; } = -1;

        /// <summary>The object (the host's other name for ViewerObject).</summary>
        public ViewerObject obj => ViewerObject;

        private Ray? m_RayGlobal;

        /// <summary>The ray (world coordinates) that found the location, when it was found by one; a default ray otherwise.</summary>
        public Ray RayGlobal
        {
            get => m_RayGlobal ?? default(Ray);
            set => m_RayGlobal = value;
        }

        /// <summary>The distance from the ray's origin to the location, when the ray is known; float.MaxValue otherwise (no limit).</summary>
        public double DistanceToRayOriginIfApplicable => m_RayGlobal.HasValue && !LocationGlobal.isNaN_Or_Infinity ? m_RayGlobal.Value.Origin.distanceTo(LocationGlobal) : float.MaxValue;
    }
}
