/*
 * Narrows tooth selection for endo crown preparation margins to a single tooth. When endo crown
 * design is not permitted, no teeth apply. Otherwise the base class selection is reduced in this
 * order: the tooth currently being worked on if it is still a candidate, then the first candidate
 * reporting a nonzero priority, then the first candidate. The required reconstruction types are
 * fixed to the multilayered and mono-opaque crowns, and the implant type to screwable.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public abstract class EndoMarginProcessor : PreparationMarginProcessor
    {
        protected ToothPart _SearchPart = null;

        /// <summary>
        /// Example: with candidates A and B and _CurrentTooth set to B, the result is just B and
        /// priority keeps the value the base class wrote.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (!Config.ApplicationSettings.PermitEndoCrownDesign)
            {
                return new List<Tooth>();
            }
            List<Tooth> candidates = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (candidates.Count <= 0)
            {
                return candidates;
            }
            if (_CurrentTooth != null && candidates.Contains(_CurrentTooth))
            {
                return new List<Tooth>(new Tooth[1] { _CurrentTooth });
            }
            Tooth firstHighPrioTooth = GetFirstHighPrioTooth(candidates, ref priority);
            if (firstHighPrioTooth == null)
            {
                return new List<Tooth>();
            }
            return new List<Tooth>(new Tooth[1] { firstHighPrioTooth });
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.CROWN_MULTILAYERED, ReconstructionType.CROWN_MONOOPAQUE);
        }

        public override ImplantTypeCollection GetRequiredImplantTypes()
        {
            return new ImplantTypeCollection(ImplantType.SCREWABLE);
        }

        /// <summary>
        /// Teeth are checked in list order, and a null result from IsApplicableTooth counts as
        /// applicable. The first applicable tooth with a nonzero priority is returned and its
        /// priority is written out. If some tooth was applicable but none had a nonzero priority,
        /// the first list entry is returned with priority left unchanged; if none was applicable,
        /// the result is null.
        /// </summary>
        private Tooth GetFirstHighPrioTooth(List<Tooth> tryTeeth, ref int priority)
        {
            bool anyApplicable = false;
            foreach (Tooth tryTooth in tryTeeth)
            {
                int toothPriority = 0;
                bool? isApplicable = IsApplicableTooth(tryTooth, tryTeeth, ref toothPriority);
                if (isApplicable.GetValueOrDefault(defaultValue: true))
                {
                    anyApplicable = true;
                    if (toothPriority != 0)
                    {
                        priority = toothPriority;
                        return tryTooth;
                    }
                }
            }
            if (!anyApplicable)
            {
                return null;
            }
            return tryTeeth[0];
        }

        /// <summary>
        /// True only when a search part is set and it has a mesh.
        /// </summary>
        public unsafe bool SearchPartIsATemporarilyGenerated
        {
            get
            {
                if (_SearchPart != null && _SearchPart.GetMesh() != null)
                {
                    return true;
                }
                return false;
            }
        }
    }
}
