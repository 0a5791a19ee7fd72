/*
 * Shrinks the gum (gingiva) model around the applicable teeth. PrepareAction fills in a missing
 * shrink radius for each tooth and applies the non-shrink labels. GetApplicableTeeth keeps only
 * teeth with gum and a valid offset. FinalizeAction collects each distinct gum body once and
 * passes it to FinalizeActionForGingiva. When re-shrinking is on, the already shrunk gum is used
 * as input in place of the original. Stored closed copies of viewer objects are owned by this
 * processor and are disposed of when it is disposed of.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using DentalHelperLib;
using DentalBaseDotNet;
using DentalServices;

namespace DentalProcessors
{
    /// <summary>
    /// Processor that shrinks the gingiva
    /// </summary>
    public partial class ShrinkGingivaProcessor : ShrinkProcessor
    {
        #region Variables
  
        bool m_MeshSelectionChanged = false;

        private bool m_PreserveGingivaIsideTeeth = true;
        /// <summary>
        /// Changing this also sets TrackChangesByShrinkFunction to the same value, so the two
        /// always match after a set.
        /// </summary>
        public bool PreserveGingivaIsideTeeth
        {
            get
            {
                return m_PreserveGingivaIsideTeeth;
            }
            set
            {
                m_PreserveGingivaIsideTeeth = value;
                TrackChangesByShrinkFunction = value;
            }
        }

        public bool MeshSelectionChanged
        {
            get
            {
                return m_MeshSelectionChanged;   
            }
            set
            {
                m_MeshSelectionChanged = value;
            }
        }

        /// <summary>
        /// Owns the ViewerObjects in its lists: ClearApplicableTeethClosedCopies disposes of each
        /// one before the lists and the map are cleared.
        /// </summary>
        Dictionary<ViewerObject, List<ViewerObject>> m_ApplicableTeethClosedCopies = new Dictionary<ViewerObject, List<ViewerObject>>();

        List<Vec3> m_EstimatedBowLower;
        List<Vec3> m_EstimatedBowUpper;
        public List<Vec3> EstimatedBowLower { get { return m_EstimatedBowLower; } set { m_EstimatedBowLower = value; } }
        public List<Vec3> EstimatedBowUpper { get { return m_EstimatedBowUpper; } set { m_EstimatedBowUpper = value; } }

        private bool m_MarkLingualBandHeightElseMarkLingualBandDistanceToTeeth = true;
        public bool MarkLingualBandHeightElseMarkLingualBandDistanceToTeeth { get { return m_MarkLingualBandHeightElseMarkLingualBandDistanceToTeeth; } set { m_MarkLingualBandHeightElseMarkLingualBandDistanceToTeeth = value; } }

        #endregion


        #region Processor Interface Methods

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.GingivaShrinkPart);
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(ConstructionParam.GingivaShrink_P_Offset, ConstructionParam.GingivaShrink_P_RadiusP, ConstructionParam.GingivaShrink_P_UpperPositionAbutmentMeasuringFactor, ConstructionParam.GingivaShrink_P_EpulisParameterRange, ConstructionParam.GingivaShrink_P_UnderCutDegree);
        }

        //a list of parts required as input for the function
        public override ToothPartTypeCollection GetInputParts()
        {
            // When re-shrinking, the shrunk gum part is listed as input alongside the original
            // gingiva.
            if (ReShrinkAlreadyShrunkShape)
            { //use the shrunk gum too if this processor was applied already
                return new ToothPartTypeCollection(ToothPartType.GingivaShrinkPart, ToothPartType.Gingiva);
            }

            return new ToothPartTypeCollection(ToothPartType.Gingiva);
        }

        //return a list (normally with only one element, if applicable)
        //of the input reconstruction type
        //you may return null if no input reconstruction is required
        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            //nothing is required
            return null;
        }


        private bool? m_GingivaShrinkPreserveThicknessAroundTeeth = null;
        public bool? GingivaShrinkPreserveThicknessAroundTeeth
        {
            get
            {
                return m_GingivaShrinkPreserveThicknessAroundTeeth;
            }

            set
            {
                m_GingivaShrinkPreserveThicknessAroundTeeth = value;
            }
        }

        
        public override void PrepareAction()
        {
            LogPrepareActionCall();
            // Any radius P that is NaN or negative is replaced by the tooth's radius S. Example: P
            // = NaN and S = 0.5 give P = 0.5, while P = 0.2 is kept.
            foreach (Tooth t in ApplicableTeeth)
            {
                //use the default radius if no valid radius is set
                double radiusP = t.GetConstructionParam(ConstructionParam.GingivaShrink_P_RadiusP, false);
                if (double.IsNaN(radiusP) || radiusP < 0)
                {
                    double radiusS = t.GetConstructionParam(ConstructionParam.GingivaShrink_S_RadiusS, false);
                    t.SetConstructionParam(ConstructionParam.GingivaShrink_P_RadiusP, radiusS);
                }
            }

            // Passes false here, whereas the overload with radius, type and pontic arguments
            // passes true.
            AutoApplyNonShrinkLabels(false);
        }


        public override void FinalizeAction()
        {
            // When this call returns true, nothing else in this method runs.
            if (TryRunFinalizeActionAvoidWindowsHangDetection()) return;

            Tooth t;
            List<Tooth> currentBadTeeth = new List<Tooth>(0);


            //collect the gingiva bodies to process
            List<ToothPart> gingivaToProcess = new List<ToothPart>();
            System.Collections.Generic.List<Tooth>.Enumerator e = ApplicableTeeth.GetEnumerator();
            while (e.MoveNext())
            {
                t = e.Current;
                //teeth without any gingiva
                if ((t[ToothPartType.GingivaShrinkPart] == null) && (t[ToothPartType.Gingiva] == null))
                {
                    currentBadTeeth.Add(t);
                    continue;
                }

                ToothPart bodyPart = t[ToothPartType.Gingiva];
                // The shrunk part replaces the original only when re-shrinking is on and the tooth
                // has one.
                if (ReShrinkAlreadyShrunkShape && (t[ToothPartType.GingivaShrinkPart] != null))
                {
                    bodyPart = t[ToothPartType.GingivaShrinkPart];
                }
                // Several teeth can share one gum body, so the Contains check makes sure each body
                // is finalized once. Example: three teeth on one gingiva part lead to a single
                // FinalizeActionForGingiva call.
                if ((bodyPart != null) && (!gingivaToProcess.Contains(bodyPart)))
                {
                    gingivaToProcess.Add(bodyPart);
                }
            }
            foreach (ToothPart gingivaBody in gingivaToProcess)
            {
                FinalizeActionForGingiva(gingivaBody);
            }
        }

        /// <summary>
        /// Empty: the work happens per gum body in FinalizeAction, not per tooth.
        /// </summary>
        public override void FinalizeActionForTooth(Tooth t)
        {
        }

        public override void AutoApplyNonShrinkLabels(Double radius, Int32 ltype, Boolean includePontics)
        {
            // The radius, label type and pontic arguments are ignored; this overload always calls
            // the bool overload with true.
            AutoApplyNonShrinkLabels(true);
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            return null;
        }


        /// <summary>
        /// Decides on tooth applicability by the processor and collects affected teeth in a list
        /// </summary>
        /// <param name="tryTeeth"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> retval = base.GetApplicableTeeth(tryTeeth, ref priority);

            // Example: teeth with gum and offsets 0, NaN and 0.3 leave the first and third, and
            // the priority is kept. Offsets 0 and 0 keep both teeth but set the priority to 0. A
            // tooth that has only a shrunk part and no Gingiva part is dropped.
            if ((retval != null) && (retval.Count > 0))
            {
                //keep only teeth with gingiva and a valid offset; without any positive offset the priority is set to zero

                Tooth t;
                double offset;
                bool nonApplied = true;
                List<Tooth> teethWithGingivaOffset = new List<Tooth>();

                System.Collections.Generic.List<Tooth>.Enumerator e = retval.GetEnumerator();
                while (e.MoveNext())
                {
                    t = e.Current;
                    if (t[ToothPartType.Gingiva] != null)
                    {
                        offset = t.GetConstructionParam(ConstructionParam.GingivaShrink_P_Offset, false);
                        if (!double.IsNaN(offset))
                        {
                            if (offset > 0)
                            {
                                nonApplied = false;
                            }

                            teethWithGingivaOffset.Add(t);
                        }
                    }
                }
                if (nonApplied)
                {
                    priority = 0;
                }
                return teethWithGingivaOffset;
            }
            return retval;
        }

        public ToothPart GetLibraryModel(Tooth t)
        {
            ToothPartTypeCollection modelTypes = new ToothPartTypeCollection(ToothPartType.RestaurationTeethLibrary, ToothPartType.NaturalTeethLibrary, ToothPartType.ToothLibrary, ToothPartType.PonticLibrary);
            ToothPartTypeCollection reducedModelTypes = new ToothPartTypeCollection(ToothPartType.RestaurationTeethReducedLibrary, ToothPartType.NaturalTeethReducedLibrary, ToothPartType.ToothReducedLibrary);
            // Both groups of model types are always searched; the setting only decides whether the
            // reduced library models come before the full ones in the collection.
            ToothPartTypeCollection pile = Config.ApplicationSettings.ShrinkGingivaUseReducedToothModels ? reducedModelTypes.Join(modelTypes) : modelTypes.Join(reducedModelTypes);
            ToothPart part = t.GetPartByType(pile);

            return part;
        }

        /// <summary>
        /// cannot be modified
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Crowns, cores, SMA bands and merged bridges or waxups are added to the forbidden
            // list.
            ToothPartTypeCollection l = ToothPartTypeCollection.MergedBridgesOrWaxups;
            l.Add(ToothPartType.Crown);
            l.Add(ToothPartType.Core);
            l.Add(ToothPartType.SMA_Band);

            return l;
        }



        /// <summary>
        /// Disposes and clears the stored closed copies.
        /// </summary>
        private void ClearApplicableTeethClosedCopies()
        {
            if (m_ApplicableTeethClosedCopies != null)
            {
                foreach (List<ViewerObject> shapes in m_ApplicableTeethClosedCopies.Values)
                {
                    if (shapes != null)
                    {
                        foreach (ViewerObject shape in shapes)
                        {
                            if (shape != null) shape.Dispose();
                        }
                        shapes.Clear();
                    }
                }
                m_ApplicableTeethClosedCopies.Clear();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The finally block makes sure base disposal still runs if disposing of a stored copy
            // throws.
            try
            {
                ClearApplicableTeethClosedCopies();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }



        #endregion
    }
}
