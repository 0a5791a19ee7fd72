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

        /// <summary>The views the user saved; the stand-in has none to move.</summary>
        public void CustomViewsTransformByMatrix(Matrix4 m)
        {
        }

        /// <summary>Set when the freeforming is to ignore the viewer's events until the mouse is released.</summary>
        public bool FreeformIgnoreEventsUntilNextMouseUp { get; set; }

        public void FreeformSetIgnoreEventsUntilNextMouseUp()
        {
            FreeformIgnoreEventsUntilNextMouseUp = true;
        }
    }
}
