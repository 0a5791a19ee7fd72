/*
 * Declares the handler type for a modification-done notification and holds the lifecycle side of a
 * serializable tooth part used for editing tooth axes. RegisterEvents wires this part to the
 * tooth-axis-change event of each tooth and to the scene's mouse down, move and up events. It
 * always detaches first, so repeated calls leave each handler attached once. Deserialization
 * reruns it, reattaching only when the object is not disposed. Axis changes and viewer callback
 * messages both lead to UpdateAxisFromTeeth, and both dispose paths release resources before the
 * base dispose runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.Serialization;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// Handler for the modification-done event of a ToothModelAxisEditInterface.
    /// </summary>
    public delegate void OnToothModelAxisEditInterfaceModificationDoneEvent (ToothModelAxisEditInterface toothModelAxisEditInterface, Tooth tooth, int cmdId);

    [Serializable]
    public partial class ToothModelAxisEditInterface : ToothPart
    {
        #region OnToothModelAxisEdit
        /// <summary>
        /// The attribute targets the compiler-generated backing field, so subscribers are not
        /// serialized and a deserialized object starts with no handlers.
        /// </summary>
        [field: NonSerialized]
        public event OnToothModelAxisEditInterfaceModificationDoneEvent OnToothModelAxisEditInterfaceModificationDone;

        #endregion OnToothModelAxisEdit
        #region PreDispose

        private void PreDispose()
        {
            ReleaseResources();
        }
        #endregion
        #region DisposeToothPartAfterRemoveFromJaw
        public override bool DisposeToothPartAfterRemoveFromJaw
        {
            get { return true; }
        }
        #endregion
        #region OnToothAxisChanged
        public void OnToothAxisChanged(Tooth tooth)
        {
            // A change arriving after this part is disposed is ignored, so the axis is not
            // refreshed on a disposed viewer object.
            if (tooth is not null
                && !IsDisposedViewerObject)
            {
                UpdateAxisFromTeeth();
            }
        }
        #endregion OnToothAxisChanged
        #region OnViewerCallbackMessage
        public override void OnViewerCallbackMessage(object sender, string message)
        {
            // Sender and message text are not inspected; every callback triggers a refresh of the
            // axis from the teeth.
            UpdateAxisFromTeeth();
        }
        #endregion
        #region OnRemovedFromTooth
        public override void OnRemovedFromTooth(Tooth tooth)
        {
            if (tooth is not null)
            {
                // Only the removed tooth is unsubscribed; the other teeth keep the handler
                // attached by RegisterEvents.
                tooth.OnToothAxesChanged -= OnToothAxisChanged;
            }
        }
        #endregion end OnRemovedFromTooth
        #region UserInteractionDisabled

        /// <summary>
        /// Null means never set, and the getter reports it as false.
        /// </summary>
        protected bool? m_UserInteractionDisabled = null;

        public bool UserInteractionDisabled
        {
            get
            {
                bool rslt = m_UserInteractionDisabled.GetValueOrDefault(false);
                return rslt;
            }
        }

        #endregion
        #region UseToothModelInitialMatrixZeroCenter

        protected bool? m_UseToothModelInitialMatrixZeroCenter = null;

        public bool UseToothModelInitialMatrixZeroCenter
        {
            get
            {
                bool rslt = m_UseToothModelInitialMatrixZeroCenter.GetValueOrDefault(false);
                return rslt;
            }
            set
            {
                // The old value is read through the getter, so an unset field counts as false.
                // Going from unset to false triggers no mesh update; going from unset to true
                // does.
                bool? oldNullable = UseToothModelInitialMatrixZeroCenter;
                bool? newNullable = value;
                m_UseToothModelInitialMatrixZeroCenter = newNullable;
                if (!(UseToothModelInitialMatrixZeroCenter == oldNullable))
                {
                    UpdateTeethMeshes();
                }
            }
        }
        #endregion
        #region RegisterEvents
        /// <summary>
        /// RegisterEvents removes the observers from the teeth and the scene
        /// and, if onOff is set, adds them again.
        /// </summary>
        protected void RegisterEvents(bool onOff)
        {
            // Without a scene nothing is detached or attached, including this object's own
            // mouse-down subscription.
            Scene scene = this.Scene;
            if (scene is not null)
            {
                foreach (Tooth tooth in this.Teeth)
                {
                    tooth.OnToothAxesChanged -= OnToothAxisChanged;
                }
                // Removing a handler that is not attached does nothing, so this cleanup is
                // harmless on the first call.
                this.OnMouseDownObject -= this._mouseDownObjectEvent;
                scene.OnMouseDownObject -= this._mouseDownObjectEvent;
                scene.MouseMove -= OnViewerMouseMove;
                scene.MouseUp -= OnViewerMouseUp;
            }
            if (onOff
                && scene is not null)
            {
                foreach (Tooth tooth in this.Teeth)
                {
                    tooth.OnToothAxesChanged += OnToothAxisChanged;
                }
                scene.OnMouseDownObject += this._mouseDownObjectEvent;
                scene.MouseMove += OnViewerMouseMove;
                scene.MouseUp += OnViewerMouseUp;
                // The same handler serves mouse-down events raised by this object and by the
                // scene.
                this.OnMouseDownObject += this._mouseDownObjectEvent;
            }
        }
        #endregion end RegisterEvents
        #region OnDeserialized

        /// <summary>
        /// OnDeserialized is executed after the deserialize process is done.
        /// </summary>
        /// <param name="context"></param>
        [OnDeserialized]
        protected void OnDeserialized(StreamingContext context)
        {
            // Subscriptions held on the teeth and the scene are rebuilt here. A disposed object
            // only has them removed.
            RegisterEvents(!this.IsDisposedViewerObject);
        }
        #endregion
        #region Dispose
        protected override void Dispose(bool disposing)
        {
            // Both branches end in ReleaseResources; the finally blocks make sure base.Dispose
            // runs even if releasing throws.
            if (disposing)
            {
                try
                {
                    PreDispose();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
            else
            {
                try
                {
                    ReleaseResources();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }
        #endregion
    }
}
