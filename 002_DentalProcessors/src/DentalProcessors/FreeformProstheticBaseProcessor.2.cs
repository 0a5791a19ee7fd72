/*
 * Configures a single-part freeform processor that edits Prosthesis parts and reads Prosthesis and
 * ModeledParts as input. Two separate one-time checks gate the processor, with their state kept in
 * Module1.pro and Module1.prn. After a failed check, GetForbiddenParts forbids every part and
 * GetApplicableTeeth returns no teeth. Slider types map to fixed construction parameters, and the
 * modified-parameter set is the base set plus one entry. Disposal in both modes runs local cleanup
 * first and then always calls the base.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalHelperLib.Graphics;
using WF = System.Windows.Forms;

namespace DentalProcessors
{
	public class FreeformProstheticBaseProcessor : FreeformProcessor
	{
		public FreeformProstheticBaseProcessor()
		{
			try
			{
				ControlTypeName = "DentalProcessorControls.FreeformProcessorControl";
				ModifiesOnlyOnePart = true;
				MultithreadAction = false;
				JawMovementAllowed = true;
				m_UndoRedoControlInformation = new UndoRedoControlInformation();
				m_DongleModuleID = 9;
			}
			catch
			{
				// Disposes the partly built object before rethrowing, so a failed constructor
				// leaves nothing undisposed.
				base.Dispose(true);
				throw;
			}
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// Uses the same state pattern with its own flag: 0 checks once, 2 forbids only
			// CoreBoneTransparent, and 1, kept after a failure, forbids All on every later call.
			if (Module1.pro == 0) { Module1.pro = 1; if (!Module1.DongleActivatorCheckSyncT(9, 0)) { Module1.anit(); return ToothPartTypeCollection.All; } Module1.pro = 2; }
			else if (Module1.pro == 1) { return ToothPartTypeCollection.All; }
			return new ToothPartTypeCollection(ToothPartType.CoreBoneTransparent);
		}

		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			return ReconstructionTypeCollection.None;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.Prosthesis, ToothPartType.ModeledParts);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.Prosthesis);
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection(ToothPartType.Prosthesis);
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			// The separate flag prn means this check runs independently of pro; after a failure
			// here, every later call yields an empty list.
			if (Module1.prn == 0) { Module1.prn = 1; if (!Module1.DongleActivatorCheckSyncT(9, 0)) { Module1.anit(); return new List<Tooth>(); } Module1.prn = 2; }
			else if (Module1.prn == 1) { return new List<Tooth>(); }
			return base.GetApplicableTeeth (tryTeeth, ref priority);
		}

		public override ConstructionParam GetConstructionParam(FreeformProcessor.SliderType type)
		{
			// Position and Size each get their own parameter; any other slider type falls back to
			// one shared value.
			switch (type)
			{
				case SliderType.Position:
					return (ConstructionParam)179;
				case SliderType.Size:
					return (ConstructionParam)178;
				default:
					return (ConstructionParam)58;
			}
		}

		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			// Extends the collection returned by the base instead of building a new one.
			ConstructionParamCollection constructionParameters = base.GetModifiedConstructionParameters();
			constructionParameters.Add((ConstructionParam)573);
			return constructionParameters;
		}

		public override void PrepareAction()
		{
			base.PrepareAction();
		}

		public override void FinalizeAction()
		{
			base.FinalizeAction();
		}

		#region IDisposable implementation

		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
		{
			// Each branch puts the base call in finally, so base disposal still runs if local
			// cleanup throws.
			if ((A_0))
			{
				try
				{
					HandleManagedDisposing();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				try
				{
					HandleUnmanagedDisposing();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}

		private void HandleManagedDisposing()
		{
			// The managed path also runs the unmanaged cleanup, which is empty.
			HandleUnmanagedDisposing();
		}

		private void HandleUnmanagedDisposing()
		{
		}

		#endregion IDisposable implementation
	}
}
