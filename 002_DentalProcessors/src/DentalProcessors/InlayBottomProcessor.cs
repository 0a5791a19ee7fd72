/*
 * Sets up an inlay-bottom step on top of the crown-bottom processor. It reuses the crown-bottom
 * control, reads the merged margin, writes the construction part and requires inlay
 * reconstructions. A tooth also needs a defined insertion axis to qualify. The non-interactive
 * path zeroes the anchor angle and any unset crown-border parameters before handing over to the
 * base implementation.
 */
namespace DentalProcessors
{
	using System.Runtime.CompilerServices;

	using DentalData;

    public class InlayBottomProcessor : CrownBottomProcessor
    {
        public InlayBottomProcessor() : base()
        {
			this.ControlTypeName = "DentalProcessorControls.CrownBottomProcessorControl";
            this.ModifiesOnlyOnePart = true;
			// The exact type check means only an InlayBottomProcessor itself takes the inlay
			// interactivity setting; subclasses keep whatever value they otherwise get.
			if(typeof(InlayBottomProcessor) == this.GetType())
			{
				this.InteractivityRequired = global::DentalData.Config.ApplicationSettings.InlayBottomRequiresInteractivity;
			}
            this.m_DongleModuleID = 10;
        }

        public override bool UseUniformAdditionalSpacing => true;

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
			// Uses the same module ID 10 as m_DongleModuleID; a failed check forbids every
			// reconstruction type.
			if(Module1.DongleActivatorCheckSyncT(10, 0) == false)
			{
				return global::DentalData.ReconstructionTypeCollection.All;
			}
			
			return null;
		}

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
			// The base list is extended, not replaced, so the crown-bottom parameters stay
			// reported alongside inter space and anchor distance.
			var cpc = base.GetModifiedConstructionParameters();
			var cpc2 = new ConstructionParamCollection(ConstructionParam.InterSpace, ConstructionParam.AnchorDistance);
			cpc.AddRange(cpc2);
			return cpc;
        }

        public override ToothPartTypeCollection GetInputParts() =>
	new ToothPartTypeCollection(ToothPartType.MarginMerged);

        public override ToothPartTypeCollection GetModifiedParts() =>
	new ToothPartTypeCollection(ToothPartType.Construction);

        public override ToothPartTypeCollection GetModifiedPartsIndirectly() => new ToothPartTypeCollection(new ToothPartType[]
				{ ToothPartType.ToothModelBasis, ToothPartType.Model, ToothPartType.Crown, ToothPartType.Cusps });

        public override ToothPartTypeCollection GetRequiredParts() =>
	(ToothPartTypeCollection)ToothPartType.MarginMerged;

        public override ToothPartTypeCollection GetForbiddenParts()
        {
			// Without dental CAD, all parts are forbidden; otherwise every merged part except
			// ConstructionMerged is forbidden.
			if(DentalProcessorDLL.DentalCADAllowed == false)
			{
				return global::DentalData.ToothPartTypeCollection.All;
			}
			
			ToothPartTypeCollection tpc = new ToothPartTypeCollection();
			
			tpc.AddRange(DentalData.ToothPartTypeCollection.MergedParts.Minus(ToothPartType.ConstructionMerged));
			return tpc;
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType() =>
	ReconstructionTypeCollection.Inlays;

        public override bool? IsApplicableTooth(Tooth t, System.Collections.Generic.List<Tooth> tryTeeth, ref int toothPriority)
        {
			// This check runs before the base checks, so a tooth without an insertion axis returns
			// false with toothPriority left untouched.
			if (t.AxisInsertionDefined == false)
			{
				return false;
			}
			
			return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
        }

		/// <summary>
		/// Performs the prepare and finalizing actions in a non-interactive way, if 
		/// possible. Otherwise, this method can do nothing.
		/// </summary>
		public override void DoNonInteractivePrepareAndFinalizeAction()
		{
			this.ProcessorExceptionReset();

			if(this.IsTemporaryProcessorSoDontStoreBackupsAtAll == false)
			{
				this.UndoActionStoreBackup(false);
			}
			
			// Forced to 0 for every applicable tooth, overriding any earlier value.
			this.SetCommonParameterForApplicableTeeth(ConstructionParam.AnchorAngle, 0);
			
			foreach (var tooth in this.ApplicableTeeth)
			{
                // Each border parameter is set only when unset, so existing values survive; for
                // sizes the minimum is lowered to 0 first so the value 0 is not below it.
                if (tooth.GetConstructionParamIfSet(this.CrownBorderVerticalSizeParam(), false) == null)
                {
					tooth.SetConstructionParamMinimum(this.CrownBorderVerticalSizeParam(), 0);
					tooth.SetConstructionParam(this.CrownBorderVerticalSizeParam(), 0);
				}

				if (tooth.GetConstructionParamIfSet(this.CrownBorderHorizontalSizeParam(), false) == null)
				{
					tooth.SetConstructionParamMinimum(this.CrownBorderHorizontalSizeParam(), 0);
					tooth.SetConstructionParam(this.CrownBorderHorizontalSizeParam(), 0);
				}

				if (tooth.GetConstructionParamIfSet(this.CrownBorderAngledSizeParam(), false) == null)
				{
					tooth.SetConstructionParamMinimum(this.CrownBorderAngledSizeParam(), 0);
					tooth.SetConstructionParam(this.CrownBorderAngledSizeParam(), 0);
				}

				if (tooth.GetConstructionParamIfSet(this.CrownBorderAngleParam(), false) == null)
				{
					tooth.SetConstructionParam(this.CrownBorderAngleParam(), 0);
				}
			}

			// The base runs last, so it sees the defaults set above.
			base.DoNonInteractivePrepareAndFinalizeAction();
		}
    }
}
