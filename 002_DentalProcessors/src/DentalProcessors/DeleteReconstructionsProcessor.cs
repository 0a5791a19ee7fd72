/*
 * Removes designed restoration parts from the teeth this processor applies to, using one shared
 * rule set for both the applicability check and the deletion itself. GetPartsToDestroy takes a
 * requested set of part types for one tooth, adds the types that depend on them, drops types that
 * must survive, and resolves the set to that tooth's actual parts. IsApplicableTooth only asks
 * whether that list is non-empty. FinalizeAction walks the same per-tooth lists: it turns some
 * thimble-crown markers into ordinary parts instead of deleting them, gathers the rest, reveals
 * their source parts, copies boundary curves out, removes each part and then resets counters and
 * jaw workflow flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// Deletes all constructions on the selected tooth.
    /// </summary>
    public class DeleteReconstructionsProcessor : IProcessor
    {
        /// <summary>
        /// Builds the shared type sets once. GetPartsToDestroy tells two of them apart by
        /// reference, so callers must pass these exact instances to get their special handling.
        /// </summary>
        static DeleteReconstructionsProcessor()
        {
            // Every constructed or implant part type, less the implant parts loaded from the
            // library and the implant connector check and marker types.
            AllDesignsOnImplants = ToothPartTypeCollection.ConstructedPartsAndImplantParts.Minus(ToothPartTypeCollection.ImplantPartsToLoadFromLibrary).Minus(ToothPartType.ImplantConnectorCheck).Minus(ToothPartType.ImplantConnectorMarker);
            // Starts empty on purpose. When this instance is passed, GetPartsToDestroy ignores its
            // contents and builds its own abutment type list.
            SecondaryConstructionsOnAbutments = new ToothPartTypeCollection();
            ThimbleCrowns = new ToothPartTypeCollection(ToothPartType.MinThicknessMarkerBottom, ToothPartType.ThimbleCrownAnatomicPart, ToothPartType.ThimbleCrownReducedPart, ToothPartType.ThimbleCrownUndercut);
            // The two thimble crown shell types joined with merged bridges, waxups, pontics and
            // teeth, excluding substructures. GetPartsToDestroy drops the merged parts again for
            // teeth that have no thimble anatomic part.
            ThimbleCrownAboveSubstructure = new ToothPartTypeCollection(ToothPartType.ThimbleCrownAnatomicPart, ToothPartType.ThimbleCrownReducedPart).Join(ToothPartTypeCollection.MergedBridgesOrWaxupsOrPonticsOrTeethExcludingSubstructuresAndOtherAppliances);
        }

        /// <summary>
        /// Default request used by FinalizeAction and by IsApplicableTooth outside the precise
        /// implant-import case.
        /// </summary>
        public ToothPartTypeCollection m_DestroyTheseTypes;


        public static ToothPartTypeCollection AllDesignsOnImplants;


        /// <summary>
        /// Types deletable if implant is chosen as placement mode
        /// </summary>
        public static ToothPartTypeCollection SecondaryConstructionsOnAbutments;
       

        /// <summary>
        /// Types deletable if TC workflow is chosen as reconstruction mode
        /// </summary>
        public static ToothPartTypeCollection ThimbleCrowns;


        public static ToothPartTypeCollection ThimbleCrownAboveSubstructure;

        /// <summary>
        /// Sets up the processor for multi-part, single-threaded use and assembles the default type
        /// set from the constructed parts plus every virtual preparation, ortho, waxup, splint and
        /// veneer family.
        /// </summary>
        public DeleteReconstructionsProcessor()
        {
            ControlTypeName = "DentalProcessorControls.DeleteReconstructionsProcessorControl";
            ModifiesOnlyOnePart = false;
            MultithreadAction = false;

      
            m_DestroyTheseTypes = ToothPartTypeCollection.ConstructedParts;
            m_DestroyTheseTypes.AddRange(ToothPartTypeCollection.VirtualPreparations);
            m_DestroyTheseTypes.AddRange(ToothPartTypeCollection.VirtualPreparationBaseSegmentationParts);
            m_DestroyTheseTypes.AddRange(ToothPartTypeCollection.VirtualPulpaProtectionZones);
            m_DestroyTheseTypes.AddRange(ToothPartTypeCollection.OrthoReducedCutAwayParts);
            m_DestroyTheseTypes.AddRange(ToothPartTypeCollection.OrthoReducedParts);
            m_DestroyTheseTypes.AddRange(ToothPartTypeCollection.OrthoParts);
            m_DestroyTheseTypes.AddRange(ToothPartTypeCollection.ModelBuilderDigitalWaxupParts);

            m_DestroyTheseTypes.Add(ToothPartType.ToothDependentBypassPart); //Should not be useful apart from inside the processor that contains and destroys it BUT if it is stuck somehow and then deleted only this keeps the scene clean
            m_DestroyTheseTypes.Add(ToothPartType.SplintPart);
            m_DestroyTheseTypes.Add(ToothPartType.OcclusalStabilizationSplintPart);
            m_DestroyTheseTypes.Add(ToothPartType.RetainerOnUpperSplintPart);
            m_DestroyTheseTypes.Add(ToothPartType.TemporaryVeneer);
            m_DestroyTheseTypes.Add(ToothPartType.TemporaryVeneerDuplicate);
            m_DestroyTheseTypes.Add(ToothPartType.TemporaryVeneerBase);

            // Attachment holder types are only in the default set when waxup bottoms are allowed
            // on bar designs; otherwise these parts survive this processor.
            if (Config.ApplicationSettings.WaxupBottomAllowOnBarDesign)
            {
                m_DestroyTheseTypes.Add(ToothPartType.AttachmentHolder);
                m_DestroyTheseTypes.Add(ToothPartType.AttachmentHolderOpening);
                m_DestroyTheseTypes.Add(ToothPartType.AttachmentHolderAlternateBottomWaxupReference);
                m_DestroyTheseTypes.Add(ToothPartType.AttachmentHolderOpeningAlternateBottomWaxupReference);
            }
            // The AddRange families above can overlap, so duplicates are removed once after all
            // additions.
            m_DestroyTheseTypes.RemoveDuplictates();
            // Lets the backup disposal clean up parts this processor leaves behind, which matters
            // because FinalizeAction disposes removed parts only conditionally.
            ProcessorBackupDisposeShallDisposeAllLingeringToothParts = true;
        }

        

        /// <summary>
        /// Restoration is the only construction parameter declared as modified, matching
        /// FinalizeAction switching it back to 0 when a pontic part is deleted.
        /// </summary>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(ConstructionParam.Restoration);
        }

        public List<ToothPart> GetPartsToDestroy()
        {
            return GetPartsToDestroy(m_DestroyTheseTypes);
        }


        /// <summary>
        /// Concatenates the per-tooth results without removing duplicates, in the order of
        /// ApplicableTeeth.
        /// </summary>
        public List<ToothPart> GetPartsToDestroy(ToothPartTypeCollection tptc)
        {
            var parts = new List<ToothPart>();
            foreach (var t in ApplicableTeeth)
            {
                parts.AddRange(GetPartsToDestroy(t, tptc));
            }
            return parts;
        }
        
     
        /// <summary>
        /// Turns a requested type set into concrete parts of tooth t. It first widens or narrows a
        /// working type set by fixed dependency rules, then resolves it, then filters the resolved
        /// parts. Rule order matters because later rules test types that earlier rules may have
        /// added.
        /// </summary>
        public List<ToothPart> GetPartsToDestroy(Tooth t, ToothPartTypeCollection tptc)
        {
           // All later Add and Remove calls go to tTypes; tptc is only read again for the two
           // reference checks.
           var tTypes = new ToothPartTypeCollection(tptc);   
        
           

           // Abutment mode is chosen by object identity, not by contents, so an equal but separate
           // collection takes the normal path below.
           if (ReferenceEquals(tptc, SecondaryConstructionsOnAbutments))
           {
               var retval = new List<ToothPart>();

               // Nothing is returned unless the tooth carries at least one secondary abutment
               // marker and also a connector marker with scan body.
               if (t[ToothPartType.SecondaryAbutmentTypeMarker] == null && t[ToothPartType.SecondaryAbutmentTypeMarkerEndingProcedure] == null)
                   return retval;
               if (t[ToothPartType.ConnectorMarkerWithScanBody] == null)
                   return retval;

             
               var c = new ToothPartTypeCollection(ToothPartType.ConnectorMarkerWithScanBody, ToothPartType.ImplantAbutmentAllSides, ToothPartType.AbutmentReducedPart, ToothPartType.Base);
               // Adapted types plus connector marker, all-sides abutment, reduced abutment and
               // base, without the secondary abutment marker; merged parts are then added as well.
               var c2 = ToothPartTypeCollection.Adapted.Join(c).Minus(ToothPartType.SecondaryAbutmentTypeMarker);
               var c3 = ToothPartTypeCollection.MergedParts;
               retval.AddRange(t.GetAllPartsByType(c2.Join(c3)));

               // Outside thimble crowns the primary abutment structure survives: the reduced
               // abutment part is kept, or the abutment base if there is no reduced part.
               if (t.ReconstructionType != ReconstructionType.ThimbleCrown)
               {
                   var keptAbutmentPart = t[ToothPartType.AbutmentReducedPart];
                   if (keptAbutmentPart == null)
                       keptAbutmentPart = t[ToothPartType.AbutmentBase];
                   if (keptAbutmentPart != null)
                       retval.Remove(keptAbutmentPart);
               }

               // Both secondary abutment markers are always taken out of the result, even when the
               // merged or adapted type lists would match them.
               if (t[ToothPartType.SecondaryAbutmentTypeMarkerEndingProcedure] != null)
                   retval.Remove(t[ToothPartType.SecondaryAbutmentTypeMarkerEndingProcedure]);

               if (t[ToothPartType.SecondaryAbutmentTypeMarker] != null)
                   retval.Remove(t[ToothPartType.SecondaryAbutmentTypeMarker]);

               return retval;
           }

           // Removing a denture plate or rim on a pontic or waxup tooth pulls in the denture's
           // carrier parts. The plate check runs first and adds the rim, so the rim rule also
           // fires. For example, a request holding only ModelBuilderDenturePlate ends with Base,
           // rim, PonticPart, ReducedPart, connector marker, AbutmentBase, AnatomicPart, the
           // reconstruction attachment holder and all merged parts.
           if (t.ReconstructionType == ReconstructionType.Pontic || t.ReconstructionType == ReconstructionType.Waxup)
           {
               if (tTypes.Contains(ToothPartType.ModelBuilderDenturePlate))
               {
                   tTypes.Add(ToothPartType.Base);
                   tTypes.Add(ToothPartType.ModelBuilderDentureRim);
                   tTypes.Add(ToothPartType.PonticPart);
                   tTypes.Add(ToothPartType.ReducedPart);
               }
               if (tTypes.Contains(ToothPartType.ModelBuilderDentureRim))
               {
                   tTypes.Add(ToothPartType.Base);
                   tTypes.Add(ToothPartType.ConnectorMarkerWithScanBody);
                   tTypes.Add(ToothPartType.AbutmentBase);
                   tTypes.Add(ToothPartType.AnatomicPart);
                   tTypes.Add(ToothPartType.AttachmentHolderForReconstruction);

                   tTypes.AddRange(ToothPartTypeCollection.MergedParts);
               }
           }


           // On thimble crowns the base goes with the anatomic part.
           if (t.ReconstructionType == ReconstructionType.ThimbleCrown && tTypes.Contains(ToothPartType.AnatomicPart))
           {
               tTypes.Add(ToothPartType.Base);
           }



           // Base segmentation types are kept whenever the tooth has neither an undercut nor scan
           // data.
           if (t[ToothPartType.Undercut] == null && t[ToothPartType.ScanData] == null)
           {
               tTypes.Remove(ToothPartType.BaseSegmentation);
               tTypes.Remove(ToothPartType.BaseSegmentationComplete);
           }

           if (tTypes.Contains(ToothPartType.Abutment))
           {
               tTypes.Add(ToothPartType.AbutmentAttachedParts); 
           }

        

           // An abutment that has no screw channel and no implant connector check is kept,
           // together with all library-loaded implant parts. AbutmentAttachedParts, added just
           // above, stays in the set.
           if (tTypes.Contains(ToothPartType.Abutment) && t[ToothPartType.Abutment] != null && t[ToothPartType.ImplantConnectorCheck] == null)
           {
               ToothPart p = t[ToothPartType.Abutment];
               if (p.GetProcessorsUsed(typeof(SetScrewChannelProcessor)) == false)
               {
                   tTypes.Remove(ToothPartType.Abutment);
                   foreach(ToothPartType tt in ToothPartTypeCollection.ImplantPartsToLoadFromLibrary)
                    {
                        tTypes.Remove(tt);
                   }
               }              
           }

           // Margin, installation height and transparent margin types follow pontic parts and
           // abutment bases or reduced parts.
           if (tTypes.Contains(ToothPartType.PonticPart) || tTypes.Contains(ToothPartType.AbutmentBase) || tTypes.Contains(ToothPartType.AbutmentReducedPart))
           {
               if (!tTypes.Contains(ToothPartType.ConstructionMargin))
                    tTypes.Add(ToothPartType.ConstructionMargin);

               if (!tTypes.Contains(ToothPartType.PostPlacementInstallationHeight))
                    tTypes.Add(ToothPartType.PostPlacementInstallationHeight);

               if (!tTypes.Contains(ToothPartType.TransparentMargin))
                    tTypes.Add(ToothPartType.TransparentMargin);
            }
            



            // A pontic is deleted only after it has been merged to a waxup or edited by add/remove
            // mesh; then its merged pontic goes too. Otherwise the Pontic type is dropped and the
            // part stays.
            if (tTypes.Contains(ToothPartType.Pontic))
            {
               
                ToothPart p = t[ToothPartType.Pontic];
                bool contains = p != null && (p.GetProcessorsUsed(typeof(MergePartsToWaxupProcessor)) || p.GetProcessorsUsed(typeof(AddRemoveMeshProcessor)));
                if (contains)
                {
                    if (!tTypes.Contains(ToothPartType.MergedPontic))
                        tTypes.Add(ToothPartType.MergedPontic);
                }
                else
                {
                    tTypes.Remove(ToothPartType.Pontic);
                }
            }

            // A merged pontic, whether requested or added just above, takes its connector check
            // with it.
            if(tTypes.Contains(ToothPartType.MergedPontic) && tTypes.Contains(ToothPartType.ConnectorCheck)==false)
                tTypes.Add(ToothPartType.ConnectorCheck);


            // An attachment holder opening pulls in its holder, and a holder pulls in both bottom
            // waxup references. The opening rule must run first so that the holder rule can see
            // the added holder.
            if(tTypes.Contains(ToothPartType.AttachmentHolderOpening))
            {
                if (!tTypes.Contains(ToothPartType.AttachmentHolder))
                    tTypes.Add(ToothPartType.AttachmentHolder);
            }


            if(tTypes.Contains(ToothPartType.AttachmentHolder))
            {
                if (!tTypes.Contains(ToothPartType.AttachmentHolderBottomWaxupReference))
                    tTypes.Add(ToothPartType.AttachmentHolderBottomWaxupReference);

                if (!tTypes.Contains(ToothPartType.AttachmentHolderAlternateBottomWaxupReference))
                    tTypes.Add(ToothPartType.AttachmentHolderAlternateBottomWaxupReference);
            }



            // Identity check on the static set: for teeth without a thimble anatomic part, the
            // merged parts it brings in are removed again.
            if ( object.ReferenceEquals(tptc, ThimbleCrownAboveSubstructure) )
            {
                if (t[ToothPartType.ThimbleCrownAnatomicPart] == null)
                    tTypes.RemoveCollection(ToothPartTypeCollection.MergedParts);
            }

            if (tTypes.Contains(ToothPartType.FinalErasedHoles) && tTypes.Contains(ToothPartType.CuttingTooth)==false)
                tTypes.Add(ToothPartType.CuttingTooth);

            // A bridge model builder base and the virtual denture primary crown parts are deleted
            // together; the reverse rule follows the blank alignment loop below.
            if (tTypes.Contains(ToothPartType.BridgeModelBuilderBase) && tTypes.Contains(ToothPartType.VirtualDenturePrimaryCrownParts) == false)
                tTypes.Add(ToothPartType.VirtualDenturePrimaryCrownParts);

           

            // Each blank alignment part not already requested is added only if none of its teeth
            // outside the applicable set still has a bridge model builder base. For example, if an
            // alignment part spans teeth A and B, only A is applicable, and B holds a base, the
            // part stays for B.
            if (tTypes.Contains(ToothPartType.BridgeModelBuilderBase))
            {
                foreach (ToothPartType tp in ToothPartTypeCollection.ProstheticProductionBlankAlignmentParts)
                {
                    if (!tTypes.Contains(tp))  
                    {         
                        ToothPart? tpp = t[tp];
                        if (tpp != null)
                        {
                            bool outOfApplicableTooth = false;
                            foreach (var tapp in tpp.Teeth)
                            {
                                if (!IsToothInApplicableToothCache(tapp))
                                {
                                    if (tapp.ContainsPartType(ToothPartType.BridgeModelBuilderBase))
                                    {
                                        outOfApplicableTooth = true;
                                        break;
                                    }
                                }
                                
                            }

                            if (!outOfApplicableTooth)
                                tTypes.Add(tp); 
                        }
                    }
                }
            }


            // The reverse rule: primary crown parts pull in the bridge model builder base,
            // including when they were added a few lines above.
            if (tTypes.Contains(ToothPartType.VirtualDenturePrimaryCrownParts) && tTypes.Contains(ToothPartType.BridgeModelBuilderBase) == false)
                tTypes.Add(ToothPartType.BridgeModelBuilderBase);

           if (tTypes.Contains(ToothPartType.TotalProsthesis) && tTypes.Contains(ToothPartType.DigitalDentureBaseBlockOut) == false)
                tTypes.Add(ToothPartType.DigitalDentureBaseBlockOut);


           // A bottom min-thickness marker takes both thimble crown shells with it.
           if (tTypes.Contains(ToothPartType.MinThicknessMarkerBottom) && tTypes.Contains(ToothPartType.ThimbleCrownAnatomicPart) == false)
               tTypes.Add(ToothPartType.ThimbleCrownAnatomicPart);

           if (tTypes.Contains(ToothPartType.MinThicknessMarkerBottom) && tTypes.Contains(ToothPartType.ThimbleCrownReducedPart) == false)
               tTypes.Add(ToothPartType.ThimbleCrownReducedPart);


           // A frame or bypass part also removes splint parts, unless the duplicate denture
           // workflow applies. Because of the != true test, a null answer counts as not applying.
           if (tTypes.Contains(ToothPartType.ProstheticFrame) || tTypes.Contains(ToothPartType.ToothDependentBypassPart))
           {
               var useDuplicateDentureWorkflow = ProstheticToothSet.UseDuplicateDentureToothWorkflow(t);
               if (useDuplicateDentureWorkflow != true)
               {
                   tTypes.Add(ToothPartType.SplintPart);
               }
           }

           if (tTypes.Contains(ToothPartType.ToothMassLossVisualizationSourceMesh) || tTypes.Contains(ToothPartType.ProstheticFrame))
           {
               tTypes.AddRange(ToothPartTypeCollection.ToothMassLossVisualizationHelperParts);
           }

           //For the first of these parts found, always delete the corresponding source part (in addition to potential resulting parts that must be deleted as well)
           foreach (ToothPartType tp in ToothPartTypeCollection.VirtualPreparations.Join(ToothPartTypeCollection.VirtualPreparationBaseSegmentationParts))
           {
                // Only the first virtual preparation type found in tTypes is expanded; the break
                // skips the rest. Base segmentation types are first mapped to their preparation
                // type, and every mapping dictionary then contributes its result type for that
                // source.
                if(tTypes.Contains(tp))
                {
                    ToothPartType tpSource = tp;
                    if(ToothPartTypeCollection.MapVirtualPreparationBaseSegmentationPartsToPreparation.ContainsKey(tp))
                        tpSource = ToothPartTypeCollection.MapVirtualPreparationBaseSegmentationPartsToPreparation[tp];

                    foreach(var dict in ToothPartTypeCollection.MapVirtualPreparationDictionaries)
                    {
                        var resultPartType = dict[tpSource];
                        if(!tTypes.Contains(resultPartType))
                            tTypes.Add(resultPartType);
                    }
                    break;
                }
           }

            // A veneer deletion also removes scan data marked as created by the duplicate denture
            // workflow. A missing mesh value gives null, and null > 0 is false, so such scan data
            // stays.
            if (tTypes.Contains(ToothPartType.TemporaryVeneerDuplicate) || tTypes.Contains(ToothPartType.TemporaryVeneer))
            {
                if (t[ToothPartType.ScanData] != null)
                {
                    int? createdByFrame = t[ToothPartType.ScanData].GetMeshData_Int("DuplicateDentureJawCreated");
                    if (createdByFrame > 0)
                    {
                        //For temporary veneers, the scan data created by the duplicate denture workflow must always be destructed as well
                        tTypes.Add(ToothPartType.ScanData);
                    }
                }
            }

           // From here the set is fixed, and all later steps only filter or extend the resolved
           // part list.
           List<ToothPart> pl = t.GetPartsOfTypes(tTypes);

            // Anchor pins that are not selected in implant planning, and their children, are
            // removed from the list, so a deletion only affects the selected planning items.
            if(tTypes.Contains(ToothPartType.ImplantAnchorPin) || tTypes.Contains(ToothPartType.DentalImplantMountingBracket))
            {
                var toExclude = ImplantPlanningHelper.GetUnselectedAnchorPinsAndChildren();
                if (toExclude.Count > 0)
                {
                    foreach (var v in toExclude)
                    {
                        pl.Remove(v as ToothPart);
                    }
                }
            }
           

           // A registration surface is kept unless one of the four mesh-creating processors has
           // touched it. The i-- after RemoveAt re-checks the element that moved into slot i.
           if (tTypes.Contains(ToothPartType.RegistrationSurface))
           {
                //Special case for RegistrationSurface; it should only be destroyed when a processor is still in use - i.e. after manually creating a RS etc.
                for (int i = 0; i < pl.Count; i++)
                {
                    ToothPart p = pl[i];
                    if (p.PartType == ToothPartType.RegistrationSurface && !p.GetProcessorsUsed(typeof(AddRemoveMeshProcessor)) && !p.GetProcessorsUsed(typeof(CopyAndPasteToothProcessor)) && !p.GetProcessorsUsed(typeof(VirtualToothExtractionProcessor)) && ! p.GetProcessorsUsed(typeof(ProstheticVirtualToothExtractionProcessor)))
                    {
                        pl.RemoveAt(i);
                        i--;
                    }
                }
            

           }

           // When the preparation margin is deleted on a tooth with scan data, an undercut created
           // by the margin processor (by processor record or by mesh flag equal to 1) is added,
           // because it depends on the margin.
           if (tTypes.Contains(ToothPartType.PreparationMargin) && t[ToothPartType.PreparationMargin] != null && t[ToothPartType.ScanData] != null)
           {
                ToothPart? p = t[ToothPartType.Undercut];
                if (p != null && !pl.Contains(p))
                {
                    if (p.GetProcessorsUsed(typeof(PreparationMarginProcessor)) || p.GetMeshData_Int("CreatedByPreparationMarginProcessor")==1)
                       pl.Add(p);
                        
                }
           }
           //Note: since preparation margin is deletable as well, additional parts created on it must be added automatically as well
            


            return pl;
        }

        /// <summary>
        /// Applicable when at least one part would be deleted. It never returns null and leaves
        /// toothPriority unchanged.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t,List<Tooth> tryTeeth, ref int toothPriority)
        {
            ToothPartTypeCollection tc = m_DestroyTheseTypes;
            // After an import with precise registration in implant planning mode, only
            // implant-specific types are checked, so ordinary design parts do not make the tooth
            // applicable.
            if (Config.ApplicationSettings.ImplantPlanningMode && t.Jaw != null)
            {
                if (t.Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration == true)
                {
                    //Examine only implant specifc parts - to prevent false positives from other stuff
                    tc = ToothPartTypeCollection.ImplantPlanningDeleteableByDeleteConstructedPartsProcessorAfterImport;
                }
            }


            bool ret = GetPartsToDestroy(t,tc).Count > 0;

            return ret;
        }


        /// <summary>
        /// Recomputes the deletion list per tooth from the default type set, then processes the
        /// combined list in a second loop. Deletion happens only after every tooth has been
        /// scanned, so the conversion and visibility checks see an intact scene.
        /// </summary>
        public override void FinalizeAction()
        {
            // Ordered, duplicate-free list of parts to remove. Contains checks stop a part that is
            // shared by several teeth from being handled twice.
            List<ToothPart> unbindedParts = new List<ToothPart>();
            // Jaw-wide flags gathered over all teeth and parts, evaluated after the deletion loop.
            bool thimbleMarkerRemoved = false;
            bool overdenturePrepIndicatorRemoved = false;

            foreach(Tooth t in ApplicableTeeth)
            {
                 bool thimbleBottomPartDetected = false;

                foreach (var tp in GetPartsToDestroy(t,m_DestroyTheseTypes))
                {
                     if (tp != null)
                     {
                        // When a bottom marker or thimble anatomic part goes, the base is marked
                        // too if its stored marker type is missing or equals the thimble anatomic
                        // type; a base with any other stored marker type survives.
                        if (tp.PartType == ToothPartType.MinThicknessMarkerBottom || tp.PartType == ToothPartType.ThimbleCrownAnatomicPart)
                         {
                            ToothPart? basePart = t[ToothPartType.Base];
                            thimbleBottomPartDetected = true; //at least one MinThicknessMarkerBottom part was found --> remove min thickness marker bottom part from base for the case when bridge building must keep the base
                            if (basePart != null)
                            {
                                //Note: ToothPart basePart might have been already deleted by the above tp.PartType (since sometimes the processors mark multiple parts as the one corresponding to ToothPartType.MinThicknessMarkerBottom)
                                int? markerType = basePart.GetMeshData_Int("MinThicknessMarkerBottomType");
                                if(markerType == null || markerType == (int)ToothPartType.ThimbleCrownAnatomicPart)
                                {
                                    if (!unbindedParts.Contains(basePart)) //Mark for removal at the end
                                    unbindedParts.Add(basePart);
                                }
                            }
                         }

                        // With the revert setting, a bottom marker is turned into a standard part
                        // instead of being deleted. This only happens if the default request
                        // deletes neither reduced nor anatomic parts and the tooth has neither.
                        if (tp.PartType == ToothPartType.MinThicknessMarkerBottom && Config.ApplicationSettings.ThimbleCrownDeletePartsRevertToStandardReducedPart)
                        {
                            if (m_DestroyTheseTypes != null && !m_DestroyTheseTypes.Contains(ToothPartType.ReducedPart) && !m_DestroyTheseTypes.Contains(ToothPartType.AnatomicPart) && t[ToothPartType.ReducedPart] == null  && t[ToothPartType.AnatomicPart] == null)
                            {
                                // Non-pontic teeth without a pontic part, and whose marker was not
                                // made from a library pontic, get an anatomic part; all others get
                                // a reduced part.
                                if (ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) == false && t[ToothPartType.PonticPart] == null && !tp.GetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor)) )
                                {
                                    tp.PartType = ToothPartType.AnatomicPart; //re-use this to create anatomic parts from Min thicknesses markers - only when neither reduced nor anatomic parts will be deleted either
                                }
                                else
                                {
                                    tp.PartType = ToothPartType.ReducedPart;                       
                                }
                                thimbleBottomPartDetected = true;
                                thimbleMarkerRemoved = true;
                                // The converted part skips the list below and therefore stays in
                                // the scene under its new type.
                                continue;
                            }
                        }
                      
                    
                        if (!unbindedParts.Contains(tp))
                            unbindedParts.Add(tp);

                        // Removing a basal segment or a bridge model builder base also removes the
                        // tooth's primary crown part.
                        if(tp.PartType==ToothPartType.ProstheticAttachmentBasalSegment || tp.PartType == ToothPartType.BridgeModelBuilderBase)
                        {
                            ToothPart primaryCrownPart = t[ToothPartType.VirtualDenturePrimaryCrownParts];
                            if(primaryCrownPart!=null)
                            {
                                if(!unbindedParts.Contains(primaryCrownPart))
                                    unbindedParts.Add(primaryCrownPart);
                            }
                        }
                     }
                }

                // After a thimble part was handled, the opposite marker becomes the base again,
                // but only if there is no base or the base is already queued for removal.
                if(thimbleBottomPartDetected && Config.ApplicationSettings.ThimbleCrownDeletePartsRevertToStandardReducedPart)
                {
                    ToothPart oppositeMarker = t[ToothPartType.MinThicknessMarkerBottomOpposite];
                    if(oppositeMarker!=null && !unbindedParts.Contains(oppositeMarker))
                    {
                        //Revert opposite marker to base
                        if (t[ToothPartType.Base] == null || unbindedParts.Contains(t[ToothPartType.Base])) //<-- do not convert if a base exists, it might have been marked as not to destroy in repair workflow
                            oppositeMarker.PartType = ToothPartType.Base;
                    }
                }    
                // Deleting a function simulation scan clears the virtual waxup bottom processor
                // records on every part of the tooth.
                ToothPartTypeCollection tpt = m_DestroyTheseTypes;
                if(tpt!=null && tpt.Contains(ToothPartType.FunctionSimulationScan))
                {
                    foreach(var tpi in t.Parts)
                    {
                        tpi.ClearProcessorsUsed(typeof(VirtualWaxUpBottomProcessor));
                    }
                }
            }

            foreach(ToothPart tp in unbindedParts)
            {
                 //Special case merged parts - make the ToothPart.Visible of the sources ALL visible again
                if (ToothPartTypeCollection.MergedParts.Contains(tp.PartType) )
                {
                    if (tp.MergedPartSourceToothParts != null && tp.MergedPartSourceToothParts.Count > 0)
                    {
                        foreach (var mtp in tp.MergedPartSourceToothParts)
                        {
                            if (mtp.Tooth != null && mtp.IsDisposedViewerObject == false && mtp.OpacitySignedWithVisibility <= 0.0)
                            {
                                mtp.Visible = true; //enforce visibility of all merged part sources - so that opacity can be brought to a visible value
                            }
                        }
                    }




                    // Bridge model builder base parts and primary crown parts only reveal bars and
                    // bar attachments; every other merged part reveals the holders, connector
                    // markers, segmentation, reduced parts and, on anatomic teeth, anatomic parts
                    // at full opacity.
                    if (tp.PartType != ToothPartType.BridgeModelBuilderBasePart && tp.PartType != ToothPartType.VirtualDenturePrimaryCrownPart) //Note this check is somewhat arbitray - they probably worth to be the only ones always treated special....
                    {
                        foreach (Tooth t2 in tp.Teeth)
                        {
                            foreach (ToothPart tt in t2.GetAllPartsByType(ToothPartType.AttachmentHolderForReconstruction))
                            {
                                tt.Visible = true;
                            }

                            foreach (ToothPart tt in t2.GetAllPartsByType(new ToothPartTypeCollection(ToothPartType.ConnectorMarkerWithScanBody, ToothPartType.BaseSegmentationComplete)))
                            {
                                tt.Visible = true;
                            }

                            foreach (ToothPart tt in t2.GetAllPartsByType(ToothPartTypeCollection.ReducedParts.Join(
                                ToothPartType.AttachmentHolderForReconstruction)))
                            {
                                tt.Visible = true;
                            }

                            if (ReconstructionTypeCollection.Anatomic.Contains(t2.ReconstructionType))
                            {
                                foreach (ToothPart tp2 in t2.GetAllPartsByType(
                                    ToothPartTypeCollection.AnatomicParts))
                                {
                                    tp2.Visible = true;
                                    tp2.Opacity = 1.0;
                                }
                            }
                        }
                    }
                    else
                    {
                        foreach(Tooth t2 in tp.Teeth)
                        {
                            foreach (ToothPart tt in t2.GetAllPartsByType(ToothPartTypeCollection.Bars.Join(ToothPartTypeCollection.BarAttachedParts)))
                            {
                                tt.Visible = true;
                            }
                        }
                    }
                    //Make sure abutment parts are in sight for reconstructions with visible abutment result
                    foreach (Tooth t2 in tp.Teeth)
                    {
                        foreach (ToothPart tt in t2.GetAllPartsByType(ToothPartTypeCollection.AbutmentParts))
                        {
                            tt.Visible = true;
                        }
                    }
                }


                if (ToothPartTypeCollection.ReducedParts.Contains(tp.PartType))
                {
                    //Same requirement as above also applies to anatomic parts - when a reduced part is removed, the corresponding anatomic parts must be on sight again
                    foreach (Tooth t2 in tp.Teeth)
                    {
                        foreach (ToothPart tp2 in t2.GetAllPartsByType(ToothPartTypeCollection.AnatomicParts))
                        {
                            tp2.Visible = true;
                            tp2.Opacity = 1.0;
                        }
                    }
                }
               
                // Reveals both inputs of a deleted connector and detaches its mesh-modified
                // events, so later edits of those inputs no longer reach the removed connector.
                ConnectorPart? cp2 = tp as ConnectorPart;
                if (cp2 !=null)
                {
                    //Make sure to also reveal the input parts in case of ConnectorPart deletion
                    if(cp2.Part1 != null && cp2.Part1.IsDisposedViewerObject==false)
                    {
                        cp2.Part1.Visible = true;
                    }
                    if(cp2.Part2 != null && cp2.Part2.IsDisposedViewerObject==false)
                    {
                        cp2.Part2.Visible = true;
                    }
                    cp2.UnregisterMeshModifiedEvents();
                }

                // Deleting an abutment restores a stored implant type, but only for external or
                // internal thread types.
                if(tp.PartType==ToothPartType.Abutment)
                {
                    if(tp.Tooth!=null && tp.Tooth.RemovedImplantType!=null && 
                    (tp.Tooth.RemovedImplantType == ImplantType.ExternalThread || tp.Tooth.RemovedImplantType == ImplantType.InternalThread))
                    {
                        tp.Tooth.ImplantType = (ImplantType)tp.Tooth.RemovedImplantType;
                    }
                }

                if(tp.PartType == ToothPartType.PonticPart && tp.Tooth != null)
                {
                    Tooth t = tp.Tooth;
                    // If the pontic tooth was set to removable (Restoration = 1.0), it is set back
                    // to fixed (0.0); the optional debug calls bracket the change for backup
                    // counting.
                    if (t.GetConstructionParam(ConstructionParam.Restoration) == 1.0)
                    {
                        //Pontic is deleted manually - likely also reduced and anatomic - for removable prothetics
                        //Switch back to fixed if pontic was the only restoration master element left and the rest is most likely deleted automatically anyways
                        //Since most prosthetic DPOs react on fixed/removable, clicking the fixed option will make sense soon - As far as I understand the customer desire, we
                        //should switch back to fixed automatically here
                        if (Config.ApplicationSettings.DebugConstructionParamBackups)
                            t.Debug_UpdateConstructionParamBackupCount(ConstructionParam.Restoration);
                        t.SetConstructionParam(ConstructionParam.Restoration, 0.0f);
                        if (Config.ApplicationSettings.DebugConstructionParamBackups)
                            t.Debug_UpdateConstructionParamBackupCount(ConstructionParam.Restoration, false);
                    }

                }
                // These flags are also set when a marker is deleted directly, in addition to being
                // set by the conversion path above.
                if(tp.PartType == ToothPartType.MinThicknessMarkerBottom)
                {
                    thimbleMarkerRemoved = true;
                }

                if(tp.PartType == ToothPartType.OverdenturePrepIndicator)
                {
                    overdenturePrepIndicatorRemoved = true;
                }

                if(tp.PartType == ToothPartType.TotalProsthesis || tp.PartType == ToothPartType.DigitalDenturePlate)
                {
                    //Drag out boundary curve from printing data part BEFORE it is destroyed
                    if (Config.ApplicationSettings.TotalProsthesisStoreBaseMarginInScanData && tp.Tooth != null && tp.TriangleCount>0)
                    {
                        ToothPart? scanData = tp.Tooth[ToothPartType.ScanData];
                        if (scanData != null)
                        {
                            // Copies the boundary curve into the tooth's scan data under a fixed
                            // key; this needs a non-empty mesh and an existing scan data part.
                            SplineCurveDrawingInterface.CopySplineCurveFromMeshMetaData(scanData, tp, "ProstheticBaseBoundary", true);
                        }
                    }
                }


                // The part is removed from its tooth first, so the disposal helper can see that it
                // is no longer attached before deciding whether to dispose it.
                tp.RemovePart();
                DisposeOfProcessorShallDisposeThisPartWhenItsNotAddedToViewerOrToothAndNotInAnyBackup(tp);
            }

            // The sinus segmentation use count on the first head scan is reset only when sinus
            // scans were requested and no sinus scan is left anywhere in the jaw.
            if(m_DestroyTheseTypes != null && m_DestroyTheseTypes.Contains(ToothPartType.SinusScan) 
                && GetJaw()!=null && GetJaw().AllPartsOfType(ToothPartType.SinusScan).Count ==0 
                && GetJaw().DicomHeadScans.Count > 0)
            {
                //Reset process counter if scan is gone
                if(GetJaw().DicomHeadScans[0]!=null)
                {
                    GetJaw().DicomHeadScans[0].SetProcessorUseCount(typeof(DicomSinusSegmentationProcessor),0);
                }
            }

            // Same reset for the bone reduction profile processor, once no Bone1Part remains in
            // the jaw.
            if (m_DestroyTheseTypes != null && m_DestroyTheseTypes.Contains(ToothPartType.Bone1Part)
    && GetJaw() != null && GetJaw().AllPartsOfType(ToothPartType.Bone1Part).Count == 0
    && GetJaw().DicomHeadScans.Count > 0)
            {
                //Reset process counter if scan is gone
                if (GetJaw().DicomHeadScans[0] != null)
                {
                    GetJaw().DicomHeadScans[0].SetProcessorUseCount(typeof(BoneReductionProfileProcessor), 0);
                }
            }



            // The user-triggered thimble workflow flag is cleared only when no bottom marker
            // remains in the jaw. The assigned setting is known not to be true here, so the flag
            // becomes false or null.
            if (thimbleMarkerRemoved && Config.ApplicationSettings.ThimbleCrownDeletePartsKeepSelectNextStepFlag != true && GetJaw().AllPartsOfType(ToothPartType.MinThicknessMarkerBottom).Count == 0)
            {
                if(GetJaw().ThimbleCrownWorkflowTriggeredByUser==true)
                {
                    GetJaw().ThimbleCrownWorkflowTriggeredByUser = Config.ApplicationSettings.ThimbleCrownDeletePartsKeepSelectNextStepFlag;
                }
            }

            // The overdenture workflow flag is cleared only once the last prep indicator in the
            // jaw is gone.
            if(overdenturePrepIndicatorRemoved)
            {
                if (GetJaw().OverdentureWorkflowTriggeredByUser == true && GetJaw().AllPartsOfType(ToothPartType.OverdenturePrepIndicator).Count == 0)
                {
                    GetJaw().OverdentureWorkflowTriggeredByUser = false;
                }
            }

            // Base finalization runs last, after every removal and flag change.
            base.FinalizeAction();
        }
    }

}
