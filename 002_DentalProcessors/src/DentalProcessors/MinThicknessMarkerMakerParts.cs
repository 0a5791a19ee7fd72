using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public static partial class MinThicknessMarkerMaker
    {
        /// <summary>Makes the marker of each tooth of the parts (a part shared by a bridge's teeth counts for each of them).</summary>
        public static void PrepareMarkerForTeethWithMultiThreading(List<ToothPart> parts, ToothProcessorException exception, AsyncOperationWatchDog watchDog = null)
        {
            PrepareMarkerForTeethWithMultiThreading(parts.SelectMany(p => p.Teeth).Distinct().ToList(), exception, watchDog);
        }
    }
}
