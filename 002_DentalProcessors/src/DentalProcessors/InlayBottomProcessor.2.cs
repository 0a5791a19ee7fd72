/*
 * Sets up a processor that builds the bottom part of inlay restorations, reusing the crown bottom
 * processor. It declares which tooth parts it reads, requires, changes or forbids, and which
 * construction parameters it adds. Teeth without a defined insertion axis are rejected before the
 * base applicability check. Before the base non-interactive run, it turns off cut-surface
 * smoothing and sets the crown border sizes and angle to zero on each applicable tooth where they
 * are still unset.
 */
using System.Collections.Generic;

using DentalData;
using DentalConfig;
using DentalServices;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalNesting;


namespace DentalProcessors 
{
	public class InlayBottomProcessor : CrownBottomProcessor
	{
		public InlayBottomProcessor() 
		{
			// If any step throws, the finally block disposes the base part of this object before
			// the exception leaves the constructor.
			bool completed_successfully = false;
			try
			{
				this.ControlTypeName = "DentalProcessorControls.CrownBottomProcessorControl";
				this.ModifiesOnlyOnePart = true;
				// Only the exact type turns interactivity off; subclasses leave
				// InteractivityRequired as it is here.
				if (this.GetType() == typeof(InlayBottomProcessor))
					this.InteractivityRequired = false;

				// This is the same module number that GetForbiddenReconstructionType passes to its
				// check.
				m_DongleModuleID = 10;

				completed_successfully=true;
			}
			finally
			{
				if (!completed_successfully) 
					{
						base.Dispose(true);
					}
			}

		}

#region overrides
		public override bool UseUniformAdditionalSpacing=> true;
		 
		public override ReconstructionTypeCollection GetForbiddenReconstructionType() 
		{
			// If the check fails, every reconstruction type is forbidden; returning null forbids
			// none.
			if (!Module1.DongleActivatorCheckSyncT(10, 0))
				{
					return  ReconstructionTypeCollection.All;
				}

			return null;
		}		      

		public override ConstructionParamCollection GetModifiedConstructionParameters() 
		{
			ConstructionParamCollection col = base.GetModifiedConstructionParameters();
			ConstructionParamCollection extracol = new ConstructionParamCollection();
			// The two extra parameters are appended to the base list, so col is changed and
			// returned rather than copied.
			extracol.AddRange(new ConstructionParam[] { ConstructionParam.NoCutOnPreparationOnly, ConstructionParam.SlightlyIncreasePreparationToPreventChamferClipping });
			
			col.AddRange(extracol);

			return col;
		}

		public override ToothPartTypeCollection GetInputParts() 
		{
			return new ToothPartTypeCollection(ToothPartType.PreparationMesh);
		}

		public override ToothPartTypeCollection GetModifiedParts() 
		{
			return new ToothPartTypeCollection(ToothPartType.Bottom);
		}
		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			return new ToothPartTypeCollection(new ToothPartType[] { ToothPartType.Cap, ToothPartType.Pontic, ToothPartType.AnatomicalAdjustingElement, ToothPartType.CoarseElement } );
		}

		public override ToothPartTypeCollection GetRequiredParts() 
		{
			return new ToothPartTypeCollection(ToothPartType.PreparationMesh);
		}
		public override ToothPartTypeCollection GetForbiddenParts() 
		{
			// If this flag is off, every part is forbidden; otherwise all merged parts are
			// forbidden except VerificationModel.
			if (!DentalProcessorDLL.DentalCADAllowed )  
			{
					return  ToothPartTypeCollection.All;
			}

			ToothPartTypeCollection col=new ToothPartTypeCollection();

			col.AddRange(ToothPartTypeCollection.MergedParts.Minus(ToothPartType.VerificationModel));

			return col;
		}
		public override ReconstructionTypeCollection GetRequiredReconstructionType() 
		{
			return  ReconstructionTypeCollection.Inlays;
		}

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth , ref int toothPriority)
		{
			// On this early return, toothPriority keeps the value the caller passed in.
			if (!t.AxisInsertionDefined) return false;

			return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
		}
		

		public override void DoNonInteractivePrepareAndFinalizeAction()
		{
			this.ProcessorExceptionReset();

			// The backup is stored before any parameter changes, so an undo also restores them.
			if (!this.IsTemporaryProcessorSoDontStoreBackupsAtAll)
				UndoActionStoreBackup(false);

			SetCommonParameterForApplicableTeeth(ConstructionParam.CutOffSmoothing_At_Cut_Surface, 0);

			foreach(Tooth t in  ApplicableTeeth)
			{
				// Only unset values are seeded. The minimum is lowered to 0 first so that the
				// value 0 is allowed; the angle gets no minimum.
				if (t.GetConstructionParamIfSet(CrownBorderVerticalSizeParam(), false)==null) 
				{
					t.SetConstructionParamMinimum(this.CrownBorderVerticalSizeParam(), 0);
					t.SetConstructionParam(this.CrownBorderVerticalSizeParam(), 0); 
				}
				if (t.GetConstructionParamIfSet(CrownBorderHorizontalSizeParam(), false)==null) 
				{
					t.SetConstructionParamMinimum(this.CrownBorderHorizontalSizeParam(), 0); 
					t.SetConstructionParam(this.CrownBorderHorizontalSizeParam(), 0); 
				}
				if (t.GetConstructionParamIfSet(CrownBorderAngledSizeParam(), false)==null) 
				{
					t.SetConstructionParamMinimum(this.CrownBorderAngledSizeParam(), 0);  
					t.SetConstructionParam(this.CrownBorderAngledSizeParam(), 0); 
				}
				if (t.GetConstructionParamIfSet(CrownBorderAngleParam(), false)==null) 
				{
					t.SetConstructionParam(this.CrownBorderAngleParam(), 0);
				}
			}

			// The base runs last, so it sees the seeded values.
			base.DoNonInteractivePrepareAndFinalizeAction();
		}
		#endregion overrides
	}
}
