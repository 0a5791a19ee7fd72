/*
 * Picks the teeth whose design calls for a scaled-down thimble crown and sets how urgently this
 * processor should run. It directly modifies only the Preparation part. GetApplicableTeeth starts
 * from the base class's candidate teeth and keeps those with a shrink allowance above 1. The
 * priority is raised only when at least one kept tooth still lacks a pre-reduced preparation. The
 * other overrides declare the accepted reconstruction types and part types, and expose the
 * watchdog and the auto-accept flag to the host.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;

namespace DentalProcessors {
	public class ThimbleCrownSelectionProcessor : IProcessor, IProcessorWithWatchDog {

		public string PreReducedToothLibraryName;
		AsyncOperationWatchDog m_watchDog;

		/// <summary>
		/// Returned unchanged by GetAutoAcceptOnWizardClose; the constructor resets it to false.
		/// </summary>
		public bool AutoAccept = false;

		public ThimbleCrownSelectionProcessor() {
			// If any assignment throws, the finally block disposes the half-built instance before
			// the exception leaves the constructor.
			bool initSuccessful = false;
			try {
				this.ControlTypeName = "DentalProcessorControls.ThimbleCrownSelectionProcessorControl";
				this.ModifiesOnlyOnePart = true;

				PreReducedToothLibraryName = null;
				this.AutoAccept = false;

				this.AsyncSettings.ShowBusyControlWhileRunning = false;
				this.AsyncSettings.RenderCopiesForModifiedParts = false;
				this.AsyncSettings.EnableCancel = true;

				m_DongleModuleID = Dongle.LicenceCodes.ProstheticConstructionCAD;
				initSuccessful = true;
			}
			finally {
				if (!initSuccessful) {
					this.Dispose();
				}
			}
		}

		/// <summary>
		/// Each branch calls base.Dispose in a finally block, so base cleanup still runs if this
		/// class's own cleanup throws.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				try {
					this.DisposeManaged();
				}
				finally {
					base.Dispose(true);
				}
			}
			else {
				try {
					this.DisposeNonManaged();
				}
				finally {
					base.Dispose(false);
				}
			}
		}
		private void DisposeManaged() {
			this.DisposeNonManaged();
		}
		private void DisposeNonManaged() {
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType() {

			ReconstructionTypeCollection retVal = new ReconstructionTypeCollection( 
				ReconstructionType.DesignOutlineWithGum,
				ReconstructionType.DesignOutlineOnlyGum,
				ReconstructionType.DesignOutlineWithoutGum,
				ReconstructionType.DesignOutlineOnlyPreparationWithReconstructedGum,
				ReconstructionType.DesignOutlinePreparationWithReconstructedSpongiosa,
				ReconstructionType.ImplantPlanning,
				ReconstructionType.VDesignOutlineWithGum,
				ReconstructionType.VDesignOutlineWithoutGum,
				ReconstructionType.VDesignPreparationWithReconstructedGum,
				ReconstructionType.VDesignPreparationWithReconstructedSpongiosa,
				ReconstructionType.SurgicalGuide);

			// ToothLibrary reconstructions are accepted only while this application setting is on.
			if (Config.ApplicationSettings.ShrinkAllowForToothLibrarySetup) {
				retVal.Add(ReconstructionType.ToothLibrary);
			}

			// Keeps this instance reachable until the collection has been built.
			GC.KeepAlive(this);
			return retVal;
		}

		public override ToothPartTypeCollection GetInputParts() {
			ToothPartTypeCollection retVal = new ToothPartTypeCollection(ToothPartType.Bridge, ToothPartType.InternalPreparation, ToothPartType.Implant);
			GC.KeepAlive(this);
			return retVal;
		}

		public override ToothPartTypeCollection GetModifiedParts() {
			return new ToothPartTypeCollection(ToothPartType.Preparation);
		}

		/// <summary>
		/// Besides Preparation, the derived preparation variants are reported as changing as a side
		/// effect.
		/// </summary>
		public override ToothPartTypeCollection GetModifiedPartsIndirectly() {
			return new ToothPartTypeCollection(ToothPartType.Preparation,
				ToothPartType.PreparationWithoutCavity, ToothPartType.PreparationModel, ToothPartType.PreparationOriginal);
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority) {
			List<Tooth> baseRetVal = base.GetApplicableTeeth(tryTeeth, ref priority);
            // A null or empty base result is passed through unchanged, along with whatever
            // priority the base set.
            if (baseRetVal != null && baseRetVal.Count > 0) {
                bool found = false, needScale = false, pre_reducedNotFound = false;
                List<Tooth> retVal = new List<Tooth>();

                foreach (Tooth t in baseRetVal) {
                    double? shrink = t.GetConstructionParamIfSet(ConstructionParam.CAD_ToothShrinkAllow);
                    // A tooth counts only if it has a positive, non-NaN shrink allowance and no
                    // Bridge, Implant, Abutment or merged part. For example, a shrink of 0 or NaN
                    // skips the tooth entirely.
                    if (shrink != null && !double.IsNaN(shrink.Value) && shrink.Value > 0 && t[ToothPartType.Bridge] == null && t[ToothPartType.Implant] == null && t[ToothPartType.Abutment] == null && t.GetPartByType(ToothPartTypeCollection.MergedParts) == null) {
                        found = true;
						// A shrink of exactly 1.0 still sets found but adds nothing, so such a
						// tooth yields an empty list with priority 0.
						if (shrink.Value > 1) { //ignore designs that do not need scaling
							needScale = true;
							// The first non-null part is used, checked in the order Preparation,
							// PreparationModel, PreparationWithoutCavity.
							ToothPart prepTp = t[ToothPartType.Preparation];
                            if (prepTp == null)
                                prepTp = t[ToothPartType.PreparationModel];
                            if (prepTp == null)
                                prepTp = t[ToothPartType.PreparationWithoutCavity];
							// The tooth is flagged when no preparation part exists, when it has no
							// triangles, or when it is not known to be a pre-reduced thimble
							// crown; a null answer counts as not pre-reduced.
							if ((prepTp != null && !LoadToothmodelProcessor.IsPrereducedThimbleCrown(prepTp).GetValueOrDefault(false))
								|| (prepTp == null || prepTp.TriangleCount == 0)
							) {
                                pre_reducedNotFound = true;
                            }
                            retVal.Add(t);
                        }
                    }
                }

                if (found) {
                    if (retVal.Count == 0) {
                        priority = 0;
                        GC.KeepAlive(this);
                        return retVal;
                    }
                    // For example, a tooth with shrink 1.2 and a preparation that is not
                    // pre-reduced gives HighPriority. If every kept tooth is already pre-reduced,
                    // the priority is 0.
                    if (!needScale)
                        priority = 0;
                    else if (pre_reducedNotFound)
                        priority = HighPriority;
                    else
                        priority = 0;

                    return retVal;
                }
                else {
                    priority = 0; // do not start this one
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
            }
            GC.KeepAlive(this);
            return baseRetVal;
		}

		/// <summary>
		/// Gets or sets an instance of AsyncOperationWatchDog
		/// </summary>
		public virtual AsyncOperationWatchDog WatchDog {
			get { return m_watchDog; }
			set { m_watchDog = value; }
		}	
		public override System.Boolean? GetAutoAcceptOnWizardClose() {
            return this.AutoAccept;
		}
	}
}
