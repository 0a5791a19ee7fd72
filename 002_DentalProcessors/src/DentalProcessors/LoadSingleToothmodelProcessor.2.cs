/*
 * Extends tooth model loading with an undo snapshot of each part's mesial and distal click points,
 * which are kept as mesh data on the tooth parts. UndoActionStoreBackup fills the snapshot before
 * the base backup runs. UndoAction runs the base undo first and then writes back or clears the
 * points. FinalizeAction records the applicable teeth, and disposal empties the snapshot.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors {
	public class LoadSingleToothmodelProcessor : LoadToothmodelProcessor {
		private readonly Dictionary<ToothPart, KeyValuePair<Vec3, Vec3>> _contactPointBackup = new();
		private readonly List<Tooth> LastTeeth = new List<Tooth>();

		/// <summary>
		/// The flag is set only after every assignment succeeds, so if any of them throws, the base
		/// disposal runs before the exception propagates.
		/// </summary>
		public LoadSingleToothmodelProcessor() {
			bool flag = false;
			try {
				this.ControlTypeName = null;
				this.MultithreadAction = false;
				this.ControlTypeName = "DentalProcessorControls.LoadSingleToothmodelProcessorControl";
				this.m_ForbiddenWithReconstructions = true;
				this.JawMovementAllowed = false;
				this.m_ShowWarningOnLoadExisting = false;
				flag = true;
			} finally {
				if (!flag) {
					base.Dispose(true);
				}
			}
		}

		public override void UndoActionStoreBackup(bool overwriteExisting) {
			foreach (Tooth applicableTooth in this.ApplicableTeeth) {
				foreach (ToothPart part in applicableTooth.Parts) {
					Vec3 contactPointMesial = part.GetMeshData_Point("SingleToothModelClickPointMesial", true) ?? Vec3.NaN;
					Vec3 contactPointDistal = part.GetMeshData_Point("SingleToothModelClickPointDistal", true) ?? Vec3.NaN;
					// NaN stands for a missing point. A part with neither point gets no entry, and
					// with overwriteExisting any older entry is dropped, so undo leaves that part
					// alone.
					if (contactPointMesial.isNaN && contactPointDistal.isNaN) {
						if (overwriteExisting) {
							this._contactPointBackup.Remove(part);
						}
					} else if (!this._contactPointBackup.ContainsKey(part) || overwriteExisting) {
						this._contactPointBackup[part] = new KeyValuePair<Vec3, Vec3>(contactPointMesial, contactPointDistal);
					}
				}
			}
			base.UndoActionStoreBackup(overwriteExisting);
		}

		public override void UndoAction() {
			base.UndoAction();

			foreach (ToothPart part in this._contactPointBackup.Keys) {
				if (!this._contactPointBackup.TryGetValue(part, out KeyValuePair<Vec3, Vec3> contactPoints)) {
					continue;
				}
				Vec3 mesial = contactPoints.Key;
				Vec3 distal = contactPoints.Value;
				// A NaN side was absent when the backup was taken, so it is cleared instead of
				// written.
				if (mesial.isNaN) {
					part.ClearMeshData("SingleToothModelClickPointMesial");
				} else {
					part.SetMeshData_Point("SingleToothModelClickPointMesial", mesial, true);
				}
				if (distal.isNaN) {
					part.ClearMeshData("SingleToothModelClickPointDistal");
				} else {
					part.SetMeshData_Point("SingleToothModelClickPointDistal", distal, true);
				}
			}
			GC.KeepAlive(this);
		}

		public override bool? GetAutoAcceptOnWizardClose() {
			foreach (Tooth applicableTooth in this.ApplicableTeeth) {
				ToothPart partToModify = this.GetPartToModify(applicableTooth);
				// Returns false as soon as any applicable tooth has no part to modify, or that
				// part is a hidden bone block. Only if every tooth passes does the base decide.
				if (partToModify == null || (partToModify.PartType == ToothPartType.Boneblock && !partToModify.Visible)) {
					GC.KeepAlive(this);
					return false;
				}
			}
			return base.GetAutoAcceptOnWizardClose();
		}

		public override void FinalizeAction() {
			this.LastTeeth.Clear();
			this.LastTeeth.AddRange(this.ApplicableTeeth);
			base.FinalizeAction();
		}

		/// <summary>
		/// Both branches clear the snapshot and then call the base with the same flag; the finally
		/// block makes sure the base disposal still runs if clearing throws.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				try {
					this.Dispose_ManagedResources();
				} finally {
					base.Dispose(true);
				}
			} else {
				try {
					this.Dispose_UnmanagedResources();
				} finally {
					base.Dispose(false);
				}
			}

		}

		private void Dispose_ManagedResources() {
			this.Dispose_UnmanagedResources();
		}

		private void Dispose_UnmanagedResources() {
			this._contactPointBackup.Clear();
			GC.KeepAlive(this);
		}
	}
}
