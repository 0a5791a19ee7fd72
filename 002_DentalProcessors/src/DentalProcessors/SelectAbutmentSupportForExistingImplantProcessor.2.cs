/*
 * Lets the user pick an abutment support for a tooth that already has an implant configuration
 * with a selected library entry, then rebuilds the parts that depend on that support.
 * IsApplicableTooth and GetForbiddenParts decide which teeth qualify and at what priority. The
 * CurrentTooth setter records the tooth's implant configuration when a tooth is first assigned.
 * FinalizeAction works in two phases around base.FinalizeAction: before it, the support borders
 * and screw channel are rebuilt; after it, the abutment bottom is updated and a min-thickness
 * marker is recreated if one was present before finalizing.
 */
using System;
using System.Collections.Generic;

using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;


namespace DentalProcessors {
	[ProcessorTypeMightNotExistInOlderVersions]
	public class SelectAbutmentSupportForExistingImplantProcessor : IProcessor {

		public Predicate<IImplantLibraryEntry> AdditionalImplantLibraryEntryFilter;

		public SelectAbutmentSupportForExistingImplantProcessor() {
			try {
				this.ControlTypeName = "DentalProcessorControls.SelectAbutmentSupportForExistingImplantProcessorControl";
				this.m_DongleModuleID = 2;
				this.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable = true;

				this.JawMovementAllowed = false;
				// Assigns the field directly, so the setter and its implant-config capture do not
				// run during construction.
				_currentTooth = null;
			}
			catch {
				// The caller never receives a partly built instance to dispose, so the base is
				// disposed here before the exception is rethrown.
				base.Dispose(true);
				throw;
			}
		}

		public override void PrepareAction() {
			base.PrepareAction();
		}

		public override void UndoAction() {
			base.UndoAction();
		}

		public override void FinalizeAction() {
			// Declared outside the tooth check so it stays false when there is no current tooth,
			// and the steps after base.FinalizeAction then skip all marker handling.
			bool isUndoActionShowingDeletionThatNeedsToBeFinalized = false;
			if(this.CurrentTooth != null) {
				{//create bottom
					// The support's segment borders are recomputed before the screw channel is
					// derived from that support.
					ToothPart screwBottom = this.CurrentTooth[ToothPartType.t37_AbutmentSupport];
					if(screwBottom != null) {
						AbutmentBottomProcessor.AbutmentSupportSegmentBorders(screwBottom);
					}
				}

				// Both flags count a part that is on the tooth now or in the undo backup for this
				// tooth, so a part that exists only in the backup still counts as present.
				bool isUndoActionShowingSupportDeletionThatNeedsToBeFinalized = (this.CurrentTooth[ToothPartType.t32_ScrewChannel] != null) || (this.UndoActionBackup != null && this.UndoActionBackup.GetPartsInThisBackupByTypeForTooth(this.CurrentTooth, ToothPartType.t32_ScrewChannel).Count > 0);
				isUndoActionShowingDeletionThatNeedsToBeFinalized = (this.CurrentTooth[ToothPartType.t18_MinThicknessMarker] != null) || (this.UndoActionBackup != null && this.UndoActionBackup.GetPartsInThisBackupByTypeForTooth(this.CurrentTooth, new ToothPartTypeCollection(ToothPartType.t18_MinThicknessMarker)).Count > 0);

				// The channel is rebuilt when a channel existed (on the tooth or in the backup) or
				// when angled screw channels are allowed by the settings.
				if(isUndoActionShowingSupportDeletionThatNeedsToBeFinalized || DentalData.Config.ApplicationSettings.ImplantLibraryAllowScrewChannelAngles) {
					//create / update screw channel
					if(this.CurrentTooth[ToothPartType.t37_AbutmentSupport] != null) {
						this.CurrentTooth.RemovePartByType(ToothPartType.t32_ScrewChannel);
						Vec3 screwChannelAxis = AbutmentBottomProcessor.GetOrCreateScrewChannelAxis(this.CurrentTooth);
						// A NaN, infinite or zero axis gives no usable direction, so no channel is
						// created.
						if(!screwChannelAxis.isNaN_Or_Infinity && !screwChannelAxis.isZeroVector) {
							// Axes count as matching at a dot product of 0.9999 or more; for
							// unit-length axes that is an angle under about 0.8 degrees (acos
							// 0.9999 ≈ 0.0141 rad). A channel is created when one existed before,
							// or when the axes differ by more than this.
							if(isUndoActionShowingSupportDeletionThatNeedsToBeFinalized == false && screwChannelAxis.Dot(this.CurrentTooth[ToothPartType.t37_AbutmentSupport].AxisOcclusal) >= 0.9999) {
								//do nothing, screw channel axes are matching, keep current one
							}
							else {
								ToothPart screwChannel = AbutmentBottomProcessor.CreateScrewChannelOnImplantGeometry(this.CurrentTooth, true);
								if(screwChannel != null) {
									screwChannel.SetColorAndOpacityByType();
									this.CurrentTooth.AddPart(screwChannel);
								}
							}
						}
					}
				}

				ImplantLibrary.ResetUnsignedWarningMessages();

				if(this.CurrentTooth[ToothPartType.t34_AbutmentBottom] != null) {
					// The flag is written before base.FinalizeAction runs.
					this.CurrentTooth[ToothPartType.t34_AbutmentBottom].SetMeshData_Int("AbutmentBottomNeedsDesignUpdate", 1);
				}
			}
			base.FinalizeAction();

			if(this.CurrentTooth != null) {
				// The marker is removed only if one was seen before finalizing, and is rebuilt
				// further down after the abutment bottom has been updated.
				if(isUndoActionShowingDeletionThatNeedsToBeFinalized) {
					this.CurrentTooth.RemovePartByType(ToothPartType.t18_MinThicknessMarker);
				}

				if(this.CurrentTooth[ToothPartType.t34_AbutmentBottom] != null) {
					AbutmentBottomProcessor.UpdateExistingAbutmentBottomAfterAbutmentSupportChanged(this.CurrentTooth, loadConfigFromToothPart: true, watchDog:this.WatchDogOfAsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun);
				}

				// Rebuilt only if a marker existed before, none exists now and an abutment bottom
				// is still present.
				if(isUndoActionShowingDeletionThatNeedsToBeFinalized && this.CurrentTooth[ToothPartType.t18_MinThicknessMarker] == null && this.CurrentTooth[ToothPartType.t34_AbutmentBottom] != null) {
					MinThicknessMarkerMaker.MakeMarker(this.CurrentTooth, this.ProcessorException, this.WatchDogOfAsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun);
				}
			}
		}

