/*
 * Keeps a Laplace mesh in step with the chain: while the chain is active, every UpdateChain
 * refreshes the mesh. Its viewer object is shown only when the chain's controls must also be
 * shown. The constructor leaves the mesh object, native mesh pointer and sphere list null, so they
 * must be assigned before UpdateChain runs.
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
    public partial class Laplace5JawChain : JawChain
    {
        private ViewerObject                  m_LapMeshObject;
        private unsafe IMesh*                 m_LaplaceMesh;

        private List<FeatureControlSphere>    m_fcsForLaplaceMesh;


        public unsafe Laplace5JawChain( )
            : base( )
        {
            m_LapMeshObject     = null;
            m_fcsForLaplaceMesh = null;
            m_LaplaceMesh       = null;
        }

        public override void UpdateChain()
        {
            // The refresh happens before the visibility change, so a shown mesh reflects the
            // latest update. An inactive chain skips the refresh and keeps its last mesh, only
            // hiding it.
            if( m_ChainActive ) {
                UpdateLaplaceMesh();
            }
            if( m_ChainActive && m_ChainControlsMustBeShown ) {
                m_LapMeshObject.Visible = true;
            }
            else {
                // This branch runs when the chain is inactive or its controls are hidden.
                // m_LapMeshObject is dereferenced here too, so it must be non-null even for an
                // inactive chain.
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


        private void FreeformToFitControls(int    activeTooth)
        {
        }

    }
}
