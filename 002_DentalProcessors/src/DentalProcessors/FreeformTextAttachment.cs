/*
 * Text attachment variant that turns off the special model-bottom orientation handling.
 */
using System.Runtime.InteropServices;
using DentalData;

namespace DentalProcessors
{
	public class FreeformTextAttachment : TextAttachment
	{
		[return : MarshalAsAttribute(UnmanagedType.U1)]
		public override bool TreatModelBottomSpecial()
		{
			return false;
		}
	}
}
