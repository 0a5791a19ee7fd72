/*
 * Shrinks telescope crowns on crown reconstructions and lets the user accept or reject the result.
 * mTelescopeVisualizationList pairs each original telescope (key) with its shrunk visual copy
 * (value). Accepting copies each copy's mesh into its original before the copies are removed from
 * the teeth. Rejecting removes the copies and leaves the originals as they are.
 */
using System.Collections.Generic;
using DentalData;
using DentalHelperLib;
using DentalBaseDotNet;
using DentalServices;


namespace DentalProcessors
{
    /// <summary>
    /// Processor that shrinks telescopes
    /// </summary>
    public class ShrinkTelescopesProcessor : ShrinkProcessor
    {
        private Dictionary<ToothPart, ToothPart> mTelescopeVisualizationList;

        public ShrinkTelescopesProcessor()
            : base()
        {
            // The fixed label is set in the base field as well as in FixedVertexFeatureLabel
            // below, which adds a second flag.
            _UnChangeable = FeatureLabel.cDontMoveThis;
            mTelescopeVisualizationList = new Dictionary<ToothPart, ToothPart>();
        }


        #region Public Methods

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Telescope);
        }


        //a list of parts required as input for the function
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Telescope);

        }


        //return a list (normally with only one element, if applicable)
        //of the input reconstruction type
        //you may return null if no input reconstruction is required
        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.Crown);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return ToothPartTypeCollection.None;
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // is applicable for all teeth
            return null;
        }


        public void OnRejectShrinking()
        {
            // The value parts are removed from every applicable tooth; the keys are not changed.
            foreach (ToothPart origTelescope in mTelescopeVisualizationList.Values)
            {
                foreach (Tooth t in ApplicableTeeth)
                {
                    t.RemovePart(origTelescope);
                }
            }
        }

        public unsafe void OnAcceptShrinking()
        {
            foreach (ToothPart origTelescope in mTelescopeVisualizationList.Keys)
            {
                // The mesh must be copied before the copy is removed, because removal takes the
                // shrunk shape out of the tooth.
                origTelescope.CopyMeshFrom(mTelescopeVisualizationList[origTelescope].GetMesh());
                foreach (Tooth t in ApplicableTeeth)
                {
                            t.RemovePart(mTelescopeVisualizationList[origTelescope]);
                }
            }

        }
        #endregion Public Methods


        #region Public Properties

        /// <summary>
        /// The combined flags mark vertices that stay in place during shrinking.
        /// </summary>
        public FeatureLabel FixedVertexFeatureLabel { get { return FeatureLabel.cDontMoveThis | FeatureLabel.cocclusal_helperMLpoint; } }


        /// <summary>
        /// Fixed vertices are shown in mid grey (130, 130, 130) and freeform vertices in white.
        /// </summary>
        public System.Drawing.Color FixedVertexColor { get { System.Drawing.Color retVal = System.Drawing.Color.FromArgb(130, 130, 130); return retVal; } }
        public System.Drawing.Color FreeformVertexColor { get { System.Drawing.Color retVal = System.Drawing.Color.White; return retVal; } }
        #endregion
    }
}
