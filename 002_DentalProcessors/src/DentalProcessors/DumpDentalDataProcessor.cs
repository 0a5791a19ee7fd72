/*
 * Declares no parts of its own; it runs single-threaded, accepts tooth number zero, and is offered
 * in implant planning but not in surgical-guide standalone mode.
 */
using DentalHelperLib;

namespace DentalProcessors
{
	public class DumpDentalDataProcessor : IProcessor
	{
		public DumpDentalDataProcessor()
		{
			bool constructed = false;
			try
			{
				MultithreadAction = false;
				AllowZeroToothNumber = true;
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					base.Dispose(true);
				}
			}
		}

		public override bool IsAvailableInImplantPlanning => true;

		public override bool IsAvailableInSurgicalGuideStandaloneMode => false;
	}
}
