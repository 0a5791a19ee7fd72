/*
 * Base processor for the wizard step where the user picks the next workflow. GetApplicableTeeth
 * returns any non-empty list unchanged and only varies the priority, from settings, modes or
 * existing merged parts. Around undo, it snapshots the jaw's user-triggered workflow flags and
 * ModelBuildingRequired in UndoActionStoreBackup, and UndoAction writes them back. UndoAction
 * restores the flags only once UndoActionStoreBackup has run.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Media3D;
using static DentalHelperLib.ReInfoActionFile;

namespace DentalProcessors
{
    public class SelectNextStepProcessor : IProcessor
	{
		/// <summary>
		/// Weak part references paired with types; this class only clears the list, in Dispose.
		/// </summary>
		public List<KeyValuePair<WeakReferenceT<ToothPart>, Type>> m_SupraStructureAllowedForTheseParts;
		/// <summary>
		/// Set true after the first backup with a jaw; from then on later backups leave the flag
		/// snapshot untouched, so the earliest values are the ones restored.
		/// </summary>
		private bool? m_UndoActionStoreBackupStoredLastFlags;
		/// <summary>
		/// Captured only while null and while the jaw has a value, and cleared again by
		/// ResetModelBuildingRequiredBeforeStart.
		/// </summary>
		private bool? m_ModelBuildingRequiredBeforeStart;
		private bool? m_ThimbleCrownWorkflowTriggeredByUserBeforeStart;
		private bool? m_OverdentureWorkflowTriggeredByUserBeforeStart;
		private bool? m_VirtualPreparationWorkflowTriggeredByUser;
		private bool? m_OrthoWorkflowTriggeredByUser;
		public NextStepOption? LastSelectedNextStepOption;

		public SelectNextStepProcessor()
		{
			ControlTypeName = "DentalProcessorControls.SelectNextStepProcessorControl";
			ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable = false;
		}



		public override ToothPartTypeCollection GetRequiredParts()
		{
			return base.GetRequiredParts();
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return base.GetInputParts();
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if (tryTeeth != null && tryTeeth.Count != 0)
			{
				if (ApplicationSettings.SelectNextStepAlwaysApplicable)
				{
					priority = HighPriority;
					return tryTeeth;
				}
				// The mode test reads only the first tooth's jaw for the smile-design-only
				// request.
				if (ApplicationSettings.SelectNextStepAlwaysApplicableInPreoperativeRestorativeTreatmentPlanningMode && (ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode || ApplicationSettings.ExoOrthoMode || tryTeeth[0].Jaw.SmileDesignOnlyModeRequested))
				{
					priority = HighPriority;
					return tryTeeth;
				}
				// The first tooth holding a merged or separately saved part returns high priority
				// at once.
				ToothPartTypeCollection toothPartTypesCombined = ToothPartTypeCollection.MergedPartsAndPartsThatAreSavedWithoutMerging;
				using (List<Tooth>.Enumerator enumerator = tryTeeth.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						global::DentalData.Tooth tooth = enumerator.Current;
						if (tooth.GetPartByType(toothPartTypesCombined) != null)
						{
							priority = HighPriority;
							return tryTeeth;
						}
					}
				}
				// With no such part the list is still returned, at priority 0.
				priority = 0;
				return tryTeeth;
			}
			return tryTeeth;
		}

		public override bool? GetAutoAcceptOnWizardClose()
		{
			// Never accepted automatically when the wizard closes.
			return false;
		}

		public override bool SetJawNeedSaveSceneFlagAfterAccept
		{
			get { return false; }
		}

		public override void UndoActionStoreBackup(bool overWriteExisting)
		{
			Jaw parentUnsafe = GetJaw();
			if (parentUnsafe != null)
			{
				// Example: if the jaw's ModelBuildingRequired is null at the first backup and true
				// at the second, the second backup captures true.
				if (!m_ModelBuildingRequiredBeforeStart.HasValue && parentUnsafe.ModelBuildingRequired.HasValue)
				{
					m_ModelBuildingRequiredBeforeStart = parentUnsafe.ModelBuildingRequired;
				}
				if (!m_UndoActionStoreBackupStoredLastFlags.GetValueOrDefault(false))
				{
					m_ThimbleCrownWorkflowTriggeredByUserBeforeStart = parentUnsafe.ThimbleCrownWorkflowTriggeredByUser;
					m_OverdentureWorkflowTriggeredByUserBeforeStart = parentUnsafe.OverdentureWorkflowTriggeredByUser;
					m_VirtualPreparationWorkflowTriggeredByUser = parentUnsafe.VirtualPreparationWorkflowTriggeredByUser;
					m_OrthoWorkflowTriggeredByUser = parentUnsafe.OrthoWorkflowTriggeredByUser;
				}
				m_UndoActionStoreBackupStoredLastFlags = true;
			}
			base.UndoActionStoreBackup(overWriteExisting);
		}

		public override void UndoAction()
		{
			Jaw parentUnsafe = GetJaw();
			// The flags are restored only if a snapshot was taken, but ModelBuildingRequired is
			// always written back by the reset below.
			if (parentUnsafe != null && m_UndoActionStoreBackupStoredLastFlags.GetValueOrDefault(false))
			{
				parentUnsafe.ThimbleCrownWorkflowTriggeredByUser = m_ThimbleCrownWorkflowTriggeredByUserBeforeStart;
				parentUnsafe.OverdentureWorkflowTriggeredByUser = m_OverdentureWorkflowTriggeredByUserBeforeStart;
				parentUnsafe.VirtualPreparationWorkflowTriggeredByUser = m_VirtualPreparationWorkflowTriggeredByUser;
				parentUnsafe.OrthoWorkflowTriggeredByUser = m_OrthoWorkflowTriggeredByUser;
			}
			ResetModelBuildingRequiredBeforeStart();
			base.UndoAction();
		}

		public bool? ModelBuildingRequiredBeforeStart
		{
			get { return m_ModelBuildingRequiredBeforeStart; }
		}

		public virtual void ResetModelBuildingRequiredBeforeStart()
		{
			Jaw parentUnsafe = GetJaw();
			if (parentUnsafe != null)
			{
				// The saved value is written even when null, so without a snapshot the jaw's flag
				// becomes null.
				parentUnsafe.ModelBuildingRequired = m_ModelBuildingRequiredBeforeStart;
			}
			// Clearing lets the next backup capture a fresh value.
			m_ModelBuildingRequiredBeforeStart = null;
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				// Releasing the list before the base disposal, which still runs in finally if
				// anything here throws.
				m_SupraStructureAllowedForTheseParts = null;
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

	}
}
