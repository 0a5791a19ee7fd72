// Stand-in for the CAD host's DentalData.SurgicalGuideData.SurgicalGuideLayerInformation (a layer of a guide: the parts
// of one jaw it is made of and the attachments saved for it); not the host's code. Plain data.
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;

namespace DentalData
{
    public partial class SurgicalGuideData
    {
        public class SurgicalGuideLayerInformation
        {
            private List<ToothPart> m_ContainedParts = new List<ToothPart>();

            public string Name { get; set; }

            public JawType JawType { get; set; }

            /// <summary>The layer other layers are stacked on.</summary>
            public bool IsBaseLayer { get; set; }

            public bool IsUsedAsStackableLayer { get; set; }

            /// <summary>The layer is a guide of its own (not joined to the others).</summary>
            public bool IsStandaloneGuide { get; set; }

            public bool IsVisible { get; set; } = true;

            /// <summary>The kind of the layer (a DentalData.Layer), or 0.</summary>
            public int LayerType { get; set; }

            /// <summary>The transform (model space to the scene) the attachments were saved under.</summary>
            public Matrix4 PostAlignmentTransformForModelAttachments { get; set; } = Matrix4.Identity;

            public List<AttachmentSettings> SurgicalGuideModelAttachments { get; set; } = new List<AttachmentSettings>();

            public List<KeyValuePair<AttachmentSettings, bool>> SurgicalGuideModelAttachmentsValidState { get; set; } = new List<KeyValuePair<AttachmentSettings, bool>>();

            public List<ModelBuilderSettings.TextAttachment> SurgicalGuideTextAttachments { get; set; } = new List<ModelBuilderSettings.TextAttachment>();

            public List<KeyValuePair<ModelBuilderSettings.TextAttachment, bool>> SurgicalGuideTextAttachmentsValidState { get; set; } = new List<KeyValuePair<ModelBuilderSettings.TextAttachment, bool>>();

            /// <summary>The guide merged from the layer's parts, or null before the merge.</summary>
            public ToothPart MergedSurgicalGuide { get; set; }

            /// <summary>The layer holds a fixation guide (a part of a fixation guide's type).</summary>
            public bool IsFixationGuideLayer => HasAnyFixationGuideDesignedPart();

            public bool HasPillarParts()
            {
                return m_ContainedParts.Exists(part => part.PartType == ToothPartType.ImplantPillar);
            }

            /// <summary>A part designed by the surgical guide steps (a type named after the surgical guide).</summary>
            public bool HasAnySurgicalGuideDesignedPart()
            {
                return m_ContainedParts.Exists(part => part.PartType.ToString().StartsWith("SurgicalGuide"));
            }

            /// <summary>A part designed by the fixation guide steps.</summary>
            public bool HasAnyFixationGuideDesignedPart()
            {
                return m_ContainedParts.Exists(part => part.PartType.ToString().Contains("FixationGuide"));
            }

            /// <summary>A part the denture workflow prepared.</summary>
            public bool HasAnyPossibleDenturePart()
            {
                return m_ContainedParts.Exists(part => part.PartType.ToString().StartsWith("DentureWorkflow"));
            }

            /// <summary>The layer holds parts, and only the fixation guide's and the denture workflow's.</summary>
            public bool HasOnlyPartsOfDentureBasedFixationGuide()
            {
                return m_ContainedParts.Count > 0 && m_ContainedParts.TrueForAll(part => part.PartType.ToString().Contains("FixationGuide") || part.PartType.ToString().StartsWith("DentureWorkflow"));
            }

            public void SetContainedParts(List<ToothPart> parts)
            {
                m_ContainedParts = new List<ToothPart>(parts);
            }

            public List<ToothPart> GetContainedParts()
            {
                return m_ContainedParts;
            }

            public bool ContainsThisPart(ToothPart part)
            {
                return m_ContainedParts.Contains(part);
            }

            public void AddPart(ToothPart part)
            {
                if (!m_ContainedParts.Contains(part))
                    m_ContainedParts.Add(part);
            }

            public void RemovePart(ToothPart part)
            {
                m_ContainedParts.Remove(part);
            }

            /// <summary>A copy whose lists are new lists (the parts and saved attachments themselves are shared).</summary>
            public SurgicalGuideLayerInformation DeepCopy()
            {
                var copy = (SurgicalGuideLayerInformation)MemberwiseClone();
                copy.m_ContainedParts = new List<ToothPart>(m_ContainedParts);
                copy.SurgicalGuideModelAttachments = new List<AttachmentSettings>(SurgicalGuideModelAttachments);
                copy.SurgicalGuideModelAttachmentsValidState = new List<KeyValuePair<AttachmentSettings, bool>>(SurgicalGuideModelAttachmentsValidState);
                copy.SurgicalGuideTextAttachments = new List<ModelBuilderSettings.TextAttachment>(SurgicalGuideTextAttachments);
                copy.SurgicalGuideTextAttachmentsValidState = new List<KeyValuePair<ModelBuilderSettings.TextAttachment, bool>>(SurgicalGuideTextAttachmentsValidState);
                return copy;
            }
        }
    }
}
