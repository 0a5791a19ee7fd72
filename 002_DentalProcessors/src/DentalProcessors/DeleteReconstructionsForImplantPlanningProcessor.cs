/*
 * Deletes implant-planning reconstructions from the current jaw in two phases. PrepareAction keeps
 * the first DICOM head scan loaded, restricts its visualization mode while saving the previous
 * one, and selects the standard CAD preset. FinalizeAction then destroys nerves, takes parts out
 * of planning views, detaches implant and anchor-pin children, clears sleeve, kit and protocol
 * data, and resets guide and sinus flags. Only after that does it hand the trimmed type set to the
 * base deletion. The static helpers are also reached by external callers through thin virtual
 * wrappers, and GetForbiddenParts uses shared static Module1 state to decide whether anything may
 * be deleted.
 */
using DentalBaseDotNet;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalData.SurgicalGuide;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Linq;
using VoxelationObject = DentalBaseDotNet.VoxelationObject;

using static DentalHelperLib.ImplantPlanningHelper;

namespace DentalProcessors
{
    public partial class DeleteReconstructionsForImplantPlanningProcessor : DeleteReconstructionsProcessor, IDeleteReconstructionsForImplantPlanning
    {
        public override void FinalizeAction()
        {
            // Without a jaw that has surgical guide data, nothing is deleted and the base
            // FinalizeAction is skipped entirely; the else branch only restores the visualization mode and keeps alive.
            if (GetJaw() != null && GetJaw().SurgicalGuideData != null)
            {
                Jaw jaw = GetJaw();

                // Restore Nerve parts etc. already after deletion of inserted implants so that the removal process of the implants takes place without errors
                DeleteReconstructionsForImplantPlanningProcessor.DestroyNervesRemoveOtherObjectsFromSecondaryViews(GetPartsToDestroy(), jaw);

                // Dropping the nerve types from m_DestroyTheseTypes here means neither the
                // detaching loops below nor base.FinalizeAction will act on nerve parts.
                foreach (ToothPartType implantPlanningNerveToothPart in ToothPartTypeCollection.ImplantPlanningNerveToothParts)
                {
                    if (m_DestroyTheseTypes.Contains(implantPlanningNerveToothPart))
                        m_DestroyTheseTypes.Remove(implantPlanningNerveToothPart); // We want to keep nerve parts - in all relevant secondary views we still need the 3D parts for mesh clipping, they were converted to 2D splines during the above method calls
                }

                // Internal objects of implants being rendered into secondary views must always be removed even if we are among the types of parts that should not be destroyed
                foreach (Tooth applicableTooth in ApplicableTeeth)
                {
                    // A tooth may hold an Implant part that is not a PlanningImplant; the as-cast
                    // then yields null and that tooth is skipped.
                    if (applicableTooth[ToothPartType.Implant] != null)
                    {
                        PlanningImplant implant = applicableTooth[ToothPartType.Implant] as PlanningImplant;

                        // Only parts whose types are still in the destroy set are collected, so
                        // they are detached from the implant before the base deletion runs.
                        List<ToothPart> parts = applicableTooth.GetPartsOfTypes(m_DestroyTheseTypes);
                        
                        if (implant != null && parts.Count > 0)
                        {
                            foreach (ToothPart part in parts)
                            {
                                if (implant.IsAttachedViewerObject(part))
                                    implant.DeattachViewerObjectFromPlanningImplant(part);
                            }
                        }
                    }
                }
                
                // Anchor pins have not their own part type - so the child parts must be accessed the old-fashioned way
                List<ViewerObject> visibleUnselectedAnchorPins = DentalHelperLib.ImplantPlanningHelper.GetUnselectedAnchorPinsAndChildren();

                foreach (Tooth applicableTooth in ApplicableTeeth)
                {
                    // Anchor pins shown to the user without being selected are left alone; only
                    // their ToothPart children whose type is in the destroy set are detached.
                    foreach (ToothPart toothPart in applicableTooth.GetPartsOfTypes((ToothPartType.AnchorPinCentralCylinder)))
                    {
                        if (visibleUnselectedAnchorPins.Contains(toothPart))
                            continue;

                        foreach (ViewerObject childObject in (from childObject in toothPart.ChildObjects
                                                              where childObject is ToothPart && m_DestroyTheseTypes.Contains(((ToothPart)childObject).PartType)
                                                              select (ViewerObject)childObject))
                        {
                            toothPart.DeattachViewerObject(childObject);
                        }
                    }
                }

                // The sleeve, kit and drill protocol of every applicable tooth are cleared only
                // when SurgicalGuideProtocol parts are among the types being destroyed.
                if (m_DestroyTheseTypes.Contains(ToothPartType.SurgicalGuideProtocol))
                {
                    RemoveSleeveKitProtocolLibrariesFromTeeth(ApplicableTeeth);
                }

                // Both the static-jaw and moving-jaw request flags are set to null, not false,
                // alongside the skip flag.
                if (m_DestroyTheseTypes.Contains(ToothPartType.FixationGuide))
                {
                    // Reset the following settings if surgical guide parts have been deleted,
                    // so that the fixation guide is generated again.
                    GetJaw().SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw = null;
                    GetJaw().SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw = null;
                    GetJaw().SurgicalGuideData.AddingOfAttachmentsForFixationGuideWasSkipped = false;
                }

                // Setting this flag to null puts the sinus cavity step back into its undecided
                // state once sinus cavity parts are deleted.
                if (m_DestroyTheseTypes.Contains(ToothPartType.SinusCavity))
                {
                    GetJaw().ImplantPlanningData.SinusCavityDefinitionWasSkippedByUser = null;
                }

                // The base deletion must run after the detaching above and after the nerve types
                // were removed, because it works from the reduced m_DestroyTheseTypes.
                base.FinalizeAction();

                ResetAndRestoreVisualizationMode();

                DentalHelperLib.ImplantPlanningHelper.UpdateAnchorPinTextObjects();

                // GC.KeepAlive keeps this processor reachable until this point, and it is called
                // on both branches.
                GC.KeepAlive(this);
            }
            else
            {
                ResetAndRestoreVisualizationMode();
                GC.KeepAlive(this);
            }
        }

