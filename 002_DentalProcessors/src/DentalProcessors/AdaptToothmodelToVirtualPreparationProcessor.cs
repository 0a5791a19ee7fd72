/*
 * Adapts a library tooth model to a virtual preparation, and only while the DentalCADAllowed flag
 * is set. The field inp holds the preparation part types the processor reads. Subclasses and
 * callers replace it to narrow the processor to one type, and GetInputParts, GetPreparationPart
 * and, through them, GetModifiedParts and IsApplicableTooth all follow that choice.
 * GetModifiedParts maps each input type to its adapted tooth model type. IsApplicableTooth filters
 * teeth by the jaw's treatment plan session options. The lookup methods find the preparation, the
 * reduced tooth beneath it and, for ortho-restorative plans, the core model.
 */
using System;
using System.Collections.Generic;
using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;

namespace DentalProcessors
{
    public class AdaptToothmodelToVirtualPreparationProcessor : AdaptToothmodelProcessor
    {
        /// <summary>
        /// Preparation part types read as input. GetPreparationPart looks up only the first entry,
        /// so order matters. FreeformVirtualPreparationProcessor sets it to a single type before
        /// running this processor.
        /// </summary>
        public ToothPartTypeCollection inp = null;

        public AdaptToothmodelToVirtualPreparationProcessor()
        {
            ControlTypeName = null;
            IgnoreMinimumThicknessAtAll = false;
            KeepOriginalLibraryModelOrPontic = true;
            // The default covers all four virtual preparation variants: plain, with mesio clasp,
            // with waxup, and with both.
            inp = new ToothPartTypeCollection(new ToothPartType[]{ ToothPartType.FullContourModelWithVirtualPreparation,
                ToothPartType.FullContourModelWithVirtualPreparationAndMesioClasp,
                ToothPartType.FullContourModelVirtualPreparationWaxup,
                ToothPartType.FullContourModelVirtualPreparationWaxupAndMesioClasp});
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Without the DentalCADAllowed flag the processor reports no modified parts at all.
            if (!DentalProcessorDLL.DentalCADAllowed)
            {
                System.GC.KeepAlive(this);
                return null;
            }

            ToothPartType m;
            ToothPartTypeCollection modifiedParts = new ToothPartTypeCollection();
            // Each input type is used directly if it is a key of
            // MapVirtualPreparationToAdaptedToothModel, or is first mapped to such a key through
            // the base segmentation map. For example, the crown subclass's single type yields just
            // its adapted model type.
            foreach (ToothPartType x in GetInputParts())
            {                
                ToothPartType y;
                if (ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel.ContainsKey(x))
                {
                    y = x;
                }
                else
                {
                    y = ToothPartTypeCollection.MapVirtualPreparationBaseSegmentationPartsToPreparation[x];
                }

                m = ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel[y];
                // Several input types can map to the same adapted model, so duplicates are
                // skipped.
                if (!modifiedParts.Contains(m))
                {
                    modifiedParts.Add(m);
                }

            }
            // GC.KeepAlive keeps this instance reachable until this point; every method here calls
            // it before returning.
            System.GC.KeepAlive(this);
            return modifiedParts;

        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return null;
        }

        /// <summary>
        /// Returns false to reject a tooth and null when no check rejects it, never true. It also
        /// sets toothPriority to 0 when the tooth already has a modified part.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (ReferenceEquals(t, null))
                return false;

            ToothPart iP = GetPartForInput(t);            
            if (ReferenceEquals(iP, null))
                return false;

            // A tooth is rejected only when it has neither a library model before adaptation nor
            // an adapted one.
            if (ReferenceEquals(GetToothLibraryModelPartBeforeAdaptationIfPossible(t), null) &&
                ReferenceEquals(GetToothLibraryModelPartAfterAdaptation(t).Value, null) )
            {
                System.GC.KeepAlive(this);
                return false;
            }

