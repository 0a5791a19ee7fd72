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

        /// <summary>Reads the colour under the mouse into the picking buffer; nothing is drawn here, so there is nothing to read.</summary>
        public void OGL_readPixelAtMousePos()
        {
        }

        /// <summary>Whether a call must be posted to the viewer's thread: never, the caller's thread is it.</summary>
        public bool InvokeRequired => false;

        /// <summary>Runs the call (on the calling thread) and returns its result.</summary>
        public object BeginInvoke(Delegate method, object[] args)
        {
            return method.DynamicInvoke(args);
        }

        /// <summary>Draws the viewer's objects now: nothing is drawn here.</summary>
        public void EnforceDrawNow()
        {
        }

        /// <summary>A text label at the position (drawn nowhere; it keeps what it shows).</summary>
        public TextObject AddTextMarker(Vec3 position, string text, double size, System.Drawing.Color color)
        {
            return new TextObject(position, text, size, color);
        }

        /// <summary>How many redraws were asked for (nothing is drawn here).</summary>
        public int DrawRequests { get; private set; }

        /// <summary>Asks for a redraw once the current work is done.</summary>
        public void EnforceDrawLater()
        {
            DrawRequests++;
        }
    
        public event System.Windows.Forms.KeyEventHandler OnViewerKeyDown;

        public event System.Windows.Forms.KeyEventHandler OnViewerKeyUp;

        public event System.Windows.Forms.MouseEventHandler MouseUp;

        public event EventHandler LostFocus;

        /// <summary>Raised while the user drags an object with the mouse (never here: there is no mouse).</summary>
        public event OnViewerFreeformMovementEventHandler OnViewerFreeformMovement;

        /// <summary>How the user may drag objects with the mouse now.</summary>
        public FreeformSettings FreeformSettings { get; set; }

        /// <summary>Whether the selected objects are drawn without their selection highlight.</summary>
        public bool VisualizeSelectedDisabled { get; set; }

        public void AddObject(ViewerObject obj)
        {
            if (!Objects.Contains(obj))
                Objects.Add(obj);
            obj.Viewer = this;
            obj.IsAddedToViewer = true;
        }

        /// <summary>Runs the method with the one argument on the viewer's thread: here at once.</summary>
        public object BeginInvoke(Delegate method, object arg)
        {
            return BeginInvoke(method, new[] { arg });
        }

        /// <summary>Adds a label at the tip of the arrow (nothing is drawn here).</summary>
        public ArrowTextObject AddArrowTextMarker(ArrowObject arrow, string text)
        {
            var label = new ArrowTextObject(arrow, text);
            AddObject(label);
            return label;
        }

        /// <summary>The point the view rotates about.</summary>
        public Vec3 RotationCenter { get; private set; }

        public void SetRotationCenter(Vec3 center, bool animated)
        {
            RotationCenter = center;
        }

        /// <summary>The point the view looks at.</summary>
        public Vec3 ViewCenter { get; set; }

        /// <summary>Zooms the view so that the box fills it: the view looks at the box's center.</summary>
        public void ZoomToBox(ABox3 box)
        {
            ViewCenter = box.Center;
        }

        /// <summary>The viewer that had the last mouse events; null while none had.</summary>
        public static Viewer ViewerWithLastMouseEvents { get; set; }

        /// <summary>The ray from the eye through the mouse position (world coordinates).</summary>
        public Ray MouseRay { get; set; }

        /// <summary>The objects under the mouse, nearest first, as UpdateObjectsUnderMouseCursor found them.</summary>
        public List<ObjectPartInfo> ObjectsUnderCursor { get; } = new List<ObjectPartInfo>();

        /// <summary>Finds the visible objects (all when asked) that the mouse ray hits, nearest first, leaving out those given.</summary>
        public void UpdateObjectsUnderMouseCursor(bool includeInvisible, ICollection<ViewerObject> ignore = null)
        {
            var hits = new List<KeyValuePair<double, ObjectPartInfo>>();
            foreach (ViewerObject obj in Objects)
            {
                if ((!includeInvisible && !obj.Visible) || (ignore != null && ignore.Contains(obj)))
                    continue;
                ObjectPartInfo hit = obj.findRayIntersection(MouseRay);
                if (hit != null)
                    hits.Add(new KeyValuePair<double, ObjectPartInfo>((hit.LocationGlobal - MouseRay.Origin).GetLength(), hit));
            }
            hits.Sort((a, b) => a.Key.CompareTo(b.Key));
            ObjectsUnderCursor.Clear();
            ObjectsUnderCursor.AddRange(hits.ConvertAll(h => h.Value));
        }

        /// <summary>Holds the viewer's drawing back while it lives; nothing is drawn here, so it only marks the time.</summary>
        public class SuppressDrawLock : IDisposable
        {
            public void Dispose()
            {
            }
        }

        /// <summary>A native viewer call the freeform step makes once when its type is first used (arguments "Hai", 44, "Wo"); it sets up nothing here.</summary>
        public static void _VTI1(string a, int b, string c)
        {
        }

        /// <summary>Writes the line to the viewer's log (the console here).</summary>
        public static void LogPrintf(string text)
        {
            Console.Error.WriteLine(text);
        }

        /// <summary>The scene the viewer shows (set by the scene).</summary>
        public DentalData.Scene Scene { get; set; }

        /// <summary>The objects of the scene the viewer shows (its own objects when it shows no scene).</summary>
        public List<ViewerObject> ViewerObjects => Scene != null ? Scene.ViewerObjects : Objects;

        /// <summary>Keeps the user from zooming while it lives; nothing is zoomed here.</summary>
        public class SuppressUserZoomLock : IDisposable
        {
            public void Dispose()
            {
            }
        }

        /// <summary>The customer's licence forbids writing output (the stand-in's licence forbids nothing of it).</summary>
        public static bool CustomerDisableOutputWriting { get; set; }

        /// <summary>The objects the camera was last zoomed to; nothing is drawn here.</summary>
        public List<ViewerObject> ZoomedToObjects { get; private set; } = new List<ViewerObject>();

        public void ZoomToObjects(List<ViewerObject> objects)
        {
            ZoomedToObjects = new List<ViewerObject>(objects);
        }

        /// <summary>Raised when the user releases the mouse over an object.</summary>
        public event OnMouseUpObjectEvent OnMouseUpObject;

        /// <summary>The user releases the mouse over the spot (raises OnMouseUpObject).</summary>
        public void MouseUpOnObject(ObjectPartInfo spot)
        {
            OnMouseUpObject?.Invoke(new ViewerMouseEventArgs(spot) { Button = System.Windows.Forms.MouseButtons.Left });
        }

        /// <summary>The user releases the key in the viewer (raises OnViewerKeyUp).</summary>
        public void KeyUp(System.Windows.Forms.Keys key)
        {
            OnViewerKeyUp?.Invoke(this, new System.Windows.Forms.KeyEventArgs(key));
        }

        /// <summary>Whether the viewer draws with shaders; null: not known (nothing is drawn here).</summary>
        public bool? HasShaderSupport { get; set; }

        /// <summary>The viewer's native side: the stand-in viewer is its own.</summary>
        public Viewer getViewerNative()
        {
            return this;
        }

        /// <summary>The mouse buttons that drag objects (free-forming).</summary>
        public ViewerMouseButtons FreeformButtons { get; set; }

        /// <summary>The user drags the object with the mouse: it is moved by the relative matrix (after its placement) and the move is reported (raises OnViewerFreeformMovement).</summary>
        public void FreeformMoveObject(ViewerObject vobj, Matrix4 relativeMatrix)
        {
            vobj.MatrixToWorld = vobj.MatrixToWorld * relativeMatrix;
            OnViewerFreeformMovement?.Invoke(vobj, relativeMatrix, null);
        }

        /// <summary>Raised when the mouse is pressed over an object.</summary>
        public event OnMouseDownObjectEvent OnMouseDownObject;

        /// <summary>Raised when the mouse moves over an object.</summary>
        public event OnMouseMoveOverObjectEvent OnMouseMoveOverObject;

        /// <summary>Raised before the viewer draws a frame (nothing is drawn here).</summary>
        public event OnBeginFrameEvent OnBeginFrame;

        /// <summary>Raised after the viewer drew a frame (nothing is drawn here).</summary>
        public event OnFinishedFrameEvent OnFinishedFrame;

        public event System.Windows.Forms.MouseEventHandler MouseMove;

        public event System.Windows.Forms.MouseEventHandler MouseDown;

        public event System.Windows.Forms.MouseEventHandler MouseDoubleClick;

        /// <summary>Whether the mouse moves the view now (instead of the objects).</summary>
        public bool IsMouseViewIsActivated { get; set; }

        /// <summary>Adds a sphere marker at the point to the viewer and gives it back.</summary>
        public SphereObject AddSphereMarker(Vec3 center, double radius, System.Drawing.Color color, bool animate)
        {
            var sphere = new SphereObject(Scene, center, radius, animate);
            sphere.SetColorDiffuseAndSpecular(color);
            AddObject(sphere);
            return sphere;
        }

        /// <summary>Adds an arrow marker from the one point to the other to the viewer and gives it back.</summary>
        public ArrowObject AddArrowMarker(Vec3 from, Vec3 to, System.Drawing.Color color)
        {
            var arrow = new ArrowObject(from, to);
            arrow.SetColorDiffuseAndSpecular(color);
            AddObject(arrow);
            return arrow;
        }

        /// <summary>Whether the next mouse release opens no context menu.</summary>
        public bool ContextMenuDisabledForNextMouseUpEvent { get; private set; }

        public void SetContextMenuDisabledForNextMouseUpEvent()
        {
            ContextMenuDisabledForNextMouseUpEvent = true;
        }

        /// <summary>Whether the viewer can show meshes kept in the licensed compressed format: not here.</summary>
        public static bool LCSDFASupported => false;

        /// <summary>The number of objects under the mouse cursor.</summary>
        public int ObjectsUnderCursorCount => ObjectsUnderCursor.Count;
}
}
