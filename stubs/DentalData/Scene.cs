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
            Viewer.Scene = this;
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

        /// <summary>A sphere marker (an octahedron of the radius about the center), added to the scene.</summary>
        public unsafe ViewerObject AddSphereMarker(Vec3 center, double radius, System.Drawing.Color color, bool highlighted = false)
        {
            var marker = new ViewerObject { ColorDiffuse = color };
            DentalBase.IMesh* mesh = DentalBase.IMesh.Create(6, 8);
            Vec3[] corners = { Vec3.AxisX, -Vec3.AxisX, Vec3.AxisY, -Vec3.AxisY, Vec3.AxisZ, -Vec3.AxisZ };
            for (int i = 0; i < 6; i++)
                mesh->SetVertex(i, corners[i] * radius);
            int[] triangles = { 0, 2, 4, 2, 1, 4, 1, 3, 4, 3, 0, 4, 2, 0, 5, 1, 2, 5, 3, 1, 5, 0, 3, 5 };
            for (int i = 0; i < triangles.Length; i++)
                mesh->Triangles[i] = triangles[i];
            marker.SetMesh(mesh);
            marker.MatrixToWorld = Matrix4.Translation(center);
            AddObject(marker);
            return marker;
        }

        /// <summary>An arrow marker from one point to the other, added to the scene.</summary>
        public ArrowObject AddArrowMarker(Vec3 from, Vec3 to, System.Drawing.Color color)
        {
            var arrow = new ArrowObject(from, to) { ColorDiffuse = color };
            AddObject(arrow);
            return arrow;
        }

        /// <summary>Draws the scene now: nothing is drawn here.</summary>
        public void EnforceDrawNow()
        {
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

        /// <summary>Set when the freeforming is to ignore the viewer's events until the mouse is released.</summary>
        public bool FreeformIgnoreEventsUntilNextMouseUp { get; set; }

        public void FreeformSetIgnoreEventsUntilNextMouseUp()
        {
            FreeformIgnoreEventsUntilNextMouseUp = true;
        }

        /// <summary>Raised when the user has drawn a polygon while the polygon selection mode is on.</summary>
        public event PolygonSelectionModeDoneEventHandler OnPolygonSelectionModeDone;

        public PolygonSelectionMode PolygonSelectionMode { get; set; }

        /// <summary>The direction the viewer looks along, and the point it looks at.</summary>
        public Vec3 ViewDirection { get; set; } = new Vec3(0, 0, -1);

        public Vec3 ViewCenter { get; set; }

        /// <summary>Where the camera stands; its axes (right, up, and the view direction as the third).</summary>
        public Vec3 ViewPosition { get; set; }

        private Vec3 m_ViewRight = Vec3.AxisX, m_ViewUp = Vec3.AxisY;

        public Vec3[] GetViewAxes()
        {
            return new[] { m_ViewRight, m_ViewUp, ViewDirection };
        }

        public void SetViewAxes(Vec3 right, Vec3 up, Vec3 direction)
        {
            m_ViewRight = right;
            m_ViewUp = up;
            ViewDirection = direction;
        }

        /// <summary>The axis the user may rotate the view about and by how far (degrees); a zero axis lifts the limit.</summary>
        public Vec3 LimitViewRotationAxis { get; private set; }

        public double LimitViewRotationAngle { get; private set; }

        public void SetLimitViewRotationToAxisAndAngle(Vec3 axis, double angle)
        {
            LimitViewRotationAxis = axis;
            LimitViewRotationAngle = angle;
        }

        /// <summary>The user finishes drawing the polygon (corners in world coordinates): raised only while the mode is on.</summary>
        public void FinishPolygonSelection(List<Vec3> polygon)
        {
            if (PolygonSelectionMode == PolygonSelectionMode.PolygonSelectionMode_On)
                OnPolygonSelectionModeDone?.Invoke(polygon);
        }

        /// <summary>Asks for a redraw soon.</summary>
        public void EnforceDrawSoon()
        {
            DrawSoonRequests++;
        }

        public event System.Windows.Forms.MouseEventHandler MouseClick;

        public event System.Windows.Forms.MouseEventHandler MouseDoubleClick;

        /// <summary>The point the view rotates about.</summary>
        public Vec3 RotationCenter { get; private set; }

        public void SetRotationCenter(Vec3 center, bool animated)
        {
            RotationCenter = center;
        }

        /// <summary>Zooms the view so that the box fills it: the view looks at the box's center.</summary>
        public void ZoomToBox(ABox3 box)
        {
            ViewCenter = box.Center;
        }

        /// <summary>The camera's matrix (kept, nothing is drawn).</summary>
        public Matrix4 ViewMatrix { get; set; } = Matrix4.Identity;

        public double ZoomFactor { get; set; } = 1.0;

        /// <summary>Raised when the mouse is pressed on an object of the scene.</summary>
        public event DentalBaseDotNet.OnMouseDownObjectEvent OnMouseDownObject;

        public event System.Windows.Forms.MouseEventHandler MouseMove;

        public event System.Windows.Forms.MouseEventHandler MouseDown;

        /// <summary>Raised before the viewer draws a frame (nothing is drawn here).</summary>
        public event DentalBaseDotNet.OnBeginFrameEvent OnBeginFrame;

        public event System.Windows.Forms.KeyEventHandler OnViewerKeyUp;

        /// <summary>Raised while the mouse moves over the objects.</summary>
        public event OnMouseMoveOverObjectEvent OnMouseMoveOverObject;

        /// <summary>Whether the scaling of freeformed objects is shown.</summary>
        public bool ShowFreeformScalingVisualization { get; set; } = true;

        /// <summary>Whether the mouse turns the view now (never here: there is no mouse).</summary>
        public bool IsMouseViewIsActivated { get; set; }

        /// <summary>Whether the user is dragging an object with the mouse now: never here.</summary>
        public bool IsFreeformingGoingOnRightNow(bool includeStarting)
        {
            return false;
        }

        /// <summary>
        /// A part of the type read from the file (the formats ViewerObject.LoadMeshFromFile reads);
        /// without the file the host asks for one in a dialog: none is shown here, so null (cancelled).
        /// </summary>
        public ToothPart LoadToothPartByDialogOrFileName(string titleKey, ToothPartType type, string fileName, string directory)
        {
            if (string.IsNullOrEmpty(fileName) || !System.IO.File.Exists(fileName))
            {
                System.Console.WriteLine(titleKey + ": no file chosen");
                return null;
            }
            return new ToothPart(type, this, fileName);
        }

        public int ObjectsUnderCursorCount => ObjectsUnderCursor.Count;

        /// <summary>The ray from the eye through the mouse position, as the viewer sets it.</summary>
        public DentalBaseDotNet.Ray MouseRay { get; set; }

        /// <summary>Zooms the view so that the objects fill it: the view looks at the center of their boxes.</summary>
        public void ZoomToObjects(List<ViewerObject> objects)
        {
            var box = new ABox3();
            foreach (ViewerObject obj in objects)
                box.ExtendBy(obj.BoundingBox);
            if (!box.IsEmpty)
                ZoomToBox(box);
        }

        /// <summary>How many redraws were asked for (nothing is drawn here).</summary>
        public int DrawSoonRequests { get; private set; }

        /// <summary>Holds drawing back until the lock is disposed (nothing is drawn here).</summary>
        public Viewer.SuppressDrawLock GetSuppressDrawLock()
        {
            return new Viewer.SuppressDrawLock();
        }

        /// <summary>Whether the viewer is the scene's (an object's Viewer against a scene).</summary>
        public static bool operator ==(Viewer viewer, Scene scene)
        {
            return ReferenceEquals(viewer, scene?.Viewer);
        }

        public static bool operator !=(Viewer viewer, Scene scene)
        {
            return !(viewer == scene);
        }

        /// <summary>
        /// A picture of the scene in the frame from the corner along right and up, the given number
        /// of pixels wide (high as the frame's proportion asks): the stand-in draws nothing, the
        /// picture is of the background colour (white).
        /// </summary>
        public System.Drawing.Image DrawToImage(Vec3 corner, Vec3 right, Vec3 up, int horizontalResolution, bool transparent, int maxSize, bool antialias)
        {
            int width = System.Math.Max(1, horizontalResolution);
            double aspect = right.GetLength() > 0 ? up.GetLength() / right.GetLength() : 1;
            int height = System.Math.Max(1, (int)System.Math.Round(width * (double.IsNaN(aspect) ? 1 : aspect)));
            var image = new System.Drawing.Bitmap(width, System.Math.Min(height, 4 * width));
            using (var g = System.Drawing.Graphics.FromImage(image))
                g.Clear(System.Drawing.Color.White);
            return image;
        }

        /// <summary>The view (camera) the scene is shown in.</summary>
        public ViewDefinition ViewDefinition { get; set; } = new ViewDefinition();

        /// <summary>Selected objects are drawn without their highlight (kept; nothing is drawn).</summary>
        public bool VisualizeSelectedDisabled { get; set; }

        /// <summary>The mouse buttons that move the view.</summary>
        public DentalBaseDotNet.ViewerMouseButtons MouseViewMove { get; set; } = DentalBaseDotNet.ViewerMouseButtons.LeftButton | DentalBaseDotNet.ViewerMouseButtons.RightButton;

        /// <summary>Zooms the view so that the box fills it: the view looks at the box's center.</summary>
        public void ZoomToBox(OBox3 box)
        {
            ViewCenter = box.Center;
        }

        /// <summary>Builds the search structures for rays onto the meshes; the stand-in searches the meshes themselves, so there is nothing to build.</summary>
        public void InitMeshAcceleratorsForRays()
        {
        }

        /// <summary>Whether the brush circle is shown on the meshes under the mouse.</summary>
        public bool ShowBrushOnMeshes { get; set; }

        /// <summary>The weight below which the brush circle is not drawn.</summary>
        public float BrushClipValue { get; set; }

        public System.Drawing.Color BrushColorOnMeshes { get; set; }

        /// <summary>How the user may drag objects with the mouse now (the viewer's).</summary>
        public FreeformSettings FreeformSettings
        {
            get { return Viewer.FreeformSettings; }
            set { Viewer.FreeformSettings = value; }
        }

        /// <summary>Whether the touch screen is used (0: no).</summary>
        public int TouchScreenEnabled { get; set; }

        /// <summary>How the touch screen buttons are shown (0: hidden).</summary>
        public int TouchScreenButtonVisibilityByDefault { get; set; }

        public bool TouchScreenWasUsedOnceSinceStart { get; set; }

        /// <summary>The slider that the mouse wheel moves while Shift is held.</summary>
        public DentalGUIHelper.IValueSlider MouseWheelShiftSlider { get; set; }

        /// <summary>The slider that the mouse wheel moves while Control is held.</summary>
        public DentalGUIHelper.IValueSlider MouseWheelControlSlider { get; set; }

        /// <summary>The scene that the viewer shows (null when it shows none).</summary>
        public static explicit operator Scene(Viewer viewer)
        {
            return viewer?.Scene;
        }

        /// <summary>An arrow marker from the one point to the other (the flag: drawn above the meshes); added to the scene.</summary>
        public ArrowObject AddArrowMarker(Vec3 from, Vec3 to, System.Drawing.Color color, bool drawOnTop)
        {
            return AddArrowMarker(from, to, color);
        }

        /// <summary>Raised when the mouse leaves an object of the scene.</summary>
        public event DentalBaseDotNet.OnMouseLeaveObjectEvent OnMouseLeaveObject;

        /// <summary>What the viewer calls when the mouse leaves an object.</summary>
        public void RaiseMouseLeaveObject(ViewerMouseEventArgs args)
        {
            OnMouseLeaveObject?.Invoke(args);
        }

        /// <summary>The scene as the viewer that shows it (none for no scene).</summary>
        public static implicit operator Viewer(Scene scene)
        {
            return scene?.Viewer;
        }

        /// <summary>Raised while the user moves an object freely: the viewer's event.</summary>
        public event OnViewerFreeformMovementEventHandler OnViewerFreeformMovement
        {
            add { Viewer.OnViewerFreeformMovement += value; }
            remove { Viewer.OnViewerFreeformMovement -= value; }
        }

        /// <summary>Raised when an object is taken out of the scene by the user (the stand-in's scene raises it nowhere).</summary>
        public event OnRemoveObjectEvent OnRemoveObject;

        /// <summary>The mouse buttons that move objects freely.</summary>
        public ViewerMouseButtons FreeformButtons { get; set; }

        /// <summary>A text marker at the position, added to the scene.</summary>
        public TextObject AddTextMarker(Vec3 position, string text, double size, System.Drawing.Color color)
        {
            var marker = Viewer.AddTextMarker(position, text, size, color);
            AddObject(marker);
            return marker;
        }

        /// <summary>Raised when the mouse enters the scene's viewer (the host's window; nothing raises it here).</summary>
        public event System.EventHandler MouseEnter;

        /// <summary>Raised when the mouse is released over an object of the scene (the host's window; nothing raises it here).</summary>
        public event DentalBaseDotNet.OnMouseUpObjectEvent OnMouseUpObject;
    }
}
