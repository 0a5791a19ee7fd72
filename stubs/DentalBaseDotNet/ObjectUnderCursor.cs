// Stand-in for the CAD host's entry of the objects under the mouse cursor (DentalBaseDotNet.ObjectUnderCursor); not the host's code.
namespace DentalBaseDotNet
{
    public class ObjectUnderCursor
    {
        public ObjectUnderCursor(ViewerObject obj)
        {
            this.obj = obj;
        }

        public ViewerObject obj;
    }
}
