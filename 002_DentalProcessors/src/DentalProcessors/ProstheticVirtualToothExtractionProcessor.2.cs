/*
 * Limits virtual tooth extraction to prosthetic reconstructions and picks one tooth to drive the
 * wizard. After FinalizeAction remembers the tooth it ran on, GetApplicableTeeth returns just that
 * tooth for as long as the base class still accepts it. Otherwise it collects prosthetic teeth and
 * looks for one in the pontic-base wizard step that was not created by copy and paste; a match
 * raises the priority. The input parts are also the only visible parts, and the processor is
 * withheld from implant planning and surgical guide standalone mode.
 */
using System;
using DentalHelperLib;
using DentalData;
using DentalBaseDotNet;
using System.Collections.Generic;

namespace DentalProcessors
{
	public class ProstheticVirtualToothExtractionProcessor : VirtualToothExtractionProcessor
	{
		/// <summary>
		/// Set by FinalizeAction and never cleared here. Once it is true and a tooth is remembered,
		/// that tooth overrides the normal selection.
		/// </summary>
		private bool _forceApplicableBecauseReattached;
		/// <summary>
		/// Set only when exactly one tooth was applicable at the end of a run.
		/// </summary>
		private Tooth _wasActiveWithThisTooth;

		public ProstheticVirtualToothExtractionProcessor()
		{
			_forceApplicableBecauseReattached = false;
			_wasActiveWithThisTooth = null;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> result = new List<Tooth>();

			List<Tooth> baseApplicable = base.GetApplicableTeeth(tryTeeth, ref priority);
			// Example: after a run on one tooth, if the base result still contains that tooth, the
			// result is only that tooth, and priority stays as the base left it.
			if (_wasActiveWithThisTooth != null && _forceApplicableBecauseReattached && baseApplicable.Contains(_wasActiveWithThisTooth))
			{
				result.Add(_wasActiveWithThisTooth);
				GC.KeepAlive(this);
				return result;
			}

			// The filter runs over tryTeeth, not baseApplicable, so the base result only matters
			// for the remembered-tooth shortcut above.
			foreach (Tooth tooth in tryTeeth)
			{
				if (tooth.ReconstructionType == ReconstructionType.Prosthetic)
				{
					result.Add(tooth);
				}
				// For all other tooth types this processor is not applicable and should not be displayed.
			}

			Tooth applicableTooth = null;
			foreach (Tooth candidate in result)
			{
				VirtualExtractionInWizardMode virtualExtractionStep = candidate.GetConstructionParamAsEnum(
					ConstructionParam.TempMemVirtualExtractionInWizardMode,
					VirtualExtractionInWizardMode.NotInWizardMode);

				// The first tooth in the pontic-base step qualifies if it has no part of the
				// modified types, or if its CreatedByCopyAndPaste value is missing, zero or
				// negative. A value of 1 disqualifies it and the search moves on.
				if (virtualExtractionStep == VirtualExtractionInWizardMode.PonticBase)
				{
					ToothPart part = candidate.GetPartByType(GetModifiedParts());

					if (part == null)
					{
						applicableTooth = candidate;
						break;
					}

					int? pasted = part.GetMeshData_Int("CreatedByCopyAndPaste");

					if ((pasted ?? 0) <= 0)
					{
						applicableTooth = candidate;
						break;
					}
				}
			}

			// A match sets HighPriority, and in wizard mode the list shrinks to that one tooth.
			// Without a match priority is 0, but every prosthetic tooth is still returned.
			if (applicableTooth != null)
			{
				priority = HighPriority;
				if (CalculateApplicableTeethForWizard ?? false)
				{
					result.Clear();
					result.Add(applicableTooth);
				}
			}
			else
			{
				priority = 0;
			}

			GC.KeepAlive(this);
			return result;
		}

		public override void FinalizeAction()
		{
			base.FinalizeAction();

			// The flag is set even when no tooth was remembered. While _wasActiveWithThisTooth is
			// null, GetApplicableTeeth ignores the flag.
			if (ApplicableTeeth.Count == 1)
				_wasActiveWithThisTooth = ApplicableTeeth[0];
			_forceApplicableBecauseReattached = true;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			ToothPartTypeCollection parts = new ToothPartTypeCollection(
				ToothPartType.OriginalVerticalPrep,
				ToothPartType.Model,
				ToothPartType.MergedParts,
				ToothPartType.RestorationOriginal,
				ToothPartType.PonticIn_ModelSpace);
			parts.AddRange(ToothPartTypeCollection.MeshesExtractedFromDicomData);
			GC.KeepAlive(this);
			return parts;
		}

		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			// Every reconstruction type except Prosthetic is forbidden.
			ReconstructionTypeCollection result = ReconstructionTypeCollection.All.Minus(ReconstructionType.Prosthetic);
			GC.KeepAlive(this);
			return result;
		}

		public override ToothPartTypeCollection GetSourceInputParts()
		{
			// Adds the model, prep, pontic and DICOM-derived meshes to the jaw scan data.
			// GetInputParts returns the same collection.
			ToothPartTypeCollection parts = ToothPartTypeCollection.ScanDataOfJaw;
			parts.Add(ToothPartType.Model);
			parts.Add(ToothPartType.OriginalVerticalPrep);
			parts.Add(ToothPartType.PonticIn_ModelSpace);
			parts.AddRange(ToothPartTypeCollection.MeshesExtractedFromDicomData);
			GC.KeepAlive(this);
			return parts;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return GetSourceInputParts();
		}

		public override ToothPartTypeCollection DefaultInvisibleToothParts
		{
			get
			{
				// Every part that is not an input starts hidden, so only the parts from
				// GetSourceInputParts are shown by default.
				ToothPartTypeCollection allParts = ToothPartTypeCollection.All;
				ToothPartTypeCollection defaultVisibleParts = GetInputParts();
				ToothPartTypeCollection result = allParts.Minus(defaultVisibleParts);
				GC.KeepAlive(this);
				return result;
			}
		}

		public override bool IsAvailableInImplantPlanning
		{
			get
			{
				return false;
			}
		}

		public override bool IsAvailableInSurgicalGuideStandaloneMode
		{
			get
			{
				return false;
			}
		}
	}
}
