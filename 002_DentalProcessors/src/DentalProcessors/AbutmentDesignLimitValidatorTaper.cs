/*
 * The abutment taper check of the design limit validation (AbutmentDesignLimitValidatorType
 * AbutmentAngulationTaper).
 */
using DentalData;

namespace DentalProcessors
{
	public partial class AbutmentDesignLimitValidator
	{
		/// <summary>
		/// The abutment's taper has no limit to be checked against: neither the implant library's
		/// configuration nor the tooth's construction parameters give one (no member of either is read
		/// for it anywhere), so there is no result, as for a tooth without a limit in the other checks.
		/// </summary>
		public static AbutmentDesignLimitValidatorResult ValidateAbutmentDesignLimitAbutmentTaperAngle(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull)
		{
			return null;
		}
	}
}
