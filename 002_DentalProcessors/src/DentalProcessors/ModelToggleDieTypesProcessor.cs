using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	public class ModelToggleDieTypesProcessor : IProcessor
	{
		public ModelToggleDieTypesProcessor()
		{
			bool constructed = false;
			try
			{
				this.ControlTypeName = "DentalProcessorControls.ModelToggleDieTypesProcessorControl";
				this.m_DongleModuleID = 18;
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					this.Dispose(true);
				}
			}
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			ToothPartTypeCollection result = ToothPartTypeCollection.ScanDataOfJaw;
			GC.KeepAlive(this);
			return result;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			ToothPartTypeCollection result = ToothPartTypeCollection.All.Minus(ToothPartType.CROOTEX3);
			GC.KeepAlive(this);
			return result;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> result;
			if (tryTeeth != null && tryTeeth.Count != 0)
			{
				Jaw jaw = tryTeeth[0].Jaw;
				if (jaw == null)
				{
					GC.KeepAlive(this);
					result = new List<Tooth>();
				}
				else
				{
					ModelBuilderSettings modelBuilderSettings = jaw.ModelBuilderSettings;
					if (modelBuilderSettings != null && !Config.ApplicationSettings.StudyModelMode && !modelBuilderSettings.IsPlatedType && modelBuilderSettings.ModelType.DieStyle != ModelType.DieStyles.None && jaw.AllPartsOfTypes(ToothPartTypeCollection.ModelBuilderResults).Count <= 0)
					{
						bool? modelBuildingRequired;
						if ((modelBuildingRequired = jaw.ModelBuildingRequired) != null && modelBuildingRequired.GetValueOrDefault() && modelBuilderSettings.ModelType.Class == ModelType.ClassType.Full && Config.ApplicationSettings.ModelCreatorShowToggleDieTypesInWizard)
						{
							priority = HighPriority;
						}
						else
						{
							priority = 0;
						}
						if (Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode || Config.ApplicationSettings.ExoOrthoMode || Config.ApplicationSettings.OrthoMode)
						{
							priority = 0;
						}
						foreach (Tooth tooth in tryTeeth)
						{
							if (priority == 0)
							{
								break;
							}
							foreach (ToothPart toothPart in tooth.Parts)
							{
								if (toothPart.GetProcessorsUsedCount(base.GetType()) > 0)
								{
									priority = 0;
									break;
								}
							}
						}
						GC.KeepAlive(this);
						return tryTeeth;
					}
					GC.KeepAlive(this);
					result = new List<Tooth>();
				}
			}
			else
			{
				GC.KeepAlive(this);
				result = tryTeeth;
			}
			return result;
		}
	}
}
