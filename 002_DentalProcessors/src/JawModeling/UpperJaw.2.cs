/*
 * Upper-jaw ModelingJaw whose constructor only sets the jaw type to Upper.
 */
namespace JawModeling
{
	public class UpperJaw : ModelingJaw
	{
		public UpperJaw()
		{
			this.m_JawType = DentalData.JawType.Upper;
		}
	}
}
