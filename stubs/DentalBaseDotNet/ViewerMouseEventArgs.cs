// Stand-in for the CAD host's DentalBaseDotNet.ViewerMouseEventArgs (a mouse event over a viewer object); not the host's code.
namespace DentalBaseDotNet
{
    public class ViewerMouseEventArgs
    {
        public ViewerMouseEventArgs(ObjectPartInfo objectPartInfo)
        {
            ObjectPartInfo = objectPartInfo;
        }

        /// <summary>Where on which object the mouse is.</summary>
        public ObjectPartInfo ObjectPartInfo { get; }

        public ViewerObject ViewerObject => ObjectPartInfo?.ViewerObject;

        public System.Windows.Forms.MouseButtons Button { get; set; }
    }
}
