using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using ModelAttachmentsDotNet;

namespace DentalProcessors
{
    public unsafe partial class SurgicalGuideAddRemoveStructuresProcessor
    {
        /// <summary>The guide layers of the jaw the step works on (none while it works on none).</summary>
        public List<SurgicalGuideData.SurgicalGuideLayerInformation> AllSurgicalGuideLayersForCurrentWorkingJaw
        {
            get { return this.GetAllSurgicalGuideLayerInformation(this.CurrentWorkingJaw); }
        }

        /// <summary>A component's mesh controller joins the step's controllers (and the undo of the attachments).</summary>
        public void AddMeshController(MeshController controller)
        {
            this._attachmentControllerManager?.Add(controller);
        }

        /// <summary>The controller gets the focus and with it the input; null takes the focus from all.</summary>
        public void RequestControllerFocusForMesh(MeshController controller)
        {
            this._attachmentControllerManager?.SetFocus(controller);
        }

        /// <summary>
        /// Sets the placement of attachments up: the native attachment manager, the freeform settings changer that
        /// moves attachments (its end rechecks their validity), the scene's freeform settings and buttons kept for
        /// CleanUp, the scene's events the step follows, and the jaw's model builder settings.
        /// </summary>
        private void SetupAttachmentPlacement()
        {
            if (this._attachment_manager == null)
            {
                this._attachment_manager = (DentalConstruction.ModelAttachments*)Module1.@new((ulong)sizeof(DentalConstruction.ModelAttachments));
            }
            this._dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            this._modelBuilderSettings = this.GetJaw().ModelBuilderSettings;

            Scene scene = this.GetScene();
            this._freeformSettingsBackup = scene.FreeformSettings;
            this._freeformButtonsBackup = scene.FreeformButtons;
            scene.OnViewerFreeformMovement += new OnViewerFreeformMovementEventHandler(this.OnViewerFreeformMovement);
            scene.OnRemoveObject += new OnRemoveObjectEvent(this.Scene_OnAddRemoveObject);

            if (this._freeFormSettingsChanger == null)
            {
                this._freeFormSettingsChanger = new FreeFormSettingsChanger(scene);
                this._freeFormSettingsChanger.OnFreeformingEnd += new FreeFormSettingsChanger.OnFreeformingEndHandler(this.OnFreeformEnd);
                this._freeFormSettingsChanger.BeforeSettingsChange += new FreeFormSettingsChanger.BeforeSettingsChangeHandler(this.BeforeSettingsChange);
            }
            this._freeFormSettingsChanger.Enabled = this.IsAttachmentPlacementActive;
        }

        /// <summary>
        /// Makes the layer's base model anew from the parts the layer is made of (their meshes where they are, merged
        /// into one hidden part) and gives the layer its model base on the layer's jaw; changed tells whether either
        /// was new.
        /// </summary>
        private void UpdateModelBase(SurgicalGuideData.SurgicalGuideLayerInformation layer, ref bool changed)
        {
            if (layer == null || this.GetScene() == null)
            {
                return;
            }

            ToothPart baseModel;
            if (!this.SurgicalGuideLayersToBaseModels.TryGetValue(layer, out baseModel) || baseModel == null)
            {
                baseModel = new ToothPart(ToothPartType.ConstructionBasePreview, this.GetScene());
                baseModel.Visible = false;
                foreach (Tooth tooth in layer.GetContainedParts().SelectMany(part => part.Teeth).Distinct().ToList())
                {
                    tooth.AddPart(baseModel);
                }
                this.SurgicalGuideLayersToBaseModels[layer] = baseModel;
                this.BaseModels.Add(baseModel);
                changed = true;
            }
            baseModel.ClearMesh();
            foreach (ToothPart part in layer.GetContainedParts())
            {
                baseModel.CopyIntoMesh(part, true, FeatureLabel.plain, FeatureLabel.plain);
            }

            ModelBase modelBase;
            if (!this.SurgicalGuideLayersToModelBases.TryGetValue(layer, out modelBase) || modelBase == null)
            {
                modelBase = new ModelBase(baseModel, layer.JawType == JawType.Upper, layer.Name);
                this.SurgicalGuideLayersToModelBases[layer] = modelBase;
                this.ModelBases.Add(modelBase);
                changed = true;
            }
        }