		#region IProcessor Members

		public override DentalData.ToothPartTypeCollection GetRequiredParts() {
			return null;
		}

		public override ToothPartTypeCollection GetModifiedParts() {
			return new ToothPartTypeCollection(ToothPartType.t37_AbutmentSupport);
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly() {
			// AddRange appends the library implant parts to the collection obtained from
			// Reconstructions.
			ToothPartTypeCollection modifiedPartsIndirectly = ToothPartTypeCollection.Reconstructions;
			modifiedPartsIndirectly.AddRange(ToothPartTypeCollection.ImplantPartsToLoadFromLibrary);

			return modifiedPartsIndirectly;
		}

		public override ToothPartTypeCollection GetForbiddenParts() {
			// State works as a gate. At 0 the activation check runs once: the state moves to 1,
			// then to 2 on success. If the check fails the state stays at 1, so this call and
			// every later one returns All, forbidding every part type. At 2 the check is skipped.
			if(DongleModuleCheck.State == 0) {
				DongleModuleCheck.State = 1;
				if(!DongleModuleCheck.DongleActivatorCheckSyncT(2, 0)) {
					DongleModuleCheck.OnActivationFailed();
					return ToothPartTypeCollection.All;
				}
				DongleModuleCheck.State = 2;
			}
			else if(DongleModuleCheck.State == 1) {
				return ToothPartTypeCollection.All;
			}
			// The specific setting wins when it is set; when it is null the general
			// abutment-matching setting decides. True forbids only merged parts, so teeth with an
			// abutment bottom stay eligible; false forbids the abutment bottom.
			if(DentalData.Config.ApplicationSettings.SelectAbutmentSupportForExistingImplantWhenAbutmentBottomExists ?? DentalData.Config.ApplicationSettings.AbutmentMatchingAllowWithExistingBottom) {
				//no limitations
				return ToothPartTypeCollection.MergedParts;
			}
			else {
				return new ToothPartTypeCollection(ToothPartType.t34_AbutmentBottom);
			}
		}


		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority) {
			// A tooth is rejected without a priority change when it lacks an implant config or a
			// selected library entry, has a planned implant, or has no part of either support
			// type.
			if(t.ImplantConfig == null) {
				return false;
			}
			if(t.ImplantConfig.SelectedLibraryEntry == null) {
				return false;
			}

			if(t[ToothPartType.t166_PlannedImplant] != null) {
				return false;
			}
			if(t.GetPartsOfTypes(GetSupportPartTypes()).Count == 0) {
				return false;
			}
			// The first part of either support type is the one tested for priority.
			ToothPart supportPart = t.GetPartsOfTypes(GetSupportPartTypes())[0];
			if(supportPart == null) {
				return false;
			}

			// Without compatibility IDs the tooth is rejected with priority 0 if the settings
			// require an ID; otherwise toothPriority keeps the caller's value.
			if(t.ImplantConfig.SelectedImplantConnectionIDs.Count == 0) {
				if(DentalData.Config.ApplicationSettings.SelectAbutmentSupportForExistingImplantRequireCompatibilityID) {
					toothPriority = 0;
					return false;
				}//else continue
			}
			else { // test for high priority
				if(DentalData.Config.ApplicationSettings.SelectAbutmentSupportForExistingImplantHasHighPriorityWhenCompatibilityIDExists) {
					//give high priority to support-parts not created by this processor, AbutmentMarkerProcessor or LoadAbutmentSupportForPlannedImplantsProcessor
					if(supportPart.GetProcessorsUsed(this.GetType()) == false && supportPart.GetProcessorsUsed(typeof(AbutmentMarkerProcessor)) == false && supportPart.GetProcessorsUsed(typeof(LoadAbutmentSupportForPlannedImplantsProcessor)) == false) {
						// The mesh value decides the priority. A missing value becomes -1, giving
						// HighPriority. A value of 0 or more gives priority 0.
						int? loadPriority = supportPart.GetMeshData_Int("AbutmentSupport_SelectAbutmentSupportForExistingImplantProcessor");
						if((loadPriority ?? -1) >= 0) {
							toothPriority = 0;
						}
						else {
							toothPriority = this.HighPriority;
						}
					}
					else {
						toothPriority = 0;
					}
				}
				else {
					toothPriority = 0;
				}
			}
			// Null leaves the final decision open; only the explicit false cases above reject the
			// tooth.
			return null;
		}

