// Stand-in for the CAD host's 3D viewer (DentalBaseDotNet.Viewer); not the host's code.
// Keeps the objects shown in it; draws nothing.
using System.Collections.Generic;
using System;

namespace DentalBaseDotNet
{
    public class Viewer
    {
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

        /// <summary>How many redraws were asked for (nothing is drawn here).</summary>
        public int DrawRequests { get; private set; }

        /// <summary>Asks for a redraw once the current work is done.</summary>
        public void EnforceDrawLater()
        {
            DrawRequests++;
        }

        /// <summary>Whether a call must be posted to the viewer's thread: never, the caller's thread is it.</summary>
        public bool InvokeRequired => false;

        /// <summary>Runs the call (on the calling thread) and returns its result.</summary>
        public object BeginInvoke(Delegate method, object[] args)
        {
            return method.DynamicInvoke(args);
        }
    }
}
