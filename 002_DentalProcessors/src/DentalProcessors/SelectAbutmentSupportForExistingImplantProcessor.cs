/*
 * Selects an abutment support for a tooth that already has an implant with a chosen library entry,
 * then rebuilds the pieces that depend on that support. IsApplicableTooth and GetForbiddenParts
 * decide whether the step is offered, and the priority it gets. CurrentTooth holds the tooth being
 * worked on and keeps a copy of its implant configuration from the moment that tooth is first set.
 * FinalizeAction works in two phases around base.FinalizeAction. Before it, the code records which
 * markers and channels existed, rebuilds the screw channel and flags the abutment bottom. After
 * it, the code refits that bottom to the new support and puts the min thickness marker back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using DentalHelperLib;
using DentalBaseDotNet;
using DentalServices;
using DentalProcessors;


namespace DentalProcessors
{
    /// <summary>
    /// Processor that selects an abutment support for an existing implant.
    /// </summary>
    [ProcessorTypeMightNotExistInOlderVersions]
    public class SelectAbutmentSupportForExistingImplantProcessor : IProcessor
    {
        /// <summary>
        /// Filled by the CurrentTooth setter: it holds the ImplantConfig of the first set that had
        /// a non-null tooth, and is cleared only when a different tooth is set.
        /// </summary>
        private ImplantConfig _implantConfigBackup;

        /// <summary>
        /// Gets or sets an optional additional filter for implant library entries.
        /// The predicate receives an IImplantLibraryEntry and should return true
        /// if the entry is applicable.
        /// </summary>
        public System.Predicate<IImplantLibraryEntry> AdditionalImplantLibraryEntryFilter;

        /// <summary>
        /// Backing field of CurrentTooth; read only through the property, so the backup logic in
        /// the setter always runs.
        /// </summary>
        Tooth _currentTooth = null;

        public SelectAbutmentSupportForExistingImplantProcessor()
        {
            ControlTypeName = "DentalProcessorControls.SelectAbutmentSupportForExistingImplantProcessorControl";
            m_DongleModuleID = 2;
            // Along with the check in IsAdvancedApplicableForCurrentStartLocationInfo, this keeps
            // the step to one tooth at a time.
            ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable = true;
            JawMovementAllowed = false;
        }


        public override void PrepareAction()
        {
            base.PrepareAction();
        }



        public override void UndoAction()
        {
            base.UndoAction();
        }


        public override void FinalizeAction()
        {
            ToothPart t;
            bool hadMinThicknessMarker = false;


            // Everything in this block runs before base.FinalizeAction, so it sees the tooth as it
            // was before that call.
            if (CurrentTooth != null)
            {
                // The borders of the old support are segmented before any channel is rebuilt,
                // because the channel code below works on this support.
                ToothPart oldSupport = CurrentTooth.GetPartByType(ToothPartType.AbutmentSupport);

                if (oldSupport != null)
                {
                    AbutmentBottomProcessor.AbutmentSupportSegmentBorders(oldSupport);
                }

                //was a min thickness marker there?
                hadMinThicknessMarker = CurrentTooth[ToothPartType.MinThicknessMarker]!=null;
                // A marker that is no longer on the tooth still counts if the undo backup holds
                // one for this tooth. This way an earlier step that removed it does not lose it.
                if (!hadMinThicknessMarker)
                {
                    hadMinThicknessMarker = UndoActionBackup!=null && UndoActionBackup.GetPartsInThisBackupByTypeForTooth(CurrentTooth, ToothPartType.MinThicknessMarker).Count>0;
                }

                //was a screw channel there?
                bool hadImplantScrewChannel = CurrentTooth[ToothPartType.ScrewChannel]!=null;
                // Same two-source check as for the marker: the current tooth first, then the undo
                // backup.
                if (!hadImplantScrewChannel)
                {
                    hadImplantScrewChannel = UndoActionBackup!=null && UndoActionBackup.GetPartsInThisBackupByTypeForTooth(CurrentTooth, ToothPartType.ScrewChannel).Count>0;
                }


                //create a new screw channel for the new support if a channel existed or screw channel angles are allowed
                if (hadImplantScrewChannel || Config.ApplicationSettings.ImplantLibraryAllowScrewChannelAngles)
                {
                    // A channel is rebuilt only when an old support exists. Without one, the
                    // existing channel is left alone.
                    if (CurrentTooth[ToothPartType.AbutmentSupport] != null)
                    {
                        //remove old channel
                        CurrentTooth.RemovePartByType(ToothPartType.ScrewChannel);

                        Vec3 screwChannelAxis=AbutmentBottomProcessor.GetOrCreateScrewChannelAxis(CurrentTooth);
                        // A NaN, infinite or zero axis gives no usable direction, so no new
                        // channel is made and the old one stays removed.
                        if (!screwChannelAxis.isNaN_Or_Infinity && !screwChannelAxis.isZeroVector)
                        {
                            bool doCreateScrewChannel = hadImplantScrewChannel;
                            // With no channel before, one is created only when angled channels are
                            // allowed and the axis is tilted. If both axes are unit length, a dot
                            // product below 0.9999 means they are more than about 0.8 degrees
                            // apart; an axis that matches the occlusal axis gets no channel.
                            if (!doCreateScrewChannel)
                            {
                                //also create a screw channel if its axis deviates from the occlusal axis of the support
                                doCreateScrewChannel =screwChannelAxis.Dot(CurrentTooth[ToothPartType.AbutmentSupport].AxisOcclusal)<0.9999;
                            }
                            if (doCreateScrewChannel)
                            {

                                // create new screw channel
                                t = AbutmentBottomProcessor.CreateScrewChannelOnImplantGeometry(CurrentTooth, true);
                                if (t != null)
                                {
                                    t.SetColorAndOpacityByType();
                                    CurrentTooth.AddPart(t);
                                }
                            }

                        }

                    }
                }


                ImplantLibrary.ResetUnsignedWarningMessages();


                //mark the abutment bottom so it will be recalculated, but not re-created from
                //the library
                if (CurrentTooth[ToothPartType.AbutmentBottom] != null)
                {
                    // The flag set here is what
                    // UpdateExistingAbutmentBottomAfterAbutmentSupportChanged is meant to act on
                    // after base.FinalizeAction, so the bottom is redesigned rather than reloaded.
                    CurrentTooth[ToothPartType.AbutmentBottom].SetMeshData_Int("AbutmentBottomNeedsDesignUpdate", 1);
                }
            }


            base.FinalizeAction();

            // Second phase, after base.FinalizeAction. The order matters: the old marker is
            // removed first, then the bottom is updated, and only then is a new marker made on the
            // updated bottom.
            if((CurrentTooth != null))
            {
                if (hadMinThicknessMarker)
                {
                    CurrentTooth.RemovePartByType(ToothPartType.MinThicknessMarker);
                }

                //update an existing abutment bottom to the changed support
                if (CurrentTooth[ToothPartType.AbutmentBottom] != null)
                {
                    AsyncOperationWatchDog watchDog = WatchDogOfAsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun;

                    AbutmentBottomProcessor.UpdateExistingAbutmentBottomAfterAbutmentSupportChanged(
                        CurrentTooth, true, watchDog);
                }

                // A new marker is made only when one existed before, none exists now and an
                // abutment bottom is there to carry it.
                if (hadMinThicknessMarker &&(CurrentTooth[ToothPartType.MinThicknessMarker] == null)&&(CurrentTooth[ToothPartType.AbutmentBottom] != null))
                {
                    //the marker was there before: put a new one on
                    AsyncOperationWatchDog watchDog = WatchDogOfAsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun;
                    ToothProcessorException ex = ProcessorException;
                    Tooth tt = CurrentTooth;
                    MinThicknessMarkerMaker.MakeMarker(tt, ex,null,null, watchDog);
                }
            }
        }


        //return null if nothing is required by this processor
        public override ToothPartTypeCollection GetRequiredParts()
        {
            // No part is required, so applicability rests on IsApplicableTooth alone.
            return null;
        }


        //return null if nothing is modified by this processor
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.AbutmentSupport);
        }

        //this function lists *indirectly* modified or newly created parts
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // Reconstructions plus every part type that can be loaded from the implant library,
            // since a new support can cause any of them to be rebuilt.
            ToothPartTypeCollection l = ToothPartTypeCollection.Reconstructions;
            l.AddRange(ToothPartTypeCollection.ImplantPartsToLoadFromLibrary);

            return l; 
        }

        //return null if nothing is forbidden by this processor
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            //Check Dongle once
            if (Module1.ImplantDongleCheckState == 0)
            {
                // State 0 means not yet checked. The state is set to 1 before the check and is
                // moved to 2 only when the check passes. A failed check therefore stays at 1, and
                // every later call returns All without checking again.
                Module1.ImplantDongleCheckState = 1;
                if (!Module1.DongleActivatorCheckSyncT(2, 0))
                {
                    Module1.ReportMissingDongleModule();
                    return ToothPartTypeCollection.All;
                }
                Module1.ImplantDongleCheckState = 2;
            }
            else if (Module1.ImplantDongleCheckState == 1)
            {
                return ToothPartTypeCollection.All;
            }


            // The processor-specific setting wins when it has a value; otherwise the general
            // abutment-matching setting decides. When the result is true, only merged parts block
            // the step; when it is false, an existing old abutment bottom blocks it.
            if (Config.ApplicationSettings.SelectAbutmentSupportForExistingImplantWhenAbutmentBottomExists ?? Config.ApplicationSettings.AbutmentMatchingAllowWithExistingBottom)
            {
                return ToothPartTypeCollection.MergedParts;
            }

            return new ToothPartTypeCollection(ToothPartType.AbutmentBottom);
        }



        //overload this  to return true or false, if the processor can be applied to a certain tooth in the current status.
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            //no implant present? return false
            if (t.ImplantConfig == null)
            {
                return false;
            }

            //no implant selected? Return false
            if (t.ImplantConfig.SelectedLibraryEntry == null)
            {
                return false;
            }

            //pontic present? Return false
            if (t.GetPartByType(ToothPartType.Pontic) != null)
            {
                return false;
            }

            //Is there any object that might be used as a support? If none, return false
            if (t.GetPartsOfTypes(GetSupportPartTypes()).Count == 0)
            {
                return false;
            }
            // The first match of either support type is the one whose history decides the priority
            // below.
            ToothPart tp = t.GetPartsOfTypes(GetSupportPartTypes())[0];
            if (tp == null)
            {
                return false;
            }

            // An implant with no connection IDs is rejected only when the setting requires one.
            // Otherwise the priority is left unchanged and the tooth is not rejected.
            if (t.ImplantConfig.SelectedImplantConnectionIDs.Count == 0)
            {
                //never consider an abutment support for an undefined implant if a compatibility ID is required
                if (Config.ApplicationSettings.SelectAbutmentSupportForExistingImplantRequireCompatibilityID)
                {
                    toothPriority = 0;
                    return false;
                }
            }
            else
            {
                if (Config.ApplicationSettings.SelectAbutmentSupportForExistingImplantHasHighPriorityWhenCompatibilityIDExists)
                {
                    //Take the higher priority only if the support wasn't used by this processor, the abutment marker processor
                    //or the processor that loads the support for planned implants.
                    if (!tp.GetProcessorsUsed(this.GetType()) && !tp.GetProcessorsUsed(typeof(AbutmentMarkerProcessor)) && !tp.GetProcessorsUsed(typeof(LoadAbutmentSupportForPlannedImplantsProcessor)))
                    {
                        // A stored value of 0 or more marks a support that this processor selected
                        // before; null or a negative value counts as unmarked.
                        int? abuSupport_Marked = tp.GetMeshData_Int("AbutmentSupport_SelectAbutmentSupportForExistingImplantProcessor");
                        if (abuSupport_Marked!=null && abuSupport_Marked >= 0)
                        {
                            //this was a previous selection
                            toothPriority = 0;
                        }
                        else
                        {
                            //this support is considered unused. Give it high priority.
                            toothPriority = HighPriority;
                        }
                    }
                    else
                    {
                        toothPriority = 0;
                    }
                }
                else
                {
                    toothPriority = 0;
                }
            }
            

            // Teeth that pass every check return null rather than true; the result differs from
            // false only in that the tooth is not excluded.
            return null;
        }


        /// <summary>
        /// Applicable only if exactly one tooth is applicable.
        /// </summary>
        public override bool? IsAdvancedApplicableForCurrentStartLocationInfo(List<Tooth> tryTeeth)
        {
            int priority = 0;
            // Example: two applicable teeth give false, and exactly one gives true.
            List<Tooth> affectedTeeth = GetApplicableTeeth(tryTeeth, ref priority);
            if ((affectedTeeth != null) && (affectedTeeth.Count == 1))
            {
                return true;
            }
            return false;
        }






        /// <summary>
        /// returns the part types that are candidates for the support
        /// </summary>
        /// <returns></returns>
        public ToothPartTypeCollection GetSupportPartTypes()
        {
            return new ToothPartTypeCollection(ToothPartType.AbutmentSupport, ToothPartType.NewAbutmentTSupportImplants);
        }


        /// <summary>
        /// The tooth being detected. This should always be set when calling derived processor functions
        /// </summary>
        public virtual Tooth CurrentTooth
        {
            get { return _currentTooth;  }
            set
            {//when the tooth is replaced or null is set before, set the implant config backup
                // Setting a different tooth, or null, drops the backup. Setting the same tooth
                // again keeps the backup taken earlier.
                if (!ReferenceEquals(value, _currentTooth))
                {
                    _currentTooth = value;
                    _implantConfigBackup = null;
                }
                // If the new tooth has a null ImplantConfig, the backup stays null and is captured
                // on a later set of the same tooth.
                if ((_implantConfigBackup == null) && (_currentTooth != null))
                {
                    _implantConfigBackup = value.ImplantConfig;
                }
            }
        }

        public ToothPartTypeCollection AdditionalPartsToLoadOnAccept
        {
            get
            {
                //never load the support parts
                return ToothPartTypeCollection.ImplantPartsToLoadFromLibrary.Minus(GetSupportPartTypes()).Join(ToothPartType.MergedParts);
            }
        }

        public ToothPartTypeCollection AdditionalPartsToRemoveImmediatlyWhenSwitchingLibary
        {
            get
            {
                return new ToothPartTypeCollection(ToothPartType.NewAbutmentBottomImplants, ToothPartType.SnapShotImage, ToothPartType.ColorMappingVisualisation, ToothPartType.ColorMappingVisualisation_AllAxesMode, ToothPartType.ImplantVectorVisualizationFeatureLabels, ToothPartType.NewAbutmentTSupportImplants);
            }
        }



        public ImplantConfig ImplantConfigBackup
        {
            get
            {
                return _implantConfigBackup;
            }
        }


    }
}
