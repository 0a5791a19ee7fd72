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
    }
}
