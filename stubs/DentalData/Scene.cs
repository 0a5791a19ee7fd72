// Stand-in for the CAD host's scene (DentalData.Scene): the case shown in the viewer and the
// objects added to it; not the host's code. Nothing is drawn.
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalData
{
    public class Scene
    {
        public Scene()
        {
            Jaw = new Jaw(this);
        }

        public Jaw Jaw { get; }

        public List<ViewerObject> ViewerObjects { get; } = new List<ViewerObject>();

        public void AddObject(ViewerObject obj)
        {
            if (!ViewerObjects.Contains(obj))
                ViewerObjects.Add(obj);
        }

        public void RemoveObject(ViewerObject obj)
        {
            ViewerObjects.Remove(obj);
        }

        /// <summary>Removes the object, and disposes it when asked to.</summary>
        public void RemoveObject(ViewerObject obj, bool dispose)
        {
            RemoveObject(obj);
            if (dispose)
                obj.Dispose();
        }

        /// <summary>The viewer that shows the scene.</summary>
        public Viewer Viewer { get; } = new Viewer();

        public Viewer getViewerNative()
        {
            return Viewer;
        }

        /// <summary>The objects under the mouse cursor, nearest first.</summary>
        public List<ObjectUnderCursor> ObjectsUnderCursor { get; } = new List<ObjectUnderCursor>();

        /// <summary>From world to screen coordinates.</summary>
        public Matrix4 ScreenMatrix { get; set; } = Matrix4.Identity;

        /// <summary>The mouse position on the screen.</summary>
        public System.Drawing.Point MousePosition { get; private set; }

        public void SetMousePositionDirectlyByRenderer(System.Drawing.Point position)
        {
            MousePosition = position;
        }

        public event System.Windows.Forms.MouseEventHandler MouseUp;

        public event System.Windows.Forms.KeyEventHandler OnViewerKeyDown;

        /// <summary>The views the user saved; the stand-in has none to move.</summary>
        public void CustomViewsTransformByMatrix(Matrix4 m)
        {
        }

        /// <summary>Draws the scene now: nothing is drawn here.</summary>
        public void EnforceDrawNow()
        {
        }
    }
}
