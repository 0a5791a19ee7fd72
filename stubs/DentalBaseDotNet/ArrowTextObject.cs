// Stand-in for the CAD host's DentalBaseDotNet.ArrowTextObject (a label shown at the tip of an arrow in the
// viewer); not the host's code. Draws nothing.
namespace DentalBaseDotNet
{
    public class ArrowTextObject : ViewerObject
    {
        public ArrowTextObject(ArrowObject arrow, string text)
        {
            Arrow = arrow;
            Text = text;
        }

        public ArrowObject Arrow { get; }

        public string Text { get; }
    }
}
