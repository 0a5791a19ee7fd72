using System;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	public class MidasProcessor : IProcessor
	{
		public MidasProcessor()
		{
			bool flag = false;
			try
			{
				base.ControlTypeName = "DentalProcessorControls.MidasProcessorControl.MidasProcessorView";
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

		public override ToothPartTypeCollection GetModifiedParts()
		{
			ToothPartTypeCollection linq = new ToothPartTypeCollection(ToothPartType.CuspMesioBuccalCenterCenter, ToothPartType.CuspMesialBuccalLeftLeft);
			GC.KeepAlive(this);
			return linq;
		}
	}
}
