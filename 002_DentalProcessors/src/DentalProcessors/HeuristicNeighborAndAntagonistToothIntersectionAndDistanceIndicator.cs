/*
 * Draws 3D markers for the heuristic distance between teeth that carry a chosen part and their
 * neighbours and antagonists, and keeps them current. Tooth pairs and their end points sit in
 * m_cachedData. UpdateVisuals rebuilds coloured arrows or cylinders from that list and puts hover
 * labels on a shared canvas object. The mesh and visibility handlers only start a 100 ms timer, so
 * a burst of changes leads to one UpdateData and UpdateVisuals on the tick. Mouse hover uses a
 * second timer that redraws the labels alone, and Dispose stops both timers, removes every created
 * object and unregisters the tooth handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;

namespace DentalProcessors
{
    public partial class HeuristicNeighborAndAntagonistToothIntersectionAndDistanceIndicator : ViewerObject
    {
        /// <summary>
        /// One measured pair: the two teeth, their signed heuristic distance (negative counts as
        /// intersection, see GetTeethIntersecting) and the two points the marker runs between.
        /// </summary>
        private class DistanceInformation : IEquatable<DistanceInformation>
        {
            public Tooth tooth1;
            public Tooth tooth2;
            public double heuristicDistance;
            public Vec3 pointOnTooth1;
            public Vec3 pointOnTooth2;

            /// <summary>
            /// Equal when both tooth numbers match in either order, so the pair (11, 21) equals
            /// (21, 11); distance and points are not compared, and other's teeth must be non-null.
            /// </summary>
            public virtual bool Equals(DistanceInformation other)
            {
                if (other == null)
                    return false;
                return ((tooth1.ToothNumber == other.tooth1.ToothNumber || tooth1.ToothNumber == other.tooth2.ToothNumber)
                        && (tooth2.ToothNumber == other.tooth1.ToothNumber || tooth2.ToothNumber == other.tooth2.ToothNumber));
            }
        }

        /// <summary>
        /// Weak references to the passed-in teeth that carry the chosen part, so the indicator does
        /// not keep those teeth alive.
        /// </summary>
        private List<WeakReference> m_teeth = new List<WeakReference>();
        /// <summary>
        /// Neighbours, antagonists and antagonist neighbours that carry the part but were not
        /// passed in; kept so that handlers are registered on them as well.
        /// </summary>
        private List<WeakReference> m_additionalNeighborAndAntagonistTeethForUpdates = new List<WeakReference>();
        private CanvasObject m_canvasObject;
        /// <summary>
        /// Null until data exists; in that state UpdateVisuals and the label timer draw nothing,
        /// and the range queries return empty lists.
        /// </summary>
        private List<DistanceInformation> m_cachedData = null;
        /// <summary>
        /// Arrows and cylinders created by UpdateVisuals; each is removed from its viewer before
        /// the next rebuild and on Dispose.
        /// </summary>
        private List<ViewerObject> m_viewerObjects = new List<ViewerObject>();
        private DispatcherTimer m_updateTimer = new DispatcherTimer();
        private DispatcherTimer m_textUpdateTimer = new DispatcherTimer();
        /// <summary>
        /// Milliseconds for both timers; events that arrive within this delay of each other
        /// collapse into a single refresh.
        /// </summary>
        private int m_updateTimerInterval = 100;
        private double m_rangeLimitMin = double.MinValue;
        /// <summary>
        /// With the default -0.001, or any value ≤ 0, colours and labels use the absolute distance;
        /// a positive maximum keeps the sign.
        /// </summary>
        private double m_rangeLimitMax = -0.001;
        private ToothPartType m_toothPartTypeToConsider;
        private Func<Tooth, Tooth, bool> m_IgnoreIntersectionFunc = null;

        public HeuristicNeighborAndAntagonistToothIntersectionAndDistanceIndicator(Viewer viewer, List<Tooth> teeth, ToothPartType toothPartTypeToConsider) :
            base(viewer)
        {
            m_canvasObject = new CanvasObject(viewer);
            // Must be stored before Teeth is assigned, because the setter filters the teeth by
            // this part type.
            m_toothPartTypeToConsider = toothPartTypeToConsider;
            SerializationDisabled = true;
            // Copied onto every arrow and cylinder, so all markers share this depth offset.
            RenderDepthOffset = 1000;
            Teeth = teeth;

            m_canvasObject.IsAddedToViewer = true;
            m_canvasObject.SetDrawZTop(true);
            m_canvasObject.SerializationDisabled = true;

            m_updateTimer.Interval = new TimeSpan(0, 0, 0, 0, m_updateTimerInterval);
            m_updateTimer.Tick += OnUpdateTimerTick;

            m_textUpdateTimer.Interval = new TimeSpan(0, 0, 0, 0, m_updateTimerInterval);
            m_textUpdateTimer.Tick += OnTextUpdateTimerTick;

            // Computed once right away, so markers appear without waiting for a change event.
            try
            {
                UpdateData();
                UpdateVisuals();
            }
            catch
            {
                // The canvas and the tooth handlers registered above are released before rethrowing.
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
                    // Timers are set to null so that a tick still queued takes the null branch in
                    // its handler and stops its own timer.
                    if (m_updateTimer != null)
                    {
                        m_updateTimer.Stop();
                        (m_updateTimer as IDisposable)?.Dispose();
                        m_updateTimer = null;
                    }
                    if (m_textUpdateTimer != null)
                    {
                        m_textUpdateTimer.Stop();
                        (m_textUpdateTimer as IDisposable)?.Dispose();
                        m_textUpdateTimer = null;
                    }
                    if (m_viewerObjects != null)
                    {
                        foreach (var viewerObject in m_viewerObjects)
                        {
                            viewerObject.Viewer.RemoveObject(viewerObject, true);
                        }
                        m_viewerObjects.Clear();
                        (m_viewerObjects as IDisposable)?.Dispose();
                        m_viewerObjects = null;
                    }
                    if (m_canvasObject != null)
                    {
                        m_canvasObject.Viewer.RemoveObject(m_canvasObject, true);
                        m_canvasObject = null;
                    }
                    // Handlers are unregistered before the lists are dropped, so tooth events no
                    // longer reach this object.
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
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        public List<Tooth> Teeth
        {
            set
            {
                // Handlers on the previous teeth come off first; otherwise the old teeth would
                // stay hooked to this object.
                UnregisterEventHandlers(m_teeth);
                UnregisterEventHandlers(m_additionalNeighborAndAntagonistTeethForUpdates);
                m_teeth.Clear();
                m_additionalNeighborAndAntagonistTeethForUpdates.Clear();
                var teethWithPart = new List<Tooth>();
                var neighborAndAntagonistTeethWithPart = new List<Tooth>();
                // Teeth without the chosen part are skipped, and so are their neighbours. For a
                // tooth with an antagonist, up to five candidates are gathered: its two
                // neighbours, the antagonist and the antagonist's two neighbours.
                foreach (var t in value)
                {
                    if (t.GetPartByType(m_toothPartTypeToConsider) != null)
                    {
                        teethWithPart.Add(t);
                        m_teeth.Add(new WeakReference(t));
                        neighborAndAntagonistTeethWithPart.Add(t.LeftNeighbor);
                        neighborAndAntagonistTeethWithPart.Add(t.RightNeighbor);
                        if (t.Jaw != null)
                        {
                            var antagonistTooth = t.Jaw[t.ToothNumberInAntagonistJaw];
                            if (antagonistTooth != null)
                            {
                                neighborAndAntagonistTeethWithPart.Add(antagonistTooth);
                                neighborAndAntagonistTeethWithPart.Add(antagonistTooth.LeftNeighbor);
                                neighborAndAntagonistTeethWithPart.Add(antagonistTooth.RightNeighbor);
                            }
                        }
                    }
                }
                // Adjacent teeth name each other as neighbours, so duplicates are removed before
                // filtering.
                neighborAndAntagonistTeethWithPart = neighborAndAntagonistTeethWithPart.Distinct().ToList();

                foreach (var t in neighborAndAntagonistTeethWithPart)
                {
                    // Drops nulls (a missing neighbour or antagonist), teeth already in the main
                    // list and teeth without the part.
                    if (t != null && !teethWithPart.Contains(t) && t.GetPartByType(m_toothPartTypeToConsider) != null)
                    {
                        m_additionalNeighborAndAntagonistTeethForUpdates.Add(new WeakReference(t));
                    }
                }

                // The setter only rewires handlers; cached data and visuals are refreshed by the
                // constructor or the next timer tick, not here.
                RegisterEventHandlers(m_teeth);
                RegisterEventHandlers(m_additionalNeighborAndAntagonistTeethForUpdates);
            }
        }

        public double RangeLimitMin
        {
            get { return m_rangeLimitMin; }
            set { m_rangeLimitMin = value; }
        }

        public double RangeLimitMax
        {
            get { return m_rangeLimitMax; }
            set { m_rangeLimitMax = value; }
        }

        /// <summary>
        /// Changing this does not refilter the current teeth; assign Teeth again afterwards for the
        /// new part type to apply.
        /// </summary>
        public ToothPartType ToothPartTypeToConsider
        {
            get { return m_toothPartTypeToConsider; }
            set { m_toothPartTypeToConsider = value; }
        }

        public Func<Tooth, Tooth, bool> IgnoreIntersection
        {
            get { return m_IgnoreIntersectionFunc; }
            set { m_IgnoreIntersectionFunc = value; }
        }

        /// <summary>
        /// Rebuilds every marker from m_cachedData. Old arrows, cylinders and canvas text are
        /// removed first, so repeated calls never stack markers.
        /// </summary>
        public void UpdateVisuals()
        {
            foreach (var viewerObject in m_viewerObjects)
            {
                viewerObject.Viewer.RemoveObject(viewerObject, true);
            }
            m_viewerObjects.Clear();

            m_canvasObject.Clear();

            if (m_cachedData == null)
                return;
            if (m_cachedData != null)
            {
                // Colour scale bounds come from application settings; the marker and its label get
                // the same colour.
                var colorRangeMin = DentalData.Config.ApplicationSettings.TotalProsthesisToothIntersectionIndicatorFalseColorMinValue;
                var colorRangeMax = DentalData.Config.ApplicationSettings.TotalProsthesisToothIntersectionIndicatorFalseColorMaxValue;
                foreach (var item in m_cachedData)
                {
                    double distance;
                    if (m_rangeLimitMax <= 0)
                    {
                        distance = Math.Abs(item.heuristicDistance);
                    }
                    else
                    {
                        distance = item.heuristicDistance;
                    }

                    var color = DentalBaseNatives.FalseColor(distance, colorRangeMin, colorRangeMax);
                    var tooth1ToothPart = item.tooth1[m_toothPartTypeToConsider];
                    var tooth2ToothPart = item.tooth2[m_toothPartTypeToConsider];
                    // Labels are drawn only for pairs where the mouse is over the chosen part of
                    // either tooth.
                    if ((tooth1ToothPart != null && tooth1ToothPart.MouseIsOnObject) || (tooth2ToothPart != null && tooth2ToothPart.MouseIsOnObject))
                    {
                        UpdateVisualTextForItem(item, color);
                    }

                    var positiveDistance = Math.Abs(item.heuristicDistance);
                    // Marker shape goes by the absolute distance. Above 1.0 it is a two-headed
                    // arrow, above 0.01 a cylinder of radius 0.3 spanning the two points, and
                    // otherwise a zero-length cylinder at their midpoint.
                    if (positiveDistance > 1.0)
                    {
                        var axis = new LineSegment(item.pointOnTooth1, item.pointOnTooth2);
                        var arrow = new ArrowObject(this.m_canvasObject.Viewer, axis);
                        // Both ratios shrink as the distance grows: a distance of -2.0 gives a
                        // body radius ratio of 0.15 and a head ratio of 0.5. The absolute distance
                        // exceeds 1 here, so the division is never by zero.
                        arrow.BodyRadiusToLengthRatio = 0.3 / Math.Abs(item.heuristicDistance);
                        arrow.BodyHeadLengthRatio = 1.0 / Math.Abs(item.heuristicDistance);
                        arrow.DrawStyle3D = DrawStyle3D.Default;
                        arrow.ColorAmbient = color;
                        arrow.ColorDiffuse = color;
                        arrow.ColorSpecular = color;
                        arrow.ColorShininess = 1.0;
                        arrow.RenderDepthOffset = RenderDepthOffset;
                        arrow.IsAddedToViewer = true;
                        arrow.Bidirectional = true;
                        arrow.SerializationDisabled = true;
                        m_viewerObjects.Add(arrow);
                    }
                    else if (positiveDistance > 0.01)
                    {
                        var direction = (item.pointOnTooth2 - item.pointOnTooth1);
                        var i1 = direction.GetNormalized();
                        // Half of the vector along its own direction, so centerPoint is the
                        // midpoint; points (0,0,0) and (0,0,0.4) give centre (0,0,0.2) and length
                        // 0.4.
                        var distanceTemp = i1 * direction.Length * 0.5;
                        var centerPoint = item.pointOnTooth1 + distanceTemp;
                        var cylinder = new CylinderObject(this.m_canvasObject.Viewer, centerPoint, 0.3, i1, direction.Length, false);
                        cylinder.ColorAmbient = color;
                        cylinder.ColorDiffuse = color;
                        cylinder.ColorSpecular = color;
                        cylinder.ColorShininess = 1.0;
                        cylinder.RenderDepthOffset = RenderDepthOffset;
                        cylinder.IsAddedToViewer = true;
                        cylinder.SerializationDisabled = true;
                        m_viewerObjects.Add(cylinder);
                    }
                    else
                    {
                        var direction = (item.pointOnTooth2 - item.pointOnTooth1);
                        var i1 = direction.GetNormalized();
                        var distanceTemp = i1 * direction.Length * 0.5;
                        var centerPoint = item.pointOnTooth1 + distanceTemp;
                        // Length 0 marks an almost-touching pair with a cylinder at the midpoint.
                        var cylinder = new CylinderObject(this.m_canvasObject.Viewer, centerPoint, 0.3, i1, 0.0, false);
                        cylinder.ColorAmbient = color;
                        cylinder.ColorDiffuse = color;
                        cylinder.ColorSpecular = color;
                        cylinder.ColorShininess = 1.0;
                        cylinder.RenderDepthOffset = RenderDepthOffset;
                        cylinder.IsAddedToViewer = true;
                        cylinder.SerializationDisabled = true;
                        m_viewerObjects.Add(cylinder);
                    }
                }
                GC.KeepAlive(this);
            }
        }

        public List<Tuple<Tooth, Tooth>> GetTeethIntersecting()
        {
            // Intersections are strictly negative distances: -double.Epsilon is the largest value
            // below zero, so a distance of exactly 0 is not reported.
            return GetTeethWithinThisRange(double.MinValue, -double.Epsilon);
        }

        /// <summary>
        /// Both bounds are inclusive, and pairs come back in m_cachedData order.
        /// </summary>
        public List<Tuple<Tooth, Tooth>> GetTeethWithinThisRange(double min, double max)
        {
            var ret = new List<Tuple<Tooth, Tooth>>();
            if (m_cachedData != null)
                foreach (var data in m_cachedData)
                {
                    var distance = data.heuristicDistance;
                    if (distance <= max && distance >= min)
                    {
                        ret.Add(new Tuple<Tooth, Tooth>(data.tooth1, data.tooth2));
                    }
                }
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Only starts the update timer if it is idle, so repeated mesh changes within one interval
        /// cost a single update on the tick. A null timer means the object is disposed, and the
        /// event is ignored.
        /// </summary>
        private void OnMeshChanged(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged,
                                   bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
        {
            if (m_updateTimer != null)
            {
                if (!m_updateTimer.IsEnabled)
                {
                    m_updateTimer.Start();
                }
                GC.KeepAlive(this);
            }
        }

        private void OnVisibilityChanged(ViewerObject objThatChanged)
        {
            if (m_updateTimer != null)
            {
                if (!m_updateTimer.IsEnabled)
                {
                    m_updateTimer.Start();
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// After Dispose the timer field is null, so the sender is stopped directly to end further
        /// ticks.
        /// </summary>
        private void OnUpdateTimerTick(object sender, EventArgs e)
        {
            if (m_updateTimer == null)
            {
                var busyIndicator = sender as DispatcherTimer;
                if (busyIndicator != null && busyIndicator.IsEnabled)
                {
                    busyIndicator.Stop();
                }
                GC.KeepAlive(this);
                return;
            }
            
            // Stopped before recomputing, so the next change event can start it again.
            m_updateTimer.Stop();
            UpdateData();

            UpdateVisuals();
        }

        /// <summary>
        /// Hover changes only schedule a label refresh through the second timer; the 3D markers
        /// stay untouched.
        /// </summary>
        private void OnMouseInOut(bool inOut)
        {
            if (m_textUpdateTimer != null)
            {
                if (!m_textUpdateTimer.IsEnabled)
                {
                    m_textUpdateTimer.Start();
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Text shows three decimals at the pair's midpoint: with a non-positive RangeLimitMax, a
        /// distance of -0.1234 shows as 0.123.
        /// </summary>
        private void UpdateVisualTextForItem(DistanceInformation item, System.Drawing.Color color)
        {
            double distance;
            string stringToBeShown;
            if (m_rangeLimitMax <= 0)
            {
                distance = Math.Abs(item.heuristicDistance);
            }
            else
            {
                distance = item.heuristicDistance;
            }
            stringToBeShown = $"{distance:F3}";
            var centerPoint = item.pointOnTooth1 + (item.pointOnTooth2 - item.pointOnTooth1) * 0.5;
            m_canvasObject.AddText(centerPoint, 0.75f, color, true, stringToBeShown);
            GC.KeepAlive(this);
        }

        private void OnTextUpdateTimerTick(object sender, EventArgs e)
        {
            if (m_textUpdateTimer == null)
            {
                var busyIndicator = sender as DispatcherTimer;
                if (busyIndicator != null && busyIndicator.IsEnabled)
                {
                    busyIndicator.Stop();
                }

                GC.KeepAlive(this);
                return;
            }

            m_textUpdateTimer.Stop();
            // Only the canvas is cleared and the labels redrawn for hovered pairs; arrows and
            // cylinders stay as they are. The colour logic repeats UpdateVisuals, so each label
            // keeps its marker's colour.
            if (m_cachedData != null)
            {
                if (m_canvasObject != null)
                {
                    m_canvasObject.Clear();
                    var colorRangeMin = DentalData.Config.ApplicationSettings.TotalProsthesisToothIntersectionIndicatorFalseColorMinValue;
                    var colorRangeMax = DentalData.Config.ApplicationSettings.TotalProsthesisToothIntersectionIndicatorFalseColorMaxValue;
                    foreach (var item in m_cachedData)
                    {
                        double distance;
                        if (m_rangeLimitMax <= 0)
                        {
                            distance = Math.Abs(item.heuristicDistance);
                        }
                        else
                        {
                            distance = item.heuristicDistance;
                        }

                        var color = DentalBaseNatives.FalseColor(distance, colorRangeMin, colorRangeMax);
                        var tooth1ToothPart = item.tooth1[m_toothPartTypeToConsider];
                        var tooth2ToothPart = item.tooth2[m_toothPartTypeToConsider];
                        if ((tooth1ToothPart != null && tooth1ToothPart.MouseIsOnObject) || (tooth2ToothPart != null && tooth2ToothPart.MouseIsOnObject))
                        {
                            UpdateVisualTextForItem(item, color);
                        }
                    }
                }
            }
        }
    }
}
