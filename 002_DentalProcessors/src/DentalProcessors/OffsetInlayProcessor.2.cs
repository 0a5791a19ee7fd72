/*
 * Sets up the inlay form of the offset step, which changes the milling block, and indirectly the
 * bottom border, from a preparation scan or crown bottom. Whether it is available depends on a
 * dongle check for module 10, the same ID the constructor stores, and on the base applicability
 * check, which this class only narrows. It holds a watchdog for the surrounding framework, and
 * finalization re-initialises a mesial axis estimator on the current jaw.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
	public class OffsetInlayProcessor : IProcessor, IProcessorWithWatchDog
	{
		public OffsetInlayProcessor()
		{
			bool success = false;
			try
			{
				if (Config.ApplicationSettings.OffsetCopingProcessorShowControl)
				{
					base.ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
				}
				else
				{
					base.ControlTypeName = null;
				}
				base.MultithreadAction = true;
				this.m_DongleModuleID = 10;
				success = true;
			}
			finally
			{
				if (!success)
				{
					base.Dispose(true);
				}
			}
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(new ToothPartType[]
			{
				ToothPartType.MillingBlock
			});
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			return new ToothPartTypeCollection(new ToothPartType[]
			{
				ToothPartType.BottomBorder
			});
		}

		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			// When the dongle check fails, every reconstruction type is forbidden, which keeps the
			// processor off all teeth; on success null is returned and no type is forbidden here.
			bool flag = DongleManager.DongleActivatorCheckSyncT(10, 0);
			ReconstructionTypeCollection rv;
			if (!flag)
			{
				rv = ReconstructionTypeCollection.All;
			}
			else
			{
				rv = null;
			}
			GC.KeepAlive(this);
			return rv;
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			ToothPartTypeCollection rv = ToothPartTypeCollection.MergedParts.Minus(ToothPartType.Abutment);
			GC.KeepAlive(this);
			return rv;
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection();
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return new ReconstructionTypeCollection(new ReconstructionType[]
			{
				ReconstructionType.Inlay
			});
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			ToothPartTypeCollection rv = new ToothPartTypeCollection(new ToothPartType[]
			{
				ToothPartType.PreparationScan,
				ToothPartType.CrownBottom
			});
			GC.KeepAlive(this);
			return rv;
		}

		public override void FinalizeAction()
		{
			if (this.estimator == null)
			{
				this.estimator = new MesialAxisEstimator();
			}
			this.estimator.init(base.GetJaw());
			base.FinalizeAction();
		}

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			bool? result = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
			// An explicit false from the base is final; null and true go on to the crown bottom
			// check, which can only turn them into false.
			if (result.HasValue && !result.Value)
			{
				GC.KeepAlive(this);
				return result;
			}
			ToothPart partForInput = this.GetPartForInput(t);
			if (partForInput != null && partForInput.PartType == ToothPartType.CrownBottom)
			{
				// A crown bottom input is accepted only for an Ankylosis inlay tooth that owns the
				// part itself.
				if (t.ReconstructionType != ReconstructionType.Inlay || t.ImplantType != ImplantType.Ankylosis || !object.ReferenceEquals(partForInput.Tooth, t))
				{
					GC.KeepAlive(this);
					return new bool?(false);
				}
			}
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Holds whatever watchdog is assigned; this class only stores and returns it.
		/// </summary>
		public virtual AsyncOperationWatchDog WatchDog
		{
			get
			{
				return this.m_WatchDog;
			}
			set
			{
				this.m_WatchDog = value;
			}
		}

		private MesialAxisEstimator estimator;

		private AsyncOperationWatchDog m_WatchDog;
	}
}
