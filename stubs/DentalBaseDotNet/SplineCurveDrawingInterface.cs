// Stand-in for the CAD host's spline drawn by the user in the viewer (DentalBaseDotNet.SplineCurveDrawingInterface); not the host's code.
// Keeps the control points the user set; the curve it renders is the polyline through them.
using System.Collections.Generic;

namespace DentalBaseDotNet
{
    public class SplineCurveDrawingInterface : BasicEditInterface
    {
        /// <summary>The control points, in world coordinates.</summary>
        public List<Vec3> Points { get; } = new List<Vec3>();

        public int PointCount => Points.Count;

        /// <summary>The points the curve is drawn through: its control points.</summary>
        public List<Vec3> RenderPoints => new List<Vec3>(Points);

        public SplineCurveDrawingInterface()
        {
        }

        /// <summary>A spline drawn in the scene (added to it when asked), open or closed, of the given spline kind.</summary>
        public SplineCurveDrawingInterface(DentalData.Scene scene, bool addToScene, bool closedSpline, int splineType)
        {
            ClosedSpline = closedSpline;
            SplineType = splineType;
            if (addToScene)
                scene?.AddObject(this);
        }

        public int SplineType { get; set; }

        public bool ClosedSpline { get; set; }

        public int ControlPointCount => Points.Count;

        /// <summary>Whether the user can edit the spline now.</summary>
        public bool IsActive { get; set; } = true;

        public double ControlPointRadius { get; set; }

        public double ControlPointRadiusNearMouse { get; set; }

        public System.Drawing.Color ColorOfLine { get; set; }

        public System.Drawing.Color ColorOfErrors { get; set; }

        public System.Drawing.Color ColorOfControlPoints { get; set; }

        public bool IgnoreMouseEventsOnHiddenControlPoints { get; set; }

        public bool DisallowRemovingPointsByClickingBothButtonsWithoutHoveringOverAControlPoint { get; set; }

        /// <summary>Whether the render points stay where they are instead of being projected onto the click targets.</summary>
        public bool CurrentClickTargetObjectDoNotProjectRenderPoints { get; set; }

        /// <summary>The objects the user's clicks put control points on.</summary>
        public List<ViewerObject> CurrentClickTargetObjects { get; private set; } = new List<ViewerObject>();

        public void SetCurrentClickTargetObjects(List<ViewerObject> objects)
        {
            CurrentClickTargetObjects = new List<ViewerObject>(objects);
        }

        /// <summary>Computes the points the curve is drawn through: its control points (nothing else is drawn here).</summary>
        public void RecomputeRenderPoints()
        {
        }

        public event SplineCurveDrawingInterfaceAddControlPointEventHandler OnSplineCurveDrawingInterfaceAddControlPoint;

        public event SplineCurveDrawingInterfaceChangedControlPointEventHandler OnSplineCurveDrawingInterfaceChangedControlPoint;

        private string m_LastContent;

        private long m_LastChangeTIMEVALUE;

        /// <summary>When the control points or the closing last changed (ticks); a change is seen when this is read.</summary>
        public long LastChangeTIMEVALUE
        {
            get
            {
                string content = ClosedSpline + ":" + string.Join(";", Points);
                if (content != m_LastContent)
                {
                    m_LastContent = content;
                    m_LastChangeTIMEVALUE = System.Math.Max(System.DateTime.Now.Ticks, m_LastChangeTIMEVALUE + 1);
                }
                return m_LastChangeTIMEVALUE;
            }
        }

        /// <summary>Keeps the spline (control points, closing, kind) with the part's mesh data under the key.</summary>
        public void StoreSplineCurveToMeshMetaData(ViewerObject part, string key)
        {
            var coordinates = new List<double>();
            foreach (Vec3 p in Points)
                coordinates.AddRange(new[] { p.x, p.y, p.z });
            part.SetMeshData_DoubleArray(key + "_Points", coordinates.ToArray());
            part.SetMeshData_Int(key + "_closedCurve", ClosedSpline ? 1 : 0);
            part.SetMeshData_Int(key + "_splineType", SplineType);
        }

        /// <summary>The spline kept with the part's mesh data under the key (added to the part's scene when asked), or null when none is kept.</summary>
        public static SplineCurveDrawingInterface RestoreSplineCurveFromMeshMetaData(DentalData.ToothPart part, string key, bool addToScene)
        {
            double[] coordinates = part.GetMeshData_DoubleArray(key + "_Points");
            if (coordinates == null)
                return null;
            var spline = new SplineCurveDrawingInterface(addToScene ? part.Jaw?.Scene : null, addToScene, ((ViewerObject)part).GetMeshData_Int(key + "_closedCurve") == 1, ((ViewerObject)part).GetMeshData_Int(key + "_splineType") ?? 0);
            for (int i = 0; i + 2 < coordinates.Length; i += 3)
                spline.Points.Add(new Vec3(coordinates[i], coordinates[i + 1], coordinates[i + 2]));
            return spline;
        }

        /// <summary>
        /// Copies the spline kept with the source's mesh data under the key into the target's (StoreSplineCurveToMeshMetaData's
        /// entries); a spline the target keeps already stays unless overwrite. False when the source keeps none.
        /// </summary>
        public static bool CopySplineCurveFromMeshMetaData(ViewerObject target, ViewerObject source, string key, bool overwrite)
        {
            double[] coordinates = source.GetMeshData_DoubleArray(key + "_Points");
            if (coordinates == null || (!overwrite && target.GetMeshData_DoubleArray(key + "_Points") != null))
                return false;
            target.SetMeshData_DoubleArray(key + "_Points", coordinates);
            target.SetMeshData_Int(key + "_closedCurve", source.GetMeshData_Int(key + "_closedCurve"));
            target.SetMeshData_Int(key + "_splineType", source.GetMeshData_Int(key + "_splineType"));
            return true;
        }

