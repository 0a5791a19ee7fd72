/*
 * Four minimum-thickness processor variants that differ in which tooth parts they forbid, require,
 * read and modify, and in how they judge each tooth. Each part query builds a new
 * ToothPartTypeCollection per call. Three variants add CuttingBody to the parts they modify; the
 * virtual preparation variant takes its modified parts from mapping values instead.
 */
using System.Collections.Generic;
using System.Linq;
using DentalHelperLib;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// Overrides the forbidden, modified and required parts and the construction parameter mapping,
    /// but keeps the base GetInputParts and IsApplicableTooth.
    /// </summary>
    public class ThimbleCrownMinThicknessProcessor : MinThicknessProcessor
    {
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            var fps = new ToothPartTypeCollection(
                ToothPartType.Gingiva
                );

            return fps;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Modified parts are the base input parts plus CuttingBody; GetInputParts isn't
            // overridden here, so a change to the base input set changes this result too.
            var mps = new ToothPartTypeCollection(GetInputParts());
            mps.Add(ToothPartType.CuttingBody);

            return mps;
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            // Only the dictionary values are taken, so the modified parameters are the target side
            // of the mapping, not its keys.
            var cps = new ConstructionParamCollection(DerivedProcessorConstructionParamDictionary.Values);

            return cps;
        }

        public override IReadOnlyDictionary<ConstructionParam, ConstructionParam> DerivedProcessorConstructionParamDictionary
        {
            get
            {
                return ConstructionParamCollection.ThimbleCrownMinThicknessParametersConvertedToBaseParameters;
            }
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(
                ToothPartType.ConstructionFacial
                );
        }
    }

    public class OffsetSubstructureMinThicknessProcessor : MinThicknessProcessor
    {
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return new ToothPartTypeCollection(
                ToothPartType.GingivaDesign);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            var modifiedParts = new ToothPartTypeCollection(
                GetInputParts());
            // Same pattern as the thimble crown variant, but the input set here is only
            // VirtualPreparationSurface, so the result is that part plus CuttingBody.
            modifiedParts.Add(ToothPartType.CuttingBody);

            return modifiedParts;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(
                ToothPartType.VirtualPreparationSurface);
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            // Required are to be sure that the tooth has been processed
            return new ToothPartTypeCollection(
                ToothPartType.SurfaceAdaptationBin
                );
        }

        /// <summary>
        /// Returns false only when the tooth lacks a VirtualPreparationSurface and its
        /// reconstruction type isn't MaterialScan; a MaterialScan tooth without the surface still
        /// gets null, as does any tooth that has the surface.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t[ToothPartType.VirtualPreparationSurface] == null) // Must be validated earlier
            {
                if (t.ReconstructionType != ReconstructionType.MaterialScan)
                    return false;
            }

            return null;
        }
    }

    public class WaxupBottomMinThicknessProcessor : MinThicknessProcessor
    {
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Forbids GingivaDesign, every merged bridge or waxup part type and three single
            // parts; VirtualPreparationMinThicknessProcessor forbids the same set.
            return new ToothPartTypeCollection(ToothPartType.GingivaDesign)
              .Join(ToothPartTypeCollection.MergedBridgesOrWaxups)
              .Join(ToothPartType.CuttingBody, ToothPartType.SurfaceContactOut, ToothPartType.GingivalEmbrasure);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // WaxupsAnatomicFirst plus CuttingBody; the input set adds VirtualPreparationSurface
            // instead, so that part is read but not listed as modified.
            var modifiedParts = new ToothPartTypeCollection(ToothPartTypeCollection.WaxupsAnatomicFirst);
            modifiedParts.Add(ToothPartType.CuttingBody);

            return modifiedParts;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartTypeCollection.WaxupsAnatomicFirst
              .Join(ToothPartType.VirtualPreparationSurface));
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection( // Required to be sure that the tooth has been processed
                ToothPartType.SurfaceAdaptationBin
                );
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // Returns null for every tooth, never true or false.
            return null;
        }
    }

    public class VirtualPreparationMinThicknessProcessor : MinThicknessProcessor
    {
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return new ToothPartTypeCollection(ToothPartType.GingivaDesign)
              .Join(ToothPartTypeCollection.MergedBridgesOrWaxups)
              .Join(ToothPartType.CuttingBody, ToothPartType.SurfaceContactOut, ToothPartType.GingivalEmbrasure);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Modified parts come from the values of one mapping, while GetModifiedPartsIndirectly
            // uses the values of the other.
            return new ToothPartTypeCollection(
                ToothPartTypeCollection.MapVirtualPreparationToMinThicknessPart.Values);
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return new ToothPartTypeCollection(
              ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel.Values);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            var inputParts = new ToothPartTypeCollection(
                ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel.Values);
            inputParts.Join(
                ToothPartTypeCollection.MapVirtualPreparationToMinThicknessPart.Values);
            return inputParts;
        }
        public override ToothPartTypeCollection GetRequiredParts()
        {
            // An empty collection: unlike the other variants, which require SurfaceAdaptationBin
            // or ConstructionFacial, this one requires no part.
            return new ToothPartTypeCollection();
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            return null;
        }
    }
}
