/*
 * Processor that accepts every offered tooth and does nothing when finalizing. Preparing an action
 * only resets the processor exception and stores an undo backup, and the constructor names the
 * control type used for its UI.
 */
using DentalData;
using DentalData.Model;
using DentalHelperLib;
using System.Collections.Generic;

namespace DentalProcessors
{
	public class ExportToothPartProcessor : IProcessor
	{
		public ExportToothPartProcessor()
		{
			bool flag = false;
			try
			{
				base.ControlTypeName = "DentalProcessorControls.ExportToothPartProcessorControl";
				flag = true;
			}
			finally
			{
				if (!flag)
				{
					base.Dispose(true);
				}
			}
		}

		public override void PrepareAction()
		{
			base.ProcessorExceptionReset();
			base.UndoActionStoreBackup(false);
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			return tryTeeth;
		}

		public override void FinalizeAction()
		{
		}
	}
}
