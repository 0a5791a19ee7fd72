// Stand-in for the CAD host's DentalData.TemporaryOrBackgroundThreadScene (a scene that is not shown, to draw
// pictures in the background); not the host's code. It keeps its settings and draws nothing.
using System;
using System.Drawing;

namespace DentalData
{
    public class TemporaryOrBackgroundThreadScene : Scene, IDisposable
    {
        public bool IsInitialized { get; private set; }

        public void Initialize()
        {
            IsInitialized = true;
        }

        public Color BackColor { get; set; }

        public bool ShowAxesInOverlay { get; set; } = true;

        /// <summary>Takes every object out of the scene.</summary>
        public void Dispose()
        {
            ViewerObjects.Clear();
            IsInitialized = false;
        }
    }
}
