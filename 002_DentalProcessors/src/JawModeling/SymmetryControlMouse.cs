using System.Windows.Forms;
using DentalBaseDotNet;

namespace JawModeling
{
    public partial class SymmetryControl
    {
        /// <summary>The mouse press on the symmetry centre as the viewer object reports it (sender, hit point): handled as a left-button press on the object.</summary>
        private void _mouseDownSymmetryControlEvent(object sender, OnMouseDownObjectArgs e)
        {
            _mouseDownSymmetryControlEvent(new ViewerMouseEventArgs(new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)) { ViewerObject = sender as ViewerObject });
        }
    }
}
