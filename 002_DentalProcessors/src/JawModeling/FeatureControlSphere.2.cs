using System;
using System.Windows.Threading;

using DentalBaseDotNet;
using DentalData;
using System.Runtime.InteropServices;
using System.Windows;

namespace JawModeling
{
    /// <summary>
    /// Displayable sphere of a certain radius to control feature points of the model.
    /// </summary>
    [Serializable]
    public partial class FeatureControlSphere : SphereObject
    {
        #region Member variables
        [NonSerializedAttribute]
        private FeatureToothPart m_FeatureToothPart;

        [NonSerializedAttribute]
        private FeaturePointType m_FeaturePointType;

        //uniform constant for all sphere controls of Feature Sphere Type
        private Boolean m_FCSMustBeShown;

        //selected by user using left mouse button with Ctrl key
        // then color is different
        private Boolean m_SelectedFCS;

        //invisible due to action applied (interdependance and so forth)
        // then color is the same as when unselected
        private Boolean m_InvisibleFCS;

        private Boolean m_SymmetrySectedFCS;

        //Defining if control sphere is in freeforming process 
        private Boolean m_FreeformingNow;

        //Defining if user clicked now on FeatureControlSphere
        // for Double click event for example
        private Boolean m_DoubleClickedNow;
        
        //defining start position for Move Action
        private Vec3 m_startPosition;

        //Defining upper and downer Mouse Opacity limits to show sphere or not
        private Double m_OpacityMin;

        private Double m_OpacityMax;
        #endregion Member variables

        #region Constructor and destructor

        private void dtor()
        {
            // The handler is removed so the viewer stops calling into this sphere after it is
            // disposed.
            OnMouseDownObject -= new OnMouseDownObjectEvent(FeatureControlSphere_mouseDownObjectEvent);
            dtor2();
        }
        private void dtor2()
        {
        }
        #endregion Constructor and destructor

        #region Get Set methods

        public FeatureToothPart SphereFeatureToothPart
        {
            get { return m_FeatureToothPart; }
        }

        public FeaturePointType FeatureType
        {
            get { return m_FeaturePointType; }
        }

        public Vec3 PositionGlobal
        {
            get
            {
                // The point is looked up in the base part's mesh data under the feature type's
                // name. A missing entry yields the origin rather than null, so an unset point puts
                // the sphere at zero.
                return (m_FeatureToothPart.BaseToothPart as ViewerObject).GetMeshData_Point(m_FeaturePointType.ToString()) ?? new Vec3(0, 0, 0);
            }
            set
            {
                (m_FeatureToothPart.BaseToothPart as ViewerObject).SetMeshData_Point(m_FeaturePointType.ToString(), value);
            }    
        }

        //used in Move Action for defining start position for this FeatureSphere
        public Vec3 StartPosition
        {
            get { return m_startPosition; }
            set { m_startPosition = value; }
        }

        public Vec3 PositionOnTooth
        {
            get
            {
                // This uses the same key with an "OnTooth" suffix, so every feature type stores
                // two separate points, one global and one on the tooth.
                return (m_FeatureToothPart.BaseToothPart as ViewerObject).GetMeshData_Point(m_FeaturePointType.ToString() + "OnTooth") ?? new Vec3(0, 0, 0);
            }
            set
            {
                (m_FeatureToothPart.BaseToothPart as ViewerObject).SetMeshData_Point(m_FeaturePointType.ToString() + "OnTooth", value);
            }
        }

        //defines if this FCS is Selected (CTRL + LMOUSEBUTTONDOWN) 
        public Boolean SelectedFCS
        {
            get
            {
                return m_SelectedFCS;
            }
            set
            {
                m_SelectedFCS = value;
                UpdateFCS();
            }
        }

        //defines if this FCS is Invisible
        public Boolean InvisibleFCS
        {
            get
            {
                return m_InvisibleFCS;
            }
            set
            {
                m_InvisibleFCS = value;
                UpdateFCS();
            }
        }

        //Uniform constant for all sphere controls of Feature Sphere Type
        public Boolean FCSMustBeShown
        {
            get { return m_FCSMustBeShown; }
            set
            {
                m_FCSMustBeShown = value;
                //call update settings every time we change this value in order to update visheness and colours
                UpdateFCS();
            }
        }

        //defines if this FCS is in SymmetryMode (Shift + LMOUSEBUTTONDOWN) 
        public Boolean SymmetrySectedFCS
        {
            get { return m_SymmetrySectedFCS; }
            set
            {
                m_SymmetrySectedFCS = value;
                UpdateFCS();
            }
        }
       
        /// <summary>
        /// Re-reads the stored point and moves the sphere there before recolouring, so each setter
        /// also resyncs the sphere's location with the mesh data.
        /// </summary>
        public void UpdateFCS()
        {
            Vec3 temp = PositionGlobal;
            this.Location = temp;
            // Both the shared show flag and the per-sphere invisible flag are checked. An
            // invisible sphere keeps its selection and symmetry flags, so it comes back with the
            // right colour.
            if (m_FCSMustBeShown && !m_InvisibleFCS)
            {
                Visible = true;
                // The symmetry colour takes precedence over the selection colour whenever both
                // flags are set.
                if (!m_SymmetrySectedFCS)
                {
                    if (!m_SelectedFCS)
                    {
                        ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainControlUnselected");
                        SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainControlUnselected"));
                    }
                    if (m_SelectedFCS)
                    {
                        ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainControlSelected");
                        SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainControlSelected"));
                    }
                }
                else//SymmetryFeatureControlSphere
                {
                    ColorAmbient = DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls");
                    SetColorDiffuseAndSpecular(DentalData.Config.ColorParams.GetColor("ToothChainSymmetryControls"));
                }
            }
            else
            {
                Visible = false;
            }


        }
        #endregion Get Set methods

        #region IDisposable Members

        /// <summary>
        /// The disposing path unhooks the mouse handler and then disposes the base with true. The
        /// finalizer path runs only dtor2 and disposes the base with false.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            if (disposing)
            {
                try
                {
                    dtor();
                    // The finally block still runs base.Dispose(true) before this return takes
                    // effect, and the return keeps the finalizer branch below from also running.
                    return;
                }
                finally { base.Dispose(true); }
            }

            try
            {
                dtor2();
            }
            finally { base.Dispose(false); }
        }



        #endregion
    }
}
