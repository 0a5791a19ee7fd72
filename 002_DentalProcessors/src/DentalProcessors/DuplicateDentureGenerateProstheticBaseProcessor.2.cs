/*
 * Builds a prosthetic base from the input parts of teeth in the duplicate-denture workflow,
 * without user interaction. GetApplicableTeeth drops teeth without an input part and sets priority
 * to 0 when no tooth still needs a base. FinalizeAction calls CreateProstheticBase once for each
 * distinct, non-empty input part. DoNonInteractivePrepareAndFinalizeAction runs prepare, update
 * and finalize in that order.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
namespace DentalProcessors
{
	public partial class DuplicateDentureGenerateProstheticBaseProcessor : IProcessor, IProcessorNonInteractiveWithNonAsyncCode
	{
		private AsyncOperationWatchDog m_WatchDog;

		public virtual AsyncOperationWatchDog WatchDog
		{
			get
			{
				return m_WatchDog;
			}
			set
			{
				m_WatchDog = value;
			}
		}

		public DuplicateDentureGenerateProstheticBaseProcessor()
		{
			base.ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			// Both false and null leave this processor with no teeth.
			bool? flag = ProstheticToothSet.UseDuplicateDentureToothWorkflow(tryTeeth);
			if (flag != true)
			{
				return new List<Tooth>();
			}
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (applicableTeeth != null && applicableTeeth.Count != 0)
			{
				// The loop walks a copy, so removing teeth from the list does not disturb it.
				Tooth[] array = applicableTeeth.ToArray();
				foreach (Tooth tooth in array)
				{
					if ((object)GetPartForInput(tooth) == null)
					{
						applicableTeeth.Remove(tooth);
					}
				}
				if (applicableTeeth.Count != 0 && priority > 0)
				{
					// The priority is kept only if some tooth lacks part type 101 but has type 132
					// or 276. For example, if every tooth already has 101, the priority drops to
					// 0.
					bool noBasePending = true;
					foreach (Tooth item in applicableTeeth)
					{
						if (item[(ToothPartType)101] == null && (item[(ToothPartType)132] != null || item[(ToothPartType)276] != null))
						{
							noBasePending = false;
						}
					}
					if (noBasePending)
					{
						priority = 0;
					}
				}
			}
			return applicableTeeth;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection((ToothPartTypeCollection)(ToothPartType)320, (ToothPartTypeCollection)(ToothPartType)277);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection((ToothPartType)101);
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return new ReconstructionTypeCollection((ReconstructionType)48);
		}

		public override void PrepareAction()
		{
		}

		public override void FinalizeAction()
		{
			List<ToothPart> list = new List<ToothPart>();
			foreach (Tooth applicableTooth in ApplicableTeeth)
			{
				ToothPart partForInput = GetPartForInput(applicableTooth);
				// The list stops an input part shared by several teeth from being processed twice;
				// parts with no triangles are skipped.
				if (partForInput != null && partForInput.TriangleCount != 0 && !list.Contains(partForInput))
				{
					CreateProstheticBase(partForInput, this, WatchDog);
					list.Add(partForInput);
				}
			}
		}

		public virtual bool PrepareBeforeAsync()
		{
			return true;
		}

		public virtual bool FinalizeAfterAsync()
		{
			return true;
		}

		public virtual void DoNonInteractivePrepareAndFinalizeAction()
		{
			PrepareAction();
			UpdateAction();
			FinalizeAction();
		}
	}
}