        /// <summary>
        /// Rechecks every attachment (and with it each component's place) unless the check is skipped and not forced;
        /// tells the control whether any attachment or text of a layer is placed invalidly. True when all are valid.
        /// </summary>
        public bool UpdateAttachmentValidity(bool forced)
        {
            if (this.SkipAttachmentValidityCheck && !forced)
            {
                return true;
            }

            bool hasInvalidPlacement = false;
            foreach (ModelAttachment attachment in this.AllModelAttachments)
            {
                attachment.update_validity();
            }
            foreach (var layerToAttachments in this.GuideLayersToTheirModelAttachments)
            {
                ModelBase modelBase;
                this.SurgicalGuideLayersToModelBases.TryGetValue(layerToAttachments.Key, out modelBase);
                foreach (ModelAttachment attachment in layerToAttachments.Value)
                {
                    hasInvalidPlacement |= !this.IsModelAttachmentValidForGuideLayer(layerToAttachments.Key, modelBase, attachment);
                }
            }
            foreach (SurgicalGuideTextAttachment text in this.AllModelTextAttachments)
            {
                hasInvalidPlacement |= !text.Valid;
            }
            this.OnAttachmentValidityUpdate(hasInvalidPlacement);
            return !hasInvalidPlacement;
        }

        /// <summary>
        /// An attachment is valid for a layer with a model base when it is placed validly and each of its components
        /// lies on the layer's jaw.
        /// </summary>
        private bool IsModelAttachmentValidForGuideLayer(SurgicalGuideData.SurgicalGuideLayerInformation layer, ModelBase modelBase, ModelAttachment attachment)
        {
            if (layer == null || modelBase == null || attachment == null || !attachment.Valid)
            {
                return false;
            }
            foreach (ModelAttachment.Component component in attachment.Components)
            {
                if ((layer.JawType == JawType.Upper && !component.OnUpperJaw) || (layer.JawType == JawType.Lower && !component.OnLowerJaw))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Takes the attachment's components on the layer's model base away from it and disposes them.</summary>
        private void RemoveComponentsOfModelAttachmentFromLayer(SurgicalGuideData.SurgicalGuideLayerInformation layer, ModelAttachment attachment)
        {
            ModelBase modelBase;
            if (layer == null || attachment == null || !this.SurgicalGuideLayersToModelBases.TryGetValue(layer, out modelBase))
            {
                return;
            }
            foreach (ModelAttachment.Component component in attachment.Components.FindAll(c => object.ReferenceEquals(c.AssociatedBase, modelBase)))
            {
                attachment.Components.Remove(component);
                component.Dispose();
            }
        }

        /// <summary>Takes the attachment out of every layer that holds it.</summary>
        private void RemoveModelAttachment(ModelAttachment attachment)
        {
            foreach (SurgicalGuideData.SurgicalGuideLayerInformation layer in new List<SurgicalGuideData.SurgicalGuideLayerInformation>(this.GuideLayersToTheirModelAttachments.Keys))
            {
                if (this.GuideLayersToTheirModelAttachments.ContainsKey(layer) && this.GuideLayersToTheirModelAttachments[layer].Contains(attachment))
                {
                    this.RemoveModelAttachmentFromLayer(layer, attachment);
                }
            }
        }

        /// <summary>An active attachment is selected and its components may be moved freely; an inactive one neither.</summary>
        private void ActivateDeactiveModelAttachment(ModelAttachment attachment, bool activate)
        {
            attachment.Selected = activate;
            foreach (ModelAttachment.Component component in attachment.Components)
            {
                if (component.Object != null)
                {
                    component.Object.FreeformingAllowed = activate;
                }
            }
        }

        /// <summary>Whether the object has a mesh with triangles and no vertex that is not a number.</summary>
        private static bool IsViewerObjectMeshValid(ViewerObject obj)
        {
            if (obj == null || obj.VertexCount == 0 || obj.GetMesh() == null || obj.GetMesh()->TriangleCount == 0)
            {
                return false;
            }
            foreach (Vec3 vertex in obj.GetVerticesInWorld())
            {
                if (vertex.isNaN_Or_Infinity)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
