/*
 * Declares the public class SelectionWithBrushHelper, which has only an empty constructor.
 */
using DentalBaseDotNet;
using DentalData;
using DentalConfig;
using DentalHelperLib;
using DentalNesting;

namespace DentalProcessors
{
    public class SelectionWithBrushHelper
    {
        public SelectionWithBrushHelper()
        {
        }
    }
}
