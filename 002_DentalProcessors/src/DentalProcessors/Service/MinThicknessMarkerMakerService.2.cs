/*
 * Instance wrapper over the static MinThicknessMarkerMaker, which the endo-core edit interface
 * receives through IMinThicknessMarkerMakerService. It covers making a marker, looking one up and
 * assuring thickness against one. Each virtual method passes its arguments unchanged to the static
 * method of the same name and returns that method's result.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalData.Conversion;
using DentalData.Model;
using DentalData.Model.MinimumThicknessMarker;
using DentalHelperLib;
using DentalHelperLib.Config;
using System;

namespace DentalProcessors.Service
{
	public class MinThicknessMarkerMakerService : IMinThicknessMarkerMakerService
	{
		public virtual ToothPart MakeMarker(Tooth tooth, ToothProcessorException exception, ToothPartType? makeTemporaryAbutmentDesignMarkerForThisType, bool? makeTemporaryAbsoluteMinimumMarker, AsyncOperationWatchDog watchDog)
		{
            ToothPart result = MinThicknessMarkerMaker.MakeMarker(tooth, exception, makeTemporaryAbutmentDesignMarkerForThisType, makeTemporaryAbsoluteMinimumMarker, watchDog);
			GC.KeepAlive(this);
			return result;
		}

		public virtual void AssureThickness(ToothPart assureThicknessForThisPart, ToothPart markerPart, AsyncOperationWatchDog watchDogOrNull)
		{
			MinThicknessMarkerMaker.AssureThickness(assureThicknessForThisPart, markerPart, watchDogOrNull);
		}

		/// <summary>
		/// The tooth may have no marker; the endo-core interface treats a null result as no marker
		/// and falls back to its bottom part.
		/// </summary>
		public virtual ToothPart GetMarker(Tooth toothMaybeWithoutMarker, ToothProcessorException exception, AsyncOperationWatchDog watchDogOrNull)
		{
            ToothPart result = MinThicknessMarkerMaker.GetMarker(toothMaybeWithoutMarker, exception, watchDogOrNull);
			GC.KeepAlive(this);
			return result;
		}
	}
}
