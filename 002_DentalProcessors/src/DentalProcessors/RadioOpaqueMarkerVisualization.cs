using System;
using DentalBaseDotNet;

namespace DentalProcessors
{
    /// <summary>
    /// Wrapper class for visualizing corresponding points on a pair of dual scans.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public class RadioOpaqueMarkerVisualization : IDisposable
    {
        /// <summary>
        /// Public fields with no checks. Callers keep the IDs and the grabbed flag consistent.
        /// </summary>
        public DualScanMarkerType MarkerType;
        public SphereObject Sphere;
        public TextObject Annotation;
        public int MarkerID;
        public int CorrelatingMarkerID;
        public bool IsGrabbed;

        /// <summary>
        /// Initializes a new instance of the <see cref="RadioOpaqueMarkerVisualization" /> class.
        /// </summary>
        public RadioOpaqueMarkerVisualization()
        {
            this.Sphere = null;
            this.Annotation = null;
            // -1 means no ID. HasCorrelatingMarker treats any value above -1 as a pairing.
            this.MarkerID = -1;
            this.CorrelatingMarkerID = -1;
            this.IsGrabbed = false;

        }

        #region Destructor
        /// <summary>
        /// Finalizes an instance of the <see cref="RadioOpaqueMarkerVisualization"/> class.
        /// </summary>
        ~RadioOpaqueMarkerVisualization()
        {
            Dispose(false);
        }

        #endregion

        #region Overridden methods

        /// <summary>
        /// Releases the sphere and the text annotation.
        /// </summary>
        /// <param name="disposing"><c>true</c> when called from <see cref="Dispose()"/>; <c>false</c> when called from the finalizer.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Each object is nulled after disposal, so repeated calls do nothing and the later
            // Show, Hide and SetPosition calls skip it.
            if (Sphere != null)
            {
                Sphere.Dispose();
                Sphere = null;
            }

            if (Annotation != null)
            {
                Annotation.Dispose();
                Annotation = null;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Makes both the sphere and text annotation invisible.
        /// </summary>
        public void Hide()
        {
            if (Sphere != null)
                Sphere.Visible = false;
            if (Annotation != null)
                Annotation.Visible = false;
        }

        /// <summary>
        /// Makes both the sphere and text annotation visible.
        /// </summary>
        public void Show()
        {
            if (Sphere != null)
                Sphere.Visible = true;
            if (Annotation != null)
                Annotation.Visible = true;
        }

        /// <summary>
        /// Sets the position for the indicator sphere.
        /// </summary>
        /// <param name="position">The position.</param>
        public void SetPosition(Vec3 position)
        {
            // NaN or infinite positions are ignored, and the sphere keeps its previous location.
            if (Sphere != null && !position.isNaN_Or_Infinity)
            {
                Sphere.Location = position;
            }
        }

        /// <summary>
        /// Gets the position of the indicator sphere.
        /// </summary>
        /// <returns></returns>
        public Vec3 GetPosition()
        {
            if (Sphere != null)
                return Sphere.Location;
            // A NaN vector signals that there is no sphere, so callers must test for NaN.
            return Vec3.NaN;
        }

        /// <summary>
        /// Determines if this RadioOpaqueMarkerVisualization has valid spheres and texts.
        /// </summary>
        /// <returns></returns>
        public bool IsValid()
        {
            // References that are still set but already disposed count as invalid.
            return (Sphere != null &&
                Annotation != null &&
                !Sphere.IsDisposedViewerObject &&
                !Annotation.IsDisposedViewerObject);
        }

        /// <summary>
        /// Highlights the specified marker to be more visible in indicate on the model.
        /// </summary>
        /// <param name="trueOnFalseOff">if set to <c>true</c> [true on false off].</param>
        public void Highlight(bool trueOnFalseOff)
        {
            if (this.Sphere != null)
            {
                // A grabbed marker stays fully opaque even when its highlight is turned off.
                // Otherwise, turning off drops the opacity to 0.5.
                if(!trueOnFalseOff && !this.IsGrabbed)
                    this.Sphere.Opacity = 0.5;
                else
                    this.Sphere.Opacity = 1;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has correlating marker.
        /// </summary>
        public bool HasCorrelatingMarker => this.CorrelatingMarkerID > -1;

        #endregion

        #region IDisposable interface
        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed so the objects are not released a second time from it.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
