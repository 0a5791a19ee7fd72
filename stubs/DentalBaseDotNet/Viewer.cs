// Stand-in for the CAD host's 3D viewer (DentalBaseDotNet.Viewer) as the objects reach it; not the
// host's code. Nothing is drawn; calls are run on the calling thread, which is the viewer's here.
using System;
using System.Collections.Generic;

namespace DentalBaseDotNet
{
    public class Viewer
    {
        /// <summary>Whether a call must be posted to the viewer's thread: never, the caller's thread is it.</summary>
        public bool InvokeRequired => false;

        /// <summary>Runs the call (on the calling thread) and returns its result.</summary>
        public object BeginInvoke(Delegate method, object[] args)
        {
            return method.DynamicInvoke(args);
        }

        public List<ViewerObject> Objects { get; } = new List<ViewerObject>();

        /// <summary>Takes the object out of the viewer, and disposes it when asked to.</summary>
        public void RemoveObject(ViewerObject obj, bool dispose)
        {
            Objects.Remove(obj);
            obj.Viewer = null;
            obj.IsAddedToViewer = false;
            if (dispose)
                obj.Dispose();
        }

        /// <summary>A text label at the position (drawn nowhere; it keeps what it shows).</summary>
        public TextObject AddTextMarker(Vec3 position, string text, double size, System.Drawing.Color color)
        {
            return new TextObject(position, text, size, color);
        }

        /// <summary>Reads the colour under the mouse into the picking buffer; nothing is drawn here, so there is nothing to read.</summary>
        public void OGL_readPixelAtMousePos()
        {
        }

        /// <summary>Draws the viewer's objects now: nothing is drawn here.</summary>
        public void EnforceDrawNow()
        {
        }

        /// <summary>How many redraws were asked for (nothing is drawn here).</summary>
        public int DrawRequests { get; private set; }

        /// <summary>Asks for a redraw once the current work is done.</summary>
        public void EnforceDrawLater()
        {
            DrawRequests++;
        }
    }
}