		public override bool? IsAdvancedApplicableForCurrentStartLocationInfo(List<Tooth> tryTeeth) {
			int priority = 0;
			List<Tooth> applicableTeeth = this.GetApplicableTeeth(tryTeeth, ref priority);
			// True only when exactly one tooth is applicable; a null list or two or more teeth
			// give false.
			if(applicableTeeth != null && applicableTeeth.Count == 1) {
				return true;
			}
			else {
				return false;
			}
		}

		#endregion

		public ToothPartTypeCollection GetSupportPartTypes() {
			// A new collection on every call, so callers may change it without affecting others.
			ToothPartTypeCollection supportPartTypes = new ToothPartTypeCollection(ToothPartType.t37_AbutmentSupport, ToothPartType.t170_Custom_ModularPart088);
			return supportPartTypes;
		}

		private Tooth _currentTooth;
		public virtual DentalData.Tooth CurrentTooth {
			get { return _currentTooth; }
			set {
				// Assigning a different tooth drops the backup, which is then taken from the new
				// tooth. Reassigning the same tooth keeps the first captured config. Assigning
				// null clears the backup and leaves it null.
				if(!object.ReferenceEquals(value, _currentTooth)) {
					_currentTooth = value; _implantConfigBackup = null;
				}
				if(_implantConfigBackup == null && _currentTooth != null) {
					_implantConfigBackup = value.ImplantConfig;
				}
			}
		}

		public DentalData.ToothPartTypeCollection AdditionalPartsToLoadOnAccept {
			get {
				ToothPartTypeCollection loadTypes = ToothPartTypeCollection.ImplantPartsToLoadFromLibrary;
				ToothPartTypeCollection SupportPartTypes = GetSupportPartTypes();
				// Library implant parts minus both support types.
				return loadTypes.Minus(SupportPartTypes);
			}
		}

		public ToothPartTypeCollection AdditionalPartsToRemoveImmediatlyWhenSwitchingLibary {
			get {
				// Includes t170_Custom_ModularPart088, which GetSupportPartTypes also treats as a
				// support type.
				return new ToothPartTypeCollection(ToothPartType.t39_Custom_ModularPart57, ToothPartType.t38_Custom_ModularPart56, ToothPartType.t147_Custom_ModularPart065, ToothPartType.t148_Custom_ModularPart066, ToothPartType.t169_Custom_ModularPart087, ToothPartType.t170_Custom_ModularPart088);
			}
		}

		private ImplantConfig _implantConfigBackup;
		public ImplantConfig ImplantConfigBackup {
			get { return _implantConfigBackup; }
		}
	} // class
} // namespace
