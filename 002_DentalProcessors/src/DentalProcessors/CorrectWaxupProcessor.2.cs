using System;
using DentalData;
using DentalHelperLib;

// ReSharper disable once CheckNamespace
namespace DentalProcessors
{
	/// <summary>
	/// a processor which corrects the waxup situ
	/// </summary>
	public class CorrectWaxupProcessor : IProcessor
	{
		/// <summary>
		/// constructor for CorrectWaxupProcessor, e.g need to define the correct control here
		/// </summary>
		public CorrectWaxupProcessor()
		{
			// On a failure in setup the instance is disposed before the exception is passed on.
			try
			{
				ControlTypeName = "DentalProcessorControls.CorrectWaxupProcessorControl";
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
			return ToothPartType.WaxUp;
		}

		/// <summary>
		/// defines the modified parts of the processor
		/// </summary>
		/// <returns>tooth parts modified</returns>
		public override ToothPartTypeCollection GetModifiedParts()
		{
			return ToothPartType.WaxUp;
		}

		/// <summary>
		/// defines the forbidden parts of the processor
		/// </summary>
		/// <returns>tooth parts that must not exist</returns>
		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// A waxup cannot be corrected once a final crown, abutment or implant screw connection
			// exists on the tooth.
			var result = new ToothPartTypeCollection(ToothPartType.FinalCrown, ToothPartType.Abutment, ToothPartType.ConnectionImplantScrew);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// FinalizeAction corrects the position of each waxup that was transformed during Correct Waxup
		/// </summary>
		public override void FinalizeAction()
		{
			// Each waxup is moved by the jaw matrix, as in the tooth surface correction; a tooth
			// without a part to modify is skipped.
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
