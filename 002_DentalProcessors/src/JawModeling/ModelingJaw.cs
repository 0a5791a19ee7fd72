using DentalData;

namespace JawModeling
{
    /// <summary>
    /// One jaw of the jaw modelling (upper or lower); UpperJaw and LowerJaw fix its type.
    /// </summary>
    public partial class ModelingJaw
    {
        protected JawType m_JawType;

        public JawType JawType
        {
            get { return m_JawType; }
        }
    }
}
