/*
 * Lower-jaw ModelingJaw whose constructor only sets the jaw type to Lower.
 */
namespace JawModeling
{
	public class LowerJaw : ModelingJaw
	{
		public LowerJaw()
		{
			this.m_JawType = DentalData.JawType.Lower;
		}
	}
}