        public override void PrepareAction()
        {
            // The base preparation runs first. The DICOM steps below apply only when the jaw has
            // at least one head scan, and always to scan index 0.
            base.PrepareAction();

            if (GetJaw() != null && GetJaw().DicomHeadScans.Count > 0)
            {
                DicomScan mainDicomScan = GetJaw().DicomHeadScans[0];

                // The main scan is kept from unloading its data, so it stays available while
                // FinalizeAction runs.
                ImplantPlanningProcessorBase.DisableUnloadingDicomData(GetJaw(), mainDicomScan);
                
                // Request the mode and remember the prior one so that it can be restored afterwards
                ImplantPlanningProcessorBase.RestrictDicomVisualizationMode(mainDicomScan, DicomVisualizationRestrictions.NoRestrictions, VoxelationObject.VisualizationMode.TopLevelCutPlus2,
                    ref _priorDicomVisualizationMode);
            }

            // The preset is switched even when there is no jaw or no DICOM scan.
            DentalHelperLib.ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset = DentalHelperLib.ImplantPlanningVisualizationPreset.StandardCAD;

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Nerve parts are deleted through the mandibular canal processor. Every other part is only
        /// taken out of each opened implant planning view, not destroyed here.
        /// </summary>
        public static void DestroyNervesRemoveOtherObjectsFromSecondaryViews(List<ToothPart> toothParts, Jaw jaw)
        {
            foreach (ToothPart toothPart in toothParts)
            {
                if (ToothPartTypeCollection.ImplantPlanningNerveToothParts.Contains(toothPart.PartType))
                {
                    // For example, an UpperMandibularCanal part gives true; any other nerve type
                    // in the collection gives false and is treated as lower.
                    bool isUpper = toothPart.PartType == ToothPartType.UpperMandibularCanal ? true : false;

                    DentalProcessors.MandibularCanalDefinitionProcessor.DeleteMandibularNerveFromJaw(isUpper, jaw);
                }
                else
                {
                    // We do not want to have other objects than the volume reconstruction in these view port rectangles
                    foreach (ImplantPlanningView implantPlanningView in DentalHelperLib.ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        implantPlanningView.RemoveObject(toothPart);
                    }
                }
            }
        }

        /// <summary>
        /// Instance entry point for callers that hold a processor object; it only forwards to the
        /// static method.
        /// </summary>
        public virtual void DeleteExistingSurgicalGuidePartsFromExternal(Jaw jaw, ToothPartTypeCollection tptToBeDeleted, JawType deleteForThisJaw)
        {
            DeleteReconstructionsForImplantPlanningProcessor.DeleteExistingSurgicalGuideParts(jaw, tptToBeDeleted, deleteForThisJaw);

            GC.KeepAlive(this);
        }

        public static void DeleteExistingSurgicalGuideParts(Jaw jaw, ToothPartTypeCollection tptToBeDeleted, JawType deleteForThisJaw)
        {
            if (jaw != null && jaw.SurgicalGuideData != null)
            {
                // Surgical-guide library part types are subtracted from the requested set, so this
                // loop never removes them.
                foreach (ToothPart part in jaw.AllPartsOfTypes(tptToBeDeleted.Minus(ToothPartTypeCollection.SurgicalGuideRelatedLibraryParts)))
                {
                    // IsLower and IsUpper are compared with != true, so for Mandible a part whose
                    // IsLower is false or null is kept. A JawType other than Mandible or Maxilla
                    // filters nothing.
                    if ((deleteForThisJaw == JawType.Mandible && part.IsLower != true) || (deleteForThisJaw == JawType.Maxilla && part.IsUpper != true))
                        continue;

                    // Each part is taken out of every planning view type before it is removed from
                    // the model.
                    ImplantPlanningHelper.RemoveObjectFromViews(part, ImplantPlanningViewTypeCollection.All);
                    part.RemovePart();

                    part?.Dispose();
                }

                // These resets and the layer removal run even when no part matched, and the
                // request flags are cleared for both jaws whatever deleteForThisJaw is.
                jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw = null;
                jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw = null;
                jaw.SurgicalGuideData.AddingOfAttachmentsForSurgicalGuideWasSkipped = false;
                jaw.SurgicalGuideData.AddingOfAttachmentsForFixationGuideWasSkipped = false;
                jaw.SurgicalGuideData.RemoveAllSurgicalGuideLayers(deleteForThisJaw);
            }
        }

        /// <summary>
        /// Instance entry point that forwards to the static inspection-mode deletion.
        /// </summary>
        public virtual void DeleteExistingDICOMRelatedPartsInInspectionModeFromExternal(Jaw jaw, Scene scene)
        {
            DeleteReconstructionsForImplantPlanningProcessor.DeleteExistingDICOMRelatedPartsInInspectionMode(jaw, scene);

            GC.KeepAlive(this);
        }

        public static void DeleteExistingDICOMRelatedPartsInInspectionMode(Jaw jaw, Scene scene)
        {
            if (jaw != null && scene != null)
            {
                // Control points are removed one at a time from index 0 until the curve is empty;
                // the curve is then disposed and the reference cleared.
                if (jaw.ImplantPlanningData != null && jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
                {
                    while (jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.ControlPointCount > 0)
                    {
                        jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.RemoveControlPoint(0);
                    }

                    jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve?.Dispose();
                    jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve = null;
                }

                // One manager, bound to this jaw and scene, handles both the implant and the
                // anchor-pin deletion below.
                DeleteImplantManager deleteImplantManager = new DeleteImplantManager(jaw, scene);

                // Sleeve, kit and protocol data are cleared on all jaw teeth only when planning
                // implants existed; with none, that data is left untouched.
                if (DentalHelperLib.ImplantPlanningHelper.PlanningImplants.Count > 0)
                {
                    deleteImplantManager.DeleteImplants(DentalHelperLib.ImplantPlanningHelper.PlanningImplants);
                    DeleteReconstructionsForImplantPlanningProcessor.RemoveSleeveKitProtocolLibrariesFromTeeth(jaw.Teeth);
                }

                // Every anchor pin is deleted, each call passing true.
                foreach (AnchorPin anchorPin in DentalHelperLib.ImplantPlanningHelper.AnchorPins)
                {
                    deleteImplantManager.DeleteAnchorPin(anchorPin, true);
                }

                DeleteReconstructionsForImplantPlanningProcessor.DestroyNervesRemoveOtherObjectsFromSecondaryViews(jaw.AllPartsOfTypes(ToothPartTypeCollection.ImplantPlanningNerveToothParts), jaw);

                // Sinus cavity parts are removed directly from the jaw; the view cleanup above
                // does not cover them.
                foreach (ToothPart planningVector in jaw.AllPartsOfType(ToothPartType.SinusCavity))
                {
                    jaw.RemovePart(planningVector);
                }
            }
        }

        /// <summary>
        /// Starts as Normal and is overwritten by reference in PrepareAction, but only when a DICOM
        /// head scan exists.
        /// </summary>
        private DentalBaseDotNet.VoxelationObject.VisualizationMode _priorDicomVisualizationMode = DentalBaseDotNet.VoxelationObject.VisualizationMode.Normal;

        public DeleteReconstructionsForImplantPlanningProcessor()
            : base()// Do not remove ToothPartType.LowerMandibularCanal, ToothPartType.UpperMandibularCanal, parts in this processor - they are needed for the NerveCentralManager
        {
            // The same value is passed to the check in GetForbiddenParts.
            m_DongleModuleID = 11;
            // This assigns the collection itself, so the Remove calls in FinalizeAction change it.
            m_DestroyTheseTypes = ToothPartTypeCollection.ImplantPlanningDeleteableByDeleteConstructedPartsProcessor;

            MultithreadAction = false;
        }

        /// <summary>
        /// Returning All forbids every part type. Module1.nsg acts as a three-state value: 0 means
        /// not yet checked, 1 means the check failed, 2 means it passed. For example, if the first
        /// call fails, nsg becomes 1, auog runs and All is returned, and every later call returns
        /// All without checking again. If the first call passes, nsg becomes 2, and later calls
        /// fall through to the ImplantPlanningMode test, which returns the base result only in
        /// implant planning mode.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (Module1.nsg == 0)
            {
                Module1.nsg = 1;
                if (Module1.DongleActivatorCheckSyncT(11, 0) == false)
                {
                    Module1.auog();
                    return ToothPartTypeCollection.All;
                }

                Module1.nsg = 2;
            }
            else if (Module1.nsg == 1)
            {
                return ToothPartTypeCollection.All;
            }

            return DentalData.Config.ApplicationSettings.ImplantPlanningMode ? base.GetForbiddenParts() : ToothPartTypeCollection.All;
        }

        /// <summary>
        /// The processor is offered in implant planning and, below, in surgical guide standalone
        /// mode.
        /// </summary>
        public override bool IsAvailableInImplantPlanning
        {
            get { return true; }
        }

        public override bool IsAvailableInSurgicalGuideStandaloneMode
        {
            get { return true; }
        }
    }
}
