/*
 * Sets up the step that extracts the surgical guide bottom. It declares the surgery template
 * bottom as its direct output and the template supports and jaw scan data as both its indirectly
 * modified parts and its inputs, and it fixes the extraction mode to boolean subtraction. Before
 * it runs, it checks that it works on one jaw only and releases any jaw ridge spline controller
 * held by the implant planning helper. Teeth whose jaw is planned as edentulous are refused.
 */
using System.Collections.Generic;
using System.Drawing.Design;
using DentalConfig;
using DentalData;
using DentalData.AlignData;
using DentalHelperLib;
using DentalHelperLib.ImplantPlanning;
using DentalProcessors.DesignErrors;
using DentalProcessors.EditorControls;

namespace DentalProcessors
{
	public class ExtractSurgicalGuideBottomProcessor : ExtractViewerObjectFromOtherViewerObjectProcessor
	{
		/// <summary>
		/// Inputs are defined as the indirectly modified set, so changing that method changes the
		/// inputs too.
		/// </summary>
		public override ToothPartTypeCollection GetInputParts()
		{
			//^p11540
			return GetModifiedPartsIndirectly();
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.SurgeryTemplateBottom);
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			return new ToothPartTypeCollection(ToothPartType.SurgeryTemplateSupports, ToothPartType.ScanDataOfJaw);
		}

		public ExtractSurgicalGuideBottomProcessor()
		{
			// If setup throws, the object is disposed before the exception is rethrown, so a
			// half-built processor does not keep its resources.
			try
			{
				ControlTypeName = "DentalProcessorControls.ExtractViewerObjectFromOtherViewerObjectProcessorControl";
				m_DongleModuleID = 34;
			}
			catch
			{
				Dispose(true);
				throw;
			}
		}

		/// <summary>
		/// The type (<see cref="DentalData.ToothPartType"/>) of the geometry which will be created or overwritten by this processor.
		/// </summary>
		/// <returns>The type (<see cref="DentalData.ToothPartType"/>) of the geometry which will be created or overwritten by this processor.</returns>
		public override ToothPartType GetOutputToothPartType()
		{
			return ToothPartType.SurgeryTemplateBottom;
		}

		//^p22126
		public override ExtractionModes GetSupportedExtractionModes()
		{
			return ExtractionModes.BooleanSubstract;
		}

		public override bool GetProcessorIsOptional()
		{
			return false;
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			return new ToothPartTypeCollection(ToothPartType.SurgeryTemplate, ToothPartType.Gingiva);
		}

		public override void PrepareAction()
		{
			// The base preparation runs first, then the single-jaw check uses this processor's
			// type name and jaw side.
			base.PrepareAction();
			ImplantPlanningHelper.SanityCheckIfProcessorIsRunningForOneJawOtherwiseExceptionWithAttachedDebugger(this.GetType().ToString(), this.ApplicapleTeethAreLowerOrUpper);

			if (ImplantPlanningHelper.ImplantJawRidgeSplineCurveController != null)
			{
				// The controller is read into a local, disposed and then cleared from the static
				// property, so no later reader gets the disposed instance.
				ImplantJawRidgeSplineCurveController tmp = ImplantPlanningHelper.ImplantJawRidgeSplineCurveController;
				tmp?.Dispose();
				ImplantPlanningHelper.ImplantJawRidgeSplineCurveController = null;
			}
		}

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			bool? result = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
			// A definite false from the base class is final; true or null goes on to the
			// edentulous check.
			if (result.HasValue && !result.Value)
			{
				return result;
			}

			// Teeth without a jaw or without planning data skip this check and keep the base
			// result, which may be null.
			if ((t.Jaw != null) && (t.Jaw.ImplantPlanningData != null) && (t.Jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.Edentulous))
			{
				return false;
			}

			return result;
		}

		public override bool IsAvailableInSurgicalGuideStandaloneMode => true;
	}
}
