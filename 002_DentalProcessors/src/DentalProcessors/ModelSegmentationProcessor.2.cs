/*
 * Decides which jaw's teeth the model segmentation step applies to and with what priority,
 * declares the tooth part types it needs, reads and changes, and forwards cut edits to a cut
 * controller. GetApplicableTeeth does the selection, and AddPossiblyApplicableTeeth reruns it over
 * a whole jaw side. The jaw scans, base plate parts, parts-not-to-cut list and model builder
 * settings are fields shared by MakeApplicable, TreatAsStump and GetActivePartsToNotCut, so these
 * fields must be populated before those calls. Disposal always runs the native destructor before
 * the base disposal.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Drawing;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors {



	/// <summary>
	/// Processor for model segmentation process
	/// </summary>
	public partial class ModelSegmentationProcessor : IProcessor {

		internal static float m_rectangleSize = 10F;
		internal static float m_rotationControlRadius = 0.03F;
		private bool m_modelExists;

		internal AsyncOperationWatchDog m_WatchDog;
		internal List<ToothPart> m_partsToNotCut;
		internal Dictionary<int, ViewerObject> m_marginMeshs;
		internal List<ModelBuilderSettings.ModelImplantBoundaries> m_lowerJawImplantCSGCurves;
		internal List<ModelBuilderSettings.ModelImplantBoundaries> m_upperJawImplantCSGCurves;
		/// <summary>
		/// Only read through AreAllCutsValid here.
		/// </summary>
		internal bool m_all_cuts_are_valid;
		internal ToothPart m_base_plate_tp;
		internal ToothPart m_base_plate_pins_tp;
		internal List<ToothPart> m_jaw_scans;
		/// <summary>
		/// Only read through WorkOnLowerJaw here.
		/// </summary>
		internal bool m_workingOnLowerJaw;
		internal List<Tooth> m_applicableTeethForCurrentJaw;
		internal ModelBuilderSettings m_modelBuilderSettings;
		internal bool _specialCaseUpperJawOnly;
		internal Matrix4 _specialCaseUpperJawOnlyRotation;
		internal Color pinsNotSelectedColor;
		internal Color pinsForcedEnabledColor;
		internal Color pinsSelectedColor;
		internal Color pinsDisabledColor;
		internal unsafe xs* pin_selection_backup;
		internal ModelSegmentationCutController _cutController;

		public unsafe ModelSegmentationProcessor() {
			m_lowerJawImplantCSGCurves = null;
			m_upperJawImplantCSGCurves = null;
			// If any assignment in the try block throws, the flag stays false and the finally
			// block disposes the base before the exception leaves the constructor.
			bool constructed = false;
			try {
				ControlTypeName = "DentalProcessorControls.ModelSegmentationProcessorControl";
				base.JawMovementAllowed = false;
				base.m_DongleModuleID = 18;
				pin_selection_backup = null;
				m_modelBuilderSettings = null;
				constructed = true;
			} finally {
				if (!constructed) {
					base.Dispose(true);
				}
			}
		}

		void Destroy() {

			PL_ModelSegmentationProcessor_destructor();
		}

		public override ReconstructionTypeCollection GetForbiddenReconstructionType() {
			ReconstructionTypeCollection result;
			result = new ReconstructionTypeCollection(ReconstructionType.OnPositions | ReconstructionType.FullRestoration | ReconstructionType.Onlays | ReconstructionType.Inlays);
			return result;
		}

		/// <summary>
		/// Teeth that pass the base filter are split by jaw side; teeth with a null IsUpper are
		/// dropped. A side is kept only when every tooth of that side in the jaw is done by
		/// ModelImplantProcessor and has its gingiva shape parts. When only the lower jaw has
		/// reconstructions, the lower side is tried first, otherwise the upper side is. The first
		/// kept side whose first tooth lacks ModelBuilderResults parts is returned with
		/// HighPriority, or 0 if model building is not required. Example: both sides kept, both
		/// already have results, so an empty list is returned.
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority) {
			List<Tooth> result;
			List<Tooth> tryTeethAll = base.GetApplicableTeeth(tryTeeth, ref priority);
			// A null or empty base result is returned unchanged; tryTeeth[0] below assumes
			// tryTeeth is non-empty whenever the base result is.
			if (tryTeethAll != null && (tryTeethAll.Count != 0)) {
				Jaw jaw = tryTeeth[0].Jaw;
				// Missing settings, an invalid alignment or a non-plated type make the processor
				// inapplicable, so an empty list is returned.
				if (jaw.ModelBuilderSettings != null && jaw.ModelBuilderSettings.alignment_is_invalid != true && jaw.ModelBuilderSettings.IsPlatedType == true) {
					List<Tooth> upperTeeth = new List<Tooth>();
					List<Tooth> lowerTeeth = new List<Tooth>();
					foreach (Tooth tooth in tryTeethAll) {
						if (tooth.IsUpper != null) {
							if (tooth.IsUpper == true) {
								upperTeeth.Add(tooth);
							} else {
								lowerTeeth.Add(tooth);
							}
						}
					}
					if (upperTeeth.Count != 0) {
						foreach (Tooth upperTooth in jaw.UpperTeeth) {
							if (ModelImplantProcessor.DoneOnTooth(upperTooth)) {
								if (ModelImplantProcessor.RequiredGingivaShapePartsPresent(upperTooth)) {
									continue;
								}
							}
							upperTeeth = new List<Tooth>();
							break;
						}
					}
					if (lowerTeeth.Count != 0) {
						foreach (Tooth lowerTooth in jaw.LowerTeeth) {
							if (ModelImplantProcessor.DoneOnTooth(lowerTooth)) {
								if (ModelImplantProcessor.RequiredGingivaShapePartsPresent(lowerTooth)) {
									continue;
								}
							}
							lowerTeeth = new List<Tooth>();
							break;
						}
					}
					if (!jaw.HasReconstructionsInUpperJaw && jaw.HasReconstructionsInLowerJaw) {
						if (lowerTeeth.Count > 0) {
							Tooth t = lowerTeeth[0];
							if (t.GetPartByType(ToothPartTypeCollection.ModelBuilderResults) == null) {
								priority = base.HighPriority;
								if (jaw.ModelBuildingRequired != true) {
									priority = 0;
								}
								result = lowerTeeth;
								return result;
							}
						}
						if (upperTeeth.Count > 0) {
							Tooth t = upperTeeth[0];
							if (t.GetPartByType(ToothPartTypeCollection.ModelBuilderResults) == null) {
								priority = base.HighPriority;
								if (jaw.ModelBuildingRequired != true) {
									priority = 0;
								}
								result = upperTeeth;
								return result;
							}
						}
					} else {
						if (upperTeeth.Count > 0) {
							Tooth t = upperTeeth[0];
							if (t.GetPartByType(ToothPartTypeCollection.ModelBuilderResults) == null) {
								priority = base.HighPriority;
								if (jaw.ModelBuildingRequired != true) {
									priority = 0;
								}
								result = upperTeeth;
								return result;
							}

						}
						if (lowerTeeth.Count > 0) {
							Tooth t = lowerTeeth[0];
							if (t.GetPartByType(ToothPartTypeCollection.ModelBuilderResults) == null) {
								priority = base.HighPriority;
								if (jaw.ModelBuildingRequired != true) {
									priority = 0;
								}
								result = lowerTeeth;
								return result;
							}
						}

					}
					// Both sides already have results here; a single remaining side is still
					// offered, but with priority 0.
					if (upperTeeth.Count > 0 && lowerTeeth.Count == 0) {
						priority = 0;
						result = upperTeeth;
						return result;
					}

					if (lowerTeeth.Count > 0 && upperTeeth.Count == 0) {
						priority = 0;
						result = lowerTeeth;
						return result;

					}
					result = new List<Tooth>();
					return result;

				}
				result = new List<Tooth>();
				return result;

			}
			result = tryTeethAll;
			return result;
		}

		/// <summary>
		/// Re-evaluates the whole side of the first applicable tooth, treating a null IsUpper as
		/// upper; the computed priority is discarded.
		/// </summary>
		public void AddPossiblyApplicableTeeth() {
			if (ApplicableTeeth.Count < 1) {
				return;
			}
			Tooth t = ApplicableTeeth[0];
			List<Tooth> checkTeeth;
			int priority = 0;
			if (t.IsUpper.GetValueOrDefault(true)) {
				checkTeeth = t.Jaw.UpperTeeth;
			} else {
				checkTeeth = t.Jaw.LowerTeeth;
			}
			foreach (Tooth tr in GetApplicableTeeth(checkTeeth, ref priority)) {
				this.AddPossiblyApplicableTooth(tr);
			}
		}

		public override ToothPartTypeCollection GetRequiredParts() {
			ToothPartTypeCollection result;
			result = new ToothPartTypeCollection(ToothPartType.JawScanFine);
			return result;
		}

		public override ToothPartTypeCollection GetInputParts() {
			ToothPartTypeCollection result;
			result = ToothPartTypeCollection.ModelBuilderInputParts;
			return result;
		}

		public override ConstructionParamCollection GetModifiedConstructionParameters() {
			ConstructionParamCollection result;
			result = ConstructionParamCollection.ModelBuilderParams;
			return result;
		}

		public override ToothPartTypeCollection GetModifiedParts() {
			ToothPartTypeCollection result;
			result = ToothPartTypeCollection.ModelBuilderResults;
			return result;
		}

		public override void UndoAction() {

			// The printer preset is restored before the base undo runs.
			RestoreSelectedPrinterPreset();
			base.UndoAction();
		}
		#region ModelSegmentationCutController
		/// <summary>
		/// SetCut, RemoveCut, ContainsCut and SetOuterCut need _cutController to be set, while
		/// ClearCuts and RemoveHCut do nothing when it is null.
		/// </summary>
		public void SetCut(int tooth1, int tooth2) {
			_cutController.SetCut(tooth1, tooth2);
		}

		public void RemoveCut(int tooth1, int tooth2) {
			_cutController.RemoveCut(tooth1, tooth2);
		}

		public void ClearCuts() {
			if (_cutController != null) {
				_cutController.ClearCuts();
			}
		}

		public void RemoveHCut(int tooth) {
			if (_cutController != null) {
				_cutController.RemoveHCut(tooth);
			}
		}

		public bool ContainsCut(int tooth0, int tooth1) {
			return _cutController.ContainsCut(tooth0, tooth1);
		}

		public void Undo_validity_visualization() {
			// Resets every protected part to the color and opacity of its type; m_partsToNotCut
			// must not be null.
			foreach (var part in m_partsToNotCut) {
				part.SetColorAndOpacityByType();
			}
		}

		public void SetOuterCut(int minNotMissingToothExtendedNumber, int maxNotMissingToothExtendedNumber, bool setMaxCut) {
			_cutController.SetOuterCut(minNotMissingToothExtendedNumber, maxNotMissingToothExtendedNumber, setMaxCut, m_jaw_scans);
		}

		public ToothPartTypeCollection GetVisiblePartTypes() {

			ToothPartTypeCollection result;
			// Union of model builder input and helper parts with the preparation, stock base and
			// both fixation-pin part types.
			result = ToothPartTypeCollection.ModelBuilderInputParts.Join(ToothPartTypeCollection.ModelBuilderHelperParts).Join(ToothPartType.ApplicationSite).Join(ToothPartType.ModelBuilderPreparation)
				.Join(ToothPartType.StockPreparationCoronaFreeBase).Join(ToothPartType.ModelBuilderBasePlateFixationPins).Join(ToothPartType.ModelImplantBasePlateFixationPins);
			return result;

		}

		public bool WorkOnLowerJaw {
			get {
				return m_workingOnLowerJaw;
			}
		}

		public bool AreAllCutsValid {
			get {
				return m_all_cuts_are_valid;
			}
		}

		public List<Tooth> ApplicableTeethForCurrentJaw {
			get { return m_applicableTeethForCurrentJaw; }
		}

		public AsyncOperationWatchDog WatchDog {
			get { return m_WatchDog; }
		}

		public JawCutPlacementController CutController {
			get { return _cutController; }
		}
		#endregion

		#region UtilityFnuctions
		/// <summary>
		/// A null tooth is ignored; otherwise it receives the first jaw scan and the base plate
		/// part, plus the pins part only when one exists, so m_jaw_scans must be non-empty.
		/// </summary>
		public void MakeApplicable(Tooth t) {
			if (t != null) {
				t.AddPart(m_jaw_scans[0]);
				t.AddPart(m_base_plate_tp);
				ToothPart pin_tp = m_base_plate_pins_tp;
				if (pin_tp != null) {
					t.AddPart(pin_tp);
				}
			}
		}

		public List<ModelBuilderSettings.ModelImplantBoundaries> LowerJawImplantCSGCurves {
			get {
				return m_lowerJawImplantCSGCurves;
			}

		}

		public List<ModelBuilderSettings.ModelImplantBoundaries> UpperJawImplantCSGCurves {
			get {
				return m_upperJawImplantCSGCurves;
			}

		}

		public bool ModelExists {
			get {
				return m_modelExists;
			}

			set {
				m_modelExists = value;
			}

		}

		/// <summary>
		/// Never returns null here; the result follows ModelExists.
		/// </summary>
		public override bool? GetAutoAcceptOnWizardClose() {
			return ModelExists;
		}

		public override void GetFavoredDisfavoredNextProcessors(out Type favoredProcessor, out Type disfavoredProcessor) {
			favoredProcessor = typeof(SelectNextStepProcessor);
			disfavoredProcessor = typeof(MergePartsProcessor);
		}

		internal bool TreatAsStump(Tooth t) {
			// True only when the tooth has an ApplicationSite part and its number appears in
			// PreparationsAsStumps; m_modelBuilderSettings must be set once such a tooth is
			// passed.
			if (t != null && t[ToothPartType.ApplicationSite] != null) {
				var prep_as_stump = m_modelBuilderSettings.PreparationsAsStumps;
				if (prep_as_stump != null && prep_as_stump.Contains(t.ToothNumber)) {
					return true;
				}
			}
			return false;
		}

		internal List<ToothPart> GetActivePartsToNotCut() {
			var result = new List<ToothPart>();
			// Without a first jaw scan that has a Jaw, the stump list is treated as null, so every
			// ApplicationSite part is left out below.
			List<int> prep_as_stump = ((m_jaw_scans != null && m_jaw_scans.Count != 0 && m_jaw_scans[0].Jaw != null) ? m_modelBuilderSettings.PreparationsAsStumps : null);
			// ApplicationSite parts are kept only for teeth listed as stumps, and every other part
			// is kept. Example: stumps {14}, parts ApplicationSite on 14 and 15 plus one other
			// part, result holds the 14 site and the other part.
			foreach (var partNotToCut in m_partsToNotCut) {
				if (partNotToCut.PartType == ToothPartType.ApplicationSite) {
					if (prep_as_stump != null && prep_as_stump.Contains(partNotToCut.Tooth.ToothNumber)) {
						result.Add(partNotToCut);
					}
				} else {
					result.Add(partNotToCut);
				}
			}
			return result;
		}

		/// <summary>
		/// Only ModelBuilderBasePlateV2 can change: it becomes ModelBuilderBasePlateMixed as soon
		/// as one tooth has any of the structural types below. Example: V2 plus a tooth with
		/// ModelBuilderPreparation gives Mixed, and null teeth keep V2.
		/// </summary>
		internal static ToothPartType AdjustModelPartTypeToMixed(ToothPartType partType, List<Tooth> teeth) {
			if (partType == ToothPartType.ModelBuilderBasePlateV2) {
				if (teeth != null) {
					var struturalParts = TypesThatResultInMixedPlate();
					foreach (var tooth in teeth) {
						if (tooth.GetPartByType(struturalParts) != null) {
							return ToothPartType.ModelBuilderBasePlateMixed;
						}
					}
				}
			}
			return partType;
		}

		internal static ToothPartTypeCollection TypesThatResultInMixedPlate() {
			return new ToothPartTypeCollection(ToothPartType.ModelBuilderPreparation, ToothPartType.ModelBuilderAntagonistTeeth, ToothPartType.ModelBuilderBaseStructurePinsOnlyMargin,
																ToothPartType.ModelBuilderBaseStructure);
		}

		/// <summary>
		/// Both paths call the native destructor, the disposing path through Destroy, and the
		/// finally blocks make the base disposal run even if that call throws.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				try {
					Destroy();
				} finally {
					base.Dispose(true);
				}
			} else {
				try {
					PL_ModelSegmentationProcessor_destructor();
				} finally {
					base.Dispose(false);
				}
			}
		}
		#endregion
	}

}
