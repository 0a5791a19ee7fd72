using System;
using System.Collections.Generic;
using DentalData;
using static DentalData.Config;

// ReSharper disable once CheckNamespace
namespace DentalProcessors
{
	/// <summary>
	/// builds the correct situation with respect to the opposing jaw
	/// </summary>
	public class CorrectSituProcessor : DentalHelperLib.IProcessor
	{
		/// <summary>
		/// constructor for CorrectSituProcessor, e.g need to define the correct control here
		/// </summary>
		public CorrectSituProcessor()
		{
			// If setting up the processor throws, it is disposed before the exception is passed
			// on, so a half-built instance holds nothing.
			try
			{
				ControlTypeName = "DentalProcessorControls.CorrectSituProcessorControl";
			}
			catch
			{
				Dispose(true);
				throw;
			}
		}

		/// <summary>
		/// defines the input parts of the processor
		/// </summary>
		/// <returns>Tooth Part - types the processor may alter</returns>
		public override ToothPartTypeCollection GetInputParts()
		{
			return ToothPartType.ToothSurface;
		}

		/// <summary>
		/// defines the modified parts of the processor
		/// </summary>
		/// <returns>tooth parts modified</returns>
		public override ToothPartTypeCollection GetModifiedParts()
		{
			return ToothPartType.ToothSurface;
		}

		/// <summary>
		/// filters if a tooth is applicable for processing
		/// </summary>
		/// <param name="t">tooth to try</param>
		/// <param name="tryTeeth">teeth to process</param>
		/// <param name="toothPriority">priority value to display behind GUI</param>
		/// <returns>true: tooth Applicable,false: tooth not Applicable ,null don't know if Tooth Applicable</returns>
		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			if (t != null)
			{
				var toothSurfaceParts = t.GetAllPartsByType(ToothPartType.ToothSurface);
				// Only a tooth with exactly one tooth surface is checked; with none or several the
				// priority is left as the caller passed it.
				if (toothSurfaceParts is { Count: 1 })
				{
					if (ApplicationSettings.ShowCorrectSituInWizardForProvisionalCrownSitus == false)
					{
						int? createdByProvisionalCrown = toothSurfaceParts[0].GetMeshData_Int("CreatedByProvisionalCrown");
						// A missing mesh value gives null, and null > 0 is false, so only a stored
						// positive flag hides the step.
						if (createdByProvisionalCrown > 0)
						{
							toothPriority = 0;
						}
					}
					if (ApplicationSettings.DentalProjectLoadToothModelsSuppressCorrectSitu)
					{
						int? isToothModel = toothSurfaceParts[0].GetMeshData_Int("ToothModelLoadedByDentalProjectFileReader");
						if (isToothModel > 0)
						{
							//priority 0 = hide in gui
							toothPriority = 0;
						}
					}
				}
			}
			GC.KeepAlive(this);
			// Returning null leaves the decision on applicability to the base logic; this method
			// only lowers the priority.
			return null;
		}

		/// <summary>
		/// defines the correct order of processor objects
		/// </summary>
		/// <param name="tryTeeth">teeth to process</param>
		/// <param name="priority">priority value to display behind GUI</param>
		/// <returns>a list of teeth to process</returns>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			var result = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (!ApplicationSettings.ShowCorrectSituInWizard)
			{
				// Priority 0 hides the step from the guided workflow, whatever the base call
				// chose; the teeth it returned are still kept.
				priority = 0; //no GUI please ( not used in Wizard)
			}
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// FinalizeAction corrects the position of each tooth surface that was transformed during Correct Situ
		/// </summary>
		public override void FinalizeAction()
		{
			// Only teeth that have a part to modify are moved; a null part is skipped without
			// error.
			foreach (var t in ApplicableTeeth)
			{
				var p = GetPartToModify(t);
				if (p != null)
				{
					p.ApplyTransformationToMeshUsingJawMatrix();
				}
			}
			GC.KeepAlive(this);
		}
	}
}
