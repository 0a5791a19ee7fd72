/*
 * Implements a deletion processor for implant-planning tooth parts, plus static helpers that other
 * code can call. PrepareAction runs first: it restricts the visualization of the jaw's first DICOM
 * head scan and stores the previous mode in _priorDicomVisualizationMode through a ref parameter.
 * FinalizeAction then deletes nerves and removes the other parts from the secondary views. It
 * detaches deletable parts from planning implants and anchor pins and resets the surgical guide
 * and planning flags for the types being deleted. Only after that does it call base.FinalizeAction
 * and restore the visualization. GetForbiddenParts decides, through the Module1 state and the
 * implant planning mode, whether the processor may delete anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;
using DentalBaseDotNet;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// Deletes the implant planning related tooth parts of the applicable teeth and resets the
    /// surgical guide and implant planning state that belongs to these parts.</summary>
    public class DeleteReconstructionsForImplantPlanningProcessor : DeleteReconstructionsProcessor, IDeleteReconstructionsForImplantPlanning
    {
        // Members and constructors ----------------------------------------------

        private VoxelationObject.VisualizationMode _priorDicomVisualizationMode;


        // Constructors ------------------------------------------------------------

        public DeleteReconstructionsForImplantPlanningProcessor()
        {
            // Stays Undefined unless PrepareAction finds a jaw with at least one DICOM head scan
            // and records the earlier mode here.
            _priorDicomVisualizationMode = VoxelationObject.VisualizationMode.Undefined;

            // Same value that GetForbiddenParts passes to Module1.DongleActivatorCheckSyncT.
            m_DongleModuleID = 11;

            // FinalizeAction later removes the nerve types from this collection, so
            // base.FinalizeAction never sees them.
            m_DestroyTheseTypes = ToothPartTypeCollection.ImplantPlanningDeleteableByDeleteConstructedPartsProcessor; // Init list with all ImplantPlanning types, which can be deleted by this processor (not all can be deleted because the way the cone and the CTIDs have to be deleted is different)

            MultithreadAction = false; // Default: No multithreading
        }
        /// <summary>
        /// Works only when the jaw has surgical guide data. In that case the order is: nerves and
        /// views, then detaching from implants and anchor pins, then flag resets, then
        /// base.FinalizeAction, then the visualization restore and the anchor pin text update.
        /// Without a jaw or surgical guide data, only the visualization is restored.
        /// </summary>
        public override void FinalizeAction()
        {
            var jaw = GetJaw();

            if (jaw != null && jaw.SurgicalGuideData != null)
            {
                // Receives every part to destroy. Nerve parts are deleted from the jaw. All other
                // parts are only removed from the open implant planning views, because the base
                // class destroys them later.
                DestroyNervesRemoveOtherObjectsFromSecondaryViews(GetPartsToDestroy(), jaw);

                #region Update lists of tooth parts to be destroyed

                // Nerves have already been handled above, so take them out of m_DestroyTheseTypes
                foreach (ToothPartType toothPartType in ToothPartTypeCollection.ImplantPlanningNerveToothParts)
                {
                    if (m_DestroyTheseTypes.Contains(toothPartType))
                    {
                        m_DestroyTheseTypes.Remove(toothPartType);
                    }
                }
                #endregion

                #region Remove Parts For Implant Planning from teeth (i.e. Implants and CTIDs)

                foreach (Tooth tooth in this.ApplicableTeeth)
                {
                    if (tooth[ToothPartType.ImplantForImplantPlanning] != null)
                    {
                        // The as-cast gives null when the part is not a PlanningImplant, and that
                        // tooth is then skipped.
                        PlanningImplant implant = tooth[ToothPartType.ImplantForImplantPlanning] as PlanningImplant;

                        List<ToothPart> relevantToothParts = tooth.GetPartsOfTypes(m_DestroyTheseTypes);

                        if (implant != null && relevantToothParts.Count > 0)
                        {
                            foreach (ToothPart part in relevantToothParts)
                            {
                                // Only parts the implant actually holds are detached. Attached
                                // parts whose types are not in m_DestroyTheseTypes stay on the
                                // implant.
                                if (implant.IsAttachedViewerObject(part))
                                {
                                    implant.DeattachViewerObjectFromPlanningImplant(part);
                                }
                            }
                        }

                    }
                }

                #region  Detach destroyable children from AnchorPins

                // Anchor pins in this list are left alone, so their children stay attached even if
                // their types are scheduled for deletion.
                List<ViewerObject> unselectedAnchorPinsAndChildren = ImplantPlanningHelper.GetUnselectedAnchorPinsAndChildren();

                foreach (var tooth in ApplicableTeeth)
                {
                    foreach (ToothPart anchorPin in tooth.GetPartsOfTypes(ToothPartType.AnchorPinForImplantPlanning))
                    {
                        if (!unselectedAnchorPinsAndChildren.Contains(anchorPin))
                        {
                            // DeattachViewerObject may change ChildObjects, so this loop runs
                            // over a copy. Any change to this loop has to keep that in mind.
                            foreach (ViewerObject childObject in anchorPin.ChildObjects.ToList())
                            {
                                if (childObject is ToothPart && m_DestroyTheseTypes.Contains((childObject as ToothPart).PartType))
                                {
                                    anchorPin.DeattachViewerObject(childObject);
                                }
                            }
                        }
                    }
                }
                #endregion


                // Clears sleeve, kit and drill protocol data on every applicable tooth, not only
                // on teeth that carry a part of this type.
                if (m_DestroyTheseTypes.Contains(ToothPartType.SleeveKitProtocolLibaryForJawsInSurgicalGuide))
                {
                    RemoveSleeveKitProtocolLibrariesFromTeeth(ApplicableTeeth);
                }

                if (m_DestroyTheseTypes.Contains(ToothPartType.FixationCone))
                {
                    // Deleting fixation cones drops both fixation guide requests back to null and
                    // clears the skipped-attachments flag for the fixation guide.
                    jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw = null;
                    jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw = null;
                    jaw.SurgicalGuideData.AddingOfAttachmentsForFixationGuideWasSkipped = false;
                }


                if (m_DestroyTheseTypes.Contains(ToothPartType.ShellScanForJaw)) // if Scan for Jaw shell toothpart related to jaw has to be deleted
                {
                    // With a single planning jaw, only the static-jaw workflow is reset. With
                    // Both, each part to destroy picks a jaw by its tooth: a lower tooth resets
                    // the static jaw, any other the moving jaw. For example, one lower part and
                    // one upper part reset both. Several parts on the same side reset that side
                    // repeatedly.
                    if (jaw.ImplantPlanningData.SelectedJawForPlanning != JawType.Both)
                    {
                        jaw.SurgicalGuideData.ResetSurgicalGuideWorkflowModeForStaticJaw();
                    }
                    else
                    {
                        foreach (ToothPart tp in GetPartsToDestroy())
                        {
                            if ((bool)tp.Tooth.IsLower == true)
                            {
                                jaw.SurgicalGuideData.ResetSurgicalGuideWorkflowModeForStaticJaw();
                            }
                            else
                            {
                                jaw.SurgicalGuideData.ResetSurgicalGuideWorkflowModeForMovingJaw();
                            }
                        }
                    }

                }
                #endregion


                // Puts the user's skip decision for the sinus cavity back to null, so that step
                // counts as undecided again.
                if (m_DestroyTheseTypes.Contains(ToothPartType.SinusCavityDefinition))
                    jaw.ImplantPlanningData.SinusCavityDefinitionWasSkippedByUser = null;


                // Destroys the parts of the remaining types only after they have been detached
                // from implants and anchor pins.
                base.FinalizeAction();

                ResetAndRestoreVisualizationMode();
                ImplantPlanningHelper.UpdateAnchorPinTextObjects();
            }
            else
            {
                // Restores the visualization even when nothing was deleted, so the mode set in
                // PrepareAction is undone on both paths.
                ResetAndRestoreVisualizationMode();
            }
            GC.KeepAlive(this);
        }


        public override void PrepareAction()
        {
            base.PrepareAction();

            // Only the first head scan is switched to ray tracing with objects and kept from
            // unloading its DICOM data.
            if (GetJaw() != null && GetJaw().DicomHeadScans.Count > 0)
            {
                var mainScan = GetJaw().DicomHeadScans[0];
                ImplantPlanningProcessorBase.DisableUnloadingDicomData(GetJaw(), mainScan);
                ImplantPlanningProcessorBase.RestrictDicomVisualizationMode(mainScan, DicomVisualizationRestrictions.NoRestrictions, VoxelationObject.VisualizationMode.RayTracingAndObjects, ref _priorDicomVisualizationMode);

            }
            // Set whether or not a head scan exists.
            ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset = ImplantPlanningVisualizationPreset.StandardCAD;
        }


        /// <summary>
        /// Nerve parts are deleted through MandibularCanalDefinitionProcessor, which is given a
        /// lower/upper flag. Every other part is removed from each opened implant planning view but
        /// stays on its tooth.
        /// </summary>
        public static void DestroyNervesRemoveOtherObjectsFromSecondaryViews(List<ToothPart> toothParts, Jaw jaw)
        {
            foreach (var toothPart in toothParts)
            {
                if (ToothPartTypeCollection.ImplantPlanningNerveToothParts.Contains(toothPart.PartType))
                {
                    // The flag is true only for MandibularNerveLowerLeft. Every other nerve type
                    // passes false.
                    bool lower = toothPart.PartType == ToothPartType.MandibularNerveLowerLeft ? true : false;
                    MandibularCanalDefinitionProcessor.DeleteMandibularNerveFromJaw(lower, jaw);
                }
                else
                {
                    foreach (var view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        view.RemoveObject(toothPart);
                    }
                }
            }
        }



        /// <summary>
        /// Instance wrapper around the static method, so callers holding this processor through its
        /// interface can use it.
        /// </summary>
        public virtual void DeleteExistingSurgicalGuidePartsFromExternal(Jaw jaw, ToothPartTypeCollection tptToBeDeleted, JawType deleteForThisJaw)
        {
            DeleteExistingSurgicalGuideParts(jaw, tptToBeDeleted, deleteForThisJaw);

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Library parts listed in SurgicalGuideRelatedLibraryParts are excluded from removal. The
        /// part filter follows deleteForThisJaw, but the four surgical guide flags are reset for
        /// both jaws every time. For example, with Lower, an upper part is skipped, yet
        /// FixationGuideCreationIsRequestedForMovingJaw is still cleared.
        /// </summary>
        public static void DeleteExistingSurgicalGuideParts(Jaw jaw, ToothPartTypeCollection tptToBeDeleted, JawType deleteForThisJaw)
        {
            if (jaw != null && jaw.SurgicalGuideData != null)
            {
                foreach (ToothPart toothPart in jaw.AllPartsOfTypes(tptToBeDeleted.Minus(ToothPartTypeCollection.SurgicalGuideRelatedLibraryParts)))
                {
                    // Lower and Upper skip parts whose flag is false or null. Any other JawType
                    // removes the matching parts of both jaws.
                    if (deleteForThisJaw == JawType.Lower && toothPart.IsLower != true) continue;
                    if (deleteForThisJaw == JawType.Upper && toothPart.IsUpper != true) continue;

                    ImplantPlanningHelper.RemoveObjectFromViews(toothPart, ImplantPlanningViewTypeCollection.All);
                    toothPart.RemovePart();
                }
                jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw = null;
                jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw = null;
                jaw.SurgicalGuideData.AddingOfAttachmentsForSurgicalGuideWasSkipped = false;
                jaw.SurgicalGuideData.AddingOfAttachmentsForFixationGuideWasSkipped = false;
            }
        }




        /// <summary>
        /// Instance wrapper around the static inspection-mode cleanup.
        /// </summary>
        public virtual void DeleteExistingDICOMRelatedPartsInInspectionModeFromExternal(Jaw jaw, Scene scene)
        {
            DeleteExistingDICOMRelatedPartsInInspectionMode(jaw, scene);

            GC.KeepAlive(this);
        }
        /// <summary>
        /// Clears the jaw in a fixed order: ridge spline curve, planning implants with their sleeve
        /// and kit data, anchor pins, nerves, then sinus cavities. A null jaw or scene does
        /// nothing.
        /// </summary>
        public static void DeleteExistingDICOMRelatedPartsInInspectionMode(Jaw jaw, Scene scene)
        {
            if (jaw != null && scene != null)
            {
                #region remove splinecurve
                // we need to remove the spline first, every superfluous control point will cause a memory leak
                if (jaw.ImplantPlanningData != null && jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
                {
                    if (jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.ControlPointCount > 0)
                    {
                        // Always removes index 0, so the loop shrinks the curve until no control
                        // point is left, before the curve is disposed.
                        do
                        {
                            jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.RemoveControlPoint(0);
                        } while (jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.ControlPointCount > 0);
                    }
                    var c = jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve;
                    if (c != null)
                        c.Dispose();
                    jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve = null;
                }
                #endregion
                DeleteImplantManager deleteImplantManager = new DeleteImplantManager(jaw, scene);

                // Sleeve, kit and drill protocol data are cleared on all teeth of the jaw, and
                // only when at least one planning implant existed.
                if (DentalHelperLib.ImplantPlanningHelper.PlanningImplants.Count > 0)
                {
                    deleteImplantManager.DeleteImplants(DentalHelperLib.ImplantPlanningHelper.PlanningImplants);
                    RemoveSleeveKitProtocolLibrariesFromTeeth(jaw.Teeth);
                }

                foreach (AnchorPin anchorPin in DentalHelperLib.ImplantPlanningHelper.AnchorPins)
                {
                    deleteImplantManager.DeleteAnchorPin(anchorPin, true);
                }

                #region remove cavities
                // Nerves are deleted here. Any other part types in this list would only be taken
                // out of the views.
                DestroyNervesRemoveOtherObjectsFromSecondaryViews(jaw.AllPartsOfTypes(ToothPartTypeCollection.ImplantPlanningNerveToothParts), jaw);

                // remove sinus cavities
                foreach (ToothPart cavity in jaw.AllPartsOfType(ToothPartType.SinusCavityDefinition))
                {
                    // Cavities are removed through the jaw rather than through a tooth.
                    jaw.RemovePart(cavity);
                }
                #endregion
            }
        }

        /// <summary>
        /// A null or empty list does nothing. Sleeve and drill protocol are removed through their
        /// own RemoveFromTooth calls, while the kit data is simply set to null.
        /// </summary>
        public static void RemoveSleeveKitProtocolLibrariesFromTeeth(List<Tooth> teeth)
        {
            if (teeth != null && teeth.Count != 0)
            {
                foreach (Tooth tooth in teeth)
                {
                    if (tooth.SurgicalGuideConfiguration != null)
                    {
                        if (tooth.SurgicalGuideConfiguration.Sleeve != null)
                        {
                            tooth.SurgicalGuideConfiguration.Sleeve.RemoveFromTooth();
                        }
                        if (tooth.SurgicalGuideConfiguration.SurgicalKitData != null)
                        {
                            tooth.SurgicalGuideConfiguration.SurgicalKitData = null;
                        }
                        if (tooth.SurgicalGuideConfiguration.DrillProtocol != null)
                        {
                            tooth.SurgicalGuideConfiguration.DrillProtocol.RemoveFromTooth();
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Module1.wmp moves through three states. At 0 it is set to 1 and the check runs once: on
        /// failure Module1.anit is called and everything is forbidden with wmp left at 1. On
        /// success wmp becomes 2. At 1 every call forbids everything. At 2 the decision depends
        /// only on the implant planning mode.
        /// </summary>
        public override DentalData.ToothPartTypeCollection GetForbiddenParts()
        {
            if (Module1.wmp == 0)
            {
                Module1.wmp = 1;
                if (!Module1.DongleActivatorCheckSyncT(11, 0))
                {
                    Module1.anit();
                    GC.KeepAlive(this);
                    return ToothPartTypeCollection.All;
                }
                Module1.wmp = 2;
            }
            else if (Module1.wmp == 1)
            {
                GC.KeepAlive(this);
                return ToothPartTypeCollection.All;
            }
            // The base rules apply only in implant planning mode. Otherwise all part types are
            // forbidden, so the processor deletes nothing.
            if (DentalData.Config.ApplicationSettings.ImplantPlanningMode)
            {
                GC.KeepAlive(this);
                return base.GetForbiddenParts();
            }

            ToothPartTypeCollection forbidden = ToothPartTypeCollection.All;
            GC.KeepAlive(this);
            return forbidden;
        }


        public override bool IsAvailableInImplantPlanning { get { return true; } }
        public override bool IsAvailableInSurgicalGuideStandaloneMode { get { return true; } }
    }
}
