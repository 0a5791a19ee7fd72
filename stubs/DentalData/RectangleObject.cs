// Stand-in for the CAD host's DentalData.RectangleObject (a rectangle shown in the viewer, e.g. a plane of
// the model builder); not the host's code. Draws nothing; it keeps its centre and half edges.
using DentalBaseDotNet;

namespace DentalData
{
    public class RectangleObject : ViewerObject
    {
        /// <summary>A rectangle around the centre with the two half edges.</summary>
        public RectangleObject(Scene scene, Vec3 center, Vec3 halfEdgeX, Vec3 halfEdgeY)
        {
            Scene = scene;
            Center = center;
            HalfEdgeX = halfEdgeX;
            HalfEdgeY = halfEdgeY;
        }

        public Scene Scene { get; }

        public Vec3 Center { get; private set; }

        public Vec3 HalfEdgeX { get; private set; }

        public Vec3 HalfEdgeY { get; private set; }

        /// <summary>Drawn with a stipple pattern for transparency.</summary>
        public bool StippleTransparency { get; set; }

        /// <summary>The plane of the rectangle (in world coordinates), its normal the right-handed one of its edges.</summary>
        public CPlane GetPlane()
        {
            return new CPlane(MatrixToWorld.MultDirMatrix(HalfEdgeX.Cross(HalfEdgeY)).GetNormalized(), MatrixToWorld.Mult(Center));
        }

        /// <summary>A rectangle in the viewer around the centre with the two half edges.</summary>
        public RectangleObject(Viewer viewer, Vec3 center, Vec3 halfEdgeX, Vec3 halfEdgeY)
            : this(viewer?.Scene, center, halfEdgeX, halfEdgeY)
        {
            Viewer = viewer;
        }

        /// <summary>Whether the rectangle is drawn as the disc inside it (drawing only).</summary>
        public bool DrawAsDisc { get; set; }

        /// <summary>Moves the rectangle to the centre with the two half edges.</summary>
        public void Set(Vec3 center, Vec3 halfEdgeX, Vec3 halfEdgeY)
        {
            Center = center;
            HalfEdgeX = halfEdgeX;
            HalfEdgeY = halfEdgeY;
        }
    }
}
