/*
 * Prepares and selects bite-splint teeth for tooth-model loading. PrepareAction shows only the
 * part types listed for this step. GetApplicableTeeth takes the bite-splint teeth of the jaw of
 * the first tried tooth and pulls in adjacent missing teeth so that gaps do not split a splint. It
 * then groups the result into spans, removes the missing teeth again and sorts the spans along the
 * jaw. FindNextBridge picks one span and sets the priority, which GetApplicableTeeth drops to zero
 * when the jaw reports that no model libraries are installed.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public class LoadBiteSplintModelsProcessor : LoadBridgeModelsProcessor
    {
        public LoadBiteSplintModelsProcessor()
        {
            ControlTypeName = "DentalProcessorControls.LoadBridgeModelsProcessorControl";
            // The setting is read once here, when the processor is built.
            IgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem =
                Config.ApplicationSettings.LoadBridgeModelIgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem;
        }

        public override void PrepareAction()
        {
            // Returns before base.PrepareAction when there is no jaw, so nothing is prepared or
            // hidden in that case.
            if (GetJaw() == null)
                return;

            base.PrepareAction();

            foreach (ToothPart part in GetJaw().AllParts)
            {
                if (part != null && !part.IsDisposedViewerObject)
                {
                    // Every live part of the jaw is shown or hidden, so a part whose type is not
                    // in the bite-splint list ends up hidden even if it was visible before.
                    part.Visible = ToothPartTypeCollection.VisibleToothPartsInLoadBiteSplintModelsProcessor.Contains(part.PartType);
                }
            }
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // A null input gives null, while every other early exit gives an empty list.
            if (tryTeeth == null)
                return null;

            if (tryTeeth.Count == 0 || tryTeeth[0] == null || tryTeeth[0].Jaw == null || tryTeeth[0].Jaw.Teeth == null)
                return new List<Tooth>();

            // Only the teeth of the jaw are collected here, not tryTeeth themselves. The jaw comes
            // from the first tried tooth, and only BiteSplint and BiteSplintTooth teeth are kept.
            List<Tooth> teeth = FilterOutForbiddenTeeth(tryTeeth[0].Jaw.Teeth);
            if (teeth == null || teeth.Count == 0)
                return new List<Tooth>();

            // Add missing teeth that connect the splint teeth
            List<Tooth> pending = new List<Tooth>();
            pending.AddRange(teeth);
            // Depth-first walk in which each missing neighbour joins both teeth and pending, so a
            // whole run of missing teeth next to a splint tooth is added. For example, two missing
            // teeth between two splint teeth both join, and the four can group as one span.
            while (pending.Count > 0)
            {
                Tooth current = pending[pending.Count - 1];
                pending.RemoveAt(pending.Count - 1);

                foreach (Tooth neighbor in current.LeftRightNeighborAlsoReturnMissingTooth)
                {
                    if (neighbor != null && neighbor.ReconstructionType == ReconstructionType.Missing && !teeth.Contains(neighbor))
                    {
                        if (!pending.Contains(neighbor))
                            pending.Add(neighbor);
                        teeth.Add(neighbor);
                    }
                }
            }

            List<List<Tooth>> bridges = ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(teeth, true);
            if (bridges == null || bridges.Count == 0)
                return new List<Tooth>();

            for (int bridgeIndex = 0; bridgeIndex < bridges.Count; bridgeIndex++)
            {
                List<Tooth> bridge = bridges[bridgeIndex];
                // Missing teeth only link spans and get no model, so they are dropped. Stepping
                // the index back after RemoveAt keeps the following tooth from being skipped. For
                // example, a span [A, M, B] with M missing becomes [A, B] and is still one span.
                for (int toothIndex = 0; toothIndex < bridge.Count; toothIndex++)
                {
                    if (bridge[toothIndex].ReconstructionType == ReconstructionType.Missing)
                    {
                        bridge.RemoveAt(toothIndex);
                        toothIndex--;
                    }
                }

                // A span made only of missing teeth is removed, and the index is stepped back in
                // the same way.
                if (bridge.Count == 0)
                {
                    bridges.RemoveAt(bridgeIndex);
                    bridgeIndex--;
                }
            }

            if (bridges.Count == 0 || bridges[0] == null || bridges[0].Count == 0)
                return new List<Tooth>();

            ToothPart firstPart = GetPartForInput(bridges[0][0]);
            // If the first tooth of the first span has no input part, nothing is returned.
            if (firstPart == null || firstPart.AxisOcclusal == Vec3.NaN)
                return new List<Tooth>();

            ToothSorter.SortTeethAlongJaw(bridges);
            List<Tooth> nextBridge = FindNextBridge(bridges, tryTeeth, ref priority);
            if (nextBridge == null || nextBridge.Count == 0 || nextBridge[0] == null)
                return new List<Tooth>();

            // Only an explicit false forces priority to zero; null keeps the priority set by
            // FindNextBridge.
            bool? hasLibraries = tryTeeth[0].Jaw.HasInstalledToothModelLibraries;
            if (hasLibraries.HasValue && !hasLibraries.Value)
                priority = 0;

            return nextBridge;
        }

        /// <summary>
        /// FilterOutForbiddenTeeth calls this for every tooth, so a fresh collection is built on
        /// each call.
        /// </summary>
        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            ReconstructionTypeCollection types = new ReconstructionTypeCollection();
            types.Add(ReconstructionType.BiteSplint);
            types.Add(ReconstructionType.BiteSplintTooth);
            return types;
        }

        public override Vec3 GetReferenceOcclusalAxis(Tooth tooth)
        {
            return GetPartForInput(tooth).AxisOcclusal;
        }

        /// <summary>
        /// Walks the spans in jaw order. A span already in progress (CurrentBridgeTeeth) wins with
        /// priority zero, but this check sits inside the loop, so it applies only when at least one
        /// span exists. Otherwise the first span with a tooth still at high priority is taken. If
        /// no span qualified so, the first span whose first tooth has model mode exactly 0 is
        /// taken. Null means no span qualifies.
        /// </summary>
        protected override List<Tooth> FindNextBridge(List<List<Tooth>> allBridges, List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> result = null;

            foreach (List<Tooth> bridge in allBridges)
            {
                bool hasSegmentation = false;
                bool highPriority = false;

                foreach (Tooth tooth in bridge)
                {
                    if (tooth.ReconstructionType == ReconstructionType.BiteSplintTooth || tooth.ReconstructionType == ReconstructionType.BiteSplintPontic)
                    {
                        double mode = tooth.GetConstructionParam(ConstructionParam.BiteSplintToothModelMode, false);
                        // NaN is treated like a mode of 0 or 1. The segmentation part is checked
                        // only when the setting allows it to be used for placement.
                        if ((double.IsNaN(mode) || mode <= 1d) && Config.ApplicationSettings.BiteSplintToothSegmentationUseForToothPlacement)
                        {
                            if (tooth[ToothPartType.BiteSplintToothSegmentation] != null)
                                hasSegmentation = true;
                        }
                    }

                    if (IsToothModelLoadingStillHighPriority(tooth))
                        highPriority = true;
                }

                if (CurrentBridgeTeeth != null && CurrentBridgeTeeth.Count > 0 && CurrentBridgeTeeth[0] != null)
                {
                    priority = 0;
                    return CurrentBridgeTeeth;
                }

                if (highPriority)
                {
                    result = bridge;
                    // A high-priority span that has a segmentation part keeps the caller's
                    // priority instead of HighPriority.
                    if (!hasSegmentation)
                        priority = HighPriority;
                    break;
                }

                if (bridge[0].GetConstructionParam(ConstructionParam.BiteSplintToothModelMode, false) == 0d && result == null)
                {
                    result = bridge;
                    continue;
                }
            }

            return result;
        }

        private List<Tooth> FilterOutForbiddenTeeth(List<Tooth> allTeeth)
        {
            List<Tooth> result = new List<Tooth>();
            foreach (Tooth tooth in allTeeth)
            {
                if (GetRequiredReconstructionType().Contains(tooth.ReconstructionType))
                    result.Add(tooth);
            }
            return result;
        }
    }
}
