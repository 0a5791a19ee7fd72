/*
 * Groups each tooth's center, central-fossa and buccal control spheres into three parallel rubber
 * cords that span the jaw, and can deform all three around one chosen index. InitChain must run
 * first, since it fills the base-class tooth lists and creates the cords, which the constructor
 * leaves null. DeformLaplace3Chain then passes the same index to every cord. The overrides that
 * return false report that this chain does not react to tooth moves or to the opposite jaw.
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
    /// LayoutKind.Auto on a class lets the runtime order the fields freely, so instances do not
    /// have a fixed layout for marshaling.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Ansi)]
    public class Laplace3JawChain : JawChain
    {
        private RubberCord   m_RubberCord_Center;
        private RubberCord   m_RubberCord_CentralFossa;
        private RubberCord   m_RubberCord_Buccal;
        /// <summary>
        /// Radius and both subdivision counts are read only when InitChain builds the cords, and
        /// all three cords share them. Changing them affects only cords built afterwards.
        /// </summary>
        private double       m_RubberCord_Radius;
        private int          m_RubberCord_SubdivR;
        private int          m_RubberCord_SubdivL;

        public Laplace3JawChain()
          : base()
        {
            m_RubberCord_Radius   = 1.0;
            m_RubberCord_SubdivR  = 8;
            m_RubberCord_SubdivL  = 8;
            m_RubberCord_Center   = null;
            m_RubberCord_CentralFossa = null;
            m_RubberCord_Buccal   = null;
        }

        public override void InitChain(List<FeatureToothPart>   jawFTPs)
        {
            FeatureToothPart ftp;

            // Fresh lists are made on every call, so a repeated InitChain replaces the previous
            // chain instead of appending to it.
            m_JawFTPsInChain = new List<FeatureToothPart>();
            m_JawTPsInChain  = new List<ToothPart>();

            List<FeatureControlSphere> chainFCS  = new List<FeatureControlSphere>();
            List<FeatureControlSphere> centralFCS = new List<FeatureControlSphere>();
            List<FeatureControlSphere> buccalFCS = new List<FeatureControlSphere>();

            foreach(var bla in jawFTPs) {
                ftp = bla as FeatureToothPart;

                m_JawFTPsInChain.Add(ftp);
                m_JawTPsInChain.Add(ftp.BaseToothPart);

                // Only the first sphere of each list is taken, and an empty list would throw.
                // Appending in tooth order keeps index i of every cord on the same tooth i.
                chainFCS.Add( ftp.GetCenterFCS()[0] );
                centralFCS.Add( ftp.GetCentralFossaFCS()[0] );
                buccalFCS.Add( ftp.GetBuccalFCS()[0] );
            }

            m_RubberCord_Center  = new RubberCord(m_RubberCord_Radius, m_RubberCord_SubdivR, m_RubberCord_SubdivL, chainFCS);
            m_RubberCord_CentralFossa  = new RubberCord(m_RubberCord_Radius, m_RubberCord_SubdivR, m_RubberCord_SubdivL, centralFCS);
            m_RubberCord_Buccal  = new RubberCord(m_RubberCord_Radius, m_RubberCord_SubdivR, m_RubberCord_SubdivL, buccalFCS);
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


        /// <summary>
        /// Deforms the center, central-fossa and buccal cords in that order with one index, so all
        /// three bend around the same tooth. It throws if InitChain has not yet created the cords.
        /// </summary>
        private void DeformLaplace3Chain(int    activeNumber)
        {
            m_RubberCord_Center.DeformRubberCord(activeNumber);
            m_RubberCord_CentralFossa.DeformRubberCord(activeNumber);
            m_RubberCord_Buccal.DeformRubberCord(activeNumber);
        }

        private void TransformLaplace3ChainAccordingToInterpolations(int   activeTooth)
        {
        }

    }

}
