// Stand-in for the CAD host's DentalGUIHelper.MouseHelper (the state of the mouse buttons); not the host's code.
// There is no mouse here unless the host (or a test) says which buttons are pressed.
using System.Windows.Forms;

namespace DentalGUIHelper
{
    public static class MouseHelper
    {
        /// <summary>The buttons pressed now (none unless set).</summary>
        public static MouseButtons PressedButtons { get; set; } = MouseButtons.None;

        /// <summary>Whether the button is pressed and no other is.</summary>
        public static bool IsMouseButtonPressedExclusively(MouseButtons button)
        {
            return PressedButtons == button;
        }
    }
}
