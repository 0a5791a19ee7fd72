// Stand-in for the CAD host's arguments of a mouse event in the viewer (DentalBaseDotNet.ViewerMouseEventArgs); not the host's code.
using System.Windows.Forms;
namespace DentalBaseDotNet
{
    public class ViewerMouseEventArgs
    {
        public ViewerMouseEventArgs(MouseEventArgs mouseEventArgs)
        {
            MouseEventArgs = mouseEventArgs;
        }

        public MouseEventArgs MouseEventArgs { get; }

        /// <summary>The button of the event (of the mouse event it was made from, unless set).</summary>
        public MouseButtons Button
        {
            get { return m_Button ?? (MouseEventArgs == null ? MouseButtons.None : MouseEventArgs.Button); }
            set { m_Button = value; }
        }

        private MouseButtons? m_Button;

        /// <summary>The modifier keys held during the event.</summary>
        public Keys ModifierKeys { get; set; }

        /// <summary>The object under the mouse (that of the spot under it, unless set), or null.</summary>
        public ViewerObject ViewerObject
        {
            get { return m_ViewerObject ?? ObjectPartInfo?.ViewerObject; }
            set { m_ViewerObject = value; }
        }

        private ViewerObject m_ViewerObject;

        /// <summary>The spot on the object under the mouse, or null.</summary>
        public ObjectPartInfo ObjectPartInfo { get; set; }

        public ViewerMouseEventArgs(ObjectPartInfo objectPartInfo)
        {
            ObjectPartInfo = objectPartInfo;
        }
    }
}
