/*
 * Holds the screen representation of one radio-opaque marker: a sphere for its position and a text
 * label, both disposed by this object, plus the marker's own ID, a correlating marker's ID and a
 * grabbed flag. Hide, Show, SetPosition and Highlight touch only parts that are still non-null, so
 * after Dispose has cleared them these calls do nothing.
 */
using System;
using DentalBaseDotNet;
using DentalBase;
using DentalData;

namespace DentalProcessors
{
    public class RadioOpaqueMarkerVisualization : IDisposable
    {
        public DualScanMarkerType MarkerType;
        public SphereObject Sphere;
        public TextObject Annotation;
        public int MarkerID;
        /// <summary>
        /// -1 means no link; HasCorrelatingMarker is true for any value above -1, so 0 counts as a
        /// valid link.
        /// </summary>
        public int CorrelatingMarkerID;
        public bool IsGrabbed;

        public RadioOpaqueMarkerVisualization()
        {
            this.Sphere = null;
            this.Annotation = null;
            this.MarkerID = -1;
            this.CorrelatingMarkerID = -1;
            this.IsGrabbed = false;
        }

        /// <summary>
        /// Each part is disposed once and its field nulled, so a second call skips it.
        /// </summary>
        private void DisposeNative()
        {
            if (this.Sphere != null)
            {
                this.Sphere.Dispose();
                this.Sphere = null;
            }
            if (this.Annotation != null)
            {
                this.Annotation.Dispose();
                this.Annotation = null;
            }
        }

        public void Hide()
        {
            if (this.Sphere != null)
            {
                this.Sphere.Visible = false;
            }
            if (this.Annotation != null)
            {
                this.Annotation.Visible = false;
            }
            GC.KeepAlive(this);
        }

        public void Show()
        {
            if (this.Sphere != null)
            {
                this.Sphere.Visible = true;
            }
            if (this.Annotation != null)
            {
                this.Annotation.Visible = true;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// A position with any NaN or infinite component is ignored and the sphere keeps its last
        /// valid location.
        /// </summary>
        public void SetPosition(Vec3 position)
        {
            if (this.Sphere != null &&
                position.isNaN_Or_Infinity == false)
            {
                this.Sphere.Location = position;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Without a sphere the result is Vec3.NaN, so callers must test for NaN rather than assume
        /// a real point.
        /// </summary>
        public Vec3 GetPosition()
        {
            if (this.Sphere != null)
            {
                Vec3 position = this.Sphere.Location;
                GC.KeepAlive(this);
                return (position);
            }
            else
            {
                GC.KeepAlive(this);
                return (Vec3.NaN);
            }
        }

        /// <summary>
        /// Both parts must exist and neither may report itself disposed by the viewer; a marker
        /// whose label is gone is invalid even if its sphere remains.
        /// </summary>
        public bool IsValid()
        {
            if (this.Sphere != null &&
                this.Annotation != null &&
                this.Sphere.IsDisposedViewerObject == false &&
                this.Annotation.IsDisposedViewerObject == false)
            {
                GC.KeepAlive(this);
                return (true);
            }
            else
            {
                GC.KeepAlive(this);
                return (false);
            }
        }

        /// <summary>
        /// Opacity drops to 0.5 only when highlighting is off and the marker is not grabbed; any
        /// other combination gives 1.0, so a grabbed marker stays opaque.
        /// </summary>
        public void Highlight(bool trueOnFalseOff)
        {
            if (this.Sphere != null)
            {
                if (trueOnFalseOff == false &&
                    this.IsGrabbed == false)
                {
                    this.Sphere.Opacity = 0.5f;
                }
                else
                {
                    this.Sphere.Opacity = 1.0f;
                }
            }
            GC.KeepAlive(this);
        }

        public bool HasCorrelatingMarker
        {
            get
            {
                return (this.CorrelatingMarkerID > -1 ? true : false);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Dispose() (disposing true) releases the sphere and label here.
            if (disposing)
            {
                this.DisposeNative();
            }
        }

        /// <summary>
        /// Releases both parts through Dispose(true) and then tells the runtime that no finalizer
        /// run is needed.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
