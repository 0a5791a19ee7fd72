/*
 * Builds a Laplace mesh chain over the jaw's teeth and controls whether its mesh object and its
 * center, central-fossa and buccal splines are visible. InitChain asks every tooth to compute its
 * Laplace4 chain points and records the teeth in the base-class lists. It then creates the mesh
 * object and finally runs UpdateChain, which shows the mesh and splines only while the chain is
 * active and its controls must be shown. AddFCSForLaplace4 gathers three control spheres per tooth
 * into one flat list. Disposal releases native resources on both the explicit path and the
 * non-disposing path.
 */
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace JawModeling
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Ansi)]
    public partial class Laplace4JawChain : JawChain
    {
        private ViewerObject                  m_LapMeshObject;
        /// <summary>
        /// These raw native pointers are why the constructor is marked unsafe and why both Dispose
        /// paths call ReleaseNativeResources.
        /// </summary>
        private unsafe IMesh*                 m_LaplaceMesh;
        private unsafe abo*                   m_LaplacianMeshProc;

        private List<FeatureControlSphere>    m_fcsForLaplaceMesh;

        private SplineCurveDrawingInterface   m_splineCenter;
        private SplineCurveDrawingInterface   m_splineCentralFossa;
        private SplineCurveDrawingInterface   m_splineBuccal;

        private double                        m_Radius;
        private int                           m_rDiv;
        private int                           m_lDiv;
        private int                           m_Laplace2FCSstepCount;


        public unsafe Laplace4JawChain( )
            : base( )
        {
            m_LapMeshObject        = null;
            m_LaplaceMesh          = null;
            m_fcsForLaplaceMesh    = null;

            m_splineCenter         = null;
            m_splineCentralFossa   = null;
            m_splineBuccal         = null;
            
            m_LaplacianMeshProc    = Module1.kjn();
            m_Radius               = 7.0;
            m_rDiv                 = 8;
            m_lDiv                 = 4;
            m_Laplace2FCSstepCount = 3;
        }

        private void DisposeManaged()
        {
            ReleaseNativeResources();
        }

        public override void InitChain(  List<FeatureToothPart> jawFTPs )
        {
            m_JawFTPsInChain = new List<FeatureToothPart>();
            m_JawTPsInChain  = new List<ToothPart>();
            foreach( var bla in jawFTPs ) 
            {
                var ftp = bla as FeatureToothPart;

                // Points are computed before the tooth joins the lists, so every recorded tooth
                // already has them when CreateLaplace4MeshObject runs.
                ftp.ComputeLaplace4ChainPoints();

                m_JawFTPsInChain.Add( ftp );
                m_JawTPsInChain.Add( ftp.BaseToothPart );
            }

            CreateLaplace4MeshObject();
            // UpdateChain comes last because it reads the mesh object and splines, which are null
            // right after construction.
            UpdateChain();
        }


        public override void UpdateChain()
        {
            // Both branches dereference the three splines and the mesh object, so this must not
            // run before they are assigned. They are shown only when the chain is active and its
            // controls must be shown.
            if( m_ChainActive && m_ChainControlsMustBeShown ) 
            {
                m_splineCenter.Visible = true;
                m_splineCentralFossa.Visible = true;
                m_splineBuccal.Visible = true;

                m_LapMeshObject.Visible = true;
            }
            else
            {
                m_splineCenter.Visible = false;
                m_splineCentralFossa.Visible = false;
                m_splineBuccal.Visible = false;

                m_LapMeshObject.Visible = false;
            }
        }


        public override void ResetChainToStartConfiguration()
        {
        }


        public override void ResetChain()
        {
        }


        public override void BringAllTeethInChainInContact()
        {
        }


        public override void UpdateCordsCount()
        {
        }


        public override void GenerateCordsInChain()
        {
        }


        public override bool ReactToToothPartTransformation(ToothPart tp, ref Matrix4 mat)
        {
            return false;
        }


        public override bool ReactToAnyFTPsInOppositeChain(JawChain    oppositeChain,
                                                           bool        onlyForRed,
                                                           bool        reactInLabialDirection)
        {
            return false;
        }


        /// <summary>
        /// Appends the first center, central-fossa and buccal sphere of one tooth in that fixed
        /// order. The list must be assigned first, because the constructor leaves it null. If it is
        /// filled from empty once per tooth, tooth k occupies entries 3k to 3k+2; for example, the
        /// third tooth (k=2) lands at 6, 7 and 8.
        /// </summary>
        private void AddFCSForLaplace4(  FeatureToothPart ftp )
        {
            List<FeatureControlSphere>  centerFCS;
            List<FeatureControlSphere>  buccalFCS;
            List<FeatureControlSphere>  centralFCS;

            centerFCS = ftp.GetCenterFCS();
            m_fcsForLaplaceMesh.Add(centerFCS[0]);
            centralFCS = ftp.GetCentralFossaFCS();
            m_fcsForLaplaceMesh.Add(centralFCS[0]);
            buccalFCS = ftp.GetBuccalFCS();
            m_fcsForLaplaceMesh.Add(buccalFCS[0]);
        }

        private void TransformLaplace4ChainAccordingToInterpolations(int   activeTooth)
        {
        }


        /// <summary>
        /// The finally blocks make base Dispose run even if releasing resources throws. With
        /// disposing true, the release goes through DisposeManaged. Otherwise
        /// ReleaseNativeResources is called directly and base.Dispose gets false, as the standard
        /// dispose pattern does for finalization.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    base.Dispose( true );
                }
                return;
            }

            try
            {
                ReleaseNativeResources();
            }
            finally
            {
                base.Dispose( false );
            }
        }

    }
}
