/*
 * Turns a finished bite splint into a wax-up as a single non-interactive step. The constructor
 * configures the processor. The part-type methods tell the framework which parts are read,
 * required, changed, changed indirectly or forbidden. The input set and the forbidden
 * reconstruction types depend on application settings and a dongle check.
 * DoNonInteractivePrepareAndFinalizeAction runs the whole action at once, and the keyword property
 * supplies the question the control asks before it runs.
 */
using System;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	public class BiteSplintConvertToWaxupProcessor : IProcessor, IProcessorNonInteractive, IProcessorNonInteractiveAskToDoIt
	{
		public AsyncOperationWatchDog _watchDog;

		public BiteSplintConvertToWaxupProcessor()
			: base()
		{
			bool constructed = false;
			// If any assignment below throws, constructed stays false and the finally block disposes the
			// half-built object before the exception propagates.
			try
			{
				ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
				ModifiesOnlyOnePart = false;
				MultithreadAction = false;
				m_DongleModuleID = 10;
				JawMovementAllowed = false;
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					Dispose(true);
				}
			}
		}


		/// <summary>
		/// Here you can prepare the drag operation.
		/// </summary>
		public override void PrepareAction()
		{
			base.PrepareAction();

		}


		/// <summary>
		/// Get the Parts this converter needs as input.
		/// </summary>
		public override ToothPartTypeCollection GetInputParts()
		{
			ToothPartTypeCollection collection = new ToothPartTypeCollection(ToothPartType.PostGnathion, ToothPartType.Waxup);

			// BiteSplint is accepted as input only when BiteSplintAllowWaxupCreate is false.
			if (!Config.ApplicationSettings.BiteSplintAllowWaxupCreate)
			{
				collection.Add(ToothPartType.BiteSplint);
			}

			GC.KeepAlive(this);
			return collection;
		}


		public override ToothPartTypeCollection GetRequiredParts()
		{
			ToothPartTypeCollection collection = new ToothPartTypeCollection(ToothPartType.PostGnathion, ToothPartType.Waxup);
			GC.KeepAlive(this);
			return collection;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			ToothPartTypeCollection collection = new ToothPartTypeCollection(ToothPartType.PostGnathion, ToothPartType.Waxup, ToothPartType.AdditionalScan);
			GC.KeepAlive(this);
			return collection;
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			ToothPartTypeCollection collection = new ToothPartTypeCollection(ToothPartType.ContactSurface, ToothPartType.BiteSplint);
			GC.KeepAlive(this);
			return collection;
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			ToothPartTypeCollection collection = new ToothPartTypeCollection(ToothPartType.BiteSplintOpposingJaw);
			return collection;
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return null;
		}

		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			// When the check for module 10 (the same number as m_DongleModuleID) fails while
			// BiteSplintAllowWaxups is on, every reconstruction type is forbidden. Returning null
			// forbids none.
			if (!Module1.DongleActivatorCheckSyncT(10, 0) && Config.ApplicationSettings.BiteSplintAllowWaxups)
			{
				ReconstructionTypeCollection collection = ReconstructionTypeCollection.All;
				GC.KeepAlive(this);
				return collection;
			}
			GC.KeepAlive(this);
			return null;
		}


		/// <summary>This function is called when the Finalize Button is clicked</summary>
		public virtual void DoNonInteractivePrepareAndFinalizeAction()
		{
			// The three steps run in this fixed order, each working on the state the previous one
			// left.
			this.PrepareAction();
			this.UpdateAction();
			this.FinalizeAction();
		}

		/// <summary>
		/// Current AsyncOperation watch dog
		/// </summary>
		public virtual AsyncOperationWatchDog WatchDog
		{
			get
			{
				return this._watchDog;
			}
			set
			{
				this._watchDog = value;
			}
		}

		/// <summary>
		/// AskToDoIt-keyword for the NonInteractiveProcessorControl
		/// </summary>
		public virtual string IProcessorNonInteractiveAskToDoItKeyword
		{
			get
			{
				return "BiteSplintConvertToWaxupProcessorSureQuestion";
			}
		}
	}
}