            // The session filters apply only when the processor is narrowed to one input type, as
            // in the crown and veneer subclasses or when FreeformVirtualPreparationProcessor sets
            // inp.
            if (GetInputParts().Count == 1)
            {
                TreatmentPlanOptions tPO = t.Jaw?.TreatmentPlanOptions;
                if (tPO != null)
                {                    
                    // Unset options count as included. Excluding ortho plans rejects
                    // ortho-restorative part types, and excluding the initial situation rejects
                    // all other types, so with both off every tooth is rejected.
                    if (!tPO.InteractiveSessionIncludeOrthoPlans.GetValueOrDefault(true))
                    {
                        if (ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(iP.PartType))
                        {
                            System.GC.KeepAlive(this);
                            return false;
                        }
                    }

                    if (!tPO.InteractiveSessionIncludeInitialSituation.GetValueOrDefault(true))
                    {
                        if (!ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(iP.PartType))
                        {
                            System.GC.KeepAlive(this);
                            return false;
                        }
                    }

                    if (!tPO.InteractiveSessionIncludeRestorations.GetValueOrDefault(true))
                    {
                        if (ToothPartTypeCollection.ReconstructionPartsToIgnoreWhenFullyFocussingOnOrthoPlan.Contains(iP.PartType))
                        {
                            System.GC.KeepAlive(this);
                            return false;
                        }
                    }

                    // Excluding restorations also excludes crowns and veneers. For example,
                    // IncludeRestorations false with IncludeCrown true still rejects a crown
                    // preparation part.
                    if( (! tPO.InteractiveSessionIncludeRestorations.GetValueOrDefault(true)) ||
                        (! tPO.InteractiveSessionIncludeCrown.GetValueOrDefault(true) ) )                        
                    {
                        if (ToothPartTypeCollection.VirtualPreparationOrBasePartsForCrowns.Contains(iP.PartType))
                        {
                            System.GC.KeepAlive(this);
                            return false;
                        }
                    }

                    if ((!tPO.InteractiveSessionIncludeRestorations.GetValueOrDefault(true)) ||
                        (!tPO.InteractiveSessionIncludeVeneer.GetValueOrDefault(true)))
                    {                        
                        if (ToothPartTypeCollection.VirtualPreparationOrBasePartsForVeneers.Contains(iP.PartType))
                        {
                            System.GC.KeepAlive(this);
                            return false;
                        }
                    }
                }
            }

            // A tooth that already carries one of the modified part types keeps its applicability
            // but drops to priority 0.
            if (!ReferenceEquals(t.GetPartByType(GetModifiedParts()), null))
            {
                toothPriority = 0;
            }

            System.GC.KeepAlive(this);
            return null;   
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            if (!DentalProcessorDLL.DentalCADAllowed)
            {
                System.GC.KeepAlive(this);
                return null;
            }

            // The field's own collection is returned, so callers see any later change to inp.
            return inp;
        }

        public override ToothPart GetPreparationPart(Tooth t)
        {
            if (!DentalProcessorDLL.DentalCADAllowed)
            {
                System.GC.KeepAlive(this);
                return null;
            }

            // Only inp[0] is looked up. With the default list this is
            // FullContourModelWithVirtualPreparation.
            ToothPart x = t[inp[0]];
            System.GC.KeepAlive(this);
            return x;
        }

        public override ToothPart GetRemainingSegmentedToothPart(Tooth t)  // the remaining segmented tooth part, if it exists
        {
            ToothPart x = GetPreparationPart(t);
            if (ReferenceEquals(x, null))
            {
                return null;
            }
            else
            {
                
                // It prefers the reduced tooth part mapped from the preparation type. Otherwise it
                // falls back to the preparation's ChildObjectParent, but only if that parent is a
                // part of the same tooth; else it returns null.
                if(ToothPartTypeCollection.MapVirtualPreparationToReducedToothPart.ContainsKey(x.PartType))
                {
                    ToothPart part = t[ToothPartTypeCollection.MapVirtualPreparationToReducedToothPart[x.PartType]];
                    if (!ReferenceEquals(part, null))
                    {
                        System.GC.KeepAlive(this);
                        return part;
                    }
                }
                
                ToothPart p = x.ChildObjectParent as ToothPart;
                if (!ReferenceEquals(p, null) &&
                    ReferenceEquals(p.Tooth, t))
                {
                    System.GC.KeepAlive(this);
                    return p;
                }
                else
                    return null;
            }
        }

		public override ToothPart GetToothLibraryModelPartBeforeAdaptationIfPossible(Tooth tooth)
		{
			if (ReferenceEquals(tooth, null))
				return null;

			ToothPart adapted = null;

            ToothPart x = GetPreparationPart(tooth);
            // For an ortho-restorative preparation, it tries the core virtual preparation model
            // first, then its waxup variant. If neither exists, or the preparation is not ortho,
            // the base class lookup decides.
            if ((!ReferenceEquals(x, null)) && (ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(x.PartType)))
            {
                adapted = tooth[ToothPartType.FullContourModelWithCoreVirtualPreparation];
                if (ReferenceEquals(adapted, null))
                {
                    adapted = tooth[ToothPartType.FullContourModelWithCoreVirtualPreparationWaxup];
                    if (!ReferenceEquals(adapted, null))
                    {
                        System.GC.KeepAlive(this);
                        return adapted;
                    }
                }
                else
                {
                    System.GC.KeepAlive(this);
                    return adapted;
                }
            }
            if (ReferenceEquals(adapted, null))
				return base.GetToothLibraryModelPartBeforeAdaptationIfPossible(tooth);
			else
				return adapted;
		}
    }
}
