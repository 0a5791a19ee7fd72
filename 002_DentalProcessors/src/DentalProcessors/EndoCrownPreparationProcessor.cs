/*
 * Builds a temporary search region around the post cavity for the current tooth, and when the
 * action finalizes it extracts the crown preparation into the adapted segment. SearchPart creates
 * that region on first access and caches it in _SearchPart. FinalizeActionForTooth sets
 * _isFinalized and removes the region, and Dispose removes it as well. UndoAction clears the flag
 * so the region can be built again.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalConfig;
using DentalConfig.Ioc;
using System.Windows;
using System.Xml.Serialization;
using DentalConfig.Services.UI;

namespace DentalProcessors {
	public class EndoCrownPreparationProcessor : EndoMarginProcessor {
		/// <summary>
		/// While true, SearchPart returns null instead of rebuilding a region that finalization
		/// just removed; UndoAction resets it.
		/// </summary>
		private bool _isFinalized = false;

		internal IEndoCrownService _endoCrownService;

		internal IUIMessagingService _uiMessaging;

		public EndoCrownPreparationProcessor(
			IEndoCrownService ecs,
			IUIMessagingService uiMessaging) 
			: this() {
			_endoCrownService = ecs;
			_uiMessaging = uiMessaging;
		}

		public EndoCrownPreparationProcessor() {

			_endoCrownService = DependencyLocator.GetDependency<IEndoCrownService>();
			_uiMessaging = new UIWindowsMessagingService();
		}

		public override ToothPart SearchPart {
			get {
				// A region built earlier is returned as is, without recomputing.
				if (_SearchPart != null)
				{
					return _SearchPart;
				}
				if (CurrentTooth != null && !_isFinalized) {
					ToothPart croppingHelper = CurrentTooth.GetPartByType(GetInputParts());
					ToothPart fp = CurrentTooth.GetPartByType(ToothPartType.PrepProviSplindleSegment);
					if (croppingHelper != null && fp != null) {
						ViewerObject viewerObject =
							_endoCrownService.UnsegmentedAroundPostCavity(
								croppingHelper,
								fp,
								float.MaxValue);
						// Nothing is cached on failure, so the next access tries the computation
						// again.
						if (viewerObject == null) {
							_uiMessaging.TraceAssert("UnsegmentedAroundPostCavity failed");
							return base.SearchPart;
						}
						ToothPart searchPart = new ToothPart(ToothPartType.SearchPart, GetScene());
						_SearchPart = searchPart;
						_SearchPart.SerializationDisabled = true;
						_SearchPart.SetMeshFrom(viewerObject, false);
						_SearchPart.SetRenderEffectAndRenderMaterialAndAllVisualPropertiesFrom(croppingHelper);
						CurrentTooth.AddPart(_SearchPart);
						return _SearchPart;
					}
					return base.SearchPart;
				}
				else {
					return null;
				}
			}
		}

		public override ToothPartTypeCollection GetModifiedParts() {
			return new ToothPartTypeCollection(ToothPartType.PrepProviSplindleSegmentAdapted);
		}

		public override ToothPartTypeCollection GetRequiredParts() {
			return new ToothPartTypeCollection(ToothPartType.PrepProviCrown);
		}

		public override ToothPartTypeCollection GetForbiddenParts() {
			return ToothPartTypeCollection.MergedParts;
		}

		public override bool? IsApplicableTooth(Tooth tooth, List<Tooth> tryTeeth, ref int toothPriority) {
			ToothPart generateTP = tooth.GetPartByType(DetermineGenerateToothPartType(tooth));
			var prepTP = GetPartForInput(tooth);
			if (
				prepTP == null ||
				prepTP.AxisOcclusal.isNaN_Or_Infinity ||
				prepTP.AxisOcclusal.isZeroVector ||
				prepTP.TriangleCount == 0 ||
				prepTP.IsUnregistered == true ||
				((tooth.Jaw != null) &&
				(tooth.Jaw.TiltProjectRequired == true))) {
				return false;
			}

			// HighPriority only when no adapted segment exists yet and the spindle segment is not
			// marked as used by this processor type. A missing spindle segment also counts, since
			// null != true; otherwise 0.
			int priority =
				((generateTP == null) &&
				(tooth.GetPartByType(ToothPartType.PrepProviSplindleSegment)?.GetProcessorsUsed(GetType()) != true))
				? HighPriority : 0;
			toothPriority = priority;
			// Returning null rather than true leaves the decision open, unlike the false above.
			return null;
		}

		public override ToothPartType DetermineGenerateToothPartType(Tooth tooth) {
			return ToothPartType.PrepProviSplindleSegmentAdapted;
		}

		public override void UndoAction() {
			// The flag is cleared before base undo so a later SearchPart access can rebuild the
			// region.
			RestoreMarginLine();
			_isFinalized = false;
			base.UndoAction();
		}

		public override void FinalizeActionForTooth(Tooth tooth) {
			// If either part is missing, extraction is skipped but base finalization still runs.
			if (tooth.GetPartByType(ToothPartType.PrepProviSplindleSegmentAdapted) != null &&
				tooth.GetPartByType(ToothPartType.PrepProviCrown) != null) {
				if (_endoCrownService.extractCrownPreparation(
						tooth.GetPartByType(ToothPartType.PrepProviCrown),
						tooth.GetPartByType(ToothPartType.PrepProviSplindleSegmentAdapted))
					!= 0) {
					ProcessorException.AddError("EndoCrownPreparationProcessor.GeneratingPreparationFailed");
					return;
				}
			}
			base.FinalizeActionForTooth(tooth);
			_isFinalized = true;
			CleanupGeneratedSearchPart();
		}

		private void CleanupGeneratedSearchPart() {
			if (_SearchPart != null) {
				// The region is hidden and detached before disposal, and the field is nulled so
				// repeated calls do nothing.
				_SearchPart.Visible = false;
				_SearchPart.RemovePart();
				_SearchPart?.Dispose();
				_SearchPart = null;
			}
		}

		protected override void Dispose(bool managed) {
			try {
				CleanupGeneratedSearchPart();
			}
			finally {
				base.Dispose(managed);
			}
		}
	}
}
