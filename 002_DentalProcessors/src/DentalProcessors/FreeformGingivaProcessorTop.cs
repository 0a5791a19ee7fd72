using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	public partial class FreeformGingivaProcessor
	{
		/// <summary>Finishes a freeformed gingiva top: its temporary labels and deformation data go; a changed top is reported as modified.</summary>
		private void FinalizeActionOnGingivaTop(ToothPart gingivaTop)
		{
			gingivaTop.FreeformStaticFeatureLabels = gingivaTop.FreeformStaticFeatureLabels & ~(gingivaTop.FreeformStaticFeatureLabelsIgnoreThisBitmaskWhenSavingASceneFileForTemporaryLabels | TemporarySafetyFeatureLabel);
			gingivaTop.FreeformDestroyPassiveDeformationInformation(true);
			if (DoesPartRequireFreeformFinalizationUpdate(gingivaTop))
			{
				EnqueueToothPartMeshModifiedEvent(gingivaTop, null);
			}
		}

		/// <summary>Colours the top by its thickness over the bottom (distances from minThickness to maxThickness) in the texture channel; Error when either has no vertices.</summary>
		public static RetVal VisualizeGingivaThickness(ToothPart gingivaTop, ToothPart gingivaBottom, int textureChannel, double minThickness, double maxThickness)
		{
			double meanThickness = ViewerObject.VisualizeDistancesWithFalseColorsInTexture(gingivaTop, gingivaBottom, textureChannel, maxThickness, minThickness, 0.0, false);
			return double.IsNaN(meanThickness) ? RetVal.Error : RetVal.OK;
		}
	}
}
