// Stand-in for the CAD host's 3D viewer (DentalBaseDotNet.Viewer); not the host's code. Draws nothing.
namespace DentalBaseDotNet
{
    public class Viewer
    {
        /// <summary>Draws the viewer's objects now: nothing is drawn here.</summary>
        public void EnforceDrawNow()
        {
        }
    }
}
