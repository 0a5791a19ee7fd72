using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class MergePartsProcessor
    {
        /// <summary>
        /// The teeth to merge, bridge by bridge: runs of neighbouring teeth that hold one connector, or (unless
        /// waxups are ignored) one waxup, sorted along the jaw. Single teeth are in no bridge.
        /// </summary>
        public virtual List<ToothList> FindBridgesToMerge(List<Tooth> ApplicableTeeth, bool ignoreWaxupsAndBiteSplints)
        {
            ToothPartTypeCollection connecting = ToothPartTypeCollection.ConnectingParts;
            if (!ignoreWaxupsAndBiteSplints)
                connecting = connecting.Join(ToothPartTypeCollection.WaxupsAnatomicFirst);
            return ToothSorter.FindBridges(ApplicableTeeth, false, false, connecting);
        }

        /// <summary>
        /// Merges the restoration of one tooth that is in no bridge: its first input part (waxups first, then the
        /// anatomic, reduced and pontic parts) that is held by this tooth alone becomes its merged part. A guide merge
        /// takes the guide's first part instead, held by all the guide's teeth, once for them all. OK when a
        /// merged part was made, NotSuccessfulNothingToDo when the tooth has nothing to merge.
        /// </summary>
        protected virtual RetVal RunInternalOnSingleTooth(Tooth t)
        {
            ToothPartTypeCollection guide = GetGuidePartsToMerge();
            if (guide.Count > 0 && currentResults != null && currentResults.Contains(t[GetModifiedParts()[0]]))
                return RetVal.OK;
            foreach (ToothPart part in t.GetAllPartsByTypeOrderedByTypeList(guide.Count > 0 ? guide : GetInputParts()))
            {
                if ((part.Teeth.Count == 1 || guide.Count > 0) && part.TriangleCount > 0 && !ToothPartTypeCollection.MergedParts.Contains(part.PartType))
                    return RunOnWaxUp(part, MergeMeshesForMilling) != null ? RetVal.OK : RetVal.NotSuccessfulNothingToDo;
            }
            return RetVal.NotSuccessfulNothingToDo;
        }

        /// <summary>
        /// The guide's parts that a guide merge makes the one part it names (GetModifiedParts) from: the guide's top and
        /// bottom, the fixation guide's, the sleeves' parts, as far as the step takes them in or changes them; the
        /// guide's top first. The sleeves belong to the guide: a merge that takes neither its top nor its bottom (the
        /// fixation guide's) takes the fixation guide's parts only. None for the other merges.
        /// </summary>
        protected ToothPartTypeCollection GetGuidePartsToMerge()
        {
            ToothPartTypeCollection taken = GetInputParts().Join(GetModifiedPartsIndirectly());
            ToothPartTypeCollection guide = ToothPartTypeCollection.SurgicalGuideTopBottom.Intersection(taken);
            return (guide.Count > 0 ? guide.Join(ToothPartTypeCollection.FixationGuideTopBottom).Join(ToothPartTypeCollection.SurgicalGuideRelatedLibraryParts) : ToothPartTypeCollection.FixationGuideTopBottom)
                .Intersection(taken);
        }
    }
}
