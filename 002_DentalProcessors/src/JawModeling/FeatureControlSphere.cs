/*
 * Provides a draggable sphere that marks one feature point of a tooth part. Its position is not
 * kept in the sphere: it is read from and written to the base tooth part's mesh data, under a key
 * built from the feature type name. The four display flags each refresh the sphere through
 * UpdateFCS, which moves it to the stored point and picks visibility and colour. A mouse-down
 * handler toggles selection, and Ctrl-click selects matching spheres across the jaw. The file also
 * holds a process-wide counting lock, whose instances raise a shared counter until they are
 * released or finalized.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DentalConfig;
using DentalData;
using DentalBaseDotNet;

namespace JawModeling
{
    [Serializable()]
    public partial class FeatureControlSphere : SphereObject
    {
        /// <summary>
        /// These two fields are excluded from serialization, so they hold defaults after
        /// deserialization until assigned again.
        /// </summary>
        [NonSerialized()]
        FeatureToothPart m_FeatureToothPart;
        [NonSerialized()]
        FeaturePointType m_FeaturePointType;

        bool  m_FCSMustBeShown; //Determines whether this SphereObject could or should be shown


        /// <summary>
        /// Display state that UpdateFCS turns into visibility and colour.
        /// </summary>
        bool  m_SelectedFCS;
        bool  m_InvisibleFCS;
        bool  m_SymmetrySectedFCS;
        bool  m_FreeformingNow;
        bool m_DoubleClickedNow;

        //Properties:
        public FeatureToothPart SphereFeatureToothPart
        {
            get { return m_FeatureToothPart; }
        }

        public FeaturePointType FeatureType
        {
            get { return m_FeaturePointType; }
        }

        /// <summary>
        /// Hides the base PositionGlobal with a value that lives in the tooth part's mesh data
        /// under the feature type name. When that key is missing, the getter returns the origin.
        /// </summary>
        new public Vec3 PositionGlobal
        {
            get
            { 
                ToothPart tp = m_FeatureToothPart.BaseToothPart;
                Vec3 ret = tp.GetMeshData_Point(m_FeaturePointType.ToString()).GetValueOrDefault(new Vec3(0.0, 0.0, 0.0));
                GC.KeepAlive(this);
                return ret;
            }

            set
            {
                ToothPart tp = m_FeatureToothPart.BaseToothPart;
                // Setting this writes the mesh data only. The sphere's Location follows when
                // UpdateFCS runs.
                tp.SetMeshData_Point(m_FeaturePointType.ToString(), value);
                GC.KeepAlive(this);
            }
        }

        Vec3 m_startPosition;
        /// <summary>
        /// Plain stored value, not linked to mesh data.
        /// </summary>
        public Vec3 StartPosition
        {
            get { return m_startPosition; }
            set { m_startPosition = value; }
        }

        /// <summary>
        /// Same pattern as PositionGlobal, but with the suffix "OnTooth". For a feature type named
        /// X, the key is "XOnTooth".
        /// </summary>
        public Vec3 PositionOnTooth
        {
            get
            {
                
                ToothPart tp = m_FeatureToothPart.BaseToothPart;
                string key = m_FeaturePointType.ToString() + "OnTooth";
                Vec3 ret = tp.GetMeshData_Point(key).GetValueOrDefault(new Vec3(0.0, 0.0, 0.0));
                GC.KeepAlive(this);
                return ret;
            }

            set
            {
                ToothPart tp = m_FeatureToothPart.BaseToothPart;
                string key = m_FeaturePointType.ToString() + "OnTooth";
                tp.SetMeshData_Point(key, value);
                GC.KeepAlive(this);
            }
        }      
		
        public bool SelectedFCS
        {

            get { return m_SelectedFCS; }            
            // Every flag setter calls UpdateFCS, so setting several flags in a row repositions and
            // recolours the sphere once per assignment.
            set
            {
                m_SelectedFCS = value;
                UpdateFCS();
            }
        }

        public bool InvisibleFCS
        {
            get { return m_InvisibleFCS; }            
            set
            {
                m_InvisibleFCS = value;
                UpdateFCS();
            }
        }

        public bool FCSMustBeShown
        {
            get { return m_FCSMustBeShown; }            
            set
            {
                m_FCSMustBeShown = value;
                UpdateFCS();
            }
        }       

        public bool SymmetrySectedFCS
        {
            get { return m_SymmetrySectedFCS; }
            set
            {
                m_SymmetrySectedFCS = value;
                UpdateFCS();
            }
        }

        //Events:
        void FeatureControlSphere_mouseDownObjectEvent(object sender, OnMouseDownObjectArgs e)
        {
            //Deselected
            if (this.SelectedFCS)
            {
                // A selected sphere is deselected only when neither Ctrl nor Alt is held. A
                // Ctrl-click or Alt-click leaves it selected.
                if ((Control.ModifierKeys & Keys.Control) != Keys.Control && (Control.ModifierKeys & Keys.Alt) != Keys.Alt)
                { //this method is applied during mouse down event before we can consider if shift is pressed, thats why we use the static property here
                    SelectedFCS = false;
                }
            }
            //Selected:
            else
            {
                //if control was pressed for selecting: Also select the other controlSpheres belonging to the other half
                if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                { //this method is applied during mouse down event before we can consider if shift is pressed, thats why we use the static property here
                    // A Ctrl-click on an unselected sphere selects this sphere and every sphere
                    // among the jaw's child objects that has the same FeatureType. A plain click
                    // on an unselected sphere changes nothing in this handler.
                    SelectedFCS = true;
                    List<ViewerObject> chlds = m_FeatureToothPart.BaseToothPart.Jaw.ChildObjects;
                    foreach (ViewerObject fcs in chlds)
                    {
                        if (fcs is FeatureControlSphere)
                        {
                            FeatureControlSphere fcsSphere = (FeatureControlSphere)fcs;
                            // Spheres that are already selected are skipped, which avoids a
                            // redundant UpdateFCS call for each of them.
                            if (!fcsSphere.SelectedFCS && (fcsSphere.FeatureType == this.FeatureType))
                            {
                                fcsSphere.SelectedFCS = true;
                            }
                        }
                    }

                }
            }
        }
        
        public void UpdateFCS()
        {
            // Location is refreshed before the visibility test, so even a hidden sphere tracks the
            // stored point.
            this.Location = PositionGlobal;
            // Shown only when it must be shown and is not marked invisible. The symmetry colour
            // takes precedence over selection: with symmetry and selected both true, the sphere
            // gets the symmetry colour.
            if (m_FCSMustBeShown && !m_InvisibleFCS)
            {
                Visible = true;
                if (!m_SymmetrySectedFCS)
                {
                    if (!m_SelectedFCS)
                    {
                        this.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainControlUnselected");
                        this.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainControlUnselected"));
                    }
                    if (m_SelectedFCS)
                    {
                        this.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainControlSelected");
                        this.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainControlSelected"));
                    }
                }
                else
                {
                    this.ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls");
                    this.SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls"));
                }
                GC.KeepAlive(this);
            }
            else
            {
                Visible = false;
            }
	    }
        double m_OpacityMin;
        double m_OpacityMax;

        /// <summary>
        /// The mouse-down handler is detached only on explicit disposal. The finally block ensures
        /// the base is disposed even if detaching throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.OnMouseDownObject -= new OnMouseDownObjectEvent(FeatureControlSphere_mouseDownObjectEvent);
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
    }

    /// <summary>
    /// Counts live lock instances in one static counter, which AnyLockExists reports as held while
    /// the count is above zero.
    /// </summary>
    public class JawModelingToothPartUpdateLock : IDisposable
    {
        internal static InterlockedInteger m_ToothPartUpdateLockCount = new InterlockedInteger();
        internal bool acquired;
        public JawModelingToothPartUpdateLock()
            : base()
        {
            acquired = false;
            // Each constructed instance counts as held immediately.
            acquired = true;
            m_ToothPartUpdateLockCount.Increment();
        }

        /// <summary>
        /// A lock that is never released is only decremented when the finalizer runs, so until then
        /// AnyLockExists can stay true.
        /// </summary>
        ~JawModelingToothPartUpdateLock()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            Release();
        }

        /// <summary>
        /// The acquired flag makes release idempotent. With two locks the count is 2, and releasing
        /// one of them twice still leaves 1.
        /// </summary>
        public void Release()
        {
            if (acquired)
            {
                acquired = false;
                m_ToothPartUpdateLockCount.Decrement();
            }
        }
        public static bool AnyLockExists
        {
            get { return m_ToothPartUpdateLockCount > 0; }
        }
        public void Dispose()
        {
            Dispose(true);
            // Once released explicitly, the finalizer is suppressed, since nothing remains to
            // decrement.
            System.GC.SuppressFinalize(this);
        }
    }
}
