/*
 * Decides when the model design step may run on a scan with both upper and lower teeth, and which
 * parts it reads and writes: ModelUpper and ModelLower in, ModelDesigned out. GetApplicableTeeth
 * offers the teeth only after some model part shows use of an alignment processor, chosen by the
 * virtual GetProcessorUsedRequired. StudyModelDesignProcessor swaps the ortho alignment for the
 * study model alignment and inherits everything else. The constructor names the UI control type,
 * turns off jaw movement and sets the dongle module number.
 */
using System;
using System.Collections.Generic;

using DentalHelperLib;
using DentalHelperLib.DLL.Invokers;
using DentalHelperLib.Ortho;
using DentalData;

namespace DentalProcessors
{
	[ProcessorTypeMightNotExistInOlderVersions]
	public class OrthoModelDesignProcessor : IProcessor
	{
		private DrawOptions _drawMode;

		public OrthoModelDesignProcessor()
		{
			_drawMode = DrawOptions.normal;
			bool flag = false;
			try
			{
				this.ControlTypeName = "DentalProcessorControls.Ortho.OrthoModelDesignProcessorControl";
				this.JawMovementAllowed = false;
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
			// Every refusal returns a new empty list. The teeth pass only in ortho or study model
			// mode, with a non-empty base result, with both OrthoStudyModelAllowed and
			// StudyModelAllowed set, and with teeth present in both arches.
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (!DentalData.Config.ApplicationSettings.OrthoMode && !DentalData.Config.ApplicationSettings.StudyModelMode)
			{
				return new List<Tooth>();
			}
			if (applicableTeeth.Count <= 0)
			{
				return new List<Tooth>();
			}
			if (!DentalProcessorDLL.OrthoStudyModelAllowed || !DentalProcessorDLL.StudyModelAllowed)
			{
				return new List<Tooth>();
			}
			// The jaw is taken from the first tooth only.
			Jaw jaw = applicableTeeth[0].Jaw;
			if (jaw.UpperTeeth.Count <= 0 || jaw.LowerTeeth.Count <= 0)
			{
				return new List<Tooth>();
			}
			// The first ModelUpper or ModelLower part with a nonzero use count for the required
			// alignment processor type lets the teeth through; with no such part, or a null list,
			// the result is empty.
			List<ToothPart> toothParts = jaw.AllPartsOfType(this.GetInputParts());
			if (toothParts != null)
			{
				using (List<ToothPart>.Enumerator enumerator = toothParts.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						if (enumerator.Current.GetProcessorsUsedCount(this.GetProcessorUsedRequired()) > 0)
						{
							return applicableTeeth;
						}
					}
				}
			}
			return new List<Tooth>();
		}

		public DrawOptions DrawMode
		{
			get
			{
				return this._drawMode;
			}
			set
			{
				this._drawMode = value;
			}
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ModelUpper, ToothPartType.ModelLower);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ModelDesigned);
		}

		protected virtual Type GetProcessorUsedRequired()
		{
			return typeof(OrthoModelAlignmentProcessor);
		}
	}

	[ProcessorTypeMightNotExistInOlderVersions]
	public class StudyModelDesignProcessor : OrthoModelDesignProcessor
	{
		/// <summary>
		/// Makes study model design depend on StudyModelAlignmentProcessor having been used on the
		/// model parts.
		/// </summary>
		protected override Type GetProcessorUsedRequired()
		{
			return typeof(StudyModelAlignmentProcessor);
		}
	}
}
