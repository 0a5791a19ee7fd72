using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Threading;
using DentalData;
using DentalBaseDotNet;

namespace DentalProcessors
{
    /// <summary>
    /// This class indicates intersections between one type of tooth and heuristic distances between them, all with denture neighbors and antagonists.
    /// </summary>
    public partial class HeuristicNeighborAndAntagonistToothIntersectionAndDistanceIndicator : ViewerObject
    {

        #region Privates

        private class DistanceInformation : IEquatable<DistanceInformation>
        {
            public Tooth tooth1;
            public Tooth tooth2;
            public double heuristicDistance;
            public Vec3 pointOnTooth1;
            public Vec3 pointOnTooth2;
            public virtual bool Equals(DistanceInformation other)
            {
                if (other == null)
                    return false;
                // Pairs are equal regardless of order: (11,21) equals (21,11). Only tooth numbers
                // are compared, and GetHashCode is not overridden, so hash-based collections do
                // not use this equality.
                if ((tooth1.ToothNumber == other.tooth1.ToothNumber || tooth1.ToothNumber == other.tooth2.ToothNumber)
                    && (tooth2.ToothNumber == other.tooth1.ToothNumber || tooth2.ToothNumber == other.tooth2.ToothNumber))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Weak references let teeth be collected while this indicator still exists; readers must
        /// allow for targets that are gone.
        /// </summary>
        private List<WeakReference> m_teeth = new List<WeakReference>();
        /// <summary>
        /// Neighbours and antagonists that are not indicated themselves but whose changes must
        /// still trigger a refresh.
        /// </summary>
        private List<WeakReference> m_additionalNeighborAndAntagonistTeethForUpdates = new List<WeakReference>();
        private CanvasObject m_canvasObject = null;
        private List<DistanceInformation> m_cachedData = null;
        private List<ViewerObject> m_viewerObjects = new List<ViewerObject>();
        private DispatcherTimer m_updateTimer = new DispatcherTimer();
        private DispatcherTimer m_textUpdateTimer = new DispatcherTimer();
        private int m_updateTimerInterval = 100; // milliseconds
        /// <summary>
        /// By default only negative distances, meaning intersections of at least 0.001 mm, are in
        /// range.
        /// </summary>
        private double m_rangeLimitMin = double.MinValue; // in millimeters
        private double m_rangeLimitMax = -0.001; // in millimeters
        private ToothPartType m_toothPartTypeToConsider; // The ToothPart types to consider when calculating which teeth intersect with which, as well as the distances.
        private Func<Tooth, Tooth, bool> m_IgnoreIntersectionFunc = null; // An function, provided by the user, that is called before visualizing intersections. If it returns true, the intersection pair is ignored (not visualized)

        #endregion

        #region Constructors/Destructor

        public HeuristicNeighborAndAntagonistToothIntersectionAndDistanceIndicator(Viewer viewer, List<Tooth> teeth, ToothPartType toothPartTypeToConsider)
            : base(viewer)
        {
            m_toothPartTypeToConsider = toothPartTypeToConsider;

            // If construction fails part way, the base is disposed before rethrowing so the
            // half-built object is not left in the viewer.
            try
            {
                SerializationDisabled = true;

                // Large offset so the indicators draw below the teeth but ahead of other
                // visualizations.
                base.RenderDepthOffset = 1000;

                m_canvasObject = new CanvasObject(viewer);

                // Must run after the canvas exists and before the timers start, because the setter
                // registers the event handlers that start the timers.
                Teeth = teeth;

                m_canvasObject.IsAddedToViewer = true;
                m_canvasObject.SetDrawZTop(true);
                m_canvasObject.SerializationDisabled = true;

                m_updateTimer.Interval = new TimeSpan(0, 0, 0, 0, m_updateTimerInterval);
                m_updateTimer.Tick += new EventHandler(OnUpdateTimerTick);

                m_textUpdateTimer.Interval = new TimeSpan(0, 0, 0, 0, m_updateTimerInterval);
                m_textUpdateTimer.Tick += new EventHandler(OnTextUpdateTimerTick);

                // Data must be computed before the visuals, since UpdateVisuals only reads
                // m_cachedData.
                UpdateData();
                UpdateVisuals();
            }
            catch
            {
                // Disposes with disposing=true through the override, so the canvas and
                // handlers created above are released here as well.
                Dispose(true);
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    if (m_updateTimer != null)
                    {
                        m_updateTimer.Stop();
                        IDisposable tempDisp = m_updateTimer as IDisposable;
                        if (tempDisp != null)
                            tempDisp.Dispose();
                        m_updateTimer = null;
                    }
                    if (m_textUpdateTimer != null)
                    {
                        m_textUpdateTimer.Stop();
                        IDisposable tempDisp = m_textUpdateTimer as IDisposable;
                        if (tempDisp != null)
                            tempDisp.Dispose();
                        m_textUpdateTimer = null;
                    }

                    // Arrows and cylinders are owned by this object and removed from their viewers
                    // before the list is dropped.
                    if (m_viewerObjects != null)
                    {
                        foreach (var viewerObject in m_viewerObjects)
                        {
                            viewerObject.Viewer.RemoveObject(viewerObject, true);
                        }
                        m_viewerObjects.Clear();
                        IDisposable temp = m_viewerObjects as IDisposable;
                        if (temp != null)
                            temp.Dispose();
                        m_viewerObjects = null;
                    }

                    if (m_canvasObject != null)
                    {
                        m_canvasObject.Viewer.RemoveObject(m_canvasObject, true);
                        m_canvasObject = null;
                    }

                    // Handlers are unregistered before the lists are cleared; otherwise tooth
                    // events would keep reaching a disposed object.
                    if (m_teeth != null)
                    {
                        UnregisterEventHandlers(m_teeth);
                        m_teeth.Clear();
                        m_teeth = null;
                    }

                    if (m_additionalNeighborAndAntagonistTeethForUpdates != null)
                    {
                        UnregisterEventHandlers(m_additionalNeighborAndAntagonistTeethForUpdates);
                        m_additionalNeighborAndAntagonistTeethForUpdates.Clear();
                        m_additionalNeighborAndAntagonistTeethForUpdates = null;
                    }
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
            else
            {
                // Empty try with finally keeps the base call from being interrupted by a thread
                // abort.
                try { }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Sets the teeth to work with.
        /// </summary>
        public List<Tooth> Teeth
        {
            // Replaces the whole set; handlers of the previous teeth are removed first so no tooth
            // ends up with two subscriptions.
            set
            {
                UnregisterEventHandlers(m_teeth);
                UnregisterEventHandlers(m_additionalNeighborAndAntagonistTeethForUpdates);

                m_teeth.Clear();
                m_additionalNeighborAndAntagonistTeethForUpdates.Clear();

                List<Tooth> keepTheseTeeth = new List<Tooth>();
                List<Tooth> addTeethForEventingUpdates = new List<Tooth>();

                // Null entries in value are not checked and would throw here.
                foreach (var tooth in value)
                {
                    // Only teeth that actually get split get added to list to consider
                    if (tooth.GetPartByType(m_toothPartTypeToConsider) != null)
                    {
                        keepTheseTeeth.Add(tooth);
                        m_teeth.Add(new WeakReference(tooth));
                        
                        // Add left and right neighbor as well as antagonist to be updated when these changes
                        addTeethForEventingUpdates.Add(tooth.LeftNeighbor);
                        addTeethForEventingUpdates.Add(tooth.RightNeighbor);
                        if (tooth.Jaw != null)
                        {
                            Tooth antagonist = tooth.Jaw[tooth.ToothNumberInAntagonistJaw];
                            // The jaw indexer can return null when the opposing jaw has fewer
                            // teeth.
                            if (antagonist != null) // It is possible that the jaws differ in the number of teeth
                            {
                                addTeethForEventingUpdates.Add(antagonist);
                                addTeethForEventingUpdates.Add(antagonist.LeftNeighbor);
                                addTeethForEventingUpdates.Add(antagonist.RightNeighbor);
                            }
                        }
                    }
                }

                // Distinct removes duplicates by reference, so a neighbour shared by two teeth is
                // registered once; nulls from missing neighbours are skipped below.
                addTeethForEventingUpdates = addTeethForEventingUpdates.Distinct().ToList(); // just in case any neighbors are the same

                foreach (var tooth in addTeethForEventingUpdates)
                {
                    if (tooth == null)
                        continue;

                    // Teeth already indicated are left out so each tooth gets only one handler.
                    if (!keepTheseTeeth.Contains(tooth) && tooth.GetPartByType(m_toothPartTypeToConsider) != null)
                    {
                        m_additionalNeighborAndAntagonistTeethForUpdates.Add(new WeakReference(tooth));
                    }
                }

                RegisterEventHandlers(m_teeth);
                RegisterEventHandlers(m_additionalNeighborAndAntagonistTeethForUpdates);
            }
        }

        /// <summary>
        /// Sets the minimum range to consider for the indicator.
        /// </summary>
        public double RangeLimitMin
        {
            get { return m_rangeLimitMin; }
            set { m_rangeLimitMin = value; }
        }

        /// <summary>
        /// Sets the maximum range to consider for the indicator.
        /// </summary>
        public double RangeLimitMax
        {
            get { return m_rangeLimitMax; }
            set { m_rangeLimitMax = value; }
        }

        /// <summary>
        /// Set the ToothPart Type to consider when calculating which teeth intersect with which, as well as the distances.
        /// </summary>
        public ToothPartType ToothPartTypeToConsider
        {
            get { return m_toothPartTypeToConsider; }
            set { m_toothPartTypeToConsider = value; }
        }

        /// <summary>
        /// Gets or sets an Func that, if set, is called before visualizing intersections.
        /// If it returns true, the intersection pair is ignored (not visualized).
        /// This is useful if the caller already knows all intersections (one among antagonists),
        /// so it can ignore these (because they are visualized in a different color), and just considers side collisions between neighbors.
        /// (Note that the specific loaded denture, crown or bite splint jaws determine whether they are antagonists next to each other. Hence not a set parameter of this class.
        /// Therefore, this visualizer must be told via a function about this.)
        /// </summary>
        public Func<Tooth, Tooth, bool> IgnoreIntersection
        {
            get
            {
                return m_IgnoreIntersectionFunc;
            }
            set
            {
                m_IgnoreIntersectionFunc = value;
            }
        }

        #endregion

        #region Visuals

        /// <summary>
        /// Updates visualizations of intersection or heuristic distance information for the teeth
        /// </summary>
        public void UpdateVisuals()
        {
            // Rebuilds everything from scratch: the old arrows and cylinders are removed and the
            // canvas text is cleared before redrawing.
            foreach (var viewerObject in m_viewerObjects)
            {
                viewerObject.Viewer.RemoveObject(viewerObject, true);
            }
            m_viewerObjects.Clear();

            m_canvasObject.Clear();

            if (m_cachedData != null)
            {
                double MinIn = DentalData.Config.ApplicationSettings.TotalProsthesisToothIntersectionIndicatorFalseColorMinValue;
                double MaxIn = DentalData.Config.ApplicationSettings.TotalProsthesisToothIntersectionIndicatorFalseColorMaxValue;
                foreach (var data in m_cachedData)
                {
                    double calculatedDist;
                    // With a non-positive upper limit only overlaps are of interest, so the
                    // magnitude is coloured; e.g. -0.4 mm and 0.4 mm get the same colour.
                    if (m_rangeLimitMax <= 0)
                    {
                        calculatedDist = Math.Abs(data.heuristicDistance);
                    }
                    else
                    {
                        calculatedDist = data.heuristicDistance;
                    }

                    Color obj1Col = DentalBaseNatives.FalseColor(calculatedDist, MinIn, MaxIn); // Color of ribbon between intersecting objects

                    var obj1Part = data.tooth1[m_toothPartTypeToConsider];
                    var obj2Part = data.tooth2[m_toothPartTypeToConsider];

                    // Hovering text
                    if ((obj1Part != null && obj1Part.MouseIsOnObject) || (obj2Part != null && obj2Part.MouseIsOnObject))
                    {
                        UpdateVisualTextForItem(data, obj1Col);
                    }

                    // Indicate distance or intersection
                    if (Math.Abs(data.heuristicDistance) > 1.0) // If distance is greater than 1 mm, visualize the distance
                    {
                        LineSegment connectLine = new LineSegment(data.pointOnTooth1, data.pointOnTooth2); // it's already correctly oriented consisdering upper (positive) and lower jaw (negative)
                        ArrowObject arrow = new ArrowObject(m_canvasObject.Viewer, connectLine);

                        // Dividing by the length keeps the body radius at 0.3 mm whatever the
                        // arrow length; e.g. a 3 mm arrow gets ratio 0.1, radius 0.3 mm. The
                        // earlier branch guarantees the divisor exceeds 1, so it is never zero.
                        arrow.BodyRadiusToLengthRatio = 0.3 / Math.Abs(data.heuristicDistance); // constant pipe radius (in mm), dependent on length of connect line
                        // Same scheme for the head: a 4 mm arrow gets ratio 0.25, so the head
                        // stays about 1 mm long.
                        arrow.BodyHeadLengthRatio = 1.0 / Math.Abs(data.heuristicDistance); // constant head length to pipe length ratio, dependent on length of connect line (normalized)

                        arrow.DrawStyle3D = DrawStyle3D.FlatShaded;
                        arrow.ColorAmbient = obj1Col;
                        arrow.ColorDiffuse = obj1Col;
                        arrow.ColorSpecular = obj1Col;
                        arrow.ColorShininess = 1.0;

                        arrow.RenderDepthOffset = RenderDepthOffset; // Just below these teeth, but lower than other visualizations

                        arrow.IsAddedToViewer = true;
                        arrow.Bidirectional = true;
                        arrow.SerializationDisabled = true;

                        m_viewerObjects.Add(arrow);
                    }
                    else // otherwise, indicate intersection
                    {
                        // Between 0.01 mm and 1 mm the cylinder spans the two closest points,
                        // centred halfway between them.
                        if (Math.Abs(data.heuristicDistance) > 0.01) // don't draw warning for a "no warning" distance below 0.01 
                        {
                            Vec3 connectLineRaw = data.pointOnTooth2 - data.pointOnTooth1;
                            Vec3 connectLineDirNormalized = connectLineRaw.GetNormalized();
                            Vec3 cylinderLenDir = connectLineDirNormalized * connectLineRaw.Length * 0.5;
                            Vec3 posIntersection = data.pointOnTooth1 + cylinderLenDir;

                            CylinderObject cylinder = new CylinderObject(m_canvasObject.Viewer, posIntersection,
                                0.3, connectLineDirNormalized, connectLineRaw.Length, false);
                            cylinder.ColorAmbient = obj1Col;
                            cylinder.ColorDiffuse = obj1Col;
                            cylinder.ColorSpecular = obj1Col;
                            cylinder.ColorShininess = 1.0;
                            cylinder.RenderDepthOffset = RenderDepthOffset; // Just below these teeth, but lower than other visualizations
                            cylinder.IsAddedToViewer = true;
                            cylinder.SerializationDisabled = true;
                            m_viewerObjects.Add(cylinder);
                        }
                        else
                        {
                            // At 0.01 mm or less a zero-length cylinder still marks the contact
                            // point, so touching pairs stay visible.
                            Vec3 connectLineRaw = data.pointOnTooth2 - data.pointOnTooth1;
                            Vec3 connectLineDirNormalized = connectLineRaw.GetNormalized();
                            Vec3 cylinderLenDir = connectLineDirNormalized * connectLineRaw.Length * 0.5;
                            Vec3 posIntersection = data.pointOnTooth1 + cylinderLenDir;

                            CylinderObject cylinder = new CylinderObject(m_canvasObject.Viewer, posIntersection,
                                0.3, connectLineDirNormalized, 0.0, false);
                            cylinder.ColorAmbient = obj1Col;
                            cylinder.ColorDiffuse = obj1Col;
                            cylinder.ColorSpecular = obj1Col;
                            cylinder.ColorShininess = 1.0;
                            cylinder.RenderDepthOffset = RenderDepthOffset; // Just below these teeth, but lower than other visualizations
                            cylinder.IsAddedToViewer = true;
                            cylinder.SerializationDisabled = true;
                            m_viewerObjects.Add(cylinder);
                        }
                        
                    }
                }
            }

            // Keeps this object reachable until the method ends, so its finalizer cannot run while
            // members are still in use.
            GC.KeepAlive(this);
        }

        #endregion

        #region Get Data

        /// <summary>
        /// Gets a list of tuples of teeth that do intersect, by consideration of the mesh of the ToothPart.
        /// </summary>
        public List<Tuple<Tooth, Tooth>> GetTeethIntersecting()
        {
            // The upper limit is the smallest negative double, so only strictly negative distances
            // (overlaps) count and a distance of exactly zero does not.
            return GetTeethWithinThisRange(double.MinValue, -Double.Epsilon); // must be negative, or determining limits may not work
        }

        /// <summary>
        /// Gets a list of tuples of teeth that are within this range, inclusive.
        /// Note that the range limits must be negative, e.g. -2 to -1mm, whereas I use these values only for indication.
        /// </summary>
        public List<Tuple<Tooth, Tooth>> GetTeethWithinThisRange(double min, double max)
        {
            var teethInRange = new List<Tuple<Tooth, Tooth>>();
            if (m_cachedData != null)
            {
                foreach (var item in m_cachedData)
                {
                    double dist = item.heuristicDistance;
                    // Written as negated comparisons so a NaN distance fails both tests and is
                    // skipped; both limits are inclusive.
                    if (!(dist <= max))
                        continue;
                    if (!(dist >= min))
                        continue;

                    teethInRange.Add(new Tuple<Tooth, Tooth>(item.tooth1, item.tooth2));
                }
            }
            GC.KeepAlive(this);
            return teethInRange;
        }

        #endregion

        #region Update methods

        /// <summary>
        /// Event handler that gets called if mesh geometry changes
        /// </summary>
        private void OnMeshChanged(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged,
            bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
        {
            // All mesh or visibility changes within one interval (100 ms) merge into a single
            // recomputation.
            if (m_updateTimer != null)
            {
                if (!m_updateTimer.IsEnabled)
                    m_updateTimer.Start();
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Event handler that gets called if a tooth's visibility changes
        /// </summary>
        private void OnVisibilityChanged(ViewerObject objThatChanged)
        {
            if (m_updateTimer != null)
            {
                if (!m_updateTimer.IsEnabled)
                    m_updateTimer.Start();
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Dispatcher timer tick update. Calls UpdateData and UpdateVisuals.
        /// </summary>
        private void OnUpdateTimerTick(object sender, EventArgs e)
        {
            var senderObject = sender as DispatcherTimer;

            // A tick can still arrive after Dispose set the timer to null; the sender is then
            // stopped and nothing else is done.
            if (m_updateTimer == null)
            {
                if (senderObject != null)
                {
                    if (senderObject.IsEnabled)
                        senderObject.Stop();
                }
                GC.KeepAlive(this);
                return;
            }

            // Stops before recomputing, so it fires once per burst until the next change restarts
            // it.
            m_updateTimer.Stop();
            UpdateData();
            UpdateVisuals();
        }

        /// <summary>
        /// Hover changes only redraw the text on a separate timer, without recomputing distances or
        /// 3D objects.
        /// </summary>
        private void OnMouseInOut(bool inOut)
        {
            if (m_textUpdateTimer != null)
            {
                if (!m_textUpdateTimer.IsEnabled)
                    m_textUpdateTimer.Start();
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Update timer that updates the visual text when mouse is hovering over item
        /// </summary>
        private void OnTextUpdateTimerTick(object sender, EventArgs e)
        {
            var senderObject = sender as DispatcherTimer;

            if (m_textUpdateTimer == null)
            {
                if (senderObject != null)
                {
                    if (senderObject.IsEnabled)
                        senderObject.Stop();
                }
                GC.KeepAlive(this);
                return;
            }

            m_textUpdateTimer.Stop();

            if (m_cachedData != null)
            {
                if (m_canvasObject != null)
                {
                    // Clears only the canvas text; arrows and cylinders stay. The colour logic
                    // must match UpdateVisuals so text and objects share a colour.
                    m_canvasObject.Clear();

                    double MinIn = DentalData.Config.ApplicationSettings.TotalProsthesisToothIntersectionIndicatorFalseColorMinValue;
                    double MaxIn = DentalData.Config.ApplicationSettings.TotalProsthesisToothIntersectionIndicatorFalseColorMaxValue;
                    foreach (var data in m_cachedData)
                    {
                        double calculatedDist;
                        if (m_rangeLimitMax <= 0)
                        {
                            calculatedDist = Math.Abs(data.heuristicDistance);
                        }
                        else
                        {
                            calculatedDist = data.heuristicDistance;
                        }

                        Color obj1Col = DentalBaseNatives.FalseColor(calculatedDist, MinIn, MaxIn); // Color of ribbon between intersecting objects

                        var obj1Part = data.tooth1[m_toothPartTypeToConsider];
                        var obj2Part = data.tooth2[m_toothPartTypeToConsider];

                        // Hovering text
                        if ((obj1Part != null && obj1Part.MouseIsOnObject) || (obj2Part != null && obj2Part.MouseIsOnObject))
                        {
                            UpdateVisualTextForItem(data, obj1Col);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
