/*
 * Performs freeform editing restricted to the Face part. It adds hole filling and single-tooth
 * mode to the modified construction parameters of the base. It does no per-tooth finalization and
 * reports that no part needs a freeform finalization update, so FinalizeAction only does the base
 * work.
 */
using System.Collections.Generic;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	[DentalData.ProcessorTypeMightNotExistInOlderVersions]
	public class FaceModelProcessor : FreeformProcessor
	{
		public FaceModelProcessor()
		{
			bool constructed = false;
			try
			{
				m_DongleModuleID = 35;
				ControlTypeName = "DentalProcessorControls.FaceModelProcessorControl";
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					base.Dispose(true);
				}
			}
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.Face);
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return GetModifiedParts();
		}

		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			// The collection from the base is extended in place and returned.
			ConstructionParamCollection modifiedConstructionParameters = base.GetModifiedConstructionParameters();
			ConstructionParamCollection constructionParamCollection = new ConstructionParamCollection(ConstructionParam.FreeformHoleFillingEnabled);
			modifiedConstructionParameters.AddRange(constructionParamCollection);
			modifiedConstructionParameters.AddRange(new ConstructionParamCollection(ConstructionParam.FreeformSingleToothModeEnabled));
			return modifiedConstructionParameters;
		}

		public override void FinalizeActionForTooth(Tooth t)
		{
		}

		public override void FinalizeAction()
		{
			base.FinalizeAction();
		}

		public override bool DoesPartRequireFreeformFinalizationUpdate(ToothPart tp)
		{
			return false;
		}
	}
}
