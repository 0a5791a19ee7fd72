using System;
using System.Collections.Generic;
using DentalData;

namespace DentalProcessors.ModelSegmentationCutControllerHelper
{
	internal class ToothNumberComparer : IComparer<int>
	{
		public virtual int Compare(int a, int b)
		{
			int result = Tooth.TOOTH_NUMBER_TO_EXTENDED(a) - Tooth.TOOTH_NUMBER_TO_EXTENDED(b);
			GC.KeepAlive(this);
			return result;
		}
	}
}
