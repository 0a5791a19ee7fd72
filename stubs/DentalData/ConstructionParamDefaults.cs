// Stand-in for the CAD host's table of construction parameter defaults (Config.DefaultParameters); not
// the host's code. It holds the defaults set into it; a parameter without one reads 0.
using System.Collections.Generic;

namespace DentalData
{
    public class ConstructionParamDefaults
    {
        private readonly Dictionary<ConstructionParam, double> m_Defaults = new Dictionary<ConstructionParam, double>();

        public double this[ConstructionParam param]
        {
            get
            {
                double value;
                return m_Defaults.TryGetValue(param, out value) ? value : 0.0;
            }
            set
            {
                m_Defaults[param] = value;
            }
        }
    }
}
