// Stand-in for the CAD host's DentalData.SurgicalGuideData (the surgical guide data of a case);
// not the host's code. The sources use DentalData.SurgicalGuideData both as a namespace and as a
// type; it is a type (as DentalData.Config is).
using System.Collections.Generic;

namespace DentalData
{
    public partial class SurgicalGuideData
    {
        /// <summary>The case the data belongs to; set by the case.</summary>
        internal Jaw Jaw { get; set; }

        /// <summary>The first part of the type on the working jaw (upper or lower), or null.</summary>
        public ToothPart GetPartForWorkingJaw(JawType workingJaw, ToothPartType type)
        {
            return Jaw?.AllPartsOfType(type).Find(part => part.JawType == workingJaw);
        }
    

        /// <summary>The guide design information of each jaw for the surgical guides.</summary>
        public Dictionary<JawType, SurgicalGuideDesignInformation> SurgicalGuideDesignInformationForEachJaw { get; } = new Dictionary<JawType, SurgicalGuideDesignInformation>();

        /// <summary>The guide design information of each jaw for the fixation guides.</summary>
        public Dictionary<JawType, SurgicalGuideDesignInformation> FixationGuideDesignInformationForEachJaw { get; } = new Dictionary<JawType, SurgicalGuideDesignInformation>();

        public SurgicalGuideDesignInformationManipulator SurgicalGuideDesignInformation => new SurgicalGuideDesignInformationManipulator(this, SurgicalGuideDesignInformationForEachJaw);

        public SurgicalGuideDesignInformationManipulator FixationGuideDesignInformation => new SurgicalGuideDesignInformationManipulator(this, FixationGuideDesignInformationForEachJaw);

        /// <summary>The workflow of the case (of its static jaw), null before one was chosen.</summary>
        public SurgicalGuideWorkflows? SurgicalGuideWorkflow { get; set; }

        public SurgicalGuideWorkflows? SurgicalGuideWorkflowForMovingJaw { get; set; }

        /// <summary>Whether the user asked for a fixation guide on the static jaw; null before asked.</summary>
        public bool? FixationGuideCreationIsRequestedForStaticJaw { get; set; }

        /// <summary>Whether the user asked for a fixation guide on the moving jaw; null before asked.</summary>
        public bool? FixationGuideCreationIsRequestedForMovingJaw { get; set; }

        /// <summary>The pillar of each tooth's sleeve, as the pillar step wrote it.</summary>
        public Dictionary<Tooth, PillarData> PillarDataForTooths { get; set; } = new Dictionary<Tooth, PillarData>();

        /// <summary>The sleeve window of each tooth, as the pillar step wrote it.</summary>
        public Dictionary<Tooth, SleeveWindowData> SleeveWindowDataForTooths { get; set; } = new Dictionary<Tooth, SleeveWindowData>();

        /// <summary>Forgets the workflow chosen for the static jaw (not chosen again).</summary>
        public void ResetSurgicalGuideWorkflowModeForStaticJaw()
        {
            SurgicalGuideWorkflow = null;
        }

        /// <summary>Forgets the workflow chosen for the moving jaw (not chosen again).</summary>
        public void ResetSurgicalGuideWorkflowModeForMovingJaw()
        {
            SurgicalGuideWorkflowForMovingJaw = null;
        }

        private List<SurgicalGuideLayerInformation> m_AllSurgicalGuideLayers;

        /// <summary>The guide layers of both jaws (none when none were set).</summary>
        public List<SurgicalGuideLayerInformation> AllSurgicalGuideLayers
        {
            get { return m_AllSurgicalGuideLayers ?? (m_AllSurgicalGuideLayers = new List<SurgicalGuideLayerInformation>()); }
            set { m_AllSurgicalGuideLayers = value; }
        }

        /// <summary>The guide layers of the jaw (of both jaws for Both).</summary>
        public List<SurgicalGuideLayerInformation> GetAllSurgicalGuideLayersByJawType(JawType jawType)
        {
            return AllSurgicalGuideLayers.FindAll(layer => jawType == JawType.Both || layer.JawType == jawType);
        }

