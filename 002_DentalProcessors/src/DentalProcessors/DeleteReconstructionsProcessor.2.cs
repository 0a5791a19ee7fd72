/*
 * Deletes a configurable set of constructed part types from the teeth this processor applies to,
 * and restores the display of the parts they covered. The constructor builds the type set in
 * m_DestroyTheseTypes. The per-tooth GetPartsToDestroy widens a working copy of a type set with
 * dependent types, removes exceptions, and resolves it to ToothPart objects. IsApplicableTooth
 * uses that same lookup to decide whether a tooth qualifies. FinalizeAction runs the lookup again
 * for every applicable tooth, retypes or collects the parts, makes related parts visible again,
 * removes the collected parts and finally resets jaw-level workflow flags before calling the base
 * finalization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalServices;
using DentalHelperLib;
using static DentalData.ConstructionParamCollection;
using static DentalData.ToothPart;

namespace DentalProcessors
{
    /// <summary>
    /// The class is marked serializable, so its public fields, including the configured
    /// m_DestroyTheseTypes set, take part in standard .NET serialization of the processor.
    /// </summary>
    [System.Serializable()]
    public class DeleteReconstructionsProcessor : IProcessor
    {

        /// <summary>
        /// Part types requested for deletion. The constructor extends this set. The no-argument
        /// GetPartsToDestroy, IsApplicableTooth and FinalizeAction read it, and FinalizeAction also
        /// checks it directly for DigitalWaxup, SinusLift, Crown and Pontic.
        /// </summary>
        public ToothPartTypeCollection m_DestroyTheseTypes = ToothPartTypeCollection.ConstructedParts; //also works with dentures and RPD's (or other appliances), technically just applies to partypes (not only for constructed parts, the name is just historical)

        /// <summary>
        /// Built as constructed plus implant parts, minus the implant library parts, the abutment
        /// and the screw channel.
        /// </summary>
        public static ToothPartTypeCollection AllDesignsOnImplants = ToothPartTypeCollection.ConstructedPartsAndImplantParts.Minus(ToothPartTypeCollection.ImplantPartsToLoadFromLibrary).Minus(ToothPartType.ImplantAbutment).Minus(ToothPartType.ImplantScrewChannel);
        /// <summary>
        /// An empty collection that works only as a marker. GetPartsToDestroy detects it by
        /// reference identity, not by contents, and then runs a separate abutment selection.
        /// Another empty collection passed in does not trigger that branch.
        /// </summary>
        public static ToothPartTypeCollection SecondaryConstructionsOnAbutments = new ToothPartTypeCollection();
        /// <summary>
        /// The four thimble crown part types listed here.
        /// </summary>
        public static ToothPartTypeCollection ThimbleCrowns = new ToothPartTypeCollection(new ToothPartType[] { ToothPartType.ThimbleCrown, ToothPartType.ThimbleCrownSubstructure, ToothPartType.ThimbleCrownSubstructureResidue, ToothPartType.ThimbleCrownReducedPartOcclusalSurface });
        /// <summary>
        /// Also detected by reference identity in GetPartsToDestroy. There, merged parts are
        /// dropped from the selection when the tooth has no ThimbleCrownSubstructure.
        /// </summary>
        public static ToothPartTypeCollection ThimbleCrownAboveSubstructure = new ToothPartTypeCollection(ToothPartType.ThimbleCrownSubstructure, ToothPartType.ThimbleCrownSubstructureResidue).Join(ToothPartTypeCollection.MergedBridgesOrWaxupsOrPonticsOrTeethExcludingSubstructuresAndOtherAppliances);

        public DeleteReconstructionsProcessor()
        {
            // The settings control is named by its full type name as a string.
            ControlTypeName = "DentalProcessorControls.DeleteReconstructionsProcessorControl";
            // Deletion touches many parts across teeth, not a single part.
            ModifiesOnlyOnePart = false;
            // FinalizeAction changes parts that several teeth share and jaw-level flags, so the
            // action is not marked for multithreading.
            MultithreadAction = false;

            //additional partypes
            m_DestroyTheseTypes.AddRange(ToothPartTypeCollection.VirtualPreparations);
            // Virtual preparations, ortho parts and model builder waxups are added to the base
            // set, so one reset also clears them.
            m_DestroyTheseTypes.AddRange(ToothPartTypeCollection.VirtualPreparationBaseSegmentationParts);
            m_DestroyTheseTypes.AddRange(ToothPartTypeCollection.VirtualPulpaProtectionZones);
            m_DestroyTheseTypes.AddRange(ToothPartTypeCollection.OrthoReducedCutAwayParts);
            m_DestroyTheseTypes.AddRange(ToothPartTypeCollection.OrthoReducedParts);
            m_DestroyTheseTypes.AddRange(ToothPartTypeCollection.OrthoParts);
            m_DestroyTheseTypes.AddRange(ToothPartTypeCollection.ModelBuilderDigitalWaxupParts);
            m_DestroyTheseTypes.Add(ToothPartType.DentureToothSet);
            m_DestroyTheseTypes.Add(ToothPartType.DentureDuplicatedTooth);
            m_DestroyTheseTypes.Add(ToothPartType.DentureDuplicatedToothJaw);
            m_DestroyTheseTypes.Add(ToothPartType.DentureDesign);
            m_DestroyTheseTypes.Add(ToothPartType.DuplicateDentureToothCenter);
            m_DestroyTheseTypes.Add(ToothPartType.DuplicatedToothJawCenter);
            m_DestroyTheseTypes.Add(ToothPartType.DentureCustomOuterBase);
            // The AddRange and Add calls above can insert types that the starting set already
            // holds. Duplicates are removed so each type appears once.
            m_DestroyTheseTypes.RemoveDuplictates();

            // FinalizeAction detaches parts with RemovePart and hands them to the processor's
            // dispose bookkeeping. This flag enables disposal of every such lingering part.
            ProcessorBackupDisposeShallDisposeAllLingeringToothParts = true;
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            // BarType is reported as modified because FinalizeAction resets it from 1 to 0 when it
            // removes a BarConstruction part.
            return new ConstructionParamCollection(ConstructionParam.BarType);
        }

        public List<ToothPart> GetPartsToDestroy()
        {
            // Uses the configured type set for every applicable tooth.
            return GetPartsToDestroy(m_DestroyTheseTypes);
        }

        public List<ToothPart> GetPartsToDestroy(ToothPartTypeCollection tptc)
        {
            // Per-tooth results are concatenated over ApplicableTeeth without removing duplicates.
            List<ToothPart> tpl = new List<ToothPart>();
            foreach (Tooth t in ApplicableTeeth)
            {
                tpl.AddRange(GetPartsToDestroy(t, tptc));
            }

            return tpl;
        }

        /// <summary>
        /// The rules below run in order on tmptptc, and later rules see types added by earlier
        /// ones. For example, ThimbleCrown pulls in the substructure and its residue, and a
        /// requested AnatomicalStockModelJawMeshForCAD pulls in the jaw mesh. The caller's tptc is
        /// consulted only by reference, to detect the two marker collections.
        /// </summary>
        public List<ToothPart> GetPartsToDestroy(Tooth t, ToothPartTypeCollection tptc)
        {

            ToothPartTypeCollection tmptptc = new ToothPartTypeCollection(tptc);
            // Abutment branch: tmptptc and every rule below are bypassed, and the result is built
            // from fixed type sets.
            if (object.ReferenceEquals(tptc, SecondaryConstructionsOnAbutments))
            {
                List<ToothPart> ret = new List<ToothPart>();
                // Nothing is selected unless the tooth has at least one of the two contact
                // surfaces and a substructure.
                if (t[ToothPartType.ContactSurfaceFaceLingual] == null && t[ToothPartType.ContactSurfaceDistal] == null)
                    return ret;

                if (t[ToothPartType.Substructure] == null)
                    return ret;

                // Adapted types plus substructure, facebow model, control model and margin finish,
                // minus the lingual contact surface, joined with all merged part types.
                ToothPartTypeCollection existingPartTypes = ToothPartTypeCollection.Adapted.Join(new ToothPartTypeCollection(new ToothPartType[] { ToothPartType.Substructure, ToothPartType.FacebowModel, ToothPartType.ControlModel, ToothPartType.MarginFinish })).Minus(ToothPartType.ContactSurfaceFaceLingual);
                ToothPartTypeCollection ltptc = ToothPartTypeCollection.MergedParts;
                ret.AddRange(t.GetAllPartsByType(existingPartTypes.Join(ltptc)));

                // For every reconstruction type except total prosthesis, the control model is
                // kept, or the gingiva mask when no control model exists.
                if (t.ReconstructionType != ReconstructionType.TotalProsthesis)
                {
                    ToothPart cut = t[ToothPartType.ControlModel];
                    if (cut == null)
                    {
                        cut = t[ToothPartType.GingivaMask];
                    }
                    if (cut != null)
                    {
                        ret.Remove(cut);
                    }
                }

                // Both contact surfaces stay on the tooth even when their types are in the
                // selected sets.
                if (t[ToothPartType.ContactSurfaceDistal] != null)
                    ret.Remove(t[ToothPartType.ContactSurfaceDistal]);

                if (t[ToothPartType.ContactSurfaceFaceLingual] != null)
                    ret.Remove(t[ToothPartType.ContactSurfaceFaceLingual]);

                return ret;
            }

            //selection of ToothPartType exclusive to construction types Pontic or SinglePontic
            if (t.ReconstructionType == ReconstructionType.Pontic || t.ReconstructionType == ReconstructionType.SinglePontic)
            {
                // Trace: a request holding only TemporaryPonticSubstructure adds
                // TemporaryPonticSubstructureCutAway here, so the following block also fires.
                // Substructure, gingiva mask, pontic, anatomic and merged parts are then deleted
                // as well.
                if (tmptptc.Contains(ToothPartType.TemporaryPonticSubstructure))
                {
                    tmptptc.Add(ToothPartType.MarginFinish);
                    tmptptc.Add(ToothPartType.TemporaryPonticSubstructureCutAway);
                    tmptptc.Add(ToothPartType.BarConstruction);
                    tmptptc.Add(ToothPartType.Crown);
                }
                if (tmptptc.Contains(ToothPartType.TemporaryPonticSubstructureCutAway))
                {
                    tmptptc.Add(ToothPartType.MarginFinish);
                    tmptptc.Add(ToothPartType.Substructure);
                    tmptptc.Add(ToothPartType.GingivaMask);
                    tmptptc.Add(ToothPartType.Pontic);
                    tmptptc.Add(ToothPartType.Anatomic);
                    tmptptc.AddRange(ToothPartTypeCollection.MergedParts);
                }

            }

            // A total prosthesis pontic also takes its margin finish with it.
            if (t.ReconstructionType == ReconstructionType.TotalProsthesis && tmptptc.Contains(ToothPartType.Pontic))
            {
                tmptptc.Add(ToothPartType.MarginFinish);
            }

            // Occlusal contacts are deleted only on teeth that have a denture base or a denture
            // jaw.
            if ((null == t[ToothPartType.DentureBase]) && (null == t[ToothPartType.DentureJaw]))
            {
                tmptptc.Remove(ToothPartType.OcclusalContact);
                tmptptc.Remove(ToothPartType.OppositeOcclusalContact);
            }

            // The ball attachment hole goes with the implant. It stays selected even if the next
            // block drops the implant itself.
            if (tmptptc.Contains(ToothPartType.Implant))
            {
                tmptptc.Add(ToothPartType.ImplantHoleForBallAttachment);
            }

            // An implant with no abutment and no screw channel processing is kept, together with
            // its library parts. Only implants that went further are deleted.
            if (tmptptc.Contains(ToothPartType.Implant))
            {
                ToothPart imp = t[ToothPartType.Implant];
                if (imp != null && t[ToothPartType.ImplantAbutment] == null)
                {
                    if (!imp.GetProcessorsUsed(typeof(SetScrewChannelProcessor)))
                    {
                        tmptptc.Remove(ToothPartType.Implant);
                        foreach (ToothPartType tpt in ToothPartTypeCollection.ImplantPartsToLoadFromLibrary) //delete implant library parts
                        {
                            tmptptc.Remove(tpt);
                        }
                    }
                }
            }

            // Deleting a bar, gingiva mask or control model also deletes the preparation, its
            // margin and the auxiliary line.
            if (tmptptc.Contains(ToothPartType.BarConstruction) || tmptptc.Contains(ToothPartType.GingivaMask) || tmptptc.Contains(ToothPartType.ControlModel))
            {
                if (!tmptptc.Contains(ToothPartType.Preparation))
                {
                    tmptptc.Add(ToothPartType.Preparation);
                }
                if (!tmptptc.Contains(ToothPartType.PreparationMargin))
                {
                    tmptptc.Add(ToothPartType.PreparationMargin);
                }
                if (!tmptptc.Contains(ToothPartType.AuxiliaryLine))
                {
                    tmptptc.Add(ToothPartType.AuxiliaryLine);
                }
            }

            // The master model is deleted only when it was changed by the waxup merge or the
            // add/remove mesh processor, and then its split version goes too. In every other case,
            // including a tooth without a master model, the type is dropped from the selection.
            if (tmptptc.Contains(ToothPartType.MasterModel))
            {
                ToothPart mm = t[ToothPartType.MasterModel];
                if (mm != null && (mm.GetProcessorsUsed(typeof(MergePartsToWaxupProcessor)) || mm.GetProcessorsUsed(typeof(AddRemoveMeshProcessor))))
                {
                    if (!tmptptc.Contains(ToothPartType.SplitMasterModel))
                    {
                        tmptptc.Add(ToothPartType.SplitMasterModel);
                    }
                }
                else
                {
                    tmptptc.Remove(ToothPartType.MasterModel);
                }
            }

            // This runs after the master model rule, so a SplitMasterModel added there also brings
            // in the jaw mesh for CAD.
            if (tmptptc.Contains(ToothPartType.SplitMasterModel))
            {
                if (!tmptptc.Contains(ToothPartType.MasterModelJawMeshForCAD))
                {
                    tmptptc.Add(ToothPartType.MasterModelJawMeshForCAD);
                }
            }

            if (object.ReferenceEquals(tptc, ThimbleCrownAboveSubstructure))
            {
                if (t[ToothPartType.ThimbleCrownSubstructure] == null)
                {
                    // Without a thimble crown substructure there is nothing for the merged parts
                    // to sit above, so they are kept.
                    tmptptc.RemoveCollection(ToothPartTypeCollection.MergedParts);
                }
            }

            if (tmptptc.Contains(ToothPartType.AnatomicalStockModel))
            {
                if (!tmptptc.Contains(ToothPartType.AnatomicalStockModelForCAD))
                {
                    tmptptc.Add(ToothPartType.AnatomicalStockModelForCAD);
                }
            }

            if (tmptptc.Contains(ToothPartType.AnatomicalStockModelJawMesh))
            {
                if (!tmptptc.Contains(ToothPartType.AnatomicalStockModelJawMeshForCAD))
                {
                    tmptptc.Add(ToothPartType.AnatomicalStockModelJawMeshForCAD);
                }
            }

            // Blank alignment parts that were not requested are added only when no tooth outside
            // the applicable set that shares them still has its own jaw mesh.
            if (tmptptc.Contains(ToothPartType.AnatomicalStockModelJawMesh))
            {
                ToothPartTypeCollection conne = ToothPartTypeCollection.ProstheticProductionBlankAlignmentParts;

                foreach (ToothPartType tp in conne)
                {
                    if (!tmptptc.Contains(tp))
                    {
                        ToothPart mypart = t[tp];
                        if (mypart != null)
                        {
                            bool stillUsedByOtherTooth = false;
                            // Example: an alignment part shared by applicable tooth A and tooth B,
                            // where B is not applicable and has AnatomicalStockModelJawMesh, is
                            // kept. If B lacked the jaw mesh, the part would be deleted.
                            foreach (Tooth mytooth in mypart.Teeth)
                            {
                                if (!IsToothInApplicableToothCache(mytooth) && mytooth.ContainsPartType(ToothPartType.AnatomicalStockModelJawMesh))
                                {
                                    stillUsedByOtherTooth = true; //do not delete the Base connectors if some other jaw has its Base still in place
                                    break;
                                }
                            }
                            if (!stillUsedByOtherTooth)
                                tmptptc.Add(tp);
                        }
                    }
                }

            }

            // This runs after the alignment block. A request naming only the ForCAD mesh therefore
            // adds the jaw mesh here, but not the alignment parts.
            if (tmptptc.Contains(ToothPartType.AnatomicalStockModelJawMeshForCAD))
            {
                if (!tmptptc.Contains(ToothPartType.AnatomicalStockModelJawMesh))
                {
                    tmptptc.Add(ToothPartType.AnatomicalStockModelJawMesh);
                }
            }

            if (tmptptc.Contains(ToothPartType.ProstheticBaseMargin))
            {
                if (!tmptptc.Contains(ToothPartType.ProstheticBaseMarginDisplay))
                {
                    tmptptc.Add(ToothPartType.ProstheticBaseMarginDisplay);
                }
            }

            // A thimble crown takes its substructure and the substructure residue with it.
            if (tmptptc.Contains(ToothPartType.ThimbleCrown))
            {
                if (!tmptptc.Contains(ToothPartType.ThimbleCrownSubstructure))
                {
                    tmptptc.Add(ToothPartType.ThimbleCrownSubstructure);
                }
            }

            if (tmptptc.Contains(ToothPartType.ThimbleCrown))
            {
                if (!tmptptc.Contains(ToothPartType.ThimbleCrownSubstructureResidue))
                {
                    tmptptc.Add(ToothPartType.ThimbleCrownSubstructureResidue);
                }
            }

            // Duplicated denture teeth are deleted with the base or tooth set unless the tooth
            // uses the duplicate denture workflow. A null answer counts as not using it, so they
            // are deleted.
            if (tmptptc.Contains(ToothPartType.ProstheticBase) || tmptptc.Contains(ToothPartType.DentureToothSet))
            {
                if (!DentalData.ProstheticToothSet.UseDuplicateDentureToothWorkflow(t).GetValueOrDefault(false))
                {
                    tmptptc.Add(ToothPartType.DentureDuplicatedTooth);
                }
            }

            // Tooth mass loss visualization helpers go with the loss area or the prosthetic base.
            if (tmptptc.Contains(ToothPartType.ToothMassLossArea) || tmptptc.Contains(ToothPartType.ProstheticBase))
            {
                tmptptc.AddRange(ToothPartTypeCollection.ToothMassLossVisualizationHelperParts);
            }

            // Only the first requested type from the virtual preparation lists triggers this,
            // because of the break below. A base segmentation type is first mapped to its
            // preparation type, and the matching type from each mapping dictionary is then added.
            ToothPartTypeCollection prepDictWorker = ToothPartTypeCollection.VirtualPreparations.Join(ToothPartTypeCollection.VirtualPreparationBaseSegmentationParts);
            foreach (ToothPartType ptypeMaster in prepDictWorker)
            {
                if (tmptptc.Contains(ptypeMaster))
                {
                    // do not keep the VirtualVoronoiPreparation and VirtualVoronoiPreparationBaseSegmentation after "Reset Constructed parts". Remove these parts too.

                    ToothPartType prepDictKey = ptypeMaster;
                    if (ToothPartTypeCollection.MapVirtualPreparationBaseSegmentationPartsToPreparation.ContainsKey(ptypeMaster))
                    {
                        prepDictKey = ToothPartTypeCollection.MapVirtualPreparationBaseSegmentationPartsToPreparation[ptypeMaster]; //when processing ToothPartType.VirtualPreparationBaseSegmentation, look up the dict with the Argument ToothPartType.VirtualPreparation
                    }

                    foreach (var ptypeDictionary in ToothPartTypeCollection.MapVirtualPreparationDictionaries)
                    {
                        ToothPartType virtualPreparationByNotUsedInThisCase = ptypeDictionary[prepDictKey];
                        if (!tmptptc.Contains(virtualPreparationByNotUsedInThisCase))
                        {
                            tmptptc.Add(virtualPreparationByNotUsedInThisCase);
                        }
                    }
                    break;
                }
            }

            // The denture jaw goes with the duplicate centers only when its mesh data marks it as
            // created for the duplicate denture. A missing marker counts as 0, so the jaw is kept.
            if (tmptptc.Contains(ToothPartType.DuplicatedToothJawCenter) || tmptptc.Contains(ToothPartType.DuplicateDentureToothCenter))
            {
                ToothPart dentureJaw = t[ToothPartType.DentureJaw];
                if (dentureJaw != null)
                {
                    int? jawCreatedMarkedInMeshData = dentureJaw.GetMeshData_Int("DuplicateDentureJawCreated");
                    if (jawCreatedMarkedInMeshData.GetValueOrDefault(0) > 0)
                        tmptptc.Add(ToothPartType.DentureJaw);
                }
            }

            // The collected types are now resolved to the tooth's actual parts.
            List<ToothPart> ret2 = t.GetPartsOfTypes(tmptptc);

            // Anchor pins and their children that are not selected in implant planning are kept
            // out of the result. Objects that are not ToothParts cast to null and remove nothing.
            if (tmptptc.Contains(ToothPartType.OverdentureVisualizationModel) || tmptptc.Contains(ToothPartType.ImplantGridVisualizationModel))
            {
                List<ViewerObject> unselectedImplantParts = ImplantPlanningHelper.GetUnselectedAnchorPinsAndChildren();
                if (unselectedImplantParts.Count > 0)
                {
                    foreach (ViewerObject vo in unselectedImplantParts)
                    {
                        ret2.Remove(vo as ToothPart);
                    }
                }
            }

            // This filter applies to every part in the result, not only to the movement parts. A
            // part survives only if one of the four listed processors was used on it.
            if (tmptptc.Contains(ToothPartType.ProstheticToothMovement))
            {
                for (int i = 0; i < ret2.Count; i++)
                {
                    ToothPart tpt = ret2[i];
                    if (!tpt.GetProcessorsUsed(typeof(AddRemoveMeshProcessor)) && !tpt.GetProcessorsUsed(typeof(CopyAndPasteToothProcessor)) && !tpt.GetProcessorsUsed(typeof(VirtualToothExtractionProcessor)) && !tpt.GetProcessorsUsed(typeof(ProstheticVirtualToothExtractionProcessor)))
                    {
                        // Stepping the index back after RemoveAt keeps the loop on the element
                        // that moved into slot i.
                        ret2.RemoveAt(i);
                        i--;
                    }
                }
            }

            // When a connector on a denture jaw tooth is deleted, a denture base made by the
            // preparation margin processor goes with it. That is recognized either by the
            // processor use record or by the mesh marker equal to 1.
            if (tmptptc.Contains(ToothPartType.Connector) && t[ToothPartType.Connector] != null && t[ToothPartType.DentureJaw] != null)
            {
                ToothPart prosBase = t[ToothPartType.DentureBase];
                if (prosBase != null)
                {
                    if (!ret2.Contains(prosBase))
                    {
                        if (prosBase.GetProcessorsUsed(typeof(PreparationMarginProcessor)) || prosBase.GetMeshData_Int("CreatedByPreparationMarginProcessor").GetValueOrDefault(0) == 1)
                        {
                            ret2.Add(prosBase);
                        }
                    }
                }

            }

            return ret2;
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // By default a tooth qualifies if the configured set yields any part on it.
            ToothPartTypeCollection tptc = m_DestroyTheseTypes;
            if (Config.ApplicationSettings.ImplantPlanningMode && t.Jaw != null)
            {
                bool? hasImportedPrecisePlanning = t.Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration;
                // In implant planning mode, a jaw with imported planning at precise registration
                // switches to the reduced after-import type set. A null or false value keeps the
                // configured set.
                if (hasImportedPrecisePlanning.HasValue && t.Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration.GetValueOrDefault())
                    tptc = ToothPartTypeCollection.ImplantPlanningDeleteableByDeleteConstructedPartsProcessorAfterImport;
            }
            // The result is never null, only true or false.
            return GetPartsToDestroy(t, tptc).Count > 0;
        }

        /// <summary>
        /// Runs in two passes. The first pass goes tooth by tooth: it collects the parts to delete
        /// in additionalDisplayParts, adds related margin finish and CAD mesh parts, and may retype
        /// thimble crowns instead of deleting them. The second pass restores visibility, resets
        /// tooth state and removes each collected part.
        /// </summary>
        public override void FinalizeAction()
        {
            List<ToothPart> additionalDisplayParts = new List<ToothPart>(); //merged parts
            bool thimbleCrownDestroyed = false;
            bool overdentureDestroyed = false;
            foreach (Tooth mytooth in ApplicableTeeth)
            {
                bool destroyed = false;
                foreach (ToothPart tp in GetPartsToDestroy(mytooth, m_DestroyTheseTypes))
                {
                    if (tp != null)
                    {
                        // Deleting a thimble crown or its substructure also deletes the margin
                        // finish. This happens when the margin finish's bottom marker type is the
                        // substructure type, or when the marker is missing, since the default is
                        // the substructure value.
                        if (tp.PartType == ToothPartType.ThimbleCrown || tp.PartType == ToothPartType.ThimbleCrownSubstructure)
                        {
                            ToothPart margF = mytooth[ToothPartType.MarginFinish];
                            destroyed = true;

                            if (margF != null)
                            {
                                int? markerType = margF.GetMeshData_Int("MinThicknessMarkerBottomType");
                                if (markerType.GetValueOrDefault((int)ToothPartType.ThimbleCrownSubstructure) == (int)ToothPartType.ThimbleCrownSubstructure && !additionalDisplayParts.Contains(margF))
                                {
                                    additionalDisplayParts.Add(margF);
                                }
                            }
                        }
                        // With the revert setting on, and neither crown nor pontic being requested
                        // or present, the thimble crown is retyped instead of deleted. The
                        // continue skips adding it to the removal list.
                        if (tp.PartType == ToothPartType.ThimbleCrown && Config.ApplicationSettings.ThimbleCrownDeletePartsRevertToStandardReducedPart)
                        {
                            if (m_DestroyTheseTypes != null && !m_DestroyTheseTypes.Contains(ToothPartType.Crown) && !m_DestroyTheseTypes.Contains(ToothPartType.Pontic) && mytooth[ToothPartType.Crown] == null && mytooth[ToothPartType.Pontic] == null)
                            {
                                // The part becomes a Pontic when the reconstruction type is not a
                                // pontic type, there is no bar construction, and no
                                // library-to-pontic conversion was applied to it. Otherwise it
                                // becomes a Crown.
                                if (!ReconstructionTypeCollection.Pontics.Contains(mytooth.ReconstructionType) && mytooth[ToothPartType.BarConstruction] == null && !tp.GetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor)))
                                    tp.PartType = ToothPartType.Pontic;
                                else
                                    tp.PartType = ToothPartType.Crown;

                                destroyed = true;
                                thimbleCrownDestroyed = true;
                                continue;
                            }
                        }
                        if (!additionalDisplayParts.Contains(tp))
                        {
                            additionalDisplayParts.Add(tp);
                        }

                        // Deleting the stock model base or jaw mesh also deletes the tooth's jaw
                        // mesh for CAD.
                        if (tp.PartType == ToothPartType.AnatomicalStockModelBase || tp.PartType == ToothPartType.AnatomicalStockModelJawMesh)
                        {
                            ToothPart bm = mytooth[ToothPartType.AnatomicalStockModelJawMeshForCAD];
                            if (bm != null && !additionalDisplayParts.Contains(bm))
                            {
                                additionalDisplayParts.Add(bm);
                            }
                        }
                    }
                }
                // After a thimble crown or its substructure was handled, the reduced part is
                // turned into the margin finish. This happens only if no margin finish exists or
                // the existing one is about to be removed.
                if (destroyed && Config.ApplicationSettings.ThimbleCrownDeletePartsRevertToStandardReducedPart)
                {
                    ToothPart cow = mytooth[ToothPartType.ThimbleCrownReducedPart];
                    if (cow != null && !additionalDisplayParts.Contains(cow))
                    {
                        if (mytooth[ToothPartType.MarginFinish] == null || additionalDisplayParts.Contains(mytooth[ToothPartType.MarginFinish]))
                            cow.PartType = ToothPartType.MarginFinish;
                    }

                }

                // When waxups are deleted, the bottom waxup processor record is cleared on every
                // part of the tooth, kept parts included, so that step can run again.
                if (m_DestroyTheseTypes.Contains(ToothPartType.DigitalWaxup))
                {
                    foreach (ToothPart tp in mytooth.Parts)
                    {
                        tp.ClearProcessorsUsed(typeof(VirtualWaxUpBottomProcessor));
                    }
                }
            }

            // Second pass. It must run after all teeth are collected because it unhides and resets
            // state on neighboring teeth through tp.Teeth.
            foreach (ToothPart tp in additionalDisplayParts) //display anatomic/library/Spacer/bar framework parts again, if applicable
            {
                // Source parts of a merged part that are hidden, with signed opacity at or below
                // zero, and not disposed are shown again.
                if (ToothPartTypeCollection.MergedParts.Contains(tp.PartType))
                {
                    if (tp.MergedPartSourceToothParts != null && tp.MergedPartSourceToothParts.Count > 0)
                    {
                        foreach (ToothPart t in tp.MergedPartSourceToothParts)
                        {
                            if (t.Tooth != null && !t.IsDisposedViewerObject && (t as ViewerObject).OpacitySignedWithVisibility <= 0.0d)
                            {
                                t.Visible = true;
                            }
                        }
                    }

                    //reset Bar anatomy   
                    if ((tp.PartType == ToothPartType.Bar) || (tp.PartType == ToothPartType.BarFramework))
                    {
                        // Deleting a bar or bar framework reshows all bar and bar-attached parts
                        // on every tooth it spans.
                        foreach (Tooth t in tp.Teeth)
                        {
                            List<ToothPart> resetTheseParts = t.GetAllPartsByType(ToothPartTypeCollection.Bars.Join(ToothPartTypeCollection.BarAttachedParts));// show all these parts again
                            foreach (ToothPart resetToothPart in resetTheseParts)
                            {
                                resetToothPart.Visible = true;
                            }
                        }

                    }
                    //reset Crowns
                    else
                    {
                        // For other merged parts, anatomic, substructure, opposite contact and
                        // reduced parts are shown again. Anatomic reconstructions also get their
                        // anatomic parts back at full opacity.
                        foreach (Tooth t in tp.Teeth)
                        {
                            List<ToothPart> resetTheseParts = t.GetAllPartsByType(ToothPartType.Anatomic);// show all these parts again
                            foreach (ToothPart resetToothPart in resetTheseParts)
                            {
                                resetToothPart.Visible = true;
                            }

                            List<ToothPart> resetTheseParts2 = t.GetAllPartsByType(new ToothPartTypeCollection(ToothPartType.Substructure, ToothPartType.OppositeOcclusalContact));// show all these parts again
                            foreach (ToothPart resetToothPart in resetTheseParts2)
                            {
                                resetToothPart.Visible = true;
                            }

                            List<ToothPart> resetTheseParts3 = t.GetAllPartsByType(ToothPartTypeCollection.ReducedParts.Join(ToothPartType.Anatomic));// show all these parts again
                            foreach (ToothPart resetToothPart in resetTheseParts3)
                            {
                                resetToothPart.Visible = true;
                            }

                            if (ReconstructionTypeCollection.Anatomic.Contains(t.ReconstructionType))
                            {
                                List<ToothPart> resetTheseParts5 = t.GetAllPartsByType(DentalData.ToothPartTypeCollection.AnatomicParts);// show all these parts again
                                foreach (ToothPart resetToothPart in resetTheseParts5)
                                {
                                    resetToothPart.Visible = true;
                                    resetToothPart.Opacity = 1.0;
                                }
                            }
                        }
                    }

                    //adapt visibility of reduced abutment parts again
                    foreach (Tooth t in tp.Teeth)
                    {
                        // Abutment parts are reshown for every merged part type.
                        List<ToothPart> resetTheseParts = t.GetAllPartsByType(ToothPartTypeCollection.AbutmentParts);// show all these parts again
                        foreach (ToothPart resetToothPart in resetTheseParts)
                        {
                            resetToothPart.Visible = true;
                        }
                    }
                }

                // Deleting a reduced part brings back the anatomic parts at full opacity.
                if (ToothPartTypeCollection.ReducedParts.Contains(tp.PartType))
                {
                    foreach (Tooth t in tp.Teeth)
                    {
                        foreach (ToothPart resetToothPart in t.GetAllPartsByType(ToothPartTypeCollection.AnatomicParts))
                        {
                            resetToothPart.Visible = true;
                            resetToothPart.Opacity = 1.0;
                        }
                    }
                }


                // Both parts a connector joined are shown again if they are still alive. Its mesh
                // change handlers are then unregistered before the connector is removed.
                ConnectorPart cp = tp as ConnectorPart;
                if (cp != null)
                {
                    if (cp.Part1 != null && !cp.Part1.IsDisposedViewerObject)
                        cp.Part1.Visible = true;

                    if (cp.Part2 != null && !cp.Part2.IsDisposedViewerObject)
                        cp.Part2.Visible = true;

                    cp.UnregisterMeshModifiedEvents();
                }

                // A removed implant waxing type, single or multi-unit, is written back as the
                // tooth's implant type.
                if (tp.PartType == ToothPartType.Implant && tp.Tooth != null)
                {
                    if (tp.Tooth.RemovedImplantType is ImplantType implType && (implType == ImplantType.ImplantWaxing || implType == ImplantType.ImplantWaxingMultiUnit))
                    {
                        tp.Tooth.ImplantType = implType;
                    }
                }

                if (tp.PartType == ToothPartType.BarConstruction && tp.Tooth != null)
                {
                    // BarType is reset from 1 to 0. When the debug setting is on, the backup count
                    // is updated before and after the change.
                    if (tp.Tooth.GetConstructionParam(ConstructionParam.BarType, false) == 1.0)
                    {
                        if (Config.ApplicationSettings.DebugConstructionParamBackups)
                        {
                            tp.Tooth.Debug_UpdateConstructionParamBackupCount(ConstructionParam.BarType, true);
                        }

                        tp.Tooth.SetConstructionParam(ConstructionParam.BarType, 0);

                        if (Config.ApplicationSettings.DebugConstructionParamBackups)
                        {
                            tp.Tooth.Debug_UpdateConstructionParamBackupCount(ConstructionParam.BarType, false);
                        }
                    }
                }

                if (tp.PartType == ToothPartType.ThimbleCrown)
                {
                    thimbleCrownDestroyed = true;
                }

                if (tp.PartType == ToothPartType.Overdenture)
                {
                    overdentureDestroyed = true;
                }

                // Before the base margin is removed, its spline curve is copied into the denture
                // jaw's mesh metadata. This happens only when the setting is on and the margin has
                // triangles.
                if (tp.PartType == ToothPartType.ProstheticBaseMargin && Config.ApplicationSettings.TotalProsthesisStoreBaseMarginInScanData && tp.Tooth != null && (tp as ViewerObject).TriangleCount > 0)
                {
                    ToothPart BaseBoundaryInScan = tp.Tooth[ToothPartType.DentureJaw];
                    if (BaseBoundaryInScan != null)
                        DentalBaseDotNet.SplineCurveDrawingInterface.CopySplineCurveFromMeshMetaData(BaseBoundaryInScan, tp, "ProstheticBaseBoundary", true);
                }

                // Removal comes last for each part, because the steps above still read tp.Tooth
                // and tp.Teeth. Disposal is then left to the processor's bookkeeping.
                tp.RemovePart();
                DisposeOfProcessorShallDisposeThisPartWhenItsNotAddedToViewerOrToothAndNotInAnyBackup(tp);

            }

            Jaw jaw = GetJaw();
            // After the last sinus lift on the jaw is deleted, the sinus segmentation use count on
            // the first head scan is reset. A null part list compares as not zero and skips this.
            if (m_DestroyTheseTypes.Contains(ToothPartType.SinusLift) && GetJaw().AllPartsOfType(ToothPartType.SinusLift)?.Count==0)
            {
                var dicomScans = GetJaw().DicomHeadScans;
                if(dicomScans.Count>0 && dicomScans[0]!=null)
                {
                    DicomScan dicomHeadScan = dicomScans[0];
                    dicomHeadScan.SetProcessorUseCount(typeof(DicomSinusSegmentationProcessor), 0); //need to do this so that this processor is available again as all sinus partss of this jaw are deleted
                }                               
            }

            // The user-triggered thimble crown workflow flag is cleared only when no thimble crown
            // remains on the jaw and the keep setting is false or unset. The flag then receives
            // that setting's value.
            if (thimbleCrownDestroyed && !Config.ApplicationSettings.ThimbleCrownDeletePartsKeepSelectNextStepFlag.GetValueOrDefault(false) && jaw.AllPartsOfType(ToothPartType.ThimbleCrown).Count==0)
            {
                bool? thimbleCrownWorkflowTriggeredByUser = jaw.ThimbleCrownWorkflowTriggeredByUser;
                if (thimbleCrownWorkflowTriggeredByUser.GetValueOrDefault(false))
                    jaw.ThimbleCrownWorkflowTriggeredByUser = Config.ApplicationSettings.ThimbleCrownDeletePartsKeepSelectNextStepFlag;

            }

            // The overdenture workflow flag is cleared once the jaw has no overdenture left.
            if (overdentureDestroyed && GetJaw().OverdentureWorkflowTriggeredByUser == true && jaw.AllPartsOfType(ToothPartType.Overdenture).Count == 0)
            {
                jaw.OverdentureWorkflowTriggeredByUser = false;
            }

            // The base finalization runs after all parts are removed and the flags are updated.
            base.FinalizeAction();
        }

    }


}
