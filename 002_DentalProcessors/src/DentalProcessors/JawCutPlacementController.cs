/*
 * Switches a viewer's freeform dragging to a local, screen-directed mode on the left button, and
 * exposes the cut rectangle sizes and permission flags. It notifies listeners through
 * OnCutWasMoved. A FreeFormSettingsChanger gates cut changes and tilting, and tilting depends on
 * whether the CTRL setting is in its ignored list. The jaw transform and its inverse are stored
 * together. Disposal releases the settings changer, unhooks the viewer movement handler and
 * restores the saved viewer settings, then disposes the cut collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Forms;

using DentalBaseDotNet;

using Math = System.Math;

namespace DentalProcessors
{
    public partial class JawCutPlacementController : IDisposable
    {
        public delegate void OnCutWasMovedHandler();
        /// <summary>
        /// Backing delegate for OnCutWasMoved; null while no handler is attached.
        /// </summary>
        private OnCutWasMovedHandler OnCutWasMovedEvent;

        protected readonly aqg m_cuts;
        protected IJawCurve m_jawCurve;
        /// <summary>
        /// Read and written through CutHeightChangable, and reset to false when managed state is
        /// disposed.
        /// </summary>
        private bool m_attributesModified;

        protected unsafe virtual int FindBound(int tooth_a, int tooth_b, bool isUpperBound, float* t)
        {
            return isUpperBound ? 1 : 0;
        }

        protected DentalBaseDotNet.Viewer _viewer;
        protected float _rectangleZOffset;
        protected float _rectangleHeight;
        protected float m_rectangleWidth;

        protected float m_rotationControlRadius;

        protected bool _cutChangesAllowed;

        protected FreeformSettings _originalFreeFormSettings;
        protected ViewerMouseButtons _originalViewerMouseButtons;

        protected float m_defaultHeight;
        protected float m_defaultWidth;
        protected FreeFormSettingsChanger freeFormSettingsChanger;

        protected Matrix4 m_jawTransform;
        protected Matrix4 m_jawTransformInverse;

        /// <summary>
        /// AddDelegates and RemoveDelegates must be paired, because each += adds one more
        /// subscription and each -= removes only one.
        /// </summary>
        protected void AddDelegates()
        {
            _viewer.OnViewerFreeformMovement += OnViewerFreeformMovement;

            GC.KeepAlive(this);
        }

        protected void RemoveDelegates()
        {
            _viewer.OnViewerFreeformMovement -= OnViewerFreeformMovement;

            GC.KeepAlive(this);
        }

        private void DisposeManaged()
        {
            // After this, freeFormSettingsChanger is null, so CutChangesAllowed, CutTiltingAllowed
            // and other members that dereference it may only be used before Dispose.
            freeFormSettingsChanger?.Dispose();
            freeFormSettingsChanger = null;

            RemoveDelegates();
            RestoreFreeformSettings();
            m_attributesModified = false;
        }

        public float RectangleZOffset
        {
            get { return _rectangleZOffset; }
            set { _rectangleZOffset = value; }
        }

        public float RectangleHeight
        {
            get { return _rectangleHeight; }
            set { _rectangleHeight = value; }
        }

        public bool CutChangesAllowed
        {
            get { return _cutChangesAllowed; }
            set
            {
                // The changer is updated before the flag, so a throw here leaves
                // _cutChangesAllowed at its old value.
                freeFormSettingsChanger.Enabled = value;
                _cutChangesAllowed = value;
            }
        }

        public float DefaultRectangleWidth
        {
            set
            {
                m_defaultWidth = value;
                // Runs after the new default is stored, so ResizeRectangleWidth sees the updated
                // m_defaultWidth.
                ResizeRectangleWidth(1.0f);
            }
        }

        public float RectangleWidth
        {
            get { return m_rectangleWidth; }
        }

        public bool CutHeightChangable
        {
            get { return m_attributesModified; }
            set { m_attributesModified = value; }
        }

        public IJawCurve JawCurve
        {
            get { return m_jawCurve; }
        }

        public FreeFormSettingsChanger FFSettingsChanger
        {
            get { return freeFormSettingsChanger; }
        }

        public Matrix4 JawTransform
        {
            get { return m_jawTransform; }
            set
            {
                // Setting through the property keeps m_jawTransformInverse matching
                // m_jawTransform, and the inverse is computed once here rather than at each use.
                m_jawTransform = value;
                Matrix4 jawTransformInverse = m_jawTransform.Inverse();
                m_jawTransformInverse = jawTransformInverse;

                GC.KeepAlive(this);
            }
        }

        public void RestoreFreeformSettings()
        {
            _viewer.FreeformSettings = _originalFreeFormSettings;
            _viewer.FreeformButtons = _originalViewerMouseButtons;

            GC.KeepAlive(this);
        }

        public void InitializeFreeformSettings()
        {
            // Local freeform movement, with its direction taken in screen space along Z and fixed
            // to the first object; RestoreFreeformSettings puts back the saved _original values.
            var freeformSettings = new FreeformSettings
            {
                type = FreeformType.eFreeformLocal,
                Direction = Vec3.AxisZ,
                DirectionType = FreeformDirectionType.eFreefromDirectionTypeScreen,
                FixedToFirstObject = true
            };

            _viewer.FreeformSettings = freeformSettings;

            _viewer.FreeformButtons = ViewerMouseButtons.eViewerMouseButtonLeft;

            GC.KeepAlive(this);
        }

        public event OnCutWasMovedHandler OnCutWasMoved
        {
            // Synchronized locks on this instance, so concurrent add and remove calls cannot lose
            // a combined handler.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnCutWasMovedEvent = (OnCutWasMovedHandler)Delegate.Combine(OnCutWasMovedEvent, value); GC.KeepAlive(this); }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnCutWasMovedEvent = (OnCutWasMovedHandler)Delegate.Remove(OnCutWasMovedEvent, value); GC.KeepAlive(this); }
        }

        protected void raise_OnCutWasMoved()
        {
            // Copying to a local first means that a handler removed on another thread after the
            // null check cannot turn the call into a null invocation.
            OnCutWasMovedHandler handler = OnCutWasMovedEvent;
            if (handler != null)
            {
                handler();
            }
        }

        public static unsafe DentalBase.ColorRGBA* DefaultCutColor(DentalBase.ColorRGBA* a, int mesialToothId, int mesialToothNeighbourId)
        {
            int mesialIndex = DentalData.Tooth.TOOTH_NUMBER_TO_EXTENDED(mesialToothId) % 100;
            // Both tooth numbers go through TOOTH_NUMBER_TO_EXTENDED and modulo 100, and
            // colorPosition = (neighbourIndex + mesialIndex - 2) / 7.5; for indices 3 and 4 it is
            // 5 / 7.5 ≈ 0.667, so the first branch is taken.
            float colorPosition = ((int)(DentalData.Tooth.TOOTH_NUMBER_TO_EXTENDED(mesialToothNeighbourId) % 100) + (int)mesialIndex - 2f) / 7.5f;
            // Each band sweeps one argument linearly between 0.4 and 1.0 while the others stay at
            // 0.4 or 1; at 0.667 the third argument is 0.667 * 0.6 + 0.4 = 0.8.
            if (colorPosition < 1f)
            {
                Module1.ykb(a, 1f, 0.4f, (float)((double)colorPosition * 0.6000000238418579 + 0.4000000059604645), 255);
                return a;
            }
            if (colorPosition < 2f)
            {
                Module1.ykb(a, (float)((2.0 - (double)colorPosition) * 0.6000000238418579 + 0.4000000059604645), 0.4f, 1f, 255);
                return a;
            }
            if (colorPosition < 3f)
            {
                Module1.ykb(a, 0.4f, (float)(((double)colorPosition - 2.0) * 0.6000000238418579 + 0.4000000059604645), 1f, 255);
                return a;
            }
            // Positions of 3 and above land here; the third argument drops from 1.0 at 3 to 0.4 at
            // 4 and keeps falling past 4.
            Module1.ykb(a, 0.4f, 1f, (float)((4.0 - (double)colorPosition) * 0.6000000238418579 + 0.4000000059604645), 255);

            return a;
        }

        public bool CutTiltingAllowed
        {
            get
            {
                // Tilting is allowed while the tilting (ctrl) setting is not ignored, as the setter
                // keeps it.
                bool result = !freeFormSettingsChanger.IgnoredSettings.Contains(FreeFormSettingsChanger.SelectedSettings.CTRL);
                GC.KeepAlive(this);

                return result;
            }
            set
            {
                // Removes every copy of the tilting entry, so a list that picked up duplicates
                // still ends with at most one.
                while (freeFormSettingsChanger.IgnoredSettings.Remove(FreeFormSettingsChanger.SelectedSettings.CTRL))
                {
                }

                // Tilting is off when the tilting setting is ignored, so the entry is added back
                // only when disallowing.
                if (!value)
                {
                    freeFormSettingsChanger.IgnoredSettings.Add(FreeFormSettingsChanger.SelectedSettings.CTRL);
                }

                GC.KeepAlive(this);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // The finally block disposes m_cuts even when DisposeManaged throws.
                    DisposeManaged();
                }
                finally
                {
                    m_cuts.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
