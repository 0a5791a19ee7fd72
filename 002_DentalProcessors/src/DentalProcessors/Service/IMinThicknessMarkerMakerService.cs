/*
 * Service that makes, fetches and applies minimum-thickness markers for teeth. Nullable options
 * choose temporary marker kinds. Two methods take a watchdog whose name says it may be null.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors.Service;

public interface IMinThicknessMarkerMakerService
{
    ToothPart MakeMarker(Tooth tooth, ToothProcessorException exception, ToothPartType? makeTemporaryAbutmentDesignMarkerForThisType, bool? makeTemporaryAbsoluteMinimumMarker, AsyncOperationWatchDog watchDog);

    void AssureThickness(ToothPart assureThicknessForThisPart, ToothPart markerPart, AsyncOperationWatchDog watchDogOrNull);

    ToothPart GetMarker(Tooth toothMaybeWithoutMarker, ToothProcessorException exception, AsyncOperationWatchDog watchDogOrNull);
}
