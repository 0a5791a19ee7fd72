/*
 * Configures an add/remove-structures step that runs for the fixation guide. It keeps its skip
 * state in the jaw's SurgicalGuideData and decides in GetApplicableTeeth whether the step is
 * offered, and with what priority. PrepareAction saves the two fixation-guide request flags before
 * ImplantPlanningUtilities sets them up, and UndoAction writes the saved values back, so the two
 * must run in that order on the same instance. The license checks in GetForbiddenParts and
 * GetApplicableTeeth run once per process and cache their outcome in static fields shared by all
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalData.ImplantLibraryUtility;
using DentalData.ImplantPlanning;
using DentalHelperLib;
using DentalNesting;
using DentalProcessors.Properties;
using DentalServices;

namespace DentalProcessors
{
	/// <summary>
	/// Processor for clinical editing of structures that may result after removal of attachments. 
	/// Supports skipping of this step.
	/// </summary>
	public class SurgicalGuideAttachmentsForFixationGuideProcessor : SurgicalGuideAddRemoveStructuresProcessor
	{
		/// <summary>
		/// Snapshot of the jaw's request flags taken in PrepareAction and written back in
		/// UndoAction. They stay null until PrepareAction has run with SurgicalGuideData present,
		/// so an UndoAction without a prior PrepareAction writes null into both flags.
		/// </summary>
		private bool? m_fixationGuideCreationForStaticJawIsRequestedBackup;
		private bool? m_fixationGuideCreationForMovingJawIsRequestedBackup;

		// 0: not yet checked, 1: access denied, 2: access granted
		private static int s_forbiddenPartsDongleState;
		/// <summary>
		/// Separate cache for the check in GetApplicableTeeth. Because it is static, one denial
		/// empties the result for every instance for the rest of the process.
		/// </summary>
		private static int s_applicableTeethDongleState;

		public SurgicalGuideAttachmentsForFixationGuideProcessor ()
		{

		}

		public override bool IsProcessorRunningForFixationGuide => true;

		public override bool IsProcessorSkipped
		{
			// Without a jaw or SurgicalGuideData the step reads as not skipped, and the setter
			// drops the value without effect.
			get => GetJaw()?.SurgicalGuideData != null ? GetJaw().SurgicalGuideData.AddingOfAttachmentsForFixationGuideWasSkipped : false;
			set {
				if (GetJaw()?.SurgicalGuideData != null) {
					GetJaw().SurgicalGuideData.AddingOfAttachmentsForFixationGuideWasSkipped = value;
				}
			}
		}

		public override AttachmentGuideType CurrentAttachmentGuideType => AttachmentGuideType.FixationGuide;

		//Need to assign the parts for which collision detection should be performed for removed structures and connection structures 
		//while designing Fixation guide.
		public override ToothPartTypeCollection CurrentToothPartTypeCollectionForCollisionDetection => ToothPartTypeCollection.SurgicalGuideAttachmentsForFixationGuideProcessorToothPartsForCollisionDetection;

		//To access from derrived processor class which handles the second jaw distal support(fixation gudie).
		public override ToothPartType ApplicablePartTypeForMovingJaw {
			get {
				if (GetJaw()?.ImplantPlanningData != null) {
					// Only dual-jaw planning yields a part type. It is taken from the lower jaw's
					// design entry, and a missing entry gives ToothPartTypeNone.
					if (GetJaw().ImplantPlanningData.IsDualJawPlanning == true) {
						
						var type = ToothPartType.ToothPartTypeNone;

						if (GetJaw().SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw.ContainsKey(JawType.LOWERJAW)) {
							type = GetJaw().SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[JawType.LOWERJAW].PartUsedForGuideDesign.PartType;
						}

						return type;	
					}
				}

				return ToothPartType.ToothPartTypeNone;
			}
		}

		public override void PrepareAction ()
		{
			if (GetJaw()?.SurgicalGuideData != null) {

				//Temporarily store the current state if the fixation guide creation status variables are set previously. They will be restored via UndoAction
				m_fixationGuideCreationForStaticJawIsRequestedBackup = GetJaw().SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw;
				m_fixationGuideCreationForMovingJawIsRequestedBackup = GetJaw().SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw;

				var lowerTeeth  = ApplicableTeethLower;
				var upperTeeth = ApplicableTeethUpper;
				
				// The helper receives the applicable upper and lower teeth. Whatever it changes on
				// the two flags is reverted by UndoAction from the snapshot taken just above.
				ImplantPlanningUtilities.SetupFixationGuideCreationFlagsIfNotAlreadyDone(GetJaw(), upperTeeth, lowerTeeth);
			}

			// The base step runs after the flags are in place, and it also runs when there is no
			// SurgicalGuideData.
			base.PrepareAction ();
		}

		public override void UndoAction ()
		{
			if (GetJaw()?.SurgicalGuideData != null) {
				GetJaw().SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw = m_fixationGuideCreationForStaticJawIsRequestedBackup;
				GetJaw().SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw = m_fixationGuideCreationForMovingJawIsRequestedBackup;	
			}

			base.UndoAction ();
		}

		public override ToothPartTypeCollection GetForbiddenParts ()
		{
			// Tri-state cache: state 0 sets 1 before checking, so any early return leaves the step
			// denied, and only reaching the end of the block records 2. A module ID of 0 or less
			// counts as granted without a check. IDs of 99 or more are denied without asking the
			// dongle.
			if (s_forbiddenPartsDongleState == 0) {
				s_forbiddenPartsDongleState = 1;
				if (m_DongleModuleID > 0) {
					if (m_DongleModuleID >= 99 ||
					    !DongleActivatorToolSyncLoad.DongleActivatorCheckSyncT(m_DongleModuleID, 0)) {
						Utils.ShowAccessError((int)m_DongleModuleID);
						// Forbidding every part type keeps the step from being used after a
						// denial.
						return ToothPartTypeCollection.All;
					}
				}
				s_forbiddenPartsDongleState = 2;
			} else if (s_forbiddenPartsDongleState == 1) {
				return ToothPartTypeCollection.All;
			}

			// Once access is granted, only the split bottom middle part is forbidden.
			return new ToothPartTypeCollection(ToothPartType.ToothPartTypeSurgicalGuideSplitBottomMiddlePart);
		}

		public override List<Tooth> GetApplicableTeeth (List<Tooth> tryTeeth, ref int priority)
		{
			if (DentalData.Config.ApplicationSettings.ImplantPlanningMode) {
				// Each condition that fails falls through to the empty list at the end, so the
				// step is not offered.
				if (tryTeeth.Count > 0 && tryTeeth [0].Jaw != null && tryTeeth [0].Jaw.SurgicalGuideData != null && tryTeeth [0].Jaw.ImplantPlanningData != null) {
					if (s_applicableTeethDongleState == 0) {
						s_applicableTeethDongleState = 1;
						// Module 34 is checked with the same denied-first caching as in
						// GetForbiddenParts.
						if (!DongleActivatorToolSyncLoad.DongleActivatorCheckSyncT (34, 0)) {
							Utils.ShowAccessError (34);
							return new List<Tooth> ();
						}
						s_applicableTeethDongleState = 2;
					} else if (s_applicableTeethDongleState == 1) {
						return new List<Tooth> ();
					}

					if (ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled) {
						return new List<Tooth> ();
					}
									
					ImplantPlanningData ipData = tryTeeth [0].Jaw.ImplantPlanningData;

					//Check precise registration is done previously for both jaws.
					if (ipData.HasPreciseRegistration == false) {
						return new List<Tooth> ();
					}

					var jaw = tryTeeth [0].Jaw;

					//base.GetApplicableTeeth (tryTeeth, ref priority) method, will check if the input data are available on at least one jaw which would indicate if the GUI button of this processor step should be enabled in the workflow tree view.
					List<Tooth> applicableTeeth = base.GetApplicableTeeth (tryTeeth, ref priority);

					if (applicableTeeth.Count > 0) {
						// High priority needs a jaw where a fixation guide can be created, or an
						// existing split bottom middle part.
						if (ImplantPlanningUtilities.GetJawWhereFixationGuideCanCreated (jaw) != JawType.JAWTYPE_NONE || jaw.AllPartsOfType (ToothPartType.ToothPartTypeSurgicalGuideSplitBottomMiddlePart).Count != 0) {
							priority = HighPriority;

							// The later rules can only lower priority to 0, never raise it. When
							// neither flag is true, structures of this guide type already exist,
							// the step was skipped, or the default workflow option is 2, the teeth
							// are still returned but with priority 0.
							if (jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw != true && jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw != true) {
								priority = 0;
							}

							// The scene is taken from the jaw's first part.
							if (GetAllExistingStructuresByGuideType (jaw.AllParts [0].Scene, CurrentAttachmentGuideType).Count > 0 ||
							    jaw.SurgicalGuideData.AddingOfAttachmentsForFixationGuideWasSkipped) {
								priority = 0;
							}

							if (ApplicationSettingsProviderImplantPlanning.Instance.DefaultFixationGuideWorkflowOption == 2) {
								priority = 0;
							}
						
							return applicableTeeth;
						}	
					}	
				}
			}

			return new List<Tooth> ();
		}

		public override ToothPartTypeCollection GetRequiredParts ()
		{
			return new ToothPartTypeCollection (ToothPartType.ToothPartTypeSurgicalGuideTop, ToothPartType.ToothPartTypeInformationAnatomyFile);
		}

		public override ToothPartTypeCollection GetInputParts ()
		{
			ToothPartTypeCollection tpc = new ToothPartTypeCollection (ToothPartType.ToothPartTypeSurgicalGuide);
			tpc.AddRange (ToothPartTypeCollection.SurgicalGuideBasePartTypes);
			return tpc;
		}

		public override List<ToothPart> GetSurgicalGuideTopsForBothJaws ()
		{
			if (GetJaw()?.ImplantPlanningData != null) {
				
				List<ToothPart> outputList = new List<ToothPart> ();
				
				// Collects the base parts of both jaws from the input parts. An empty result
				// breaks into an attached debugger but is still returned, whereas a missing jaw or
				// missing planning data returns null instead.
				foreach (var currentPart in GetAllPartsForInput(false)) {
					if (ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains (currentPart.PartType)) {
						outputList.Add (currentPart);
					}
				}

				if (outputList.Count == 0) {
					if (Debugger.IsAttached)
						Debugger.Break ();
				}
				
				return outputList;				
			}

			return null;
		}

		public override ToothPart GetSurgicalGuideTopForJaw (JawType jawType)
		{
			// Returns the first base part of the requested jaw, or null when none matches.
			foreach (var currentPart in GetAllPartsForInput(false)) {
				if (ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains (currentPart.PartType)
					&& currentPart.JawType == jawType) {
					return currentPart;
				}
			}

			return null;
		}

		protected override void Dispose (bool disposing)
		{
			// The finally block makes base disposal run even if CleanUp throws.
			try {
				CleanUp ();
			} finally {
				base.Dispose (disposing);
			}
		}
	}
}
