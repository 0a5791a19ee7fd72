/*
 * Veneer variant: it generates VirtualPreparationVeneer from dentin or enamel and allows only
 * veneer or labial shell teeth, so other teeth lose priority or are rejected under the
 * reconstruction type limit.
 */
using DentalBaseDotNet;
using System;
using System.Linq;
using DentalData;
using DentalConfig;

namespace DentalProcessors
{
    public class VirtualPreparationMarginForVeneerProcessor : VirtualPreparationMarginProcessor
	{
		public VirtualPreparationMarginForVeneerProcessor()
		{
			TargetPreparationType = ToothPartType.VirtualPreparationVeneer;
		}

		public override bool? AllowShowAutomaticallyInWizardOrWhenClickedOnBackgroundOrMultipleTeethForThisTooth(Tooth t)
		{
			if (!new ReconstructionTypeCollection(ReconstructionType.Veneer, ReconstructionType.LabialShell).Contains(t.ReconstructionType))
				return false;
			return true;
		}

        public override ToothPartTypeCollection GetInputParts()
		{
            ToothPartTypeCollection teethPartTypes = new ToothPartTypeCollection(
                DentalData.ToothPartType.Dentin, DentalData.ToothPartType.Enamel
                );

            return teethPartTypes;
		}
    }
}
