/*
 * Freeform processor for model bottoms. The part types it may modify are model core case, bridge
 * and blockout bottoms, plus the study model base unless the setting is false. A start location on
 * one of those parts decides which part is edited. Preparing the action hides every jaw part
 * except the ones to modify. Minimum-thickness assurance is switched off in the constructor, and
 * FixPreparations lets a caller pin or release all modifiable parts through a temporary feature
 * label.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalNesting;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;


namespace DentalProcessors
{
    public class FreeformModelProcessor : FreeformProcessor, IFreeformModelProcessor
    {
        /// <summary>
        /// If the body throws before constructed is set, the base is disposed before the exception leaves
        /// the constructor.
        /// </summary>
        public FreeformModelProcessor()
        {
            bool constructed = false;
            try
            {
                // Switches off the m_assureMinThickness flag inherited from FreeformProcessor for
                // this processor.
                m_assureMinThickness = false;
                constructed = true;
            }
            finally
            {
                if (constructed == false)
                {
                    base.Dispose(true);
                }
            }
        }

        private void Cleanup()
        {
        }

        /// <summary>
        /// If the start location lies on a modifiable part type that has triangles, that part is
        /// returned only for the teeth it belongs to; every other tooth gets null. An empty part,
        /// or any other case, falls back to the base choice.
        /// </summary>
        public override ToothPart GetPartToModify(Tooth t)
        {
            if (StartLocationInfo != null)
            {
                if (StartLocationInfo.ViewerObject is ToothPart startPart)
                {
                    ToothPartTypeCollection modifiedParts = GetModifiedParts();
                    ToothPartType toothPartType = startPart.PartType;
                    if (modifiedParts.Contains(toothPartType))
                    {
                        if (startPart.TriangleCount > 0)
                        {
                            if (startPart.Teeth.Contains(t) == true)
                            {
                                return startPart;
                            }

                            return null;
                        }
                    }
                }
            }

            return base.GetPartToModify(t);
        }

        /// <summary>
        /// A new collection is built on each call, so the study-model setting is read again every
        /// time.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection res = new ToothPartTypeCollection();
            res.Add(ToothPartType.ModelCoreCaseBottom);
            res.Add(ToothPartType.BridgeBottom);
            res.Add(ToothPartType.BlockoutBottom);

            if (Config.ApplicationSettings.StudyModelFreeformAllowed != false)
            {
                res.Add(ToothPartType.PontypheoStudyModelBase);
            }

            return res;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            return base.GetApplicableTeeth(tryTeeth, ref priority);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return ToothPartTypeCollection.None;
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return new ReconstructionTypeCollection();
        }

        public override ToothPartTypeCollection GetInputParts()
        {
	        // Input parts are the same as the modified parts.
	        return GetModifiedParts();
        }

        /// <summary>
        /// Hiding all jaw parts before showing the parts to modify is what leaves only those parts
        /// visible; reversing the order would hide everything.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();

            foreach (ViewerObject currentVob in GetJaw().AllParts)
            {
                currentVob.Visible = false;
            }

            foreach (ToothPart part in GetAllPartsToModify(true))
            {
                part.Visible = true;
            }
        }

        /// <summary>
        /// Always favors SelectNextStepProcessor and disfavors MergePartsProcessor, whatever
        /// lastProcessors holds.
        /// </summary>
        public override void GetFavoredDisfavoredNextProcessors(out Type favoredProcessor, out Type disfavoredProcessor, List<Models.Interface.IIProcessor> lastProcessors)
        {
            favoredProcessor = typeof(SelectNextStepProcessor);
            disfavoredProcessor = typeof(MergePartsProcessor);
        }

        /// <summary>
        /// Write-only. True ORs TemporaryPreparationFeatureLabel into every part to modify, and
        /// false clears that bit again. Because the label is NonAdjustableEntity, clearing it also
        /// removes that bit if something else had set it.
        /// </summary>
        public bool FixPreparations
        {
            set
            {
                foreach (var part in GetAllPartsToModify(true))
                {
                    if (value)
                    {
                        part.FreeformStaticFeatureLabels = part.FreeformStaticFeatureLabels | TemporaryPreparationFeatureLabel;
                    }
                    else
                    {
                        part.FreeformStaticFeatureLabels = part.FreeformStaticFeatureLabels & ~TemporaryPreparationFeatureLabel;
                    }
                }

                { GC.KeepAlive(this); }
            }
        }

        private static FeatureLabel TemporaryPreparationFeatureLabel { get; } = FeatureLabel.NonAdjustableEntity;

        /// <summary>
        /// Same pattern as the other processors: Cleanup, then base.Dispose with the same flag
        /// inside finally.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    Cleanup();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    Cleanup();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
