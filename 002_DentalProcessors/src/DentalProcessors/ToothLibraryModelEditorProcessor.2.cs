/*
 * Edits the InternalPreparation part of teeth in a ToothLibrary reconstruction and reports Bridge
 * and Implant as indirectly modified. Teeth holding a Bridge or Implant are forbidden.
 * GetApplicableTeeth keeps the base candidates only when the first tooth's jaw project directory
 * lies under the configured library directory; otherwise it returns an empty list.
 * IsApplicableTooth always runs the base check, but forces ToothLibrary teeth to true with
 * priority 0.
 */
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
namespace DentalProcessors {
	public class ToothLibraryModelEditorProcessor : ProstheticToothModelEditor {
		public ToothLibraryModelEditorProcessor() {
			bool initSuccessful = false;
			try {
				this.ControlTypeName = "DentalProcessorControls.ToothLibraryModelEditorProcessorControl";
				// Turns off multithreaded execution of the action and jaw movement while this
				// editor is active.
				this.MultithreadAction = false;
				this.JawMovementAllowed = false;
				m_DongleModuleID = 0;
				initSuccessful = true;
			}
			finally {
				if (!initSuccessful) {
					this.Dispose();
				}
			}
		}

		public override ToothPartTypeCollection GetForbiddenParts() {
			ToothPartTypeCollection retVal = new ToothPartTypeCollection(ToothPartType.Bridge, ToothPartType.Implant);
			GC.KeepAlive(this);
			return retVal;
		}

		public override ToothPartTypeCollection GetInputParts() {
			return new ToothPartTypeCollection(ToothPartType.InternalPreparation);
		}

		public override ToothPartTypeCollection GetModifiedParts() {
			return new ToothPartTypeCollection(ToothPartType.InternalPreparation);
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly() {
			ToothPartTypeCollection retVal = new ToothPartTypeCollection(ToothPartType.InternalPreparation,
				ToothPartType.Bridge, ToothPartType.Implant);
			GC.KeepAlive(this);
			return retVal;
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType() {
			return new ReconstructionTypeCollection(ReconstructionType.ToothLibrary);
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority) {
			List<Tooth> baseRetVal = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (baseRetVal != null && baseRetVal.Count > 0) {
				// Only the first candidate's jaw is checked, and the result applies to the whole
				// list. A null or empty ProjectDir rejects every tooth.
				if (!String.IsNullOrEmpty(baseRetVal[0].Jaw.ProjectDir)) {
					// Both strings are lower-cased, so the prefix test ignores case; a project
					// directory that differs from LibDir only in letter case still matches.
					string projDir = baseRetVal[0].Jaw.ProjectDir.ToLowerInvariant();
					string lookFor = Config.ApplicationSettings.LibDir.ToLowerInvariant();
					if (projDir.StartsWith(lookFor)) {
						return baseRetVal;
					}
				}
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			else {
				GC.KeepAlive(this);
				return baseRetVal;
			}
		}

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority) {
			// The base check runs first and may change toothPriority, even when its result is
			// overridden below.
			bool? baseRetVal = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
			if (t.ReconstructionType == ReconstructionType.ToothLibrary) {
				// For ToothLibrary teeth, the base answer is discarded: the tooth is accepted and
				// its priority is forced to 0.
				toothPriority = 0; // want it to start first
				return true;
			}

			GC.KeepAlive(this);
			return baseRetVal;
		}
	}
}