        public void AddSurgicalGuideLayer(SurgicalGuideLayerInformation layer)
        {
            if (layer != null && !AllSurgicalGuideLayers.Contains(layer))
                AllSurgicalGuideLayers.Add(layer);
        }

        public void RemoveSurgicalGuideLayer(SurgicalGuideLayerInformation layer)
        {
            AllSurgicalGuideLayers.Remove(layer);
        }

        /// <summary>Removes the layers of the jaw (all of them for Both).</summary>
        public void RemoveAllSurgicalGuideLayers(JawType jawType)
        {
            AllSurgicalGuideLayers.RemoveAll(layer => jawType == JawType.Both || layer.JawType == jawType);
        }

        /// <summary>The user skipped adding attachments to the surgical guide (to the fixation guide).</summary>
        public bool AddingOfAttachmentsForSurgicalGuideWasSkipped { get; set; }

        public bool AddingOfAttachmentsForFixationGuideWasSkipped { get; set; }

        /// <summary>The user cut (true) or kept (false) the areas where stacked guides intersect, while merging and while
        /// freeforming; null before asked.</summary>
        public bool? CutIntersectingAreasForStackableGuidesDuringMerging { get; set; }

        public bool? CutIntersectingAreasForStackableGuidesDuringFreeForming { get; set; }

        /// <summary>Which guide the cut was taken from, while merging and while freeforming; null before chosen.</summary>
        public CutTargetTypeForStackableGuideIntersections CutTargetForStackableGuideIntersectionsDuringMerging { get; set; }

        public CutTargetTypeForStackableGuideIntersections CutTargetForStackableGuideIntersectionsDuringFreeforming { get; set; }

        /// <summary>The cut targets offered: one for each kind of target.</summary>
        public CutTargetTypeForStackableGuideIntersections[] CutTargetTypesForStackableGuideIntersections { get; } =
            System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select((CutTargetsForStackableGuideIntersections[])System.Enum.GetValues(typeof(CutTargetsForStackableGuideIntersections)),
                target => new CutTargetTypeForStackableGuideIntersections { TargetType = target }));

        /// <summary>A layer is stacked on another (a layer used as stackable that is not the base).</summary>
        public bool HasAnyStackedLayer => AllSurgicalGuideLayers.Exists(layer => layer.IsUsedAsStackableLayer && !layer.IsBaseLayer);

        /// <summary>Any layer keeps attachments or texts.</summary>
        public bool HasAttachmentsForSurgicalGuideLayers => AllSurgicalGuideLayers.Exists(layer => layer.SurgicalGuideModelAttachments.Count > 0 || layer.SurgicalGuideTextAttachments.Count > 0);

        /// <summary>The layer whose merged guide the part is, or null.</summary>
        public SurgicalGuideLayerInformation GetSurgicalGuideLayerByItsMergedGuideIfExisting(ToothPart mergedGuide)
        {
            return mergedGuide == null ? null : AllSurgicalGuideLayers.Find(layer => ReferenceEquals(layer.MergedSurgicalGuide, mergedGuide));
        }

        /// <summary>The checksum of each merged guide's mesh when it was merged.</summary>
        public Dictionary<ToothPart, string> ChecksumsOfMergedParts { get; set; } = new Dictionary<ToothPart, string>();

        /// <summary>The user freeformed the protected areas of the merged guides.</summary>
        public bool MergedPartsProtectedPartsWereModifiedByUser { get; set; }

        /// <summary>The user goes on although the guide collides with invasive parts, intersects its bottom after
        /// freeforming, or intersects clearance objects; or although an edentulous case has no anchor pins.</summary>
        public bool HasCollissionWithInvasivPartsButUserProceeds { get; set; }

        public bool HasIntersectionsWithBottomAfterFreeformingButUserProceeds { get; set; }

        public bool HasIntersectionsWithClearanceObjectsButUserProceeds { get; set; }

        public bool? IsEdentulousCaseWithoutAnchorPinsButUserProceeds { get; set; }
    }
}
