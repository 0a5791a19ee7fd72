using System;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	public class MidasProcessor : IProcessor
	{
		public MidasProcessor()
		{
			bool constructed = false;
			try
			{
				base.ControlTypeName = "DentalProcessorControls.MidasProcessorControl.MidasProcessorView";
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

		public override ToothPartTypeCollection GetModifiedParts()
		{
			ToothPartTypeCollection linq = new ToothPartTypeCollection(ToothPartType.CuspMesioBuccalCenterCenter, ToothPartType.CuspMesialBuccalLeftLeft);
			GC.KeepAlive(this);
			return linq;
		}
	}
}
