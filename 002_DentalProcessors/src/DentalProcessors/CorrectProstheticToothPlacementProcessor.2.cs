/*
 * Adjusts the placement of one prosthetic tooth part per tooth in a tooth-library reconstruction,
 * with jaw movement allowed. PrepareAction builds or refreshes an intersection and distance
 * indicator over the applicable teeth, leaving out molars and premolars when posteriors move in
 * groups. FinalizeAction removes that indicator. When each tooth is finalized, a changed part gets
 * its axis updated, its transformation baked into the mesh and its library model realigned, and
 * its direction mesh data is then cleared. Group movement follows a static flag shared by all
 * instances and is always off for single-arch denture cases.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	public class CorrectProstheticToothPlacementProcessor : JawModelingProsthesisProcessor
	{
		public CorrectProstheticToothPlacementProcessor()
		{
			this.ControlTypeName = "DentalProcessorControls.CorrectProstheticToothPlacementProcessorControl";
			this.ModifiesOnlyOnePart = true;
			this.MultithreadAction = false;
			this.m_UndoRedoControlInformation = new UndoRedoControlInformation();
			this.JawMovementAllowed = true;
			this.m_DongleModuleID = 9;
			this.m_distanceVisual = null;
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// Adapted bases are forbidden unless the setting allows correcting placement with
			// them.
			if (!Config.ApplicationSettings.TotalProsthesisCorrectPlacementAllowWithAdaptedProstheticBase)
				return new ToothPartTypeCollection(ToothPartType.AdaptedBase);

			return new ToothPartTypeCollection();
		}

		public override void PrepareActionForTooth(Tooth t)
		{
			this.UpdateAxisForTooth(t);
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ProstheticTooth);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ProstheticTooth);
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			return new ToothPartTypeCollection(ToothPartType.WelnodorPrepline, ToothPartType.WelnodorModel);
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return new ReconstructionTypeCollection(ReconstructionType.ToothLibrary);
		}

		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			return new ConstructionParamCollection(
				ConstructionParam.InLay |
				ConstructionParam.ProstheticToothAxisY |
				ConstructionParam.ProstheticToothAxisX |
				ConstructionParam.ProstheticToothCenterY |
				ConstructionParam.ProstheticToothCenterX);
		}

		public void UpdateAxisForTooth(Tooth t)
		{
			CorrectPlacementProcessor.UpdateAxisForTooth(t, this.GetPartToModify(t));
		}

		/// <summary>
		/// Molars and premolars are left out when posteriors move in blocks. An existing indicator
		/// is reused by swapping in the teeth and refreshing it. Otherwise a new one is created
		/// with no lower range limit, the configured tolerance as its upper limit, and
		/// IgnoreToothIntersection as the filter.
		/// </summary>
		public void CreateOrUpdateIntersectionIndicator(bool movePosteriorsInBlocks)
		{
			var teethWithOneIndicator = new List<Tooth>();
			foreach (var tooth in this.ApplicableTeeth) {
				if (movePosteriorsInBlocks && tooth.ToothNumberIsMolarOrPremolar) {
					continue;
				}

				teethWithOneIndicator.Add(tooth);
			}

			if (this.m_distanceVisual != null) {
				var distanceVisual = this.m_distanceVisual;
				distanceVisual.Teeth = teethWithOneIndicator;
				distanceVisual.UpdateData();
				distanceVisual.UpdateVisuals();
				return;
			}

			this.m_distanceVisual = new HeuristicNeighborAndAntagonistToothIntersectionAndDistanceIndicator(
				this.GetScene(),
				teethWithOneIndicator,
				ToothPartType.ProstheticTooth) {
				RangeLimitMin = double.NegativeInfinity,
				RangeLimitMax = Config.ApplicationSettings.TotalProsthesisMaximumIntersectionToleranceBetweenTeeth,
				IgnoreIntersection = IgnoreToothIntersection
			};
		}

		public override void PrepareAction()
		{
			base.PrepareAction();
			var jaw = this.GetJaw();
			// Comparing with true treats a null jaw as not a single-arch denture case.
			if (jaw?.IsSingleArchDentureCase == true) {
				this.AutoShowDistanceToAntagonistsIfRequired();
			}

			this.CreateOrUpdateIntersectionIndicator(MovePosteriorsInGroups(jaw));
		}

		public override void FinalizeAction()
		{
			base.FinalizeAction();
			if (this.m_distanceVisual != null) {
				// Removing the indicator from its viewer and clearing the field lets a later
				// PrepareAction create a fresh one.
				this.m_distanceVisual.Viewer.RemoveObject(this.m_distanceVisual, true);
				this.m_distanceVisual = null;
			}
		}

		public override void FinalizeActionForTooth(Tooth t)
		{
			var prostheticToothPart = this.GetPartToModify(t);
			if (prostheticToothPart != null) {
				// A null result, which comes when there is no undo information, counts as changed,
				// so the part is still updated.
				bool ?flag = this.m_UndoRedoControlInformation?.PartChangedSinceBackup(prostheticToothPart);
				if (flag == null || flag.Value) {
					this.UpdateAxisForTooth(t);
					prostheticToothPart.ApplyTransformationToMeshUsingJawMatrix();
					ProstheticToothPlacementProcessor.PlaceOriginalProstheticToothLibraryModelAccordingToProstheticTooth(t);
					this.EnqueueToothPartMeshModifiedEvent(prostheticToothPart,
						new OnToothPartChangedEventArgs());
				}
				// The direction data is cleared whether or not the part changed.
				prostheticToothPart.ClearMeshData("MesialDirection");
				prostheticToothPart.ClearMeshData("OcclusalDirection");
			}
		}

		public ToothPartTypeCollection GetVisiblePartTypes()
		{
			return ToothPartTypeCollection.ScanDataOfJaw.Join(ToothPartTypeCollection.ModelBuilderHelperParts)
				.Minus(ToothPartType.RawIgnoreScans)
				.Minus(ToothPartTypeCollection.DentureScanPartsToBeHiddenDuringDentureDesign);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsWholePosteriorGroupApplicable(Tooth t)
		{
			if (t.ToothNumberIsMolarOrPremolar && (t.Jaw != null)) {
				bool isUpperRelevantTooth = t.Quadrant == 1 || t.Quadrant == 4;
				var relevantTeeth = new List<Tooth>();
				foreach (Tooth tooth in t.Jaw.Teeth) {
					if (tooth.ToothNumberIsMolarOrPremolar && this.GetRequiredReconstructionType().Contains(tooth.ReconstructionType) && (tooth.GetPartsOfTypes(this.GetInputParts()).Count > 0)) {
						if (isUpperRelevantTooth) {
							if ((tooth.Quadrant == 1) || (tooth.Quadrant == 4)) {
								relevantTeeth.Add(tooth);
							}
						} else if ((tooth.Quadrant == 2) || (tooth.Quadrant == 3)) {
							relevantTeeth.Add(tooth);
						}
					}
				}
				int tmp = 0;
				// The priority from this check is discarded.
				bool applicablePosteriorGroup = base.GetApplicableTeeth(relevantTeeth, ref tmp).Count == relevantTeeth.Count;
				return applicablePosteriorGroup;
			}
			return true;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			var applicableTeeth1 = new List<Tooth>();
			bool movePostIG = CorrectProstheticToothPlacementProcessor.MovePosteriorsInGroups(this.GetJaw());
			// The base filters first, then posteriors failing the group test are dropped. The base
			// runs again on the survivors, and its priority is the one returned.
			foreach (var tooth in base.GetApplicableTeeth(tryTeeth, ref priority)) {
				if (!movePostIG || !tooth.ToothNumberIsMolarOrPremolar || this.IsWholePosteriorGroupApplicable(tooth)) {
					applicableTeeth1.Add(tooth);
				}
			}
			var applicableTeeth = base.GetApplicableTeeth(applicableTeeth1, ref priority);

			// In the duplicate denture workflow with the hide setting on, priority zero is
			// reported but the teeth are still returned.
			if (ProstheticToothSet.UseDuplicateDentureToothWorkflow(applicableTeeth) == true
				&& Config.ApplicationSettings.DuplicateDentureHideCorrectProstheticToothPlacementInWizard) {
				priority = 0;
			}

			return applicableTeeth;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool MovePosteriorsInGroups(Jaw jaw)
		{
			if ((jaw != null) && jaw.IsSingleArchDentureCase) {
				return false;
			}
			bool movePosteriorsInGroups = m_MovePosteriorsInGroupsIsDesired;
			return movePosteriorsInGroups;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool MovePosteriorsInGroupsForChainMode(Jaw jaw)
		{
			if ((jaw != null) && jaw.IsSingleArchDentureCase) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Sets the static flag read by MovePosteriorsInGroups, so the change reaches every
		/// instance.
		/// </summary>
		public static void MovePosteriorsInGroupsIsDesired(bool value)
		{
			m_MovePosteriorsInGroupsIsDesired = value;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IgnoreToothIntersection(Tooth tooth1, Tooth tooth2)
		{
			int sameEndplateTooth;
			// An unknown IsUpper counts as lower for tooth1 and upper for tooth2, so two teeth
			// with unknown jaws never match.
			bool sameUpperLower = tooth1.IsUpper.GetValueOrDefault(false) == tooth2.IsUpper.GetValueOrDefault(true);
			ToothPart PAsame = tooth1.GetPartByType(ToothPartType.WelnodorModel);
			ToothPart PAsame2 = tooth2.GetPartByType(ToothPartType.WelnodorModel);
			if ((PAsame != null) && (ReferenceEquals(PAsame, PAsame2))) {
				sameEndplateTooth = 1;
			} else {
				sameEndplateTooth = 0;
			}
			var bridge1 = tooth1.GetBridge(false);
			bool sameBridges = bridge1.AreEqual(tooth2.GetBridge(false));
			// Intersections are ignored only between teeth of the same jaw that share a
			// WelnodorModel part or belong to the same bridge.
			if (sameUpperLower && ((sameEndplateTooth != 0) || sameBridges)) {
				return true;
			}
			return false;
		}

		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Each release runs inside try, so the base Dispose still runs if the release throws.
			if (disposing) {
				try {
					ReleaseManagedResources();
				} finally {
					base.Dispose(true);
				}
			} else {
				try {
					ReleaseUnmanagedResources();
				} finally {
					base.Dispose(false);
				}
			}
		}

		private void ReleaseManagedResources()
		{
			if (m_distanceVisual != null) {
				m_distanceVisual.Viewer.RemoveObject(m_distanceVisual, true);
				m_distanceVisual = null;
			}

			// The managed release also performs the unmanaged release, so a disposing call covers
			// both.
			ReleaseUnmanagedResources();
		}

		private void ReleaseUnmanagedResources()
		{
			var undoRedoControlInformation = m_UndoRedoControlInformation;
			// The field is cleared before the backups are removed and disposed, so a repeated call
			// finds null and does nothing.
			this.m_UndoRedoControlInformation = null;
			if(undoRedoControlInformation != null) {
				undoRedoControlInformation.RemoveBackupsAfterUndoRedoControlInformationUsage();
				undoRedoControlInformation.Dispose();
			}
		}

		/// <summary>
		/// Starts as true for all instances; only single-arch denture cases override it.
		/// </summary>
		private static bool m_MovePosteriorsInGroupsIsDesired = true;

		private HeuristicNeighborAndAntagonistToothIntersectionAndDistanceIndicator m_distanceVisual;
	}
}
