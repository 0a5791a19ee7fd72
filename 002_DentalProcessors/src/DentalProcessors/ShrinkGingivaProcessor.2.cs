/*
 * Shrinks the simulation gingiva of the applicable teeth into the shrunken gingiva part, working
 * once per gingiva part rather than per tooth. GetApplicableTeeth narrows the base selection to
 * teeth with gingiva and a step distance. PrepareAction fills in a missing gingiva top thickness
 * before labels are applied. FinalizeAction collects the distinct gingiva parts and passes each to
 * FinalizeActionForGingiva. Closed copies of viewer objects are held in a dictionary that Dispose
 * empties and disposes.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System.Linq;

namespace DentalProcessors {
	/// <summary>
	/// Summary description for ShrinkGingivaProcessor.
	/// </summary>
	public class ShrinkGingivaProcessor : ShrinkProcessor {
		public ShrinkGingivaProcessor() {
			this.m_MeshSelectionChanged = false;
			this.m_PreserveGingivaIsideTeeth = true;
			this.m_ApplicableTeethClosedCopies = new Dictionary<ViewerObject, List<ViewerObject>>();
			this.m_MarkLingualBandHeightElseMarkLingualBandDistanceToTeeth = true;
		}
		public bool PreserveGingivaIsideTeeth {
			get { return m_PreserveGingivaIsideTeeth; }
			set {
				// Keeps TrackChangesByShrinkFunction equal to this flag; the constructor writes
				// the field directly, so no sync happens there.
				m_PreserveGingivaIsideTeeth = value;
				this.TrackChangesByShrinkFunction = value;
			}
		}
		public bool MeshSelectionChanged {
			get { return m_MeshSelectionChanged; }
			set { m_MeshSelectionChanged = value; }
		}
		public List<Vec3> EstimatedBowLower {
			get { return m_EstimatedBowLower; }
			set { m_EstimatedBowLower = value; }
		}
		public List<Vec3> EstimatedBowUpper {
			get { return m_EstimatedBowUpper; }
			set { m_EstimatedBowUpper = value; }
		}
		public bool MarkLingualBandHeightElseMarkLingualBandDistanceToTeeth {
			get { return m_MarkLingualBandHeightElseMarkLingualBandDistanceToTeeth; }
			set { m_MarkLingualBandHeightElseMarkLingualBandDistanceToTeeth = value; }
		}

		#region IProcessor Members
		public override ToothPartTypeCollection GetModifiedParts() {
			return new ToothPartTypeCollection(ToothPartType.t181_SimulationGingivaShrunken);
		}


		public override ConstructionParamCollection GetModifiedConstructionParameters() {
			return new ConstructionParamCollection(ConstructionParam.Shrink_StepDistance, ConstructionParam.GingivaTopThickness, ConstructionParam.ShrinkGingivaBandWidthLingualUsingDistance,
				ConstructionParam.ShrinkGingivaBandWidthLingualUsingHeight, ConstructionParam.Shrink_TargetDistance);
		}

		public override ToothPartTypeCollection GetInputParts() {
			// When re-shrinking, the already shrunken gingiva is an input alongside the original
			// simulation gingiva.
			if(this.ReShrinkAlreadyShrunkShape) {
				return new ToothPartTypeCollection(ToothPartType.t181_SimulationGingivaShrunken, ToothPartType.t157_SimulationGingiva);
			}
			else {
				return new ToothPartTypeCollection(ToothPartType.t157_SimulationGingiva);
			}
		}

		/// <inheritdoc />
		public override ReconstructionTypeCollection GetRequiredReconstructionType() {
			return null;
		}
		#endregion

		public bool? GingivaShrinkPreserveThicknessAroundTeeth {
			get {
				return this.m_GingivaShrinkPreserveThicknessAroundTeeth;
			}
			set {
				this.m_GingivaShrinkPreserveThicknessAroundTeeth = value;
			}
		}

		private bool? m_GingivaShrinkPreserveThicknessAroundTeeth = null;

		public override void PrepareAction() {
			base.LogPrepareActionCall();

			foreach(Tooth t in this.ApplicableTeeth) {
				// Read without recursion, so only the tooth's own value counts. NaN or a negative
				// value such as -1 is replaced by the tooth's minimal preparation margin.
				double GingivaTopThickness = t.GetConstructionParam(ConstructionParam.GingivaTopThickness, recurse: false);
				if(Double.IsNaN(GingivaTopThickness) || GingivaTopThickness < 0) {
					double? minimalPreparationMargin = t.GetConstructionParam(ConstructionParam.MinimalPreperationMargin, recurse: false);
					t.SetConstructionParam(ConstructionParam.GingivaTopThickness, minimalPreparationMargin);
				}
			}
			// Runs after every applicable tooth has a thickness set.
			this.AutoApplyNonShrinkLabels(false);
		}

		public override void FinalizeAction() {

			// When the base helper reports that it handled finalization, nothing further runs
			// here.
			if(base.TryRunFinalizeActionAvoidWindowsHangDetection()) {
				return;
			}

			List<Tooth> noInputTeeth = new List<Tooth>(0);
			List<ToothPart> shrunkParts = new List<ToothPart>();
			foreach(Tooth t in this.ApplicableTeeth) {
				if(t[ToothPartType.t157_SimulationGingiva] == null && t[ToothPartType.t181_SimulationGingivaShrunken] == null) {
					noInputTeeth.Add(t);
				}
				else {
					ToothPart gingiva = t[ToothPartType.t157_SimulationGingiva];
					// Re-shrinking uses the shrunken gingiva where it exists. Example: with
					// re-shrinking off and only a shrunken part on the tooth, gingiva stays null
					// and the tooth adds nothing.
					if(this.ReShrinkAlreadyShrunkShape && t[ToothPartType.t181_SimulationGingivaShrunken] != null) {
						gingiva = t[ToothPartType.t181_SimulationGingivaShrunken];
					}
					// Several teeth can yield the same gingiva part; duplicates are skipped so
					// each part is finalized once.
					if(gingiva != null && !shrunkParts.Contains(gingiva)) {
						shrunkParts.Add(gingiva);
					}
				}
			}
			foreach(ToothPart part in shrunkParts) {
				this.FinalizeActionForGingiva(part);
			}
		}

		/// <summary>
		/// Empty because FinalizeAction finalizes per gingiva part instead.
		/// </summary>
		public override void FinalizeActionForTooth(Tooth t) {
			//do nothing
		}

		#region automatically detect which parts shouldn't be shrinked on this tooth
		public override void AutoApplyNonShrinkLabels(double radius, int ltype, bool includePontics) {
			// Radius, label type and pontic arguments are ignored; the bool overload is called
			// with true, while PrepareAction passes false.
			this.AutoApplyNonShrinkLabels(true);
		}


		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority) {
			return null;
		}
		#endregion


		#region ClosedCopies
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority) {
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

			if(applicableTeeth != null && applicableTeeth.Count > 0) {
				List<Tooth> removeTeeth = new List<Tooth>();
				bool isFirstShrunkenGingivaWithZeroSpacing = true;
				// Keeps only teeth that have simulation gingiva and a non-NaN step distance read
				// without recursion; teeth with only shrunken gingiva drop out.
				foreach(Tooth t in applicableTeeth) {
					if(t[ToothPartType.t157_SimulationGingiva] != null) {
						double spacingToAntagonist = t.GetConstructionParam(ConstructionParam.Shrink_StepDistance, false);
						if(Double.IsNaN(spacingToAntagonist) == false) {
							if(spacingToAntagonist > 0) {
								isFirstShrunkenGingivaWithZeroSpacing = false;
							}
							removeTeeth.Add(t);
						}
					}
				}
				// Priority drops to 0 when no kept tooth has a positive step distance, including
				// when none is kept. Example: steps 0 and 0.2 keep both teeth and leave priority
				// unchanged; steps of only 0 set priority to 0.
				if(isFirstShrunkenGingivaWithZeroSpacing) {
					priority = 0;
				}
				return removeTeeth;
			}
			// A null or empty base result is returned unchanged.
			return applicableTeeth;
		}


		private void ClearApplicableTeethClosedCopies() {
			if(this.m_ApplicableTeethClosedCopies != null) {
				// Disposes each non-null copy in every list, then empties the lists and the
				// dictionary; key objects are not disposed here.
				foreach(List<ViewerObject> closedParts in this.m_ApplicableTeethClosedCopies.Values) {
					if(closedParts != null) {
						foreach(ViewerObject closedPart in closedParts) {
							if(closedPart != null) {
								closedPart.Dispose();
							}
						}
						closedParts.Clear();
					}
				}
				this.m_ApplicableTeethClosedCopies.Clear();
			}
		}
		#endregion
		public ToothPart GetLibraryModel(Tooth t) {

			ToothPartTypeCollection loadTypes;
			ToothPartTypeCollection normalBottomGingivaPartTypes = new ToothPartTypeCollection(ToothPartType.t14_Gingiva, ToothPartType.t12_Antagonist, ToothPartType.t11_Preperation, ToothPartType.t24_GingivaGap);
			ToothPartTypeCollection additionalGingivaPartTypes = new ToothPartTypeCollection(ToothPartType.t15_AntagonistOriginal, ToothPartType.t16_PreperationOriginal, ToothPartType.t25_PreperationGap);

			// The setting only decides which group comes first in the joined collection passed to
			// GetPartByType: the original and gap types when set, the gingiva, antagonist,
			// preparation and gap group otherwise.
			if(DentalData.Config.ApplicationSettings.ShrinkGingivaUseReducedToothModels) {
				loadTypes = additionalGingivaPartTypes.Join(normalBottomGingivaPartTypes);
			}
			else {
				loadTypes = normalBottomGingivaPartTypes.Join(additionalGingivaPartTypes);
			}


			ToothPart part = t.GetPartByType(loadTypes);
			return part;
		}


		/// <inheritdoc />
		public override ToothPartTypeCollection GetForbiddenParts() {
			// The three extra types are added to the collection obtained from
			// MergedBridgesOrWaxups.
			ToothPartTypeCollection selection = ToothPartTypeCollection.MergedBridgesOrWaxups;
			selection.Add(ToothPartType.t28_Bridge_MergedOcclusionMold);
			selection.Add(ToothPartType.t29_Shrunken);
			selection.Add(ToothPartType.t22_Waxup_FullAnatomyTooth);
			return selection;
		}


		protected override void Dispose(bool flag) {
			// Both branches release the closed copies first; the finally blocks make the base
			// dispose run even if releasing throws.
			if(flag) {
				try {
					this.DisposeManaged();
				}
				finally {
					base.Dispose(true);
				}
			}
			else {
				try {
					this.ReleaseResources();
				}
				finally {
					base.Dispose(false);
				}
			}
		}

		private void ReleaseResources() {
			ClearApplicableTeethClosedCopies();
		}

		private void DisposeManaged() {
			this.ReleaseResources();
		}


		private bool m_MeshSelectionChanged = false;
		private bool m_PreserveGingivaIsideTeeth = true;
		private Dictionary<ViewerObject, List<ViewerObject>> m_ApplicableTeethClosedCopies;
		private List<Vec3> m_EstimatedBowLower;
		private List<Vec3> m_EstimatedBowUpper;
		private bool m_MarkLingualBandHeightElseMarkLingualBandDistanceToTeeth;
	};

}
