/*
 * Decides whether the smile design session may start and what it may change. GetApplicableTeeth
 * runs a one-time module check, the enable setting, the single-group wizard rule and the jaw
 * checks in IsSmileDesignApplicable, then the base filter. It then lowers the priority through
 * several loops, and at the end returns the teeth only if a tooth on the chosen jaw has Palmer_8_1
 * terminology. The static helpers need no instance and work on a jaw or a list of teeth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	[ProcessorTypeMightNotExistInOlderVersions]
	[ProcessorIsCompatibleWithSmileDesignOpen]
	public class StartSmileDesignProcessor : IProcessor
	{
		public StartSmileDesignProcessor()
		{
			try
			{
				ControlTypeName = "DentalProcessorControls.StartSmileDesignProcessorControl";
				JawMovementAllowed = false;
				m_DongleModuleID = 35;
			}
			catch
			{
				Dispose(true);
				throw;
			}
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			#region DONGLE
			// A static state field on Module1 makes the module check run once: it is set to 1
			// during the check and to 2 only after it passes, so a failed check leaves 1 and every
			// later call forbids all parts.
			if (Module1.wxh == 0)
			{
			Module1.wxh = 1;
			if (!Module1.DongleActivatorCheckSyncT(35, 0))
			{
				Module1.anit();
				return ToothPartTypeCollection.All;
			}
			Module1.wxh = 2;
			}
			else if (Module1.wxh == 1)
			{
				return ToothPartTypeCollection.All;
			}
			#endregion
			return ToothPartTypeCollection.None;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return ToothPartTypeCollection.ScanDataOfJaw;
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return ReconstructionTypeCollection.SmileDesignCompatible;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			// Two part types are added to the tooth model set before it is joined with the scan
			// data types.
			ToothPartTypeCollection parts = ToothPartTypeCollection.ToothModelToothPartTypes;
			parts.Add(ToothPartType.RestorativeBaseOpposite);
			parts.Add(ToothPartType.CopiedRestoration);
			parts = parts.Join(ToothPartTypeCollection.ScanDataOfJaw);  //use "Join()" otherwise you will loose some TPs
			return parts;
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			return new ToothPartTypeCollection(ToothPartType.ToothNumbers);
		}

		public static bool IsSmileDesignApplicable(Jaw jaw)
		{
			// A null jaw or a jaw with no teeth is never applicable.
			if ((jaw != null) && (jaw.Teeth != null) && (jaw.Teeth.Count > 0))
			{
				// Unless photo-only use is allowed, the jaw needs at least one scan data part with
				// triangles; having an empty scan part is not enough.
				if (!Config.ApplicationSettings.SmileDesignEnabledAllowPhotoOnly)
				{
					if (!jaw.AllPartTypes.Contains(ToothPartType.ScanDataOfJaw))
					{
						return false;
					}
					// Do check for faulty model and not for model presence!
					bool passesTest = false;
					foreach (ToothPart part in jaw.AllPartsOfType(ToothPartType.ScanDataOfJaw))
					{
						if (part.TriangleCount > 0)
						{
							passesTest = true;
							break;
						}
					}
					if (!passesTest)
					{
						return false;
					}
				}
				// One tooth with number 0, a multidie tooth or a tooth with unknown jaw side
				// rejects the whole jaw.
				foreach (Tooth t in jaw.Teeth)
				{
					if (t.ToothNumber == 0)
					{
						return false;
					}
					if (t.IsMultidie)
					{
						return false;
					}
					bool? isUpper = t.IsUpper;
					if (isUpper == null)
					{
						return false;
					}

					// Prosthetic teeth need their own setting, and duplicate dentures need a
					// further one.
					if ((t.ReconstructionType == ReconstructionType.ProstheticTooth))
					{
						if (!Config.ApplicationSettings.SmileDesignEnabledForProstheticTooth)
						{
							return false;
						}
						if (!Config.ApplicationSettings.SmileDesignEnabledForDuplicateDentures
							&& (bool)ProstheticToothSet.UseDuplicateDentureToothWorkflow(t)
							)
						{
							return false;
						}
					}
				}
				return true;
			}
			return false;
		}

		public static bool ToothGroupingIsNotWizardCompatible(Jaw jaw)
		{
			if (jaw == null)
			{
				return false;
			}

			// The rule applies only when the single-group setting is on and neither preoperative
			// planning nor exo ortho mode is active.
			if (Config.ApplicationSettings.SmileDesignShowInWizardOnlyIfSingleGroup && !Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode && !Config.ApplicationSettings.ExoOrthoMode)
			{
				var implantedCompatibleTeeth = jaw.AllTeethOfTypes(ReconstructionTypeCollection.SmileDesignCompatible, false);
				var implantedProstheticTeeth = jaw.AllTeethOfTypes(ReconstructionTypeCollection.SmileDesignCompatible, true);
				if ((implantedCompatibleTeeth.Count == 0) && (implantedProstheticTeeth.Count == 0))
				{
					return false;
				}
				// The list from the call with true takes precedence whenever it is non-empty.
				if (implantedProstheticTeeth.Count > 0)
				{
					return ContainsMultipleToothGroups(implantedProstheticTeeth);
				}
				return ContainsMultipleToothGroups(implantedCompatibleTeeth);
			}

			return false;
		}

		public static bool ContainsMultipleToothGroups(List<Tooth> teeth)
		{
			// The list is copied so that sorting does not reorder the caller's list.
			List<Tooth> teethCopy = new List<Tooth>(teeth);
			if (teethCopy.Count <= 1)
			{
				return false;
			}
			ToothSorter.SortTeethAlongJaw(teethCopy);
			// After sorting along the jaw, any adjacent pair that are not neighbors means a gap.
			// For teeth A, B, D where B and D are not neighbors, the result is true; fewer than
			// two teeth give false.
			for (int i = 1; i < teethCopy.Count; i++)
			{
				Tooth lastTooth = teethCopy[i - 1];
				Tooth curTooth = teethCopy[i];
				if (!lastTooth.IsNeighbor(curTooth, true))
				{
					return true;
				}
			}
			return false;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			#region DONGLE
			if (Module1.wxg == 0)
			{
			Module1.wxg = 1;
			if (!Module1.DongleActivatorCheckSyncT(35, 0))
			{
				Module1.anit();
				return new List<Tooth>();
			}
			Module1.wxg = 2;
			}
			else if (Module1.wxg == 1)
			{
				// After a failed check the state stays 1, so later calls return an empty list
				// without checking again.
				return new List<Tooth>();
			}
			#endregion
			if (!Config.ApplicationSettings.SmileDesignEnabled)
			{
				return new List<Tooth>();
			}

			// An empty list is returned as is, before any jaw is read.
			if (tryTeeth.Count == 0)
			{
				return tryTeeth;
			}

			// Only the first tooth's jaw is checked, so the jaw checks stand for the whole list.
			Jaw lastCheckedJaw = tryTeeth[0].Jaw;
			if (ToothGroupingIsNotWizardCompatible(lastCheckedJaw))
			{
				return new List<Tooth>();
			}

			if (!IsSmileDesignApplicable(lastCheckedJaw))
			{
				return new List<Tooth>();
			}

			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

			// With this flag set, the implant abutment rule, the restorative copy checks and the
			// neighbor check below are skipped.
			bool isAppliedOnWaxups = Config.ApplicationSettings.PreoperativeRestorativeTreatmentAlwaysAllowStartSmileCreator
				&& (Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode || Config.ApplicationSettings.ExoOrthoMode);

			foreach (var applTooth in applicableTeeth)
			{
				if (priority == 0)
				{
					break;
				}

				if (!isAppliedOnWaxups && (applTooth.ReconstructionType == ReconstructionType.ImplantAbutment) && !Config.ApplicationSettings.SmileDesignAllowImplantPlanningTooth)
				{
					priority = 0;
				}

				// Any modifiable part already used by this processor clears the priority and ends
				// the loop.
				var modificationCount = applTooth.GetPartsOfTypes(GetModifiedParts()).Where(p => p.GetProcessorsUsedCount(GetType()) > 0).Count();
				if (modificationCount > 0)
				{
					priority = 0;
					break;
				}

				if (priority != 0)
				{
					if (!isAppliedOnWaxups)
					{
						foreach (ToothPart part1 in applTooth.GetPartsOfTypes(
							ToothPartTypeCollection.Adapted.Join(ToothPartTypeCollection.Pontics).Join(
							ToothPartTypeCollection.MergedParts).Join(ToothPartTypeCollection.AnatomicPartsWaxupsFirst)
						))
						{
							// Outside waxup mode, each adapted, pontic, merged or waxup part
							// clears the priority unless the setting is on, the part was not used
							// by this processor, and its type is one of the four listed.
							if (!Config.ApplicationSettings.SmileDesignShowInWizardAfterMultiToothSegmentationRestorativeCopies || part1.GetProcessorsUsed(GetType())
								|| ((part1.PartType != ToothPartType.AnatomicPartsWaxupsFirst) && (part1.PartType != ToothPartType.RestorativeToothModelsAdaptationAppliedFirst)
								&& (part1.PartType != ToothPartType.FullAnatomicContour) && (part1.PartType != ToothPartType.RestorativeFullAnatomicContour)))
							{
								priority = 0;
								break;
							}
							// The part must also record at least one copy from a segmented tooth;
							// a missing value counts as zero.
							Int32? numberOfCopies = part1.GetMeshData_Int("ToothModelCopiedFromSegmentedTooth");
							if ((numberOfCopies ?? 0) <= 0)
							{
								priority = 0;
								break;
							}
						}
						if ((applTooth.IsUpper == true) && (applTooth.ToothTermilogy == Tooth.ToothTerminology.Palmer_8_1) && applTooth.ContainsPartType(ToothPartType.Pontics))
						{
							priority = 0;
							break;
						}
					}
				}
			}

			// The flag is set when a Palmer_8_1 tooth has a distal or mesial neighbor of a
			// compatible reconstruction type; without one, and outside waxup mode, the priority is
			// cleared.
			bool applicableReconstructionTypeFound = false;
			foreach (Tooth curTooth in applicableTeeth)
			{
				if (curTooth.ToothTermilogy == Tooth.ToothTerminology.Palmer_8_1)
				{
					if (curTooth.DistalNeighbor != null)
					{
						if ((ReconstructionTypeCollection.SmileDesignCompatible).Contains(curTooth.DistalNeighbor.ReconstructionType))
						{
							applicableReconstructionTypeFound = true;
							continue;
						}
					}
					if (curTooth.MesialNeighbor != null)
					{
						if ((ReconstructionTypeCollection.SmileDesignCompatible).Contains(curTooth.MesialNeighbor.ReconstructionType))
						{
							applicableReconstructionTypeFound = true;
							continue;
						}
					}
				}
			}
			if (!applicableReconstructionTypeFound && !isAppliedOnWaxups)
			{
				priority = 0;
			}

			if ((priority > 0) && !Config.ApplicationSettings.SmileDesignShowInWizard)
			{
				priority = 0;
			}

			// The upper jaw is chosen if any tooth is upper, otherwise the lower jaw.
			bool anyTeethIsUpper = false;
			foreach (Tooth curTooth in applicableTeeth)
			{
				if ((bool)curTooth.IsUpper)
				{
					anyTeethIsUpper = true;
				}
			}
			foreach (Tooth curTooth in applicableTeeth)
			{
				// The whole list is returned if a tooth on the chosen jaw is Palmer_8_1; for
				// example, one upper tooth plus a Palmer_8_1 lower tooth gives an empty list.
				if ((bool)(anyTeethIsUpper ? curTooth.IsUpper : curTooth.IsLower))   //^its impossible to normally do a bite on 2 jaws...
				{
					if (curTooth.ToothTermilogy == Tooth.ToothTerminology.Palmer_8_1)
					{
						return applicableTeeth;
					}
				}
			}
			return new List<Tooth>();
		}
	}
}
