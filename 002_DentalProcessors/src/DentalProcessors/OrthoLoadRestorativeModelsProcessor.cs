/*
 * Chooses a group of teeth whose reconstruction type is in the required set and loads models for
 * it through the bridge loader it extends, in ortho restorative or solver ortho mode.
 * GetApplicableTeeth starts from the jaw's teeth that need reconstruction and grows them through
 * chains of ContinueExisting neighbours. It then asks ToothSorter for candidate bridges, strips
 * the ContinueExisting teeth back out, sorts the groups and lets FindNextBridge pick one and set
 * the priority. PrepareAction uses CurrentBridgeTeeth to hide parts that belong to other teeth.
 */
using System;
using System.Collections.Generic;
using DentalHelperLib;
using DentalProcessors.Models.Interface;
using DentalData;
using DentalBaseDotNet;
using System.Linq;
using DentalProcessors.Models.Interface.Services;
using DentalServices;
using static DentalData.Config;
using DentalProcessors;


namespace DentalProcessors
{
    public class OrthoLoadRestorativeModelsProcessor : LoadBridgeModelsProcessor
    {
        public OrthoLoadRestorativeModelsProcessor()
        {
            try
            {
                this.ControlTypeName = "DentalProcessorControls.LoadBridgeModelsProcessorControl";
                IgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem = false;
            }
            catch
            {
                // If any setting above throws, the partly built object is disposed through the
                // usual chain before the exception is rethrown.
                Dispose(true);
                throw;
            }
        }

        #region Cleanup

        #region Cleanup Helper Methods
        /// <summary>
        /// Dispose all managed resources / release circular references
        /// </summary>
        private void CleanupManagedResources()
        {
            DoCleanup();
        }

        /// <summary>
        /// Dispose all unmanaged resources / release unmanaged references
        /// </summary>
        private void CleanupUnManagedResources()
        {
            DoCleanup();
        }

        /// <summary>
        /// Both cleanup helpers end here; this class holds no fields of its own to release, so all
        /// real cleanup is done by base.Dispose.
        /// </summary>
        private void DoCleanup()
        {
        }
        #endregion

