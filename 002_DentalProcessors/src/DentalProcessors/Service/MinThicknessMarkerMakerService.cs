/*
 * Wraps the static MinThicknessMarkerMaker methods in an instance that implements
 * IMinThicknessMarkerMakerService. Each method forwards its arguments unchanged, so callers such
 * as EndoCoreEditInterface can receive the service by injection. Because the methods are virtual,
 * subclasses can replace each operation.
 */
using System;
using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;
using Microsoft.Win32.SafeHandles;

namespace DentalProcessors.Service
{
    public class MinThicknessMarkerMakerService : IMinThicknessMarkerMakerService
    {
        #region IMinThicknessMarkerMakerService Members
        public virtual ToothPart MakeMarker(Tooth tooth, ToothProcessorException exception, ToothPartType? makeTemporaryAbutmentDesignMarkerForThisType, bool? makeTemporaryAbsoluteMinimumMarker, AsyncOperationWatchDog watchDog)
        {
            ToothPart t = DentalProcessors.MinThicknessMarkerMaker.MakeMarker(tooth, exception, makeTemporaryAbutmentDesignMarkerForThisType, makeTemporaryAbsoluteMinimumMarker, watchDog);
            GC.KeepAlive(this);
            return t;
        }
        public virtual void AssureThickness(ToothPart assureThicknessForThisPart, ToothPart markerPart, AsyncOperationWatchDog watchDogOrNull)
        {
            // The static call takes one more argument than this method, and it is always passed
            // null.
            DentalProcessors.MinThicknessMarkerMaker.AssureThickness(assureThicknessForThisPart, markerPart, watchDogOrNull, null);
        }

        public virtual ToothPart GetMarker(Tooth toothMaybeWithoutMarker, ToothProcessorException exception, AsyncOperationWatchDog watchDogOrNull)
        {
            ToothPart t = DentalProcessors.MinThicknessMarkerMaker.GetMarker(toothMaybeWithoutMarker, exception, watchDogOrNull);
            GC.KeepAlive(this);//"this" should not be collected ..dunno but is best practice
            return t;
        }
        #endregion

    }
}
