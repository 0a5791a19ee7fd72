/*
 * A modeling jaw that differs only by setting its jaw type to Upper.
 */
using DentalData;

namespace JawModeling
{
    public class UpperJaw : ModelingJaw
    {
        public UpperJaw()
        {
            m_JawType = JawType.Upper;
        }
    }
}
