/*
 * Decides which tooth parts the adaptation of a tooth model to a virtual preparation reads and
 * writes. The inp field drives the rest: GetInputParts returns it, GetPreparationPart looks up its
 * first entry on the tooth, GetModifiedParts maps each entry to an adapted tooth model type, and
 * GetRemainingSegmentedToothPart starts from that preparation part. IsApplicableTooth rejects
 * teeth lacking the input part, filters by treatment-plan options when inp has one type, and
 * lowers priority when the adapted part already exists. The queries that check DentalCADAllowed
 * return null when it is false.
 */
#pragma warning disable 0162  // Unreachable code

using System.Collections.Generic;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using FORMS = System.Windows.Forms;

namespace DentalProcessors
{
    public class AdaptToothmodelToVirtualPreparationProcessor : AdaptToothmodelProcessor
    {
        #region Fields (1) 

        /// <summary>
        /// Preparation part types this processor reads. Subclasses and
        /// FreeformVirtualPreparationProcessor replace it with a single type, and
        /// GetPreparationPart indexes its first entry, so it must not be empty.
        /// </summary>
        public ToothPartTypeCollection inp;

        #endregion Fields

        #region Constructors (1) 

        public AdaptToothmodelToVirtualPreparationProcessor()
        {
            bool disposeConstructor = false;
            try
            {
                base.ControlTypeName = null;

                IgnoreMinimumThicknessAtAll = false;

                KeepOriginalLibraryModelOrPontic = true;

                // The default covers the crown and veneer trying parts of both jaws. With these
                // four entries the plan-option filter is skipped, and GetPreparationPart looks up
                // TryingCrownMaxilla.
                inp = new ToothPartTypeCollection(new ToothPartType[] {
                                                                               ToothPartType.TryingCrownMaxilla, 
                                                                               ToothPartType.TryingVeneerMaxilla,
                                                                               ToothPartType.TryingCrownMandibula, 
                                                                               ToothPartType.TryingVeneerMandibula,
                });
                disposeConstructor = true;
            }
            finally
            {
                // The flag is still false here only if a step above threw, and the partially built
                // processor is then disposed.
                if (!disposeConstructor)
                    base.Dispose(true);
            }
        }

        #endregion Constructors

        #region Methods (7) 

        // Public Methods (7) 

        public override ToothPartTypeCollection GetModifiedParts()
        {
            if (!DentalProcessorDLL.DentalCADAllowed)
                return null;

            ToothPartType input;
            ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection();
            ToothPartType vpPartType;
            ToothPartType preparationPartType;

            // An input that is already a key of MapVirtualPreparationToAdaptedToothModel is its
            // own preparation type; any other input is taken as a base segmentation part and first
            // mapped to its preparation.
            foreach (ToothPartType ppt in GetInputParts())
            {
                input = ppt;

                // this is correct in so far as we do assume the input is either the tooth model or the preparation.
                if (ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel.ContainsKey(input))
                    preparationPartType = input;
                else
                    preparationPartType = ToothPartTypeCollection.MapVirtualPreparationBaseSegmentationPartsToPreparation[input];

                vpPartType = ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel[preparationPartType];

                // Several inputs can lead to the same adapted model type, and the Contains check
                // keeps each type once.
                if (!toothPartTypeCollection.Contains(vpPartType))
                    toothPartTypeCollection.Add(vpPartType);
            }

            return toothPartTypeCollection;
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return null;
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t == null)
                return false;

            ToothPart tpDental = GetPartForInput(t);

            if (tpDental == null)
                return false;

            // Check if we have toothpart type among plan options.
            if (GetInputParts().Count == 1 && (t.Jaw?.TreatmentPlanOptions) is var TreatmentPlanOptions && TreatmentPlanOptions != null)
            {
                if (!TreatmentPlanOptions.InteractiveSessionIncludeOrthoPlans.GetValueOrDefault(true))
                    if (ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(tpDental.PartType))
                        return false;
                if (!TreatmentPlanOptions.InteractiveSessionIncludeInitialSituation.GetValueOrDefault(true))
                    if (!ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(tpDental.PartType))
                        return false;
                if (!TreatmentPlanOptions.InteractiveSessionIncludeRestorations.GetValueOrDefault(true))
                    if (ToothPartTypeCollection.ReconstructionPartsToIgnoreWhenFullyFocussingOnOrthoPlan.Contains(tpDental.PartType))
                        return false;
                // A crown part is rejected when either crowns or restorations are off; for
                // example, IncludeCrown true with IncludeRestorations false still returns false
                // for a crown preparation or base part.
                if (!(TreatmentPlanOptions.InteractiveSessionIncludeCrown.GetValueOrDefault(true) && TreatmentPlanOptions.InteractiveSessionIncludeRestorations.GetValueOrDefault(true)))
                    if (ToothPartTypeCollection.VirtualPreparationOrBasePartsForCrowns.Contains(tpDental.PartType))
                        return false;
                if (!(TreatmentPlanOptions.InteractiveSessionIncludeVeneer.GetValueOrDefault(true) && TreatmentPlanOptions.InteractiveSessionIncludeRestorations.GetValueOrDefault(true)))
                    if (ToothPartTypeCollection.VirtualPreparationOrBasePartsForVeneers.Contains(tpDental.PartType))
                        return false;
            }

            // When the tooth already has an adapted part, its priority drops to 0. Null is
            // returned rather than true, so this method never confirms applicability itself.
            if (t.GetPartByType(GetModifiedParts()) is ToothPart tp && tp != null)
                toothPriority = 0;

            return null;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            if (!DentalProcessorDLL.DentalCADAllowed)
                return null;

            return inp;
        }

        public override ToothPart GetPreparationPart(Tooth t)
        {
            if (!DentalProcessorDLL.DentalCADAllowed)
                return null;
            // Only the first input type is used; with the default inp, a tooth that carries only a
            // veneer trying part yields null.
            return t[inp[0]];
        }

        public override ToothPart GetRemainingSegmentedToothPart(Tooth t)
        {
            ToothPart prepPart = GetPreparationPart(t);
            if (prepPart != null)
            {
                ToothPart tp;
                // Prefers the reduced tooth part mapped from the preparation type, then falls back
                // to the preparation's parent part, which is accepted only when it belongs to the
                // same tooth.
                if (ToothPartTypeCollection.MapVirtualPreparationToReducedToothPart.ContainsKey(prepPart.PartType))
                {
                    tp = t[ToothPartTypeCollection.MapVirtualPreparationToReducedToothPart[prepPart.PartType]];
                    if (tp != null)
                        return tp;
                }
                if (prepPart.ChildObjectParent is ToothPart tp_ && tp_ != null && tp_.Tooth == t)
                    return tp_;
                return null;
            }

            return null;
        }

        public override ToothPart GetToothLibraryModelPartBeforeAdaptationIfPossible(Tooth tooth)
        {

            if (tooth == null)
                return null;

            ToothPart tpR = null;
            ToothPart tp2 = GetPreparationPart(tooth);
            // For a preparation part in an ortho-restorative plan, the maxilla library part is
            // tried first and then the mandibula one; if neither exists or the part is not ortho,
            // the base lookup decides.
            if (tp2 != null && ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(tp2.PartType))
            {
                tpR = tooth[ToothPartType.LibraryMaxilla];
                if (tpR == null)
                    tpR = tooth[ToothPartType.LibraryMandibula];
            }

            if (tpR == null)
                return base.GetToothLibraryModelPartBeforeAdaptationIfPossible(tooth);

            return tpR;
        }
        #endregion Methods
    }
}
