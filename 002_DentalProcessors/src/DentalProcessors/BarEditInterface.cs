/*
 * The bar's edit interface as the bar pillars read it, which no file declared: the bar part with the
 * direction the bar is inserted in.
 */
using System;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    [Serializable]
    public class BarEditInterface : ToothPart
    {
        /// <summary>The direction the bar is inserted in; NaN until set.</summary>
        public Vec3 AxisInsertion { get; set; } = Vec3.NaN;
    }
}
