/*
 * Combines the top axes of both teeth into one unit direction for the connector.
 */
using System.Drawing.Imaging;
using System.Windows.Forms;

using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalHelper;
using DentalData;

namespace DentalProcessors
{
    public partial class ConnectorPart : ToothPart
    {
        /// <summary>
        /// A NaN, infinite or zero axis is replaced by the other tooth's axis before the two are
        /// summed and normalized. For example, if tooth 1 gives NaN, both become tooth 2's axis. If
        /// both are unusable, or the two axes are opposite so the sum is zero, (0, 0, 1) is
        /// returned.
        /// </summary>
        public Vec3 DetermineAxisTopFromTeeth()
        {
            Vec3 axisTop1 = this.DetermineAxisTopForTooth(m_tooth1);
            Vec3 axisTop2 = this.DetermineAxisTopForTooth(m_tooth2);

            if (axisTop1.isNaN_Or_Infinity || axisTop1.isZeroVector)
            {
                axisTop1 = axisTop2;
            }
            
            if (axisTop2.isNaN_Or_Infinity || axisTop2.isZeroVector)
            {
                axisTop2 = axisTop1;
            }

            Vec3 sum = axisTop1 + axisTop2;

            Vec3 normalized = sum.GetNormalized();
            if (!normalized.isNaN_Or_Infinity && !normalized.isZeroVector)
            {
                return normalized;
            }

            Vec3 fallback = new Vec3(0, 0, 1);
            return fallback;
        }
    }
}
