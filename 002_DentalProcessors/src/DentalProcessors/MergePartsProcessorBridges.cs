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
        /// anatomic, reduced and pontic parts) that is held by this tooth alone becomes its merged part. OK when a
        /// merged part was made, NotSuccessfulNothingToDo when the tooth has nothing to merge.
        /// </summary>
        protected virtual RetVal RunInternalOnSingleTooth(Tooth t)
        {
            foreach (ToothPart part in t.GetAllPartsByTypeOrderedByTypeList(GetInputParts()))
            {
                if (part.Teeth.Count == 1 && part.TriangleCount > 0 && !ToothPartTypeCollection.MergedParts.Contains(part.PartType))
                    return RunOnWaxUp(part, MergeMeshesForMilling) != null ? RetVal.OK : RetVal.NotSuccessfulNothingToDo;
            }
            return RetVal.NotSuccessfulNothingToDo;
        }
    }
}
