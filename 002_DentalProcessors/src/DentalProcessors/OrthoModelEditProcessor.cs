using System.Collections.Generic;
using DentalHelperLib;
using DentalHelperLib.Dialogs;
using DentalHelperLib.Ortho;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	/// <summary>
	/// Places text labels on the designed model; shown only in study model mode.
	/// </summary>
	[ProcessorTypeMightNotExistInOlderVersions]
	public class OrthoTextAttachmentProcessor : ModelAttachmentProcessor
	{
		public OrthoTextAttachmentProcessor()
		{
			bool flag = false;
			try
			{
				this.m_DongleModuleID = 31;
				flag = true;
			}
			finally
			{
				if (!flag)
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// Which teeth this processor is applicable on. 
		/// <param name="tryTeeth">The teeth that need to be checked, if null then scene teeth to be checked.</param>
		/// <param name="priority">The priority of this processor in this situation, lower values indicate higher priority.</param>
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			// Unlike model design, either licence flag is enough here, and ortho mode alone does
			// not enable it.
			if (DentalData.Config.ApplicationSettings.StudyModelMode && applicableTeeth.Count > 0 && (DentalProcessorDLL.OrthoStudyModelAllowed || DentalProcessorDLL.StudyModelAllowed))
			{
				return applicableTeeth;
			}
			return new List<Tooth>();
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ModelDesigned);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ModelDesigned);
		}


		/// <summary>
		/// Called after the action on one tooth has been completed,
		/// only a single part is passed as a parameter here.
		/// </summary>
		protected override void PostProcessBase(ToothPart part)
		{
			// Deformation data is recalculated only for the designed model, since a label changes
			// its mesh; null or other parts are ignored.
			if (part != null && part.PartType == ToothPartType.ModelDesigned)
			{
				OrthoModelEditInterface.RecalculateDeformationData(part);
			}
		}
	}

	[ProcessorTypeMightNotExistInOlderVersions]
	public class StudyModelTextAttachmentProcessor : OrthoTextAttachmentProcessor
	{
	}
}
