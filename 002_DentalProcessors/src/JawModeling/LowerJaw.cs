/*
 * A modeling jaw that differs only by setting its jaw type to Lower.
 */
using DentalData;

namespace JawModeling
{
    public class LowerJaw : ModelingJaw
    {
        public LowerJaw()
        {
            m_JawType = JawType.Lower;
        }
    }
}
