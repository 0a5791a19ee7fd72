using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using ModelAttachmentsDotNet;

namespace DentalProcessors;

public partial class SurgicalGuideMergePartsProcessor
{
    /// <summary>A component's mesh controller joins the step's controllers.</summary>
    public void AddMeshController(MeshController controller)
    {
        _attachmentControllerManager?.Add(controller);
    }

    /// <summary>The controller gets the focus and with it the input; null takes the focus from all.</summary>
    public void RequestControllerFocusForMesh(MeshController controller)
    {
        _attachmentControllerManager?.SetFocus(controller);
    }

    /// <summary>The workflow of each jaw as GetApplicableTeeth cached it; the jaw's current one while none is cached.</summary>
    private SurgicalGuideData.SurgicalGuideWorkflows SurgicalGuideWorkflowForStaticJaw =>
        (int)m_SurgicalGuideWorkflowCachedForStaticJaw != -1 || GetJaw()?.SurgicalGuideData == null ? m_SurgicalGuideWorkflowCachedForStaticJaw
        : GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.GetGuideDesignModeForStaticJaw();

    private SurgicalGuideData.SurgicalGuideWorkflows SurgicalGuideWorkflowForMovingJaw =>
        (int)m_SurgicalGuideWorkflowCachedForMovingJaw != -1 || GetJaw()?.SurgicalGuideData == null ? m_SurgicalGuideWorkflowCachedForMovingJaw
        : GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.GetGuideDesignModeForMovingJaw();

    /// <summary>
    /// When the guide layers keep attachments or texts, sets up what restoring them onto the merged guides needs: the
    /// native attachment manager, the attachments' undo and mesh controllers, the post-alignment transform (the layers
    /// were saved in the scene's space) and, for each such layer, a hidden base model of its parts with its model base.
    /// </summary>
    private unsafe void SetupDatastructuresForAttachmentRecoveryIfRequired()
    {
        if (!HasAttachmentsForGuideLayers || GetScene() == null)
        {
            return;
        }
        if (_attachment_manager == null)
        {
            _attachment_manager = (DentalConstruction.ModelAttachments*)Module1.@new((ulong)sizeof(DentalConstruction.ModelAttachments));
        }
        if (_attachmentControllerManager == null)
        {
            _postAlignmentTransform = Matrix4.Identity;
            _postAlignmentTransformInverse = Matrix4.Identity;
            _undoRedoInformationForAttachments = new UndoRedoControlInformation();
            _attachmentControllerManager = new MeshControllerManager(_undoRedoInformationForAttachments, this);
        }
        foreach (SurgicalGuideData.SurgicalGuideLayerInformation layer in GetJaw().SurgicalGuideData.AllSurgicalGuideLayers)
        {
            if (_surgicalGuideLayersToModelBases.ContainsKey(layer) || (layer.SurgicalGuideModelAttachments.Count == 0 && layer.SurgicalGuideTextAttachments.Count == 0))
            {
                continue;
            }
            ToothPart baseModel = new ToothPart(ToothPartType.ConstructionBasePreview, GetScene());
            baseModel.Visible = false;
            foreach (Tooth tooth in layer.GetContainedParts().SelectMany(part => part.Teeth).Distinct().ToList())
            {
                tooth.AddPart(baseModel);
            }
            foreach (ToothPart part in layer.GetContainedParts())
            {
                baseModel.CopyIntoMesh(part, true, FeatureLabel.plain, FeatureLabel.plain);
            }
            ModelBase modelBase = new ModelBase(baseModel, layer.JawType == JawType.Upper, layer.Name);
            _surgicalGuideLayersToBaseModels[layer] = baseModel;
            _surgicalGuideLayersToModelBases[layer] = modelBase;
            BaseModels.Add(baseModel);
            ModelBases.Add(modelBase);
        }
    }
}
