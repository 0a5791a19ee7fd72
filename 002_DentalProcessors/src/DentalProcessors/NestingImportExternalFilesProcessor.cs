using static DentalData.Config;
using DentalHelperLib;
using DentalConfig;
using DentalData;
using DentalNesting;
using DentalServices;

namespace DentalProcessors
{
	public class NestingImportExternalFilesProcessor : IProcessor
	{
		public NestingImportExternalFilesProcessor()
			: base()
		{
			// If setup throws, the base is disposed in finally so a half-built processor does not
			// hold resources.
			bool ok = false;
			try
			{
				base.ControlTypeName = null;
				base.ModifiesOnlyOnePart = true;

				this.AllowZeroToothNumber = true;     // it is permit to not have selected a tooth in LMS.

				// Module 3 is the dongle module checked for this processor.
				this.m_DongleModuleID = 3;

				base.JawMovementAllowed = false;      // no need to move the jaw. Also enables apply to all teeth when jaw moves are not allowed at all

				ok = true;
			}
			finally
			{
				if (!ok)
				{
					base.Dispose(true);
				}
			}
		}
	}
}