        /// <summary>The control points (the list Points holds).</summary>
        public List<Vec3> ControlPoints => Points;

        public System.Drawing.Color ColorOfControlPointSelected { get; set; }

        /// <summary>The curve's problems are shown without their animation (nothing is drawn here).</summary>
        public bool SkipProblemAnimation { get; set; }

        /// <summary>Whether a mouse click on a control point is reported.</summary>
        public bool AllowControlPointMouseDownCallback { get; set; }

        public void RemoveControlPoint(int index)
        {
            Points.RemoveAt(index);
        }

        /// <summary>Appends a control point (the normal is where the point's handle looks; not kept here).</summary>
        public void AddControlPoint(Vec3 point, Vec3 normal)
        {
            Points.Add(point);
        }

        /// <summary>Appends a control point as the user sets one.</summary>
        public void AddControlPointManually(Vec3 point, Vec3 normal)
        {
            Points.Add(point);
        }

        /// <summary>Forgets the curve's undo history: none is kept here.</summary>
        public void Backup_RemoveAll()
        {
        }

        /// <summary>Points along the curve (the polyline through the render points, closed when the spline is) every step of length, starting at the first point.</summary>
        public List<Vec3> SampleCurve(double step)
        {
            var samples = new List<Vec3>();
            List<Vec3> pts = RenderPoints;
            if (pts.Count == 0 || !(step > 0))
                return samples;
            if (ClosedSpline && pts.Count > 1)
                pts.Add(pts[0]);
            samples.Add(pts[0]);
            double carried = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                Vec3 a = pts[i], d = pts[i + 1] - a;
                double length = d.GetLength();
                for (double s = step - carried; s <= length; s += step)
                    samples.Add(a + d * (s / length));
                carried = length > 0 ? (carried + length) % step : carried;
            }
            return samples;
        }

        /// <summary>A hash of the curve's control points (and whether it is closed), to tell curves apart.</summary>
        public byte[] CalculateHashForBackup()
        {
            var text = new System.Text.StringBuilder(ClosedSpline ? "closed" : "open");
            foreach (Vec3 p in Points)
                text.Append(System.FormattableString.Invariant($";{p.x:R},{p.y:R},{p.z:R}"));
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text.ToString()));
        }

        /// <summary>The render point nearest to the position: its control point's index and its index after that point (the render points are the control points here, so 0).</summary>
        public void GetNearestRenderPoint(Vec3 position, ref int interpolationPoint, ref int renderPoint)
        {
            double best = double.MaxValue;
            for (int i = 0; i < Points.Count; i++)
            {
                double distance = Points[i].distanceTo(position);
                if (distance < best)
                {
                    best = distance;
                    interpolationPoint = i;
                    renderPoint = 0;
                }
            }
        }

        /// <summary>The curve's direction at the render point: from the point before it to the point after it (unit length).</summary>
        public Vec3 GetRenderPointTangentEstimation(int interpolationPoint, int renderPoint)
        {
            if (Points.Count < 2)
                return Vec3.Zero;
            int before = System.Math.Max(0, interpolationPoint - 1), after = System.Math.Min(Points.Count - 1, interpolationPoint + 1);
            return (Points[after] - Points[before]).GetNormalized();
        }

        /// <summary>A spline drawn in the viewer (added to it when asked), open or closed, marking with the feature label.</summary>
        public SplineCurveDrawingInterface(Viewer viewer, bool addToScene, bool closedSpline, FeatureLabel label)
        {
            ClosedSpline = closedSpline;
            Label = label;
            if (addToScene)
                viewer?.AddObject(this);
        }

        /// <summary>The feature label the curve marks with.</summary>
        public FeatureLabel Label { get; set; }

        /// <summary>Removes all control points.</summary>
        public void ClearControlPoints()
        {
            Points.Clear();
        }

        /// <summary>The one object the user's clicks put control points on (null when there is not exactly one).</summary>
        public ViewerObject CurrentClickTargetObjectSingle
        {
            get { return CurrentClickTargetObjects.Count == 1 ? CurrentClickTargetObjects[0] : null; }
            set { SetCurrentClickTargetObjects(value == null ? new List<ViewerObject>() : new List<ViewerObject> { value }); }
        }

        /// <summary>The colour of the highlighted end points.</summary>
        public System.Drawing.Color ColorOfHighlightedEndPoints { get; set; }

        /// <summary>How many end points are highlighted.</summary>
        public int HighlightedEndPoints { get; set; }

        public double LineThickness { get; set; } = 1.0;

        /// <summary>Whether control points being moved ignore the objects that are no click targets.</summary>
        public bool IgnoreNonClickTargetObjectsWhileMovingControlPoints { get; set; }

        /// <summary>With the render points not projected: 0 never projects the control points either, else only while the hot key is held.</summary>
        public int CurrentClickTargetObjectDoNotProjectRenderPoints_ProjectControlPointsOnlyWithHotKey { get; set; }

        /// <summary>Whether the curve is previewed under the mouse before a click.</summary>
        public bool DoForecastBeforeMouseDown { get; set; }

        /// <summary>Whether the control points are hidden.</summary>
        public bool HideControlPoints { get; set; }

        /// <summary>Forgets the spline kept with the part's mesh data under the key.</summary>
        public static void ClearSplineCurveFromMeshMetaData(DentalData.ToothPart part, string key)
        {
            part.ClearMeshData(key + "_Points");
            part.ClearMeshData(key + "_closedCurve");
            part.ClearMeshData(key + "_splineType");
        }

        /// <summary>The control point of the index.</summary>
        public Vec3 GetControlPoint(int index)
        {
            return Points[index];
        }
    }
}
