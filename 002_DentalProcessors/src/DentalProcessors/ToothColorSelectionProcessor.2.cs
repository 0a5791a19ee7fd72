/*
 * Runs the tooth colour selection tool on the parts in PartsThatAreUsedForColorSelectionTool,
 * which serve as both its input and its modified parts. A tooth is accepted only when its part to
 * modify belongs to that tooth alone; otherwise the base class decides. Disposal releases the
 * undo/redo information, and the tool stays available in implant planning and in surgical guide
 * standalone mode.
 */
using DentalData;
using DentalHelperLib;
using DentalServices.Tcp.Data;
using System;
using System.Collections.Generic;

namespace DentalProcessors {
	public class ToothColorSelectionProcessor : IProcessor {
		/// <summary>
		/// Released in DisposeNonManaged, which both dispose paths reach.
		/// </summary>
		public UndoRedoControlInformation m_UndoRedoControlInformation = null;
		public ToothColorSelectionProcessor() {
			bool initSuccessful = false;
			try {
				this.JawMovementAllowed = false;
				this.ControlTypeName = "DentalProcessorControls.ToothColorSelectionProcessorControl";
				initSuccessful = true;
			}
			finally {
				if (!initSuccessful) {
					this.Dispose();
				}
			}
		}
		public override void FinalizeAction() {
			base.FinalizeAction();
		}
		protected override void Dispose(bool disposing) {
			if (disposing) {
				try {
					this.DisposeManaged();
				}
				finally {
					base.Dispose(true);
				}
			}
			else {
				try {
					this.DisposeNonManaged();
				}
				finally {
					base.Dispose(false);
				}
			}
		}
		private void DisposeManaged() {
			this.DisposeNonManaged();
		}
		private void DisposeNonManaged() {
			// Setting the field to null after Dispose makes a second dispose call skip it.
			if (this.m_UndoRedoControlInformation != null) {
				this.m_UndoRedoControlInformation.Dispose();
				this.m_UndoRedoControlInformation = null;
			}
		}

		public override ToothPartTypeCollection GetModifiedParts() {
			ToothPartTypeCollection retVal = ToothPartTypeCollection.PartsThatAreUsedForColorSelectionTool;
			GC.KeepAlive(this);
			return retVal;
		}

		public override ToothPartTypeCollection GetInputParts() {
			return GetModifiedParts();
		}

		/// <summary>
		/// A part shared by several teeth, for example a part spanning two teeth, makes the result
		/// false without consulting the base. The priority is left untouched in that case.
		/// </summary>
		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority) {
			ToothPart partToModify = GetPartToModify(t);
			if (partToModify != null && partToModify.Teeth.Count == 1) {
				GC.KeepAlive(this);
				return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
			}
			else {
				GC.KeepAlive(this);
				return (bool?)false;
			}
		}

		/// <summary>
		/// Gets the IsAvailableInImplantPlanning property. 
		/// </summary>		
		public override bool IsAvailableInImplantPlanning {
			get { return true; }
		}

		/// <summary>
		/// Gets the IsAvailableInSurgicalGuideStandaloneMode property. 
		/// </summary>
		public override bool IsAvailableInSurgicalGuideStandaloneMode {
			get { return true; }
		}
	}
}