        #region Cleanup Core Methods
        /// <summary>
        /// This is our basic cleanup method, it will call ManagedResources if
        /// disposing is true to get rid of all managed resources
        /// (which will be done deterministically) and 
        /// UnManagedResources otherwise, when being called from the finalizer
        /// </summary>
        /// <param name="disposing">true if called manually and resources should 
        /// be released deterministically, false if being called from the 
        /// finalize method</param>
        protected override void Dispose(bool disposing)
        {
            // The base Dispose runs in finally on both paths, so the base class is cleaned up even
            // if this class's cleanup throws.
            if (disposing == true)
            {
                try
                {
                    CleanupManagedResources();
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
                    CleanupUnManagedResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
        #endregion

        #endregion

        public override void PrepareAction()
        {
            // Without a jaw, neither the base preparation nor the visibility pass runs.
            if (GetJaw() == null)
                return;


            base.PrepareAction();

            foreach (ToothPart part in GetJaw().AllParts)
            {
                // With no current bridge teeth every part is skipped, so visibility is left as it
                // was.
                if (part == null || part.IsDisposedViewerObject || CurrentBridgeTeeth == null || CurrentBridgeTeeth.Count <= 0)
                    continue;

                // Parts sharing no tooth with the bridge are hidden. Bridge parts are forced
                // visible only when they are missing-tooth or original-tooth models; other bridge
                // part types keep their visibility.
                if (part.ToothSharedWith(CurrentBridgeTeeth) == null)
                    part.Visible = false;
                else if (part.PartType == ToothPartType.MissingToothModel ||
                    part.PartType == ToothPartType.OriginalToothModel)
                    part.Visible = true;



            }



        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Null input gives null, while every other rejection below gives an empty list.
            if (tryTeeth == null)
                return null;

            // At least one of the two settings must be on.
            if (!ApplicationSettings.OrthoModeAllowForRestorative && !ApplicationSettings.SolverenOrthoMode)
                return new List<Tooth>();

            if (tryTeeth.Count == 0)
                return new List<Tooth>();

            if (tryTeeth[0] == null)
                return new List<Tooth>();
            if (tryTeeth[0].Jaw == null || tryTeeth[0].Jaw.Teeth == null)
                return new List<Tooth>();

            // Works on all teeth of the first tooth's jaw, not only on tryTeeth. The filter builds
            // a new list, so adding to relevantTeeth below leaves the jaw's own list untouched.
            List<Tooth> relevantTeeth = FilterOutForbiddenTeeth(tryTeeth[0].Jaw.Teeth);
            if (relevantTeeth == null || relevantTeeth.Count == 0)
                return new List<Tooth>();

            List<Tooth> allNeighbor = new List<Tooth>();
            allNeighbor.AddRange(relevantTeeth);
            // Depth-first walk that uses allNeighbor as a stack: a ContinueExisting neighbour not
            // yet in relevantTeeth is added and pushed, so whole chains are followed. For teeth A
            // (required type), B and C (both ContinueExisting) in a row, A pushes B and B pushes
            // C, giving A, B, C. The Contains check on relevantTeeth stops any tooth from being
            // pushed twice, so the loop ends.
            while (allNeighbor.Count > 0)
            {
                Tooth tooth_item = allNeighbor[allNeighbor.Count - 1];
                allNeighbor.RemoveAt(allNeighbor.Count - 1);
                foreach (Tooth adjacent in tooth_item.LeftRightNeighborAlsoReturnMissingTooth)
                {
                    if (adjacent != null && adjacent.ReconstructionType == ReconstructionType.ContinueExisting && !relevantTeeth.Contains(adjacent))
                    {
                        if (!allNeighbor.Contains(adjacent))
                            allNeighbor.Add(adjacent);

                        relevantTeeth.Add(adjacent);
                    }
                }
            }


            // ContinueExisting teeth are in the set only so that bridges spanning them are found
            // as one group.
            List<List<Tooth>> foundBridges = ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(relevantTeeth, true);
            if (foundBridges != null && foundBridges.Count > 0)
            {
                for (int group_i = 0; group_i < foundBridges.Count; group_i++)
                {
                    List<Tooth> group = foundBridges[group_i];
                    // Removes the ContinueExisting teeth again; the index steps back after each
                    // RemoveAt so the next item is not skipped. Groups left empty are dropped the
                    // same way.
                    for (int tooth_i = 0; tooth_i < group.Count; tooth_i++)
                    {
                        if (group[tooth_i].ReconstructionType == ReconstructionType.ContinueExisting)
                        {
                            group.RemoveAt(tooth_i);
                            tooth_i--;
                        }
                    }
                    if (group.Count == 0)
                    {
                        foundBridges.RemoveAt(group_i);
                        group_i--;
                    }
                }
                // The first group's first tooth must have an input part with an occlusal axis
                // before the groups are sorted along the jaw and one is chosen.
                if (foundBridges.Count > 0 && foundBridges[0] != null && foundBridges[0].Count > 0 && GetPartForInput(foundBridges[0][0]) != null && GetPartForInput(foundBridges[0][0]) != null &&
                    GetPartForInput(foundBridges[0][0]).AxisOcclusal != Vec3.NaN)
                {
                    ToothSorter.SortTeethAlongJaw(foundBridges);
                    List<Tooth> possibleBridge = FindNextBridge(foundBridges, tryTeeth, ref priority);
                    if (possibleBridge != null && possibleBridge.Count > 0 && possibleBridge[0] != null)
                    {
                        bool? HasInstalledToothModelLibraries = tryTeeth[0].Jaw.HasInstalledToothModelLibraries;
                        // Priority falls to 0 only when the jaw reports that no tooth model
                        // libraries are installed; a null answer keeps the priority FindNextBridge
                        // set.
                        if (HasInstalledToothModelLibraries != null && !HasInstalledToothModelLibraries.Value)
                            priority = 0;
                        return possibleBridge;
                    }
                    return new List<Tooth>();
                }
            }
            return new List<Tooth>();
        }
        /// <summary>
        /// FilterOutForbiddenTeeth keeps only teeth whose reconstruction type is in this
        /// collection.
        /// </summary>
        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return ReconstructionTypeCollection.TeethWithReconstructions;
        }
        /// <summary>
        /// Gives the occlusal axis of the tooth's input part, the same axis GetApplicableTeeth
        /// checks on the first candidate.
        /// </summary>
        public override Vec3 GetReferenceOcclusalAxis(Tooth tooth)
        {
            return GetPartForInput(tooth).AxisOcclusal;
        }

        /// <summary>
        /// Walks the sorted groups. If a current bridge with a first tooth exists, it is returned
        /// on the first pass with priority 0, before any group is chosen. Otherwise the first group
        /// holding a tooth for which IsToothModelLoadingStillHighPriority is true wins with
        /// HighPriority. Failing that, the first group whose first tooth has a zero
        /// Jaw_Minimum_Distance_From_Other_Jaw_Position parameter is returned and priority is left
        /// unchanged. No match, or no groups, returns null.
        /// </summary>
        protected override List<Tooth> FindNextBridge(List<List<Tooth>> allBridges, List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> possibleBridge = null;

            foreach (List<Tooth> foundBridge in allBridges)
            {
                bool isRelevant = false;
                foreach (Tooth foundTooth in foundBridge)
                {
                    if (IsToothModelLoadingStillHighPriority(foundTooth))
                        isRelevant = true;
                }

                if (CurrentBridgeTeeth != null && CurrentBridgeTeeth.Count > 0 && CurrentBridgeTeeth[0] != null)
                {
                    priority = 0;
                    return CurrentBridgeTeeth;
                }

                if (isRelevant)
                {
                    possibleBridge = foundBridge;
                    priority = HighPriority;
                    break;
                }
                if (foundBridge[0].GetConstructionParam(ConstructionParam.Jaw_Minimum_Distance_From_Other_Jaw_Position, false) == 0 && possibleBridge == null)
                {
                    possibleBridge = foundBridge;
                    continue;
                }
            }
            return possibleBridge;
        }

        /// <summary>
        /// Returns a new list of the given teeth whose reconstruction type is in
        /// GetRequiredReconstructionType, in their original order; an empty input gives an empty
        /// list.
        /// </summary>
        private List<Tooth> FilterOutForbiddenTeeth(List<Tooth> allTeeth)
        {
            List<Tooth> relevant = new List<Tooth>();
            foreach (Tooth tooth in allTeeth)
            {
                if (GetRequiredReconstructionType().Contains(tooth.ReconstructionType))
                    relevant.Add(tooth);
            }
            return relevant;
        }


    }
}
