/*
 * Flags tooth parts with an integer mesh-data marker when cloud crown generation applies, and logs
 * each marker it sets so undo can remove it. GetApplicableTeeth first checks the cloud settings,
 * then replaces the candidate list with the teeth CrownGeneration finds for the first tooth's jaw,
 * then applies the base filter. FinalizeActionForTooth puts the plain key on an existing modified
 * part, or a tooth-number-suffixed key on the input part. Each new marker is logged before it is
 * written; UndoAction runs the base undo and then clears the logged markers.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using DentalServices;

namespace DentalProcessors
{
	public class CloudBackendCrownGenerationProcessor : IProcessor
	{
		/// <summary>
		/// Undo log entries hold the tooth number, whether the key carries the tooth-number suffix
		/// (input part), and a weak reference to the flagged part. The list is null until the first
		/// entry and is reset to null after undo or dispose.
		/// </summary>
		private List<Tuple<int, bool, WeakReferenceT<ToothPart>>> UndoActionCloudCrownGenerationSkipCrownGenerationProcessor;

		public CloudBackendCrownGenerationProcessor()
		{
			base.ControlTypeName = "DentalProcessorControls.CloudBackendCrownGenerationProcessorControl";
			base.JawMovementAllowed = false;
			m_DongleModuleID = 0;
			base.MultithreadAction = true;
		}

		private void ReleaseUndoActionData()
		{
			UndoActionCloudCrownGenerationSkipCrownGenerationProcessor = null;
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			return ToothPartTypeCollection.None;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection((ToothPartTypeCollection)(ToothPartType)9, (ToothPartTypeCollection)(ToothPartType)10);
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection();
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection((ToothPartTypeCollection)(ToothPartType)11, (ToothPartTypeCollection)(ToothPartType)14, (ToothPartTypeCollection)(ToothPartType)323);
		}

		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			ConstructionParam[] parameters = new ConstructionParam[6]
			{
				(ConstructionParam)568,
				(ConstructionParam)564,
				(ConstructionParam)599,
				(ConstructionParam)566,
				(ConstructionParam)567,
				(ConstructionParam)565
			};
			return new ConstructionParamCollection(parameters);
		}

		public override bool? UseHighPriorityIfNoModifiedPartIsNotPresent(Tooth t)
		{
			return false;
		}

		public override void FinalizeActionForTooth(Tooth t)
		{
			// Null when the tooth has none of the modified part types; the marker then goes on the
			// input part instead.
			ToothPart modifiedPart = t.GetPartByType(GetModifiedParts());
			int toothPriority = 0;
			// A null answer from IsApplicableTooth counts as applicable, but a marker is only set
			// when the priority comes back positive.
			bool? applicable = IsApplicableTooth(t, base.Teeth, ref toothPriority);
			if ((applicable ?? true) && toothPriority > 0)
			{
				if (modifiedPart != null)
				{
					// A modified part already exists, so the plain key goes on it.
					SetCloudCrownGenerationSkipCrownGenerationProcessor(modifiedPart, t, false);
				}
				else
				{
					ToothPart inputPart = GetPartForInput(t);
					if (inputPart != null)
					{
						SetCloudCrownGenerationSkipCrownGenerationProcessor(inputPart, t, true);
					}
				}
			}
			// This runs whatever the applicability result, so an existing modified part is stamped
			// with this processor even when no marker was set.
			if (modifiedPart != null)
			{
				modifiedPart.SetProcessorsUsed(GetType());
			}
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			// Any of the three cloud settings failing yields an empty collection, so no
			// reconstruction type qualifies.
			if (!IsCrownGenAllowedAndPossible())
			{
				return new ReconstructionTypeCollection();
			}
			return CrownGeneration.ReconstructionTypesSupported;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if (tryTeeth == null || tryTeeth.Count == 0)
			{
				return new List<Tooth>();
			}
			// Only this forbidden branch forces priority to 0; the other early returns leave the
			// caller's priority unchanged.
			if (ApplicationSettings.CloudBackendCrownGenerationProcessorForbidden || (ApplicationSettings.CloudBackendCrownGenerationProcessorForbiddenInWizard && (base.CalculateApplicableTeethForWizard ?? false)))
			{
				priority = 0;
				return new List<Tooth>();
			}
			if (!IsCrownGenAllowedAndPossible())
			{
				return new List<Tooth>();
			}
			// Only the first tooth's jaw is used; the candidate list is replaced by whatever
			// CrownGeneration finds for the whole jaw before the base filter runs.
			List<Tooth> suitableTeeth = CrownGeneration.CheckIfWholeCaseIsSuitableAndFindApplicableTeeth(tryTeeth[0].Jaw);
			if (suitableTeeth == null || suitableTeeth.Count == 0)
			{
				return new List<Tooth>();
			}
			return base.GetApplicableTeeth(suitableTeeth, ref priority);
		}

		public static bool IsCrownGenAllowedAndPossible()
		{
			return ApplicationSettings.CloudBackendEnabled && !ApplicationSettings.CloudBackendForbidden && ApplicationSettings.CloudBackendCrownGenerationAllowed;
		}

		public override void UndoAction()
		{
			// The base undo runs first, and the markers this processor added are cleared
			// afterwards.
			base.UndoAction();
			UndoActionCloudRestoreCrownGenerationSkipCrownGenerationProcessor();
		}

		public virtual void UndoActionCloudRestoreCrownGenerationSkipCrownGenerationProcessor()
		{
			// The key is rebuilt from the entry, for example tooth 14 as an input part gives
			// "CloudCrownGenerationSkipCrownGenerationProcessor_14"; parts that were collected or
			// disposed are skipped.
			List<Tuple<int, bool, WeakReferenceT<ToothPart>>> undoEntries = UndoActionCloudCrownGenerationSkipCrownGenerationProcessor;
			if (undoEntries != null)
			{
				foreach (Tuple<int, bool, WeakReferenceT<ToothPart>> entry in undoEntries)
				{
					WeakReferenceT<ToothPart> partReference = entry.Item3;
					if (partReference == null)
					{
						continue;
					}
					ToothPart part = partReference.Target;
					if (part == null || part.IsDisposedViewerObject)
					{
						continue;
					}
					if (!entry.Item2)
					{
						part.ClearMeshData("CloudCrownGenerationSkipCrownGenerationProcessor");
					}
					else
					{
						part.ClearMeshData("CloudCrownGenerationSkipCrownGenerationProcessor_" + entry.Item1);
					}
				}
			}
			// The log is dropped even if every entry was skipped, so a second undo clears nothing.
			UndoActionCloudCrownGenerationSkipCrownGenerationProcessor = null;
		}

		public virtual void UndoActionCloudStoreCrownGenerationSkipCrownGenerationProcessor(ToothPart tp, Tooth t, bool isInputPart)
		{
			if (tp == null || t == null)
			{
				return;
			}
			if (UndoActionCloudCrownGenerationSkipCrownGenerationProcessor == null)
			{
				UndoActionCloudCrownGenerationSkipCrownGenerationProcessor = new List<Tuple<int, bool, WeakReferenceT<ToothPart>>>();
			}
			foreach (Tuple<int, bool, WeakReferenceT<ToothPart>> entry in UndoActionCloudCrownGenerationSkipCrownGenerationProcessor)
			{
				WeakReferenceT<ToothPart> partReference = entry.Item3;
				if (partReference == null)
				{
					continue;
				}
				ToothPart part = partReference.Target;
				if (part == null || part.IsDisposedViewerObject)
				{
					continue;
				}
				// An entry for the same part, kind and tooth number is not added twice; dead
				// entries are skipped but not pruned.
				if (ReferenceEquals(part, tp) && isInputPart == entry.Item2 && entry.Item1 == t.ToothNumber)
				{
					return;
				}
			}
			UndoActionCloudCrownGenerationSkipCrownGenerationProcessor.Add(new Tuple<int, bool, WeakReferenceT<ToothPart>>(t.ToothNumber, isInputPart, new WeakReferenceT<ToothPart>(tp)));
		}

		public virtual void SetCloudCrownGenerationSkipCrownGenerationProcessor(ToothPart tp, Tooth t, bool isInputPart)
		{
			if (tp == null || t == null)
			{
				return;
			}
			// The suffix lets one input part shared by several teeth carry a separate marker per
			// tooth, for example "..._21" for tooth 21.
			string meshDataName = "CloudCrownGenerationSkipCrownGenerationProcessor";
			if (isInputPart)
			{
				meshDataName += "_" + t.ToothNumber;
			}
			// A missing value reads as -1. A marker that is already positive returns early without
			// logging, so undo never clears a marker this processor did not set.
			if ((tp.GetMeshData_Int(meshDataName) ?? -1) > 0)
			{
				return;
			}
			// Logged before the value is written.
			UndoActionCloudStoreCrownGenerationSkipCrownGenerationProcessor(tp, t, isInputPart);
			tp.SetMeshData_Int(meshDataName, 1);
		}

		protected override void Dispose(bool disposing)
		{
			// The finally block makes the base disposal run even if releasing the undo log throws.
			try
			{
				ReleaseUndoActionData();
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
	}
}
