/*
 * Configures a freeform editing processor for prosthetic bite templates that edits one part at a
 * time on a single thread, with jaw movement allowed. It reads the upper bite template shells and
 * the splitting cutting tool, but modifies only the shells. Teeth are offered only when the bite
 * template check passes, and then the base freeform selection decides. Each freeform slider is
 * mapped to a padding construction parameter.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;

using DentalBaseDotNet;
using DentalData;
using DentalConfig;

using static DentalData.Config;

using Point = System.Drawing.Point;
using Image = System.Drawing.Image;

using DentalHelperLib;


namespace DentalProcessors
{
	public class FreeformProstheticBiteTemplateProcessor : FreeformProcessor
	{
		public FreeformProstheticBiteTemplateProcessor() : base()
		{
			this.ControlTypeName = "DentalProcessorControls.FreeformProcessorControl";
			this.ModifiesOnlyOnePart = true;
			this.MultithreadAction = false;
			this.JawMovementAllowed = true;

			this.m_UndoRedoControlInformation = new UndoRedoControlInformation();

			this.m_DongleModuleID = (uint)9;
		}
		
		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// When DongleSelfCheck(false) returns true, every part is forbidden; otherwise only
			// the prosthetic split-deviceable parts are.
			if (DongleSelfCheck(false)) { return ToothPartTypeCollection.All; }

			return new ToothPartTypeCollection(ToothPartType.ProstheticSplitDeviceableParts);
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return new ReconstructionTypeCollection(ReconstructionType.ProstheticBiteTemplate);
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ProstheticUpperBiteTemplateShells, ToothPartType.ProstheticSplittingCuttingWorkObjectTool);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ProstheticUpperBiteTemplateShells);
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ProstheticUpperBiteTemplateShells);
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			// The same dongle check as GetForbiddenParts, so both gates agree and no teeth are
			// offered.
			if (DongleSelfCheck(false)) { return new List<Tooth>(); }

			var result = ProstheticBiteTemplateChecks.IsProstheticBiteTemplateAndAllowed(tryTeeth, true);

			// The check returns a nullable bool, and GetValueOrDefault treats null as false, so an
			// undecided result also yields no teeth.
			if (!result.GetValueOrDefault())
			{
				return new List<Tooth>();
			}

			return base.GetApplicableTeeth(tryTeeth, ref priority);
		}

		public override ConstructionParam GetConstructionParam(FreeformProcessor.SliderType type)
		{
			// Any slider type not listed falls back to PaddingThickness; for example, Size maps to
			// ProsthesisPaddingDiameter.
			switch (type)
			{
				case FreeformProcessor.SliderType.HoleBorderThickness:	return ConstructionParam.PaddingHoleBorderThickness;
				case FreeformProcessor.SliderType.Size:					return ConstructionParam.ProsthesisPaddingDiameter;
				default:
					return ConstructionParam.PaddingThickness;
			}
		}
	}
}
