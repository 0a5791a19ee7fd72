/*
 * Records the jaw's teeth for a chain and holds paired lists of original and new tooth centers and
 * of upper and lower pivot points. InitChain copies every given tooth and its base tooth part into
 * the base-class lists in input order. The reaction overrides return false, reporting no response
 * to tooth moves or to the opposite jaw.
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
    /// <summary>
    /// As in the other chains, LayoutKind.Auto lets the runtime place the fields freely.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Ansi)]
    public class SimpleJawChain : JawChain
    {
        /// <summary>
        /// Each original list is paired with a new list of the same kind. All six are allocated
        /// empty in the constructor and assigned nowhere else, so they are never null after
        /// construction.
        /// </summary>
        private List<Vec3>   m_ChainOriginalToothCenter;
        private List<Vec3>   m_ChainNewToothCenter;

        private List<Vec3>   m_ChainOriginalPivotPointsUp;
        private List<Vec3>   m_ChainNewPivotPointsUp;
        private List<Vec3>   m_ChainOriginalPivotPointsDown;
        private List<Vec3>   m_ChainNewPivotPointsDown;


        public SimpleJawChain()
          : base()
        {
            m_ChainOriginalToothCenter       = new List<Vec3>();
            m_ChainNewToothCenter            = new List<Vec3>();
            m_ChainOriginalPivotPointsUp     = new List<Vec3>();
            m_ChainNewPivotPointsUp          = new List<Vec3>();
            m_ChainOriginalPivotPointsDown   = new List<Vec3>();
            m_ChainNewPivotPointsDown        = new List<Vec3>();
        }

        public override void InitChain( List<FeatureToothPart>   jawFTPs )
        {
            // The lists are recreated on every call, so re-initialising replaces the chain rather
            // than extending it. Index i of both lists refers to the same tooth, and an empty
            // input leaves both lists empty.
            m_JawFTPsInChain = new List<FeatureToothPart>();
            m_JawTPsInChain  = new List<ToothPart>();
            foreach( var bla in jawFTPs ) {
                var ftp = bla as FeatureToothPart;

                m_JawFTPsInChain.Add(ftp);
                m_JawTPsInChain.Add(ftp.BaseToothPart);
            }
        }




        public override void UpdateChain()
        {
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



        private void InitToothPartDataForChain( FeatureToothPart   ftp )
        {
        }


        private void InterpolateChainPoints(int    activeTooth)
        {
        }



        private void InterpolateChainCentroids( int    activeTooth,
                                                int    toTooth,
                                                int    toToothNext )
        {
        }


        private void InterpolateChainPivotPoints( int    activeTooth,
                                                  int    toTooth,
                                                  int    toToothNext )
        {
        }


        private void TransformChainAccordingToInterpolations( int    activeTooth )
        {
        }

    }

}
