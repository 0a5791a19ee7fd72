using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// Allows easy and even per-object Freeform settings.
    /// </summary>
    public partial class FreeFormSettingsChanger : IDisposable
    {
        /// <summary>
        /// Callbacks for one free-forming session, in the order FFStarting, FFStarted, FFMoving
        /// (repeated), FFEnding.
        /// </summary>
        public interface IFreeFormHandler
        {
            /// <summary>
            /// This method is called when the free forming just started on the given object, but before there are movements
            /// To the object.
            /// </summary>
            /// <param name="vobj"></param>
            void FFStarting(ViewerObject vobj);
            /// <summary>
            /// This method is called when the free forming just started to take effect. On some there has been
            /// already free forming movements (especially on fixed centerpoint rotation), and therefore if an 
            /// object needs an accurate radius or such, they should be calculated here.
            /// </summary>
            void FFStarted();
            /// <summary>
            /// This method is called when the object is moving, with respect to the mouse. Relativematrix is the
            /// matrix of the change from the viewerobjects last location to its current location.
            /// </summary>
            /// <param name="vobj"></param>
            /// <param name="relativeMatrix"></param>
            void FFMoving(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent);
            /// <summary>
            /// This method is called when the free forming ends.
            /// </summary>
            /// <param name="vobj"></param>
            void FFEnding(ViewerObject vobj);
        }

        /// <summary>
        /// Default free forming handler which performs no operation.
        /// </summary>
        public class FreeFormNOPHandler : IFreeFormHandler
        {
            public virtual void FFStarting(ViewerObject vobj) { }

            public virtual void FFStarted() { }

            public virtual void FFMoving(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent) { }

            public virtual void FFEnding(ViewerObject vobj) { }
        }

        /// <summary>
        /// Example freeformhandler which forces object to have certain discrete rotation steps-wise movement.
        /// </summary>
        public class DiscreteRotationHandler : IFreeFormHandler, IDisposable
        {
            protected int rotationalSymmetry;
            protected Vec3 rotationAxis;
            protected Vec3 pointOnAxis;

            protected ViewerObject vobjOriginal;
            protected ViewerObject vobjGhost;
            protected Matrix4 toWorldBeginning;

            public DiscreteRotationHandler(ViewerObject vobj, int rotationalSymmetry)
            {
                this.rotationalSymmetry = rotationalSymmetry;
                this.vobjOriginal = vobj;
                Matrix4 vobjStart = vobj.MatrixToWorld;
                toWorldBeginning = vobjStart;
                // Ghost shares the mesh of the object and is added to the viewer right away. It
                // stays hidden until FFStarted and is hidden again by FFEnding.
                ViewerObject ghost = MeshFactoryDotNet.CreateSharedMesh(vobj, null);
                vobjGhost = ghost;
                vobj.Viewer.AddObject(ghost);
                Vec3 center = vobj.GetCenter();
                // Initial scaling is about the object centre. FFStarted replaces it with scaling
                // about the rotation centre.
                Matrix4 vobjScaled = Matrix4.Scaling(1.2, center);
                Matrix4 vobjGhostMatrix = vobjGhost.MatrixToWorld * vobjScaled;
                vobjGhost.MatrixToWorld = vobjGhostMatrix;
                RenderMaterial freeformRenderMaterial_FreeformingAllowed = Config.ColorParams.GetFreeformRenderMaterial(ToothPartType.InterProxSurface);
                vobjGhost.RenderMaterial_FreeformingAllowed = freeformRenderMaterial_FreeformingAllowed;
                RenderMaterial freeformRenderMaterial = Config.ColorParams.GetFreeformRenderMaterial(ToothPartType.InterProxSurface);
                vobjGhost.RenderMaterial = freeformRenderMaterial;
                Color ghostinColor = Color.Red;
                Color ghostColorDiffuse = Config.ColorParams.GetColor("FreeFormingGhost", ghostinColor);
                vobjGhost.ColorDiffuse = ghostColorDiffuse;
                vobjGhost.Opacity = 0.3;
                vobjGhost.Visible = false;
            }

            private void ReleaseResources()
            {
                // The ghost added to the viewer by the constructor is taken out and released.
                if (vobjGhost != null && vobjGhost.Viewer != null)
                {
                    vobjGhost.Viewer.RemoveObject(vobjGhost, true);
                }
                vobjGhost = null;
            }

            public virtual void FFStarting(ViewerObject vobj) { }

            public virtual void FFStarted()
            {
                // Axis and centre are read from the viewer's current freeform settings at this
                // moment. The start pose is re-taken here because movement may already have
                // happened since FFStarting.
                if (rotationalSymmetry > 1)
                {
                    Vec3 normalized = vobjOriginal.Viewer.FreeformSettings.Direction.GetNormalized();
                    rotationAxis = normalized;
                    FreeformSettings FreeformSettings = vobjOriginal.Viewer.FreeformSettings;
                    pointOnAxis = FreeformSettings.CenterPoint;
                    // Ghost is placed on the original and scaled 1.2 about the rotation centre, so
                    // it encloses the object while it rotates.
                    Matrix4 ghost2Scaled = Matrix4.Scaling(1.2, pointOnAxis);
                    Matrix4 vobjGhostMatrix = vobjOriginal.MatrixToWorld * ghost2Scaled;
                    vobjGhost.MatrixToWorld = vobjGhostMatrix;
                    vobjGhost.Visible = true;
                    Matrix4 vobjStartRotated = vobjOriginal.MatrixToWorld;
                    toWorldBeginning = vobjStartRotated;
                }
            }

            public virtual void FFMoving(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
            {
                // Acts only on the object this handler was built for. A symmetry of 0 or 1 means
                // no snapping, and the object moves as the viewer moves it.
                if (vobj == vobjOriginal && rotationalSymmetry > 1)
                {
                    // The ghost, not the original, accumulates the raw mouse movement, because the
                    // original is overwritten with a snapped pose on every call. This must happen
                    // before the angle is measured below.
                    Matrix4 ghostmatrix = vobjGhost.MatrixToWorld * relativeMatrix;
                    vobjGhost.MatrixToWorld = ghostmatrix;
                    // Removes the start pose, leaving only the change since FFStarted. That change
                    // includes the 1.2 scaling of the ghost, which is why the direction is
                    // normalized again after it is transformed.
                    Matrix4 ghostFromNow = toWorldBeginning.Inverse();
                    Matrix4 ghostToOriginal = ghostFromNow * vobjGhost.MatrixToWorld;
                    // Any vector perpendicular to the axis works as a probe. Its signed angle to
                    // its transformed copy, measured about rotationAxis, gives the rotation made
                    // so far.
                    Vec3 orthogonalVector = rotationAxis.GetOrthogonalVector();
                    Vec3 originalOrthonormal = orthogonalVector.GetNormalized();
                    Vec3 originalOrthonormalTemp = originalOrthonormal;
                    Vec3 movedToNormalized = ghostToOriginal.MultDirMatrix(originalOrthonormal);
                    Vec3 movedToNormalized2 = movedToNormalized.GetNormalized();
                    double innerAngleRightHandedSigned = originalOrthonormalTemp.CalculateInnerAngleRightHandedSigned(movedToNormalized2, rotationAxis);
                    double rotationalSymmetrycasted = (double)rotationalSymmetry;
                    // Fraction of a full turn measured in symmetry steps. For rotationalSymmetry 4
                    // and an angle of 1.0 rad: 4 * 1.0 / 2π ≈ 0.637 steps.
                    double times = rotationalSymmetrycasted * innerAngleRightHandedSigned / (2 * Math.PI);
                    double targetTimeUp = Math.Ceiling(times);
                    double targetTimeDown = Math.Floor(times);
                    double targetTime;
                    // Rounds to the nearest whole step. For 0.637 the ceiling is 1 away by 0.363
                    // and the floor 0 is away by 0.637, so 1 is taken. An exact tie (x.5) goes up.
                    if (targetTimeUp - times > times - targetTimeDown)
                    {
                        targetTime = targetTimeDown;
                    }
                    else
                    {
                        targetTime = targetTimeUp;
                    }
                    // Snapped angle is 2π / symmetry times the step count. For 4-fold symmetry and
                    // step 1 that is π/2 about the axis through pointOnAxis.
                    Matrix4 vobjMatrixCombinedRotated = Matrix4.Rotation(rotationAxis, 2 * Math.PI / rotationalSymmetrycasted * targetTime, pointOnAxis);
                    // The snapped rotation is always composed onto the start pose, not onto the
                    // current pose. Snapping therefore never accumulates rounding from earlier
                    // mouse moves.
                    Matrix4 vobjMatrixCombined = toWorldBeginning * vobjMatrixCombinedRotated;
                    vobjOriginal.MatrixToWorld = vobjMatrixCombined;
                    // Ghost shows the unsnapped angle, enlarged 1.2 times about pointOnAxis, so
                    // the user sees where the mouse is while the real object jumps in steps.
                    Matrix4 ghostScaled = Matrix4.Scaling(1.2, pointOnAxis);
                    Matrix4 ghostRotated = Matrix4.Rotation(rotationAxis, innerAngleRightHandedSigned, pointOnAxis);
                    Matrix4 ghostMatrixCombined = toWorldBeginning * ghostRotated * ghostScaled;
                    vobjGhost.MatrixToWorld = ghostMatrixCombined;
                }
            }

            public virtual void FFEnding(ViewerObject vobj)
            {
                vobjGhost.Visible = false;
            }

            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    ReleaseResources();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Class represending per-object free forming settings.
        /// </summary>
        public class PerObjectFreeFormSettings
        {
            /// <summary>
            /// Freeforming that will be used when NO modifier key is down.
            /// </summary>
            public FreeformSettings noModifierKeySettings;
            /// <summary>
            /// Freeforming that will be used when CTRL modifier key is down.
            /// </summary>
            public FreeformSettings ctrlKeySettings;
            /// <summary>
            /// Freeforming that will be used when SHIFT modifier key is down.
            /// </summary>
            public FreeformSettings shiftKeySettings;
            /// <summary>
            /// Freeforming that will be used when CTRL and SHIFT modifier keys are down.
            /// </summary>
            public FreeformSettings ctrlShiftKeySettings;

            public IFreeFormHandler freeFormHandler = new FreeFormNOPHandler();


            /// <summary>
            /// Constructs FFSetting instance.
            /// </summary>
            /// <param name="noModifierKey">Represents FreeFormSettings when NO modifier key is down.</param>
            /// <param name="ctrlKey">Represents FreeFormSettings when the CTRL modifier key is down.</param>
            /// <param name="shiftKey">Represents FreeFormSettings when the SHIFT key is down.</param>
            /// <param name="ctrlShiftKey">Represents FreeFormSettings when BOTH the CTRL and SHIFT modifier keys are down.</param>
            public PerObjectFreeFormSettings(FreeformSettings noModifierKey, FreeformSettings ctrlKey, FreeformSettings shiftKey, FreeformSettings ctrlShiftKey)
            {
                noModifierKeySettings = noModifierKey;
                ctrlKeySettings = ctrlKey;
                shiftKeySettings = shiftKey;
                ctrlShiftKeySettings = ctrlShiftKey;
                freeFormHandler = new FreeFormNOPHandler();
            }
            /// <summary>
            /// Constructs FFSetting instance. CTRL_SHIFT key combination setting is using the NONE type.
            /// </summary>
            /// <param name="noModifierKey">Represents FreeFormSettings when NO modifier key is down.</param>
            /// <param name="ctrlKey">Represents FreeFormSettings when the CTRL modifier key is down.</param>
            /// <param name="shiftKey">Represents FreeFormSettings when the SHIFT key is down.</param>
            public PerObjectFreeFormSettings(FreeformSettings noModifierKey, FreeformSettings ctrlKey, FreeformSettings shiftKey)
            {
                noModifierKeySettings = noModifierKey;
                ctrlKeySettings = ctrlKey;
                shiftKeySettings = shiftKey;
                freeFormHandler = new FreeFormNOPHandler();
                FreeformSettings ctrlShift = new FreeformSettings
                {
                    FixedToFirstObject = true,
                    type = FreeformType.None
                };
                ctrlShiftKeySettings = ctrlShift;
            }
            /// <summary>
            /// Constructs FFSetting instance. SHIFT and CTRL_SHIFT key combination settings are using the NONE type.
            /// </summary>
            /// <param name="noModifierKey">Represents FreeFormSettings when NO modifier key is down.</param>
            /// <param name="ctrlKey">Represents FreeFormSettings when the CTRL modifier key is down.</param>
            public PerObjectFreeFormSettings(FreeformSettings noModifierKey, FreeformSettings ctrlKey)
            {
                noModifierKeySettings = noModifierKey;
                ctrlKeySettings = ctrlKey;
                freeFormHandler = new FreeFormNOPHandler();
                FreeformSettings none = new FreeformSettings
                {
                    type = FreeformType.None,
                    FixedToFirstObject = true
                };
                // Both fields receive a copy of the same None value, so editing one does not
                // change the other.
                shiftKeySettings = none;
                ctrlShiftKeySettings = none;
            }
            /// <summary>
            /// Constructs FFSetting instance. CTRL, SHIFT and CTRL_SHIFT key combination settings are using the same given setting.
            /// </summary>
            /// <param name="settings">Represents the freeformsettings that will be set on all keyboard modifier cases.</param>
            public PerObjectFreeFormSettings(FreeformSettings settings)
            {
                noModifierKeySettings = settings;
                ctrlKeySettings = settings;
                shiftKeySettings = settings;
                ctrlShiftKeySettings = settings;
                freeFormHandler = new FreeFormNOPHandler();
            }
            /// <summary>
            /// Constructs FFSetting instance. All key combination settings are using the NONE free forming type.
            /// </summary>
            public PerObjectFreeFormSettings()
            {
                freeFormHandler = new FreeFormNOPHandler();
            }
            /// <summary>
            /// Returns the PerObjectFreeFormSettings represending none type free forming.
            /// </summary>
            /// <returns></returns>
            public static PerObjectFreeFormSettings FFTypeNone()
            {
                FreeformSettings none = new FreeformSettings
                {
                    type = FreeformType.None,
                    FixedToFirstObject = true
                };
                return new PerObjectFreeFormSettings(none);
            }
            /// <summary>
            /// Gets the wanted FreeformSettings value based on the selected modifier key setup.
            /// </summary>
            /// <param name="selected">Selected modifier key setup, use the constants provided.</param>
            /// <returns></returns>
            public ref FreeformSettings Get(SelectedSettings selected)
            {
                switch (selected)
                {
                    case SelectedSettings.NO_MODIFIER:
                        return ref noModifierKeySettings;
                    case SelectedSettings.CTRL:
                        return ref ctrlKeySettings;
                    case SelectedSettings.SHIFT:
                        return ref shiftKeySettings;
                    case SelectedSettings.CTRL_SHIFT:
                        return ref ctrlShiftKeySettings;
                    default:
                        return ref noModifierKeySettings;
                }
            }
        }
        /// <summary>
        /// Constants representing which settings are selected from the PerObjectFreeFormSettings.
        /// </summary>
        public enum SelectedSettings
        {
            NO_MODIFIER = 0,
            CTRL = 1,
            SHIFT = 2,
            CTRL_SHIFT = 3
        }
        /// <summary>
        /// A list of modifier key settings to ignore when executing the freeform setting changes.
        /// </summary>
        public List<SelectedSettings> IgnoredSettings
        {
            get
            {
                return _ignoredSettings;
            }
            set
            {
                _ignoredSettings = value;
            }
        }


        /// <summary>
        /// Gets/sets if the freeforming settings changer is in use. When it is turned off, the viewer's
        /// free forming is set back to none.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
                // Turning off only resets the viewer to None. It does not call the handler's
                // FFEnding or clear the active object.
                if (value == false)
                {
                    FreeformSettings ffsettings = new FreeformSettings();
                    ffsettings.type = FreeformType.None;
                    ffsettings.FixedToFirstObject = true;
                    _viewer.FreeformSettings = ffsettings;
                }
            }
        }
        /// <summary>
        /// Gets/sets if the FreeFormSettingsChanger should use the global restrictions the whole time, no
        /// matter what object we are freeforming (except those that are ignored, or same set per object).
        /// </summary>
        public bool UseGlobalRestrictions
        {
            get
            {
                return _useGlobalRestrictions;
            }
            set
            {
                _useGlobalRestrictions = value;
            }
        }
        /// <summary>
        /// Gets/sets the global restrictions.
        /// </summary>
        public PerObjectFreeFormSettings GlobalRestrictions
        {
            get
            {
                return _globalRestrictions;
            }
            set
            {
                _globalRestrictions = value;
            }
        }

        /// <summary>
        /// Event raised before the free forming settings are changed, for example when ctrl or shift is pressed
        /// or when the free forming ends.
        /// </summary>
        public event BeforeSettingsChangeHandler BeforeSettingsChange {
            // Synchronized accessors lock on this instance while combining delegates.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this._beforeSettingsChange = ((BeforeSettingsChangeHandler)Delegate.Combine(this._beforeSettingsChange, value));
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this._beforeSettingsChange = ((BeforeSettingsChangeHandler)Delegate.Remove(this._beforeSettingsChange, value));
            }
        }
        [SpecialName]
        protected void raise_BeforeSettingsChange(ViewerObject viewerObject, PerObjectFreeFormSettings settings, FreeFormSettingsChanger.SelectedSettings changedTo)
        {
            // Copying to a local means a handler removed between the null check and the call
            // cannot cause a null invocation.
            BeforeSettingsChangeHandler beforeSettingsChangeHandler = this._beforeSettingsChange;
            if (beforeSettingsChangeHandler != null)
            {
                beforeSettingsChangeHandler(viewerObject, settings, changedTo);
            }
        }
        public delegate void BeforeSettingsChangeHandler(ViewerObject vobj, PerObjectFreeFormSettings settings, FreeFormSettingsChanger.SelectedSettings changedTo);

        /// <summary>
        /// Event for the end of free forming.
        /// </summary>
        public event OnFreeformingEndHandler OnFreeformingEnd {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this._onFreeformingEnd = ((OnFreeformingEndHandler)Delegate.Combine(this._onFreeformingEnd, value));
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this._onFreeformingEnd = ((OnFreeformingEndHandler)Delegate.Remove(this._onFreeformingEnd, value));
            }
        }
        [SpecialName]
        protected void raise_OnFreeformingEnd()
        {
            OnFreeformingEndHandler onFreeformingEndHandler = this._onFreeformingEnd;
            if (onFreeformingEndHandler != null)
            {
                onFreeformingEndHandler();
            }
        }
        public delegate void OnFreeformingEndHandler();

        private System.Collections.Generic.List<SelectedSettings> _ignoredSettings;
        private OnFreeformingEndHandler _onFreeformingEnd;
        private BeforeSettingsChangeHandler _beforeSettingsChange;
        private bool freeFormingActive;
        private ViewerObject activeFreeformingObject;
        private Viewer _viewer;
        private bool _enabled;
        private bool _useGlobalRestrictions;
        private PerObjectFreeFormSettings _globalRestrictions;
        private readonly System.Collections.Generic.Dictionary<ViewerObject, PerObjectFreeFormSettings> _partsToMove = new Dictionary<ViewerObject, PerObjectFreeFormSettings>();
        /// <summary>
        /// Constructs a new FreeFormSettingsChanger for the selected viewer.
        /// </summary>
        /// <param name="viewer">The viewer that this will take charge of.</param>
        public FreeFormSettingsChanger(Viewer viewer)
        {
            _viewer = viewer;
            freeFormingActive = false;
            activeFreeformingObject = null;
            AddDelegates();
            // Global defaults start as None for all keys; then three keys are given rotation
            // modes, and CTRL_SHIFT stays None. These are only consulted when
            // UseGlobalRestrictions is set.
            PerObjectFreeFormSettings freeFormSettings = PerObjectFreeFormSettings.FFTypeNone();
            freeFormSettings.noModifierKeySettings.type = FreeformType.GroupViewingRotationYZ;
            freeFormSettings.ctrlKeySettings.type = FreeformType.RotationFixedCenterPointXY;
            freeFormSettings.shiftKeySettings.type = FreeformType.RotationFixedCenterPointZ;
            _globalRestrictions = freeFormSettings;
            _useGlobalRestrictions = false;
            _ignoredSettings = new System.Collections.Generic.List<SelectedSettings>();
            this._enabled = true;
        }
        /// <summary>
        /// Helper function to safely dispose this changer.
        /// </summary>
        private void Cleanup()
        {
            // Iterates a copy of the keys because Remove changes the dictionary. This must run
            // before RemoveDelegates and before _viewer is cleared, since Remove may call
            // DisableFreeforming, which uses _viewer.
            foreach (ViewerObject vobj in new System.Collections.Generic.List<ViewerObject>(_partsToMove.Keys))
            {
                this.Remove(vobj);
            }
            RemoveDelegates();
            activeFreeformingObject = null;
            _globalRestrictions = null;
            _viewer = null;
        }
        /// <summary>
        /// Sets the ViewerObjects to freeform with given settings. The modifier keys will be used to set different settings with the modifier keys,
        /// which allows for example restricting one object to x/y rotations and allow to use this viewer in a normal group mode with y/z rotation.
        /// </summary>
        /// <param name="objects"></param>
        /// <param name="settings"></param>
        public void Set(System.Collections.Generic.ICollection<ViewerObject> objects, PerObjectFreeFormSettings settings)
        {
            System.Collections.Generic.IEnumerator<ViewerObject> enumerator = objects.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    this.Set(enumerator.Current, settings);
                }
            }
            finally
            {
                if (enumerator != null)
                {
                    enumerator.Dispose();
                }
            }
        }
        /// <summary>
        /// Sets the ViewerObjects to freeform with different settings when different modifier keys are pressed.
        /// Other modifier keys will remain unused.
        /// </summary>
        /// <param name="objects"></param>
        /// <param name="noModifierKey"></param>
        /// <param name="ctrlKey"></param>
        public void Set(System.Collections.Generic.ICollection<ViewerObject> objects, FreeformSettings noModifierKey, FreeformSettings ctrlKey)
        {
            System.Collections.Generic.IEnumerator<ViewerObject> enumerator = objects.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    this.Set(enumerator.Current, noModifierKey, ctrlKey);
                }
            }
            finally
            {
                if (enumerator != null)
                {
                    enumerator.Dispose();
                }
            }
        }
        /// <summary>
        /// Sets the ViewerObjects to freeform with same settings with all modifier keys.
        /// </summary>
        /// <param name="objects"></param>
        /// <param name="settings"></param>
        public void Set(System.Collections.Generic.ICollection<ViewerObject> objects, FreeformSettings settings)
        {
            System.Collections.Generic.IEnumerator<ViewerObject> enumerator = objects.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    this.Set(enumerator.Current, settings);
                }
            }
            finally
            {
                if (enumerator != null)
                {
                    enumerator.Dispose();
                }
            }
        }
        /// <summary>
        /// Sets the ViewerObject to freeform with the given settings.
        /// </summary>
        /// <param name="vobj"></param>
        /// <param name="settings"></param>
        public void Set(ViewerObject vobj, PerObjectFreeFormSettings settings)
        {

            // A second Set for the same object replaces its settings.
            this._partsToMove[vobj] = settings;
            // Unsubscribing before subscribing keeps exactly one handler when Set is called
            // repeatedly for the same object.
            vobj.OnMouseDownObject -= new OnMouseDownObjectEvent(this.OnMouseDownObject);
            vobj.OnMouseDownObject += new OnMouseDownObjectEvent(this.OnMouseDownObject);
        }
        /// <summary>
        /// Sets the ViewerObject to freeform with the given settings.
        /// </summary>
        /// <param name="vobj"></param>
        /// <param name="noModifierKey"></param>
        /// <param name="ctrlKey"></param>
        public void Set(ViewerObject vobj, FreeformSettings noModifierKey, FreeformSettings ctrlKey)
        {
            this.Set(vobj, new PerObjectFreeFormSettings(noModifierKey, ctrlKey));
        }
        /// <summary>
        /// Sets the ViewerObject to freeform with the given settings.
        /// </summary>
        /// <param name="vobj"></param>
        /// <param name="settings"></param>
        public void Set(ViewerObject vobj, FreeformSettings settings)
        {
            this.Set(vobj, new PerObjectFreeFormSettings(settings));
        }
        /// <summary>
        /// Gets the currently set settings for give object.
        /// </summary>
        /// <param name="vobj"></param>
        /// <returns></returns>
        public PerObjectFreeFormSettings Get(ViewerObject vobj)
        {
            PerObjectFreeFormSettings perObjectFreeFormSettings = null;
            // Returns null for objects that were never Set or were removed.
            this._partsToMove.TryGetValue(vobj, out perObjectFreeFormSettings);
            return perObjectFreeFormSettings;
        }
        /// <summary>
        /// Removes the settings and the free forming ability of the given viewerobject, and disables
        /// the free forming.
        /// </summary>
        /// <param name="vobj"></param>
        public void Remove(ViewerObject vobj)
        {
            // The entry is removed after DisableFreeforming runs, so if this object is the active
            // one its handler's FFEnding is still reached by the lookup there. Any Remove of a known
            // object ends the current session, even one on another object.
            if (this._partsToMove.ContainsKey(vobj))
            {
                this.DisableFreeforming();
                this._partsToMove.Remove(vobj);
                vobj.OnMouseDownObject -= new OnMouseDownObjectEvent(this.OnMouseDownObject);
            }
        }
        /// <summary>
        /// Removes the free forming ability and the settings of all objects.
        /// </summary>
        public void Clear()
        {
            foreach (ViewerObject vobj in new System.Collections.Generic.List<ViewerObject>(this._partsToMove.Keys))
            {
                this.Remove(vobj);
            }
        }

        
        /// <summary>
        /// Finds the object that is currently free formed and its settings.
        /// </summary>
        /// <param name="vobj"></param>
        /// <param name="ffs"></param>
        /// <returns>True if settings were found for the active object.</returns>
        private bool FindSettingsFromFreeformObjectsCurrentlyActive(ref ViewerObject vobj, ref PerObjectFreeFormSettings ffs)
        {
            ViewerObject actFreeformObj = activeFreeformingObject;
            if (actFreeformObj == null)
            {
                return false;
            }
            // vobj is filled even when no settings are found for it, so callers must check the
            // return value.
            vobj = actFreeformObj;
            return _partsToMove.TryGetValue(activeFreeformingObject, out ffs);
        }
        /// <summary>
        /// Adds delegates to the viewer to use with the free forming changer.
        /// </summary>
        private void AddDelegates()
        {
            _viewer.OnViewerKeyDown += new System.Windows.Forms.KeyEventHandler(this.OnViewerKeyDown);
            _viewer.OnViewerKeyUp += new System.Windows.Forms.KeyEventHandler(this.OnViewerKeyUp);
            _viewer.MouseUp += new System.Windows.Forms.MouseEventHandler(this.OnMouseUp);
            _viewer.OnViewerFreeformMovement += new DentalBaseDotNet.OnViewerFreeformMovementEventHandler(this.OnViewerFreeformMovement);
            _viewer.LostFocus += new System.EventHandler(this.OnLostFocus);
        }
        /// <summary>
        /// Removes the delegates to the viewer used with the free forming changer.
        /// </summary>
        private void RemoveDelegates()
        {
            _viewer.OnViewerKeyDown -= new System.Windows.Forms.KeyEventHandler(this.OnViewerKeyDown);
            _viewer.OnViewerKeyUp -= new System.Windows.Forms.KeyEventHandler(this.OnViewerKeyUp);
            _viewer.MouseUp -= new System.Windows.Forms.MouseEventHandler(this.OnMouseUp);
            _viewer.OnViewerFreeformMovement -= new DentalBaseDotNet.OnViewerFreeformMovementEventHandler(this.OnViewerFreeformMovement);
            _viewer.LostFocus -= new System.EventHandler(this.OnLostFocus);
        }
        /// <summary>
        /// Disables the viewer's free form ability.
        /// </summary>
        private void DisableFreeforming()
        {
            // FFEnding is called while the active object is still recorded, before it is cleared
            // below.
            if (this.activeFreeformingObject != null)
            {
                if (_partsToMove.TryGetValue(this.activeFreeformingObject, out PerObjectFreeFormSettings perFFSettings))
                {
                    perFFSettings.freeFormHandler.FFEnding(this.activeFreeformingObject);
                }
            }
            _viewer.VisualizeSelectedDisabled = false;
            // Also runs when no session is active, for example on focus loss; it then just resets
            // the viewer and raises both events.
            FreeformSettings freeFormSettings = default(FreeformSettings);
            freeFormSettings.type = FreeformType.None;
            freeFormSettings.FixedToFirstObject = true;
            // Listeners are told of the change to None with null object and settings before the
            // viewer is reset. The end event fires only after all state is cleared.
            BeforeSettingsChangeHandler beforeSettingsChange = this._beforeSettingsChange;
            if (beforeSettingsChange != null)
            {
                beforeSettingsChange(null, null, SelectedSettings.NO_MODIFIER);
            }
            _viewer.FreeformSettings = freeFormSettings;
            this.freeFormingActive = false;
            this.activeFreeformingObject = null;
            OnFreeformingEndHandler onFreeformingEnd = this._onFreeformingEnd;
            if (onFreeformingEnd != null)
            {
                onFreeformingEnd();
            }
        }
        /// <summary>
        /// Deletion.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Cleanup();
            }
        }
        /// <summary>
        /// Disposes the viewer object changer. Disables free forming and closes all delegates to the viewer.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// When the viewer key is down, we might need to change the free forming configuration when ctrl/shift key pressed => do it in here.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnViewerKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Only a CTRL or SHIFT press can change the selected settings. Key-up reacts to any
            // key so that releasing a modifier is also seen.
            if (e.Control || e.Shift)
            {
                if (_enabled)
                {
                    ViewerObject vobj = null;
                    PerObjectFreeFormSettings ffs = null;
                    if (this.FindSettingsFromFreeformObjectsCurrentlyActive(ref vobj, ref ffs))
                    {
                        this.InvokeBeforeSettingsChanged(ffs, vobj);
                    }
                }
            }
        }
        /// <summary>
        /// When the viewer key is up, we might need to change the free forming configuration when ctrl/shift key pressed => do it in here.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnViewerKeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (_enabled)
            {
                {
                    ViewerObject vobj = null;
                    PerObjectFreeFormSettings ffs = null;
                    if (this.FindSettingsFromFreeformObjectsCurrentlyActive(ref vobj, ref ffs))
                    {
                        this.InvokeBeforeSettingsChanged(ffs, vobj);
                    }
                }
            }
        }
        /// <summary>
        /// When the left mouse button goes up while free forming, the free forming is disabled.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Only the left button ends a session, and only while one is marked active.
            if (e.Button == System.Windows.Forms.MouseButtons.Left && this.freeFormingActive)
            {
                DisableFreeforming();
            }
        }
        /// <summary>
        /// Tells the free forming handler that there has been a viewer free forming movement.
        /// </summary>
        /// <param name="vobj"></param>
        /// <param name="relativeMatrix"></param>
        /// <param name="vobjThatWasOriginallyMovedByMouseIfDifferent"></param>
        private void OnViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            ViewerObject activeFreeformingObject = this.activeFreeformingObject;
            if (activeFreeformingObject != null)
            {
                // Relies on the active object still being in _partsToMove. Remove clears the
                // active object through DisableFreeforming, which keeps this lookup valid.
                _partsToMove[activeFreeformingObject].freeFormHandler.FFMoving(vobj, relativeMatrix, vobjThatWasOriginallyMovedByMouseIfDifferent);
            }
        }
        /// <summary>
        /// When the focus is lost, free forming is disabled.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLostFocus(object sender, System.EventArgs e)
        {
            // Ending the session on focus loss keeps a missed mouse-up from leaving free forming
            // switched on.
            this.DisableFreeforming();
        }
    }
}
