/*
 * Runs a wizard step in which the user picks the implant type of one tooth, then rebuilds that
 * tooth to match. IsApplicableTooth decides, per tooth, whether the step is offered and at which
 * priority. The CurrentTooth getter picks one applicable tooth lazily and, the first time, records
 * its implant type and reconstruction type; UndoAction later restores these. FinalizeAction
 * applies m_SelectedImplantType: it removes tooth parts that no longer fit, switches the
 * reconstruction type through ConvertToothModelForImplantSetup or the pontic mappings, and logs
 * the changes as session events. The static dictionary properties hold the reconstruction-type
 * mappings used when an implant is added or removed and when pontics are turned back into crowns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using DentalHelperLib;
using DentalConfig;
using DentalBaseDotNet;
using DentalGUIHelper;
using static DentalConfig.ConfigBase;
using DentalNesting;
using System.Windows;

namespace DentalProcessors
{
    /// <summary>
    /// Processor that lets the user choose an implant type.
    /// </summary>
    [ProcessorTypeMightNotExistInOlderVersions]
    public class SelectImplantTypeProcessor : IProcessor
    {
        /// <summary>
        /// Nothing in this class assigns the choice. FinalizeAction treats Undefined as "no choice
        /// made" and then skips the implant-type change and its part removals entirely. It still
        /// runs the reconstruction-type checks that follow.
        /// </summary>
        public ImplantType m_SelectedImplantType = ImplantType.Undefined;

        /// <summary>
        /// Dirty flag to handle ReconstructionTypeNone cases 
        /// </summary>
        public bool? m_UsePonticForImplantTypeNone = null;
        /// <summary>
        /// Flags whether the value of the configuration option m_UsePonticForImplantTypeNone
        /// has changed since the last start of the application.
        /// </summary>
        public bool? m_UsePonticForImplantTypeNoneDetectedOnLastStart = null;
        /// <summary>
        /// Flags whether the Bottoms should be deleted when a Pontic or one of its variations is inserted.
        /// </summary>
        public bool? m_UsePonticForImplantTypeNoneDeleteBottoms = null;

        /// <summary>
        /// Captured from the tooth the first time CurrentTooth resolves one. IsApplicableTooth uses
        /// it as a fallback for the earlier type, FinalizeAction may overwrite it, and UndoAction
        /// writes it back to the tooth.
        /// </summary>
        private ImplantType? m_OldImplantType = null;
        /// <summary>
        /// Holds the tooth's reconstruction type from before this step. It is written only while it
        /// is still null, so later conversions never overwrite the first captured value. UndoAction
        /// restores it.
        /// </summary>
        private ReconstructionType? _reconstructionTypeBackup = null;
        /// <summary>
        /// Cached by the CurrentTooth getter once a tooth is found. In the shown code only Dispose
        /// clears it, so the same tooth stays selected for the life of the processor.
        /// </summary>
        private Tooth m_CurrentTooth = null;


        public SelectImplantTypeProcessor() : base()
        {

            // Names the UI control as a full type-name string, so this class holds no compile-time
            // reference to the control assembly.
            ControlTypeName = "DentalProcessorControls.SelectImplantTypeProcessorControl";

            // always take the highest priority that CheckIfAppliable() could have determined
            ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable = true;
        }

        /// <summary>
        /// Überwacht weiterhin das Geschehen am Zahn und gibt sich zu erkennen, wenn er wieder benötigt wird.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="tryTeeth"></param>
        /// <param name="toothPriority"></param>
        /// <returns></returns>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {

            // A missing tooth is simply reported as not applicable rather than throwing.
            if (t == null)
            {
                return false;
            }

            if (!Config.ApplicationSettings.SelectImplantTypeProcessorAllowed)
            {
                return false;
            }

            // Outside planning mode, a tooth whose implant type is already ImplantPlanning is kept
            // out of this step.
            if (!Config.ApplicationSettings.ImplantPlanningMode && t.ImplantType == ImplantType.ImplantPlanning)
            {
                //In Case stlloaded automatically
                return false;
            }

            // Inside planning mode, any tooth that already carries a waxup base part is excluded.
            if (Config.ApplicationSettings.ImplantPlanningMode && t.GetPartByType(ToothPartType.TooothWaxupBase) != null)
            {
                return false;
            }


            // Multidie teeth and tooth number 0 skip the whole block and fall through to the final
            // return false.
            if (!t.IsMultidie
                && t.ToothNumber != 0)
            {

                //Always add high priority unless we set priority for triggering the QuestionDom
                toothPriority = 0;

                // Add all abutment types
                ImplantTypeCollection abutmentTypes = ImplantTypeCollection.ImplantAbutments;

                // Add all implants without abutments
                abutmentTypes.AddRange(ImplantTypeCollection.ImplantWithoutAbutments);

                // The combined list holds every abutment type, every implant type without
                // abutment, and the two generic placeholders. The gate below uses it to tell
                // implant teeth from all other teeth.
                abutmentTypes.Add(ImplantType.ImplantTypeAny);
                abutmentTypes.Add(ImplantType.ImplantWithoutAbutment);
                
                // The earlier type comes from the value recorded by CurrentTooth when one exists,
                // and otherwise from the tooth itself. The desired type prefers the type removed
                // from the tooth over its current one.
                ImplantType oldImplantType = m_OldImplantType ?? t.ImplantType;
                ImplantType desiredImplantType = t.RemovedImplantType ?? t.ImplantType;
                // This is true only when the current, desired and earlier types are all None or
                // Undefined. For example, a tooth that is None, with no removed type and no
                // recorded earlier type, gives true.
                bool wasImplantPlanningWithRecoTypeNoneOrRecoNone = ((t.ImplantType == ImplantType.None
                    || t.ImplantType == ImplantType.Undefined)
                    && (desiredImplantType == ImplantType.None
                    || desiredImplantType == ImplantType.Undefined)
                    && (oldImplantType == ImplantType.None
                    || oldImplantType == ImplantType.Undefined));

                // A tooth that is not an implant-planning reconstruction, whose type is defined,
                // and whose current, desired and earlier types all lie outside the implant list is
                // rejected. The one exception is when the pure-None setting is on and the three
                // types are all None or Undefined.
                if (t.ReconstructionType != ReconstructionType.ImplantPlanning
                    && t.ImplantType != ImplantType.Undefined
                    && !abutmentTypes.Contains(t.ImplantType)
                    && !abutmentTypes.Contains(desiredImplantType)
                    && !abutmentTypes.Contains(oldImplantType))
                {
                    if (!(Config.ApplicationSettings.SelectImplantTypeProcessorAllowedForPureImplantTypeNoneCase
                     && wasImplantPlanningWithRecoTypeNoneOrRecoNone))
                    {
                        return false;
                    }
                }

                bool typeIsImplantWithoutAbutmentOrImplantType = t.ImplantType == ImplantType.ImplantWithoutAbutment
                    || t.ImplantType == ImplantType.ImplantTypeAny;

                // With the "only ImplantTypeAny" setting on, a non-planning tooth must show
                // ImplantWithoutAbutment or ImplantTypeAny in at least one of three places: its
                // current type, its removed type or the recorded earlier type.
                if (Config.ApplicationSettings.SelectImplantTypeProcessorAllowedOnlyWithImplantTypeAny
                    && t.ReconstructionType != ReconstructionType.ImplantPlanning
                    && !typeIsImplantWithoutAbutmentOrImplantType
                    && t.RemovedImplantType != ImplantType.ImplantWithoutAbutment
                    && t.RemovedImplantType != ImplantType.ImplantTypeAny
                    && !(m_OldImplantType == ImplantType.ImplantWithoutAbutment
                        || m_OldImplantType == ImplantType.ImplantTypeAny
                    )
                    )
                {
                    return false;
                }
                // This is the converse of the exception above. With the pure-None setting off, a
                // non-planning tooth whose types are all None or Undefined is turned away.
                if (!Config.ApplicationSettings.SelectImplantTypeProcessorAllowedForPureImplantTypeNoneCase
                    && t.ReconstructionType != ReconstructionType.ImplantPlanning
                    && wasImplantPlanningWithRecoTypeNoneOrRecoNone)
                {
                    return false;
                }

                // A tooth that has an inside part without a flat margin qualifies only while its
                // type is one of the two generic placeholders.
                if (!typeIsImplantWithoutAbutmentOrImplantType
                    && t[ToothPartType.ToothInsideWithoutFlatMargin] != null)
                {
                    return false;
                }

                bool applyProcessor = false;
                // A tooth with a real implant type always qualifies. Only the two placeholder
                // types raise the priority. For example, ImplantTypeAny sets HighPriority, while
                // ImplantAbutment keeps 0.
                if (t.ImplantType != ImplantType.None && t.ImplantType != ImplantType.Undefined)
                {
                    applyProcessor = true;
                    if (typeIsImplantWithoutAbutmentOrImplantType)
                    {
                        /*
                         * Push real implant types (deviating from the HighPriority) in order to trigger the QuestionDom
                         * for definitive implant type selection after the computer-assisted new definition
                         */
                        toothPriority = HighPriority;
                    }
                }
                else if (t.RemovedImplantType != null
                    || AlwaysAllowProcessorForTheseReconstructions.Contains(t.ReconstructionType))
                {
                    // A tooth with type None or Undefined qualifies only if a type was removed
                    // from it, or if its reconstruction type is in
                    // AlwaysAllowProcessorForTheseReconstructions.
                    applyProcessor = true;
                    // Leave priority unhanded (i.e. low priority)
                }

                // If any part of the tooth has been processed by AbutmentMarkerProcessor, the
                // priority drops back to 0. This overrides the HighPriority set above.
                foreach (ToothPart tp in t.Parts)
                {
                    if (tp.GetProcessorsUsedCount(typeof(AbutmentMarkerProcessor)) > 0)
                    {
                        toothPriority = 0;
                    }
                }

                if (applyProcessor)
                {
                    // Null, not true, signals "applicable". The CurrentTooth getter reads it with
                    // "?? true".
                    return null;
                }
            }

            return false;
        }


        /// <summary>
        /// Return all teeth for which <code>isApplicableTooth</code> returns true.
        /// </summary>
        /// <param name="tryTeeth"></param>
        /// <returns></returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // When there is no input or the setting is off, an empty list is returned and the base
            // is never asked.
            if (tryTeeth == null || tryTeeth.Count == 0
                || !Config.ApplicationSettings.SelectImplantTypeProcessorAllowed)
            {
                return new List<Tooth>();
            }

            // Both branches below return the base result unchanged, which may be null.
            var teeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (teeth != null && teeth.Count > 0)
            {
                return teeth;
            }

            return teeth;
        }


        /// <summary>
        /// Execute some actions depending on current state.
        /// </summary>
        public override void FinalizeAction()
        {
            // The reconstruction type and implant type are captured before any change, so the
            // later checks and the log messages compare against the state from before this step.
            ReconstructionType oldReconstructionType = CurrentTooth.ReconstructionType;
            ImplantType oldImplantType = CurrentTooth.ImplantType;
            Tooth torem = CurrentTooth;
            // This is recorded now because the markers are removed further down whenever the
            // implant type changes. The flag lets the end of the method create a marker again.
            bool offGridMarkerExists = torem.GetPartsOfTypes(ToothPartTypeCollection.MinThicknessMarkers).Count > 0;

            bool noManualScrewCannelDefinition = CurrentTooth.ImplantTypeForManualScrewChannelDefinition;


            if (Config.ApplicationSettings.SelectImplantTypeProcessorAllowManualTypes)
            {
                // When manual types are allowed and the removed type was Conditional or Generic,
                // that removed type counts as the earlier type, and the screw-channel flag is
                // forced on.
                if (CurrentTooth.RemovedImplantType == ImplantType.Conditional
                    || CurrentTooth.RemovedImplantType == ImplantType.Generic)
                {
                    oldImplantType = (ImplantType)CurrentTooth.RemovedImplantType;
                    noManualScrewCannelDefinition = true;
                }
            }

            // Every part removal and type switch in this block happens only for a real selection
            // that differs from the earlier type. Choosing the same type leaves all parts in
            // place.
            if (m_SelectedImplantType != ImplantType.Undefined)
            {

                // Update the m_OldImplantType, such that the old implant-type will be set as the value for the 
                // undo action (if any), instead of the original value.
                if (m_OldImplantType.HasValue)
                {
                    m_OldImplantType = oldImplantType;
                }

                // If selected different implant type than the current:
                if (oldImplantType != m_SelectedImplantType)
                {
                    if (CurrentTooth.RemovedImplantType == null)
                    {
                        // Leave a hint, that the type was already set (otherwise the  
                        // user is forced to use the selection window in situations,  
                        // in which he does not need it.)   
                        CurrentTooth.RemovedImplantType = oldImplantType;
                    }

                    noManualScrewCannelDefinition = CurrentTooth.ImplantTypeForManualScrewChannelDefinition || noManualScrewCannelDefinition;
                    
                    CurrentTooth.ImplantType = m_SelectedImplantType;
                    ErrorReporting.AddSessionEvent("SelectImplantType(Tooth=" + CurrentTooth.ToothNumber
                        + ", OldImplantType=" + oldImplantType
                        + ", NewImplantType=" + m_SelectedImplantType + ")");

                    // For a non-abutment type, the primary preparation loaded from file is dropped
                    // only if a hexagon model or an index step is present, or if there is no
                    // secondary preparation. All positioning-model parts are removed after that.
                    if (!ImplantTypeCollection.ImplantAbutments.Contains(CurrentTooth.ImplantType))
                    {

                        if (CurrentTooth[ToothPartType.PrimaryPreparationFromFile] != null)
                        {
                            if (CurrentTooth[ToothPartType.ImplantHexagonPositioningModel] != null
                                || CurrentTooth[ToothPartType.ImplantPositioningModelIndexStep] != null
                                || CurrentTooth[ToothPartType.SecundaryPreparationFromFile] == null
                                )
                            {
                                CurrentTooth.RemovePartByType(ToothPartType.PrimaryPreparationFromFile);
                            }
                        }
                        CurrentTooth.RemoveParts(new ToothPartTypeCollection(ToothPartType.ImplantHexagonPositioningModel,
                            ToothPartType.ImplantPositioningModelIndexStep, ToothPartType.ImplantHexagon));
                        CurrentTooth.RemoveParts(new ToothPartTypeCollection(ToothPartType.ImplantPositioningModel,
                            ToothPartType.ImplantPositioningModelFromFile, ToothPartType.ImplantPositioningModelDefault));
                    }
                    else
                    {
                        // The new type is an abutment type, so only the positioning model loaded
                        // from the library is discarded.
                        CurrentTooth.RemovePartByType(ToothPartType.ImplantLibraryPositioningModel);
                    }

                    bool resetScans = false;

                    // For types other than Conditional and Generic, the screw-channel flag causes
                    // a scan reset and clears ImplantConfig. Abutment parts are always removed,
                    // and the tooth's own screw-channel flag is cleared.
                    if (CurrentTooth.ImplantType != ImplantType.Conditional && CurrentTooth.ImplantType != ImplantType.Generic)
                    {
                        if (noManualScrewCannelDefinition)
                        {
                            resetScans = true;
                            CurrentTooth.ImplantConfig = null; // Delete possibly old config, modified by manual screw-channel
                        }

                        CurrentTooth.RemoveParts(new ToothPartTypeCollection(ToothPartType.AbutmentPositioner,
                                   ToothPartType.AbutmentModelDetail, ToothPartType.AbutmentModelDetailDefault,
                                   ToothPartType.Abutment));
                        

                        if (CurrentTooth.ImplantTypeForManualScrewChannelDefinition)
                        {
                            CurrentTooth.ImplantTypeForManualScrewChannelDefinition = false;
                        }
                    } 
                    else
                    {
                        // For Conditional or Generic, the logic is reversed: scans are reset only
                        // when the flag is off.
                        if (!noManualScrewCannelDefinition)
                        {
                            resetScans = true;
                        } else
                        {
                            // Recover from before?
                            if (CurrentTooth.ImplantTypeForManualScrewChannelDefinition
                                && noManualScrewCannelDefinition 
                                && CurrentTooth[ToothPartType.OutsideScanFromFile] != null
                                && CurrentTooth[ToothPartType.AbutmentModelDetail] != null)
                            {
                                if (m_SelectedImplantType == ImplantType.Conditional)
                                {
                                    torem.ImplantType = ImplantType.ImplantAbutment;
                                } 
                                else if (m_SelectedImplantType == ImplantType.Generic)
                                {
                                    torem.ImplantType = ImplantType.ImplantAbutmentWithCylinder;
                                }
                                ErrorReporting.AddSessionEvent("SelectImplantType(Tooth=" + CurrentTooth.ToothNumber
                                    + ", OldImplantType=" + oldImplantType
                                    + ", NewImplantType=" + torem.ImplantType + ", Reason=ManualScrewChannelDefinitionWasAlreadyDone)");
                            }
                        }
                    }

                    // None drops the implant parts loaded from the library, including the index
                    // step. Any other type drops every preparation except the edentulous template.
                    if (m_SelectedImplantType == ImplantType.None)
                    {
                        // Remove parts for case "None"
                        CurrentTooth.RemoveParts(ToothPartTypeCollection.ImplantPartsToLoadFromLibrary
                            .Join(ToothPartType.ImplantLibraryIndexStep));

                    }
                    else
                    {
                        // Remove the bottoms
                        CurrentTooth.RemoveParts(ToothPartTypeCollection.Preparations.Minus(ToothPartType.EdentulousToothTemplate));


                        // When leaving None, the crown parts built for the pontic case are removed
                        // as well.
                        if (oldImplantType == ImplantType.None)
                        {
                            // Remove the crown part, if switching from case "None":
                            CurrentTooth.RemoveParts(new ToothPartTypeCollection(ToothPartType.PrimaryPreparationFromFile,
                                ToothPartType.ToothOutsideWithInFlatMargin,
                                ToothPartType.ToothOutsideShape));
                        }
                    }

                    // The scans, abutment, emergence scan and library positioning model are
                    // discarded when the type becomes None or a scan reset was decided above.
                    if (m_SelectedImplantType == ImplantType.None || resetScans) {
                        
                        CurrentTooth.RemoveParts(new ToothPartTypeCollection(ToothPartType.OutsideScanFromFile,
                           ToothPartType.InsideScanFromFile,
                           ToothPartType.Abutment,
                           ToothPartType.EmergenceScan,
                           ToothPartType.ImplantLibraryPositioningModel));
                        

                    }
                    // and the preparation marker (if any)
                    CurrentTooth.RemoveParts(ToothPartTypeCollection.MinThicknessMarkers);
                }
            }

            // An implant-planning tooth is converted when the settings allow it or when planning
            // mode is off. The backup is filled first, so UndoAction can restore ImplantPlanning.
            if (CurrentTooth.ReconstructionType == ReconstructionType.ImplantPlanning
                && (Config.ApplicationSettings.SelectImplantTypeProcessorChangeImplantPlanningToothReconstructionType
                    || !Config.ApplicationSettings.ImplantPlanningMode))
            {
                if (_reconstructionTypeBackup == null)
                {
                    _reconstructionTypeBackup = CurrentTooth.ReconstructionType;
                }
                ConvertToothModelForImplantSetup(CurrentTooth, m_SelectedImplantType, true, this);
                ErrorReporting.AddSessionEvent("SelectImplantTypeProcessorChangedReconstructionTypeFromImplantPlanningTooth(ToothNumber="
                    + CurrentTooth.ToothNumber + ", OldRecoType=" + oldReconstructionType + ", NewRecoType="
                    + CurrentTooth.ReconstructionType + ")");
            }
            else if ((ImplantTypeCollection.ImplantAbutments.Contains(m_SelectedImplantType)
                || ImplantTypeCollection.ImplantWithoutAbutments.Contains(m_SelectedImplantType)
                || ImplantTypeCollection.ImplantPlanningTypesToBeSet.Contains(m_SelectedImplantType))
                && ReconstructionTypeCollection.Pontics.Contains(CurrentTooth.ReconstructionType)
                && !ReconstructionTypeCollection.Waxups.Contains(CurrentTooth.ReconstructionType)
                )
            {
                if (_reconstructionTypeBackup == null)
                {
                    _reconstructionTypeBackup = CurrentTooth.ReconstructionType;
                }
                ConvertToothModelForImplantSetup(CurrentTooth, m_SelectedImplantType, true, this);
                ErrorReporting.AddSessionEvent("SelectImplantTypeProcessorChangedReconstructionTypeFromPonticForImplant(ToothNumber="
                    + CurrentTooth.ToothNumber + ", OldRecoType=" + oldReconstructionType + ", NewRecoType="
                    + CurrentTooth.ReconstructionType + ")");
            }


            // This runs only when the pontic setting is set and None was chosen. In addition,
            // either the earlier type was not None, or the setting differs from the value recorded
            // at the last start.
            if (m_UsePonticForImplantTypeNone != null 
                && m_SelectedImplantType == ImplantType.None
                && ((oldImplantType != ImplantType.None)
                    || (m_UsePonticForImplantTypeNoneDetectedOnLastStart != null
                        && m_UsePonticForImplantTypeNoneDetectedOnLastStart.Value != m_UsePonticForImplantTypeNone.Value)))
            {
                // The user changed the setting or the setting changed for a new RDF file. Act accordingly.
                if (CurrentTooth.ReconstructionType != ReconstructionType.ImplantPlanning
                    && !(ReconstructionTypeCollection.TeethMissingOrWithoutReconstruction.Contains(CurrentTooth.ReconstructionType)))
                {
                    // With the setting on, a non-pontic type found in the remove-implant map
                    // becomes its pontic. For example, Slim_crown becomes Slim_pontic.
                    // RemovedReconstructionType keeps only the first original type.
                    if ((bool)m_UsePonticForImplantTypeNone)
                    {
                        if (!(ReconstructionTypeCollection.PonticsOrWaxupPontic.Contains(oldReconstructionType))
                            && ReconstructionTypePairsRemoveImplant.ContainsKey(oldReconstructionType))
                        {
                            if (CurrentTooth.RemovedReconstructionType == null)
                            {
                                CurrentTooth.RemovedReconstructionType = oldReconstructionType;
                            }
                            CurrentTooth.ReconstructionType = ReconstructionTypePairsRemoveImplant[oldReconstructionType];
                        }

                        // A null delete-bottoms flag counts as false.
                        if (m_UsePonticForImplantTypeNoneDeleteBottoms ?? false)
                        {
                            CurrentTooth.RemovePartByType(ToothPartType.PrimaryPreparationFromFile);
                            CurrentTooth.RemovePartByType(ToothPartType.SecundaryPreparationFromFile);
                            CurrentTooth.RemovePartByType(ToothPartType.RadicularPin);
                        }
                    }
                    else
                    {
                        // With the setting off, a pontic becomes its crown counterpart. For
                        // example, Anatomic_pontic becomes Anatomic_crown_bridge. If the recorded
                        // removed type is in the Reduced collection, it is narrowed further to
                        // Anatomic_crown.
                        if (ReconstructionTypePonticToCrownChange.ContainsKey(oldReconstructionType))
                        {
                            if (CurrentTooth.RemovedReconstructionType == null)
                            {
                                CurrentTooth.RemovedReconstructionType = oldReconstructionType;
                            }
                            CurrentTooth.ReconstructionType = ReconstructionTypePonticToCrownChange[oldReconstructionType];
                            if (CurrentTooth.ReconstructionType == ReconstructionType.Anatomic_crown_bridge
                                && oldReconstructionType == ReconstructionType.Anatomic_pontic
                                && CurrentTooth.RemovedReconstructionType != null
                                && ReconstructionTypeCollection.Reduced.Contains((ReconstructionType)CurrentTooth.RemovedReconstructionType))
                            {
                                CurrentTooth.ReconstructionType = ReconstructionType.Anatomic_crown;
                            }
                        }
                    }

                    // This runs only on a real change. Part types and holes are adapted to the new
                    // reconstruction type, and every part refreshes its short name, which may
                    // depend on that type.
                    if (CurrentTooth.ReconstructionType != oldReconstructionType)
                    {
                        ConvertLibraryModelToPonticProcessor
                          .AutoChangePartTypeAndOpenOrCloseHoleForPonticOrAnatomicCrownToMatchLoadToothLibraryStandardBehavior(
                          CurrentTooth, this);
                        ErrorReporting.AddSessionEvent("SelectImplantTypeProcessorChangedReconstructionTypeDueToUsePonticForImplantTypeNoneFlag(ToothNumber="
                            + CurrentTooth.ToothNumber + ", OldRecoType=" + oldReconstructionType + ", NewRecoType="
                            + CurrentTooth.ReconstructionType + ")");
                        foreach (ToothPart tp in CurrentTooth.Parts)
                        {
                            tp.UpdateShortName();
                        }
                    }
                }
            }



            // A minimum-thickness marker is created again for the tooth when one existed on entry,
            // since it may have been removed above.
            if (offGridMarkerExists)
            {
                var id = ProcessorException;
                MinThicknessMarkerMaker.GetMarker(CurrentTooth, id, null);
            }
        }


        /// <summary>
        /// Return the ToothPartTypes that may have been modified by this processor other than
        /// the ModifyPartsTypes of this processor.
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // The union of constructed parts, library implant parts and abutment detail parts.
            // These collections may share types, so duplicates are removed before the result is
            // returned.
            ToothPartTypeCollection modifiedParts = ToothPartTypeCollection.ConstructedParts.Join(ToothPartTypeCollection.ImplantPartsToLoadFromLibrary)
                .Join(new ToothPartTypeCollection(ToothPartType.AbutmentPositioner,
                               ToothPartType.AbutmentModelDetail,
                               ToothPartType.AbutmentModelDetailDefault));
            modifiedParts.RemoveDuplictates();
            return modifiedParts;
        }


        /// <summary>
        /// Converts a tooth model to and from implant for the implant setup.
        /// </summary>
        /// <param name="CurrentTooth"></param>
        public static void ConvertToothModelForImplantSetup(Tooth CurrentTooth, ImplantType selectedImplantType,
            bool? allowToChangeCADReconstructionTypesAccordingly, IProcessor processor)
        {
            // Teeth without a reconstruction, and artificial teeth, are not converted. For them,
            // only a real implant type is reset to None.
            if (!ReconstructionTypeCollection.TeethWithoutReconstruction.Contains(CurrentTooth.ReconstructionType)
                && CurrentTooth.ReconstructionType
                != ReconstructionType.Artificial_teeth)
            {
                ReconstructionType oldReconstructionType = CurrentTooth.ReconstructionType;
                switch (CurrentTooth.ReconstructionType)
                {
                    // Outside planning mode, an ImplantPlanning tooth becomes Puzzle_pontic if its
                    // implant type is None, and Puzzle_bridge otherwise. It can then be mapped
                    // again by the step below.
                    case ReconstructionType.ImplantPlanning:
                        if (!Config.ApplicationSettings.ImplantPlanningMode)
                        {
                            if (CurrentTooth.ImplantType == ImplantType.None)
                            {
                                // Convert to non implant planning recoType
                                CurrentTooth.ReconstructionType = ReconstructionType.Puzzle_pontic;
                            }
                            else
                            {
                                // Convert to non implant planning recoType
                                CurrentTooth.ReconstructionType = ReconstructionType.Puzzle_bridge;
                            }
                            if (Config.ApplicationSettings.ImmediateLoadChangeImplantPlanningToothReconstructionTypeShowNotification)
                            {
                                SolverenNotification.ShowOrConsolidate(ConfigBase.Translation.StringFormat("ImplantPlanningToothConvertedToCADReconstructionTypeNotification",
                                                    CurrentTooth.ToothNumber, ConfigBase.Translation[CurrentTooth.ReconstructionType.ToString()]),
                                                    "ImplantPlanningToothConvertedToCADReconstructionTypeNotification.Title",
                                                    MessageBoxImage.Information,
                                                    "ImplantPlanningToothConvertedToCADReconstructionTypeNotification");
                            }
                        }
                        break;

                }

                // A null or false flag leaves the type as it is. For example, ImplantPlanning with
                // implant None and selected ImplantAbutment goes first to Puzzle_pontic, then to
                // Puzzle_bridge.
                if (allowToChangeCADReconstructionTypesAccordingly ?? false)
                {
                    if (selectedImplantType == ImplantType.None)
                    {
                        if (ReconstructionTypePairsRemoveImplant.ContainsKey(CurrentTooth.ReconstructionType))
                        {
                            CurrentTooth.ReconstructionType = ReconstructionTypePairsRemoveImplant[CurrentTooth.ReconstructionType];
                        }
                    }
                    else
                    {
                        if (ReconstructionTypePairsAddImplant.ContainsKey(CurrentTooth.ReconstructionType))
                        {
                            CurrentTooth.ReconstructionType = ReconstructionTypePairsAddImplant[CurrentTooth.ReconstructionType];
                        }
                    }
                }

                // The session event names the calling processor, and falls back to this method's
                // name when no processor is given.
                string stepName = "ConvertToothModelForImplantSetup";
                if (processor != null)
                {
                    stepName = processor.ProcessorName;
                }

                if (CurrentTooth.ReconstructionType != oldReconstructionType)
                {
                    ErrorReporting.AddSessionEvent("ChangedReconstructionType(Tooth=" + CurrentTooth.ToothNumber + ", RecoType=" + 
                        CurrentTooth.ReconstructionType + ", OldRecoType = " + 
                        oldReconstructionType + ", StepName= " + stepName + ")");
                }

                // This call is made whether or not the reconstruction type changed.
                ConvertLibraryModelToPonticProcessor
                  .AutoChangePartTypeAndOpenOrCloseHoleForPonticOrAnatomicCrownToMatchLoadToothLibraryStandardBehavior(
                  CurrentTooth, processor);

                if (CurrentTooth.ReconstructionType != oldReconstructionType
                    && (Config.ApplicationSettings.SelectImplantTypeProcessorChangeImplantPlanningToothReconstructionTypeShowNotification))
                {
                    SolverenNotification.ShowOrConsolidate(ConfigBase.Translation.StringFormat("ReconstructionTypeWasChangedNotification",
                                        CurrentTooth.ToothNumber, ConfigBase.Translation[oldReconstructionType.ToString()], ConfigBase.Translation[CurrentTooth.ReconstructionType.ToString()]),
                                        "ReconstructionTypeWasChangedNotification.Title",
                                        MessageBoxImage.Information,
                                        "ReconstructionTypeWasChangedNotification");
                }
            }
            else
            {
                // Undefined is also left untouched here. Only a real implant type is cleared.
                if (CurrentTooth.ImplantType != ImplantType.None && CurrentTooth.ImplantType != ImplantType.Undefined)
                {
                    CurrentTooth.ImplantType = ImplantType.None;
                }
            }
        }


        /// <summary>
        /// Maps the pontic reconstruction types to their crown counterparts.
        /// </summary>
        /// <returns></returns>
        public static Dictionary<ReconstructionType, ReconstructionType> ReconstructionTypePonticToCrownChange
        {
            get
            {

                // Each get builds a new dictionary, so callers that modify the result do not
                // affect later reads.
                var mapping = new Dictionary<ReconstructionType, ReconstructionType>();

                mapping.Add(ReconstructionType.Puzzle_pontic, ReconstructionType.Puzzle_bridge);
                mapping.Add(ReconstructionType.Slim_pontic, ReconstructionType.Slim_crown);
                mapping.Add(ReconstructionType.Waxup_pontic, ReconstructionType.Waxup_bridge);
                mapping.Add(ReconstructionType.Core_pontic, ReconstructionType.Core_bridge);
                mapping.Add(ReconstructionType.Anatomic_pontic, ReconstructionType.Anatomic_crown_bridge);
                mapping.Add(ReconstructionType.Reduced_pontic, ReconstructionType.ReducedCrownBridge);

                return mapping;
            }
        }


        public static Dictionary<ReconstructionType, ReconstructionType> ReconstructionTypePairsAddImplant
        {
            get
            {

                // This holds the pontic-to-crown pairs, plus several non-pontic types that all map
                // to Puzzle_bridge.
                var mapping = new Dictionary<ReconstructionType, ReconstructionType>();

                mapping.Add(ReconstructionType.Puzzle_pontic, ReconstructionType.Puzzle_bridge);
                mapping.Add(ReconstructionType.Slim_pontic, ReconstructionType.Slim_crown);
                mapping.Add(ReconstructionType.Waxup_pontic, ReconstructionType.Waxup_bridge);
                mapping.Add(ReconstructionType.Core_pontic, ReconstructionType.Core_bridge);
                mapping.Add(ReconstructionType.Anatomic_pontic, ReconstructionType.Anatomic_crown_bridge);
                mapping.Add(ReconstructionType.Inlay, ReconstructionType.Puzzle_bridge);
                mapping.Add(ReconstructionType.Chute, ReconstructionType.Puzzle_bridge);
                mapping.Add(ReconstructionType.Reduced_pontic, ReconstructionType.ReducedCrownBridge);
                mapping.Add(ReconstructionType.Veneer, ReconstructionType.Puzzle_bridge);
                mapping.Add(ReconstructionType.Cantilever, ReconstructionType.Puzzle_bridge);
                mapping.Add(ReconstructionType.Reduced, ReconstructionType.Puzzle_bridge);
                mapping.Add(ReconstructionType.Artificial_teeth, ReconstructionType.Puzzle_bridge);
                mapping.Add(ReconstructionType.Crown, ReconstructionType.Puzzle_bridge);

                return mapping;
            }
        }

        public static Dictionary<ReconstructionType, ReconstructionType> ReconstructionTypePairsRemoveImplant
        {
            get
            {

                // This mostly reverses the add-implant pairs. In addition, Anatomic_crown, Waxup,
                // Core and Full map to pontic types.
                var mapping = new Dictionary<ReconstructionType, ReconstructionType>();

                mapping.Add(ReconstructionType.Puzzle_bridge, ReconstructionType.Puzzle_pontic);
                mapping.Add(ReconstructionType.Slim_crown, ReconstructionType.Slim_pontic);
                mapping.Add(ReconstructionType.Waxup_bridge, ReconstructionType.Waxup_pontic);
                mapping.Add(ReconstructionType.Core_bridge, ReconstructionType.Core_pontic);
                mapping.Add(ReconstructionType.Anatomic_crown_bridge, ReconstructionType.Anatomic_pontic);
                mapping.Add(ReconstructionType.Anatomic_crown, ReconstructionType.Anatomic_pontic);
                mapping.Add(ReconstructionType.Waxup, ReconstructionType.Waxup_pontic);
                mapping.Add(ReconstructionType.Core, ReconstructionType.Waxup_pontic);
                mapping.Add(ReconstructionType.Full, ReconstructionType.Puzzle_pontic);
                mapping.Add(ReconstructionType.ReducedCrownBridge, ReconstructionType.Reduced_pontic);

                return mapping;
            }
        }


        public static List<ReconstructionType> AlwaysAllowProcessorForTheseReconstructions
        {
            get
            {

                // IsApplicableTooth uses this list for teeth whose implant type is None or
                // Undefined. Each get returns a new list.
                var reconstructionTypes = new List<ReconstructionType>();

                reconstructionTypes.Add(ReconstructionType.Puzzle_bridge);
                reconstructionTypes.Add(ReconstructionType.Core_bridge);
                reconstructionTypes.Add(ReconstructionType.Waxup_bridge);
                reconstructionTypes.Add(ReconstructionType.Waxup);
                reconstructionTypes.Add(ReconstructionType.Puzzle_pontic);
                reconstructionTypes.Add(ReconstructionType.Core_pontic);
                reconstructionTypes.Add(ReconstructionType.Waxup_pontic);
                reconstructionTypes.Add(ReconstructionType.Anatomic_crown_bridge);
                reconstructionTypes.Add(ReconstructionType.Anatomic_crown);
                reconstructionTypes.Add(ReconstructionType.Anatomic_pontic);

                reconstructionTypes.Add(ReconstructionType.Telescope);
                reconstructionTypes.Add(ReconstructionType.Telescope_secondary);
                reconstructionTypes.Add(ReconstructionType.Telescope_primary);

                reconstructionTypes.Add(ReconstructionType.Gold_core);

                reconstructionTypes.Add(ReconstructionType.Slim_crown);
                reconstructionTypes.Add(ReconstructionType.Slim_pontic);


                return reconstructionTypes;
            }
        }

        /// <summary>
        /// Returns all the types which should be offered as selectable for implant setup (as opposed to being hidden by the Debug menu)
        /// </summary>
        public ImplantTypeCollection ImplantTypesSelectableForCurrentTooth
        {
            get
            {
                ImplantTypeCollection selectableImplantTypes = new ImplantTypeCollection();
                // The order of additions is the order of the list. The two placeholder types
                // appear only in the planning debug mode.
                selectableImplantTypes.Add(ImplantType.None);
                if (Config.ApplicationSettings.ImplantPlanningDebugMode)
                {
                    selectableImplantTypes.Add(ImplantType.ImplantWithoutAbutment);
                    selectableImplantTypes.Add(ImplantType.ImplantTypeAny);
                }
                selectableImplantTypes.Add(ImplantType.ImplantPlanning);
                selectableImplantTypes.Add(ImplantType.ImplantAbutment);
                selectableImplantTypes.Add(ImplantType.ImplantAbutmentWithCylinder);
                selectableImplantTypes.Add(ImplantType.Generic);
                selectableImplantTypes.Add(ImplantType.Conditional);
                // The tooth's current type is appended when it is missing, for example Undefined,
                // so the current value is always in the list. Planning and manual types can still
                // be removed below, even if the tooth has them.
                if (CurrentTooth != null && !selectableImplantTypes.Contains(CurrentTooth.ImplantType))
                {
                    selectableImplantTypes.Add(CurrentTooth.ImplantType);
                }

                // ImplantPlanning stays only when stock abutments are allowed and either planning
                // mode is on or the jaw has imported planning data with precise registration.
                if (!Config.ApplicationSettings.SelectImplantTypeProcessorAllowStockAbutment
                    || !(Config.ApplicationSettings.ImplantPlanningMode ||
                        GetJaw() != null && (GetJaw().HasImportedImplantPlanningInformationWithPreciseRegistration ?? false)))
                {
                    selectableImplantTypes.Remove(ImplantType.ImplantPlanning);
                }

                // Conditional and Generic are removed when manual types are not allowed, in
                // planning mode, or when the regulatory-compliance setting forbids them.
                if (!Config.ApplicationSettings.SelectImplantTypeProcessorAllowManualTypes || 
                    Config.ApplicationSettings.ImplantPlanningMode || 
                    Config.ApplicationSettings.ImlantTypeManualForbiddenDueToRegulatoryMarketComplianceRequiredForAbutmentCAD)
                {
                    selectableImplantTypes.Remove(ImplantType.Conditional);
                    selectableImplantTypes.Remove(ImplantType.Generic);
                }
                return selectableImplantTypes;
            }

        }

        public override bool? GetAutoAcceptOnWizardClose()
        {
            // This returns a definite false, never null, for every tooth and state.
            return false;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Every merged part type is forbidden here, except the hexagon positioning model.
            ToothPartTypeCollection forbiddenParts = ToothPartTypeCollection.MergedParts.Minus(ToothPartType.ImplantHexagonPositioningModel);
            return forbiddenParts;
        }

        public Tooth CurrentTooth
        {
            get
            {
                // Select the QuestionToothInfo.CurrentTooth first in the list
                if (m_CurrentTooth == null)
                {
                    // The first pass takes the first applicable tooth with a priority above 0,
                    // which here can come only from the HighPriority assignment in
                    // IsApplicableTooth. A null result from that method counts as applicable.
                    foreach (Tooth t in ApplicableTeeth)
                    {
                        int toothPriority = 0; // should by HighPriority in current assignment
                        if ((IsApplicableTooth(t, Teeth, ref toothPriority) ?? true) && (toothPriority > 0))
                        {
                            // Apply for tooth with priority only
                            m_CurrentTooth = t;
                            break;
                        }
                    }

                    // If not found, then select the first in the list:
                    if (m_CurrentTooth == null)
                    {
                        // The second pass takes the first applicable tooth, whatever its priority.
                        // If none qualifies, the field stays null and the getter searches again on
                        // the next access.
                        foreach (Tooth t in ApplicableTeeth)
                        {
                            int toothPriority = 0; // should by HighPriority in current assignment
                            if ((IsApplicableTooth(t, Teeth, ref toothPriority) ?? true))
                            {
                                // Apply for all tooth
                                m_CurrentTooth = t;
                                break;
                            }
                        }
                    }

                    // The earlier implant type and reconstruction type are recorded only once,
                    // from the first tooth found. FinalizeAction and UndoAction later compare
                    // against these values.
                    if (m_CurrentTooth != null)
                    {
                        if (m_OldImplantType == null)
                        {
                            m_OldImplantType = m_CurrentTooth.ImplantType;
                        }
                        if (_reconstructionTypeBackup == null)
                        {
                            _reconstructionTypeBackup = m_CurrentTooth.ReconstructionType;
                        }
                    }
                }
                return m_CurrentTooth;
            }
        }


        /// <summary>
        /// Normally, the implant setup simply toggles the reconstruction type to the new type
        /// Sometimes, this may not be desirable and lead to deviating (faulty) cadden model files.
        /// Therefore, the user may undo the implant setup, and after toggling the type choose the appropriate
        /// reconstruction type manually.
        /// </summary>
        public override void UndoAction()
        {

            // Restores the recorded implant type, and only when it differs from the tooth's
            // current one, so that an undo with no change logs nothing.
            if (m_CurrentTooth != null && m_OldImplantType!=null && m_OldImplantType != CurrentTooth.ImplantType)
            {
                ErrorReporting.AddSessionEvent("SelectImplantTypeUndo(Tooth=" + m_CurrentTooth.ToothNumber
                       + ", OldImplantType=" + m_CurrentTooth.ImplantType
                       + ", NewImplantType=" + m_OldImplantType + ")");
                m_CurrentTooth.ImplantType = (ImplantType)m_OldImplantType;

            }

            // This check goes through the property, so when no tooth was cached it may pick one
            // now. Its freshly recorded backup then equals its current type, and nothing changes.
            if (CurrentTooth != null && _reconstructionTypeBackup != null 
                && (ReconstructionType)_reconstructionTypeBackup != CurrentTooth.ReconstructionType)
            {
                CurrentTooth.ReconstructionType = (ReconstructionType)_reconstructionTypeBackup;

                ErrorReporting.AddSessionEvent("SelectImplantTypeUndoReconstructionType(Tooth=" + CurrentTooth.ToothNumber
                    + ", RecoType=" + CurrentTooth.ReconstructionType + ")");
            }
            

            base.UndoAction();
        }


        protected override void Dispose(bool disposing)
        {
            // The cached tooth is cleared in the try block, so base disposal in the finally block
            // runs even if clearing fails.
            try
            {
                m_CurrentTooth = null;
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
