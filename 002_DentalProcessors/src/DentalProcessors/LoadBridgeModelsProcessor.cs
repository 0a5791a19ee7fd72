/*
 * Finds bridges whose teeth still need a library tooth model, loads those models and fits them to
 * two registration points clicked on the scan or CT data. GetApplicableTeeth gathers the candidate
 * teeth, groups them into bridges, drops bite splints and bridges with forbidden parts, and lowers
 * the priority to 0 while implants, waxup bottoms, extraction or copy-and-paste steps, or tooth
 * libraries are still missing. LoadAndInitToothModelsForAllTeeth or CloseGapsOfMissingToothModels
 * then load the models. AlignBridgeToothModels fits them in four steps, feeding on points from
 * ComputeStaticRegistrationPoint and ComputeMovingRegistrationPoint. The cached cervical border
 * centers, the click count and the DICOM-click flag are shared across these calls, and Reset
 * clears them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DentalData;
using DentalHelperLib;
using DentalBaseDotNet;
using DentalConfig;

namespace DentalProcessors {
	public partial class LoadBridgeModelsProcessor : LoadToothmodelProcessor {
		/// <summary>
		/// When null, the application setting LoadBridgeModelGingivaPointIsCenter decides. When
		/// false, each moving gingiva point is projected toward the matching contact point.
		/// </summary>
		public Nullable< bool > GingivaClickPointIsCenter;
		
		/// <summary>
		/// Together with the next five keys, these are the mesh data keys that
		/// HasToothModelSpecificMetaData looks for. A model carrying any one of them, and marked as
		/// used by this processor, counts as placed by this processor.
		/// </summary>
		public const String MeshDataStaticPoint01Label = "StaticPoint01";
		public const String MeshDataStaticPoint02Label = "StaticPoint02";
		public const String MeshDataStaticPoint01TypeLabel = "LastStaticRegistrationPointType01";
		public const String MeshDataStaticPoint02TypeLabel = "LastStaticRegistrationPointType02";

		public const String MeshDataIsDicomObjectClicked = "IsDicomObjectClicked";
		public const String MeshDataMinimumAllowedDistance = "MinimumAllowedDistance";
		public const String MeshDataMaximumAllowedDistance = "MaximumAllowedDistance";
		/// <summary>
		/// These two prefixes are not among the keys that IsEqualToSpecificMetaDataKey tests, so
		/// they do not mark a model as placed by this processor.
		/// </summary>
		public const String MeshDataPrefixOcclusalAxisForToothModel = "OcclusalAxisForToothModel";
		public const String MeshDataPrefixMesialAxisForToothModel = "MesialAxisForToothModel";

		/// <summary>
		/// When true, GetApplicableTeeth keeps teeth whose model came from another source even if
		/// neither the tooth nor its model is selected. Wizard calculation still skips them.
		/// </summary>
		public Nullable<bool> AssumeAllTeethAsSelectedInApplicableTeeth;
		/// <summary>
		/// When true, GetApplicableTeeth merges all allowed bridges into one list per jaw before
		/// FindNextBridge chooses among them.
		/// </summary>
		protected Nullable<bool> CombineAllBridgesOfOneJawIntoOne;
		/// <summary>
		/// Only takes effect together with CombineAllBridgesOfOneJawIntoOne. GetApplicableTeeth
		/// then returns the teeth of every merged bridge instead of only the chosen one.
		/// </summary>
		protected Nullable<bool> GetApplicableTeethSouldReturnTeethOfAllBridges;

		/// <summary>
		/// Carries the click point color and the primary-view mouse position to handlers of the two
		/// secondary-view placement events.
		/// </summary>
		public class PlacementSettingsForSecondaryViews {
			public System.Drawing.Color currentClickPointColor;
			public DentalBaseDotNet.Vec3 currentMousePositionInPrimaryView = DentalBaseDotNet.Vec3.Zero;
		}

		public delegate void OnSecondaryViewMouseMoveOverObjectForPlacementEventHandler(PlacementSettingsForSecondaryViews argsMayBeNull);
		public event OnSecondaryViewMouseMoveOverObjectForPlacementEventHandler OnSecondaryViewMouseMoveOverObjectForPlacementEvent;

		/// <summary>
		/// Forwards to raise_OnSecondaryViewMouseMoveOverObjectForPlacementEvent, which does
		/// nothing when no handler is attached.
		/// </summary>
		public void OnSecondaryViewMouseMoveOverObjectForPlacement(PlacementSettingsForSecondaryViews placementSettings) {
			this.raise_OnSecondaryViewMouseMoveOverObjectForPlacementEvent(placementSettings);
		}

		public delegate void OnSecondaryViewMouseDownObjectForPlacementEventHandler(PlacementSettingsForSecondaryViews placementSettings);
		public event OnSecondaryViewMouseDownObjectForPlacementEventHandler OnSecondaryViewMouseDownObjectForPlacementEvent;

		/// <summary>
		/// Forwards to raise_OnSecondaryViewMouseDownObjectForPlacementEvent, which does nothing
		/// when no handler is attached.
		/// </summary>
		public void OnSecondaryViewMouseDownObjectForPlacement(PlacementSettingsForSecondaryViews placementSettings) {
			this.raise_OnSecondaryViewMouseDownObjectForPlacementEvent(placementSettings);
		}

		/// <summary>
		/// When true and the first applicable tooth's jaw has a DICOM head scan,
		/// GetReferenceOcclusalAxis takes the axis from that scan instead of from the input part.
		/// </summary>
		protected bool _isDicomObjectClicked = false;
		
		/// <summary>
		/// When true, a model whose mesh int "ToothModelLoadedByDentalProjectFileReader" is nonzero
		/// is kept as a candidate even though another processor loaded it, regardless of selection.
		/// </summary>
		protected Nullable<bool> AllowOverrideImportedToothModels;
			
		/// <summary>
		/// If any assignment throws, the finally block disposes the base, so a half-built instance
		/// does not keep base resources. The success flag is set only after the last step.
		/// </summary>
		public LoadBridgeModelsProcessor() {
			bool success = false;
			try {
				this.ControlTypeName = "DentalProcessorControls.LoadBridgeModelsProcessorControl";
				this.MultithreadAction = false;
				this.JawMovementAllowed = false;
				this.m_ShowWarningOnLoadExisting = false;
				_isDicomObjectClicked = false;
				// NaN marks both cervical centers as not yet computed. ComputeMovingGingivaPoint01
				// and ComputeMovingGingivaPoint02 fill them on first use.
				_centerPointOfCervicalBorder01 = Vec3.NaN;
				_centerPointOfCervicalBorder02 = Vec3.NaN;
				_isModelTeethAlignmentSuccessful = false;
				_visibilityFlagsOfAllViewerObjects = new System.Collections.Generic.Dictionary<ViewerObject, bool>();
				this.UndoActionStoreBackupForApplicableTeethOnly = false;
				this.forceBowLibraryLoading = true;

				this.PlacementSettingsForSecondaryView = new PlacementSettingsForSecondaryViews();
				this.DisableBowPlacementRequired = true;
				// Taken from the application settings at construction, so later changes to the
				// setting do not reach an existing instance.
				this.IgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem = DentalData.Config.ApplicationSettings.LoadBridgeModelIgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem;
			
				_debugPos01 = null;
				_debugPos02 = null;
				success = true;
			} finally {
				if( !success ) { base.Dispose( true ); }
			}
		}

		/// <summary>
		/// Called from Dispose(true). Releases the debug spheres, the visibility dictionary and the
		/// placement settings, then runs the reset hook.
		/// </summary>
		void _initializeClass_InnerCalledWhenConsturctorFinished_() {
			if( _debugPos01 != null ) { _debugPos01.Dispose(); _debugPos01 = null; }
			if( _debugPos02 != null ) { _debugPos02.Dispose(); _debugPos02 = null; }
			if( _visibilityFlagsOfAllViewerObjects != null ) {
				var tmpOfIdisposable = _visibilityFlagsOfAllViewerObjects as IDisposable;
				if( tmpOfIdisposable != null ) { tmpOfIdisposable.Dispose(); }
				_visibilityFlagsOfAllViewerObjects = null;
			}
			if( PlacementSettingsForSecondaryView != null ) {
				var tmpOfIdisposable = PlacementSettingsForSecondaryView as IDisposable;
				if( tmpOfIdisposable != null ) { tmpOfIdisposable.Dispose(); }
				PlacementSettingsForSecondaryView = null;
			}
			_initializeClass_InnerCalledWhenConsturctorIsCallingReset_();
		}

		/// <summary>
		/// Empty hook, run on both the disposing path and the finalizing path of Dispose.
		/// </summary>
		void _initializeClass_InnerCalledWhenConsturctorIsCallingReset_() {
		}
		
		/// <summary>
		/// Without a jaw nothing is prepared and the base preparation is skipped. Otherwise
		/// CurrentBridgeTeeth records the applicable teeth before the base runs.
		/// </summary>
		public override void PrepareAction() {
			if(GetJaw() != null) {
				CurrentBridgeTeeth = ApplicableTeeth;
				base.PrepareAction();
			}
		}
		
		/// <summary>
		/// After the base has loaded and placed the models, rebuilds each model's occlusal and
		/// mesial axis from its model frame. Both axes are stored on the part and as
		/// "OcclusalDirection" and "MesialDirection" mesh data.
		/// </summary>
		public override void FinalizeAction() {
			base.FinalizeAction();
			
			// Initialize the occlusal and mesial axis of the bridge model with the orientation before moving in MGV.  -> These can be used as rotation axes during movement...
			foreach(Tooth t in this.ApplicableTeeth) {
				ToothPart toothPart = GetBridgeToothModel(t);
				if(toothPart != null) {
					Matrix4 mtw = toothPart.MatrixToWorld;
					// A missing "ToothModelInitialMatrix" falls back to identity, so the axes then
					// come from MatrixToWorld alone.
					Matrix4 initialMatrix = toothPart.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? Matrix4.Identity;
					Matrix4 matBeforeMovement = initialMatrix * mtw;
					// The model frame's Z axis gives the occlusal direction and its X axis the
					// mesial direction. Both are transformed as directions and normalized.
					Vec3 vecOcc = matBeforeMovement.MultDirMatrix(Vec3.AxisZ);
					Vec3 occlusalDirection = vecOcc.GetNormalized();
					toothPart.AxisOcclusal = occlusalDirection;
					Vec3 vecMesi = matBeforeMovement.MultDirMatrix(Vec3.AxisX);
					Vec3 mesialDirection = vecMesi.GetNormalized();
					toothPart.AxisMesial = mesialDirection;
					Vec3 axisOcclusal = toothPart.AxisOcclusal;
					toothPart.SetMeshData_Direction("OcclusalDirection", axisOcclusal, true, true);
					Vec3 axisMesial = toothPart.AxisMesial;
					toothPart.SetMeshData_Direction("MesialDirection", axisMesial, true, true);			
				}
			}
			// Keeps this instance reachable until the end of the method; the same call closes many
			// methods below.
			GC.KeepAlive(this);
		}
		
		/// <summary>
		/// Parts that may serve as input for placement. IsClickableObject also lets the user click
		/// parts of these types.
		/// </summary>
		public override ToothPartTypeCollection GetInputParts() {
			return new ToothPartTypeCollection(new ToothPartType[] {
				ToothPartType.Crown, 
				ToothPartType.Crown_Pontic, 
				ToothPartType.Shoulder,
				ToothPartType.ScanPreparationCrown,
				ToothPartType.ScanPreparationShoulder, 
				ToothPartType.OmniCamPreparationCrown, 
				ToothPartType.OrthoPlanApplianceModel, 
				ToothPartType.OrthoPlanRestorativeModel, 
				ToothPartType.MGXOccSurface} );
		}

		/// <summary>
		/// Built new on every call. HasForbiddenParts tests each part of a tooth against this list,
		/// so GetApplicableTeeth skips a bridge that already has a tooth model or any merged part
		/// other than abutments on any of its teeth.
		/// </summary>
		public override ToothPartTypeCollection GetForbiddenParts() {
			ToothPartTypeCollection forbiddenParts = new ToothPartTypeCollection();
			forbiddenParts.Add( ToothPartType.ToothModel );
			forbiddenParts.Add( ToothPartType.AbutmentEmpty_Search );
			forbiddenParts.Add( ToothPartType.BiteSplintModel );
			forbiddenParts.Add( ToothPartType.SimplifiedImplant_Search );
			forbiddenParts.Add( ToothPartType.SimplifiedAbutment_Search );
			forbiddenParts.Add( ToothPartType.MGXOccSurface );
			forbiddenParts.AddRange( ToothPartTypeCollection.MergedPartsExcludingAbutments.Minus( ToothPartType.SimplifiedImplantToABdistSearch ) );
			GC.KeepAlive(this);
			return forbiddenParts;
		}

		/// <summary>
		/// Virtual so derived processors can override it; here it defers to the base.
		/// </summary>
		public virtual bool IsPontic( Tooth t, bool considerWaxupTeethAsPontics ) {
			return LoadToothmodelProcessor.IsPontic( t, considerWaxupTeethAsPontics );
		}
		
		/// <summary>
		/// WritePontic is the only parameter this step changes.
		/// IsToothModelLoadingStillHighPriority reads the same parameter.
		/// </summary>
		public override ConstructionParamCollection GetModifiedConstructionParameters() {
			return new ConstructionParamCollection( ConstructionParam.WritePontic );
		}

		/// <summary>
		/// Returns the teeth of one bridge to load, or an empty list. It may set priority to 0 to
		/// defer loading until earlier steps are done.
		/// </summary>
		public override List<Tooth> GetApplicableTeeth( List<Tooth> tryTeeth, ref int priority) {
			// Null or empty input is returned as is, so a null list stays null.
			if( tryTeeth == null || tryTeeth.Count == 0) { return tryTeeth; }

			List<Tooth> teethWithMissingToothModels = new List<Tooth>();

			foreach(Tooth t in tryTeeth) {
				if( t == null ) continue;
				if( ReconstructionTypeCollection.TeethWithoutReconstruction.Contains( t.ReconstructionType ) ) continue;
				
				// Looks for a model in this order: ToothModel, then ToothModel_Pontic, then
				// ToothModel_Scan.
				ToothPart toothModel = t[ ToothPartType.ToothModel ];
				if( toothModel == null ) {
					toothModel = t[ ToothPartType.ToothModel_Pontic ];
					if( toothModel == null ) {
						toothModel = t[ ToothPartType.ToothModel_Scan ];
					}
				}

				// In ortho planning mode this replaces the lookup above entirely with the ortho
				// restorative model types.
				if( OrthoPlanningMode == true ) {
					toothModel = t.GetPartByType( ToothPartTypeCollection.OrthoPlanRestorativeToothModels );
				}

				// Teeth with no model, or with a model one of these processors loaded, are always
				// kept, so this step can run again on its own results. A model from any other
				// source is kept only as the next lines allow.
				if(toothModel != null && 
				   !toothModel.GetProcessorsUsed(typeof(LoadBridgeModelsProcessor)) && 
				   !toothModel.GetProcessorsUsed(this.GetType()) && 
				   !toothModel.GetProcessorsUsed("DentalProcessors.LoadBridgeModelsForBackwardPlanningProcessor") &&
				   !toothModel.GetProcessorsUsed("DentalProcessors.LoadBiteSplintModelsProcessor")
				) {
					// An imported model with the override flag set skips the selection test.
					// Otherwise the tooth is kept only outside wizard calculation, and only if the
					// tooth or its model is selected or AssumeAllTeethAsSelectedInApplicableTeeth
					// is true.
					if (!(AllowOverrideImportedToothModels.GetValueOrDefault() && toothModel.GetMeshData_Int("ToothModelLoadedByDentalProjectFileReader").GetValueOrDefault(0) != 0))
					{
						if( CalculateApplicableTeethForWizard == true || (!toothModel.IsSelected && !t.Selected && AssumeAllTeethAsSelectedInApplicableTeeth != true)) { continue; }
					}
				}
				teethWithMissingToothModels.Add(t);
			}

			// The later steps need the first tooth's jaw and its teeth, so a list without them
			// yields nothing.
			if( teethWithMissingToothModels.Count == 0 || teethWithMissingToothModels[0] == null || teethWithMissingToothModels[0].Jaw == null || teethWithMissingToothModels[0].Jaw.Teeth == null) return new List<Tooth>();

			// When the configuration check for the LBbridge feature fails, no tooth is applicable.
			if( !DentalData.Config.CanUsePaging(DentalData.Config.FeatureConfig.LBbridge) ) {
				return new List<Tooth>();
			}

			// Groups the candidate teeth into bridges, ignoring connector flags. The predicate
			// passed in compares teeth only by whether the first one is a bite splint.
			List<List<Tooth>> possibleBridges = ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(teethWithMissingToothModels, true, ReconstructionTypeCollection.TeethWithoutReconstruction, new Func<Tooth, Tooth, bool?>((x, y) => x.ReconstructionType == ReconstructionType.BiteSplint));
			if( possibleBridges.Count == 0 || possibleBridges[ 0 ] == null || possibleBridges[ 0 ].Count == 0 ) return new List<Tooth>();

			// Remove BiteSplints
			for(int j = 0; j < possibleBridges.Count; j++) {
				List<Tooth> bridge = possibleBridges[ j ];
				// After a removal the index steps back so the tooth that moved into that slot is
				// checked too. For [bite splint, bite splint, 14], both splints go and [14]
				// remains. A bridge left empty is removed from the outer list the same way.
				for(int i = 0; i < bridge.Count; i++) {
					if( bridge[ i ].ReconstructionType == ReconstructionType.BiteSplint ) {
						bridge.RemoveAt( i );
						i--;
					}
				}
				if( bridge.Count == 0 ) {
					possibleBridges.RemoveAt( j );
					j--;
				}
			}

			if( possibleBridges.Count == 0 || possibleBridges[ 0 ] == null || possibleBridges[ 0 ].Count == 0 )
				return new List<Tooth>();

			List<List<Tooth>> possibleBridgesAllowed = new List<List<Tooth>>();
			foreach(List<Tooth> teethPossibleBridge in possibleBridges) {
				// Only the first tooth of each bridge is tested. If it has an input part, that
				// part's occlusal axis decides; without one, a DICOM scan must be available.
				if( this.GetPartForInput(teethPossibleBridge[ 0 ]) != null ? this.GetPartForInput(teethPossibleBridge[ 0 ]).AxisOcclusal == Vec3.NaN : !IsDicomScanAvailable( teethPossibleBridge[ 0 ] ) ) continue; // no center-line for move-tool -> skip
				if( HasForbiddenParts( teethPossibleBridge ) )  continue; // bridge is already created by other processor or contains forbidden objects; skip
				List<Tooth> applicableTeeth = FilterOutForbiddenTeeth(teethPossibleBridge);
				if( applicableTeeth == null || applicableTeeth.Count == 0) continue; // check again because we did not consider the contraindications before
				// With this setting, a bridge loses as soon as one tooth is filtered out. For
				// example, four teeth with one forbidden reconstruction type give 3 < 4, so the
				// bridge is skipped.
				if(DentalData.Config.ApplicationSettings.LoadBridgeForbidIfOneToothIsForbidden && applicableTeeth.Count < teethPossibleBridge.Count) continue;
				// The bridge is kept with all its teeth, sorted in place along the jaw. The
				// filtered list is used only for the checks above.
				ToothSorter.SortTeethAlongJaw(teethPossibleBridge);
				possibleBridgesAllowed.Add(teethPossibleBridge);
			}
			if( possibleBridgesAllowed == null || possibleBridgesAllowed.Count == 0 ) return new List<Tooth>();

			// Each bridge goes to the upper or lower list according to its first tooth. The upper
			// list is added first, so at most two bridges remain.
			if(CombineAllBridgesOfOneJawIntoOne.GetValueOrDefault()) {
				List<Tooth> teethOfLowerJaw = new List<Tooth>();
				List<Tooth> teethOfUpperJaw = new List<Tooth>();
				foreach(List<Tooth> bridge in possibleBridgesAllowed) {
					if(bridge.Count == 0) continue;
					if(bridge[0].IsUpper == true) {teethOfUpperJaw.AddRange(bridge);}
					else {teethOfLowerJaw.AddRange(bridge);}
				}
				possibleBridgesAllowed.Clear();
				if(teethOfUpperJaw.Count > 0) possibleBridgesAllowed.Add(teethOfUpperJaw);
				if(teethOfLowerJaw.Count > 0) possibleBridgesAllowed.Add(teethOfLowerJaw);
			}

			// sort the list of possible bridges: the last bridge to process should be the one that is left most distal
			ToothSorter.SortTeethAlongJaw(possibleBridgesAllowed);

			// FindNextBridge chooses the bridge to process and sets the priority that the checks
			// below may lower.
			List<Tooth> bridgeTeeth = FindNextBridge( possibleBridgesAllowed, teethWithMissingToothModels, ref priority);
			if( bridgeTeeth == null || bridgeTeeth.Count == 0 || bridgeTeeth[0] == null ) { 
				return new List<Tooth>();
			}
			
			if(priority > 0) {
				List<Tooth> allTeeth = new List<Tooth>();
				allTeeth.AddRange(bridgeTeeth);
				allTeeth.AddRange(teethWithMissingToothModels);
				foreach( Tooth tooth in allTeeth ) {
					// This matches a tooth with an implant type other than None or CustomAbutment
					// whose implant has neither an abutment nor a scan abutment, or whose
					// simplified implant has no simplified abutment.
					if( (tooth.ImplantType != ImplantType.None && tooth.ImplantType != ImplantType.CustomAbutment && ((tooth[ToothPartType.Implant] != null && tooth[ToothPartType.Abutment] == null && tooth[ToothPartType.ScanAbutment] == null ) || (tooth[ToothPartType.SimplifiedImplant] != null && tooth[ToothPartType.SimplifiedAbutment] == null)))) {
						// Implants are needed but COULD be not there yet -> high priority to allow the implant processor to compute the abutment axes.
						priority = 0;
						break;
					}
				}

				if(priority > 0) {
					// During wizard calculation, and with this setting on, the waxup-bottom check
					// covers every tried tooth instead of only the bridge.
					var postponeVwIfPriorityIsHigh = DentalData.Config.ApplicationSettings.VirtualWaxupBottomPostponeToothModelLoadingInWholeSceneIfHighPriority;
					var postponeToAllTeeth = CalculateApplicableTeethForWizard == true && postponeVwIfPriorityIsHigh;
					var teethToPostponeLoadingIfVw = postponeToAllTeeth ? tryTeeth : bridgeTeeth;
					var needToPostPoneLoading = NeedPostPoneToothModelLoadingUntilVirtualWaxupBottomsAreFinished(teethToPostponeLoadingIfVw);
					if( needToPostPoneLoading == true ) {
						priority = 0;
					} else {
						if( priority > 0 ) {
							// These helper processors are static, so all instances share them.
							// They are created on first use and only their GetApplicableTeeth is
							// called, to learn whether they still have work of positive priority
							// on the same teeth.
							if(_VirtualToothExtractionProcessor == null) _VirtualToothExtractionProcessor = new VirtualToothExtractionProcessor();
							int tmpPriority = 0;
							var extractionTeeth = _VirtualToothExtractionProcessor.GetApplicableTeeth(bridgeTeeth, ref tmpPriority);
							if( extractionTeeth != null && extractionTeeth.Count > 0 && tmpPriority > 0 ) {
								// Virtual teeth already there? Need delay, because Abutment, Pontics, Disencumberments are still missing!
								priority = 0;
							}
							
							if(_copyAndPasteToothProcessor == null) _copyAndPasteToothProcessor = new CopyAndPasteToothProcessor();
							tmpPriority = 0;
							var copyAndPaste = _copyAndPasteToothProcessor.GetApplicableTeeth(bridgeTeeth, ref tmpPriority);
							if( copyAndPaste != null && copyAndPaste.Count > 0 && tmpPriority > 0 ) {
								// Virtual teeth candidates already there? Need delay, because Abutment, Pontics, Disencumberments are still missing!
								priority = 0;
							}
						}
					}
				}
			}
			
			if( priority > 0 ) {
				// Only an explicit false defers loading; a null value leaves the priority
				// unchanged.
				if( bridgeTeeth[0].Jaw.HasInstalledToothModelLibraries.HasValue && !bridgeTeeth[0].Jaw.HasInstalledToothModelLibraries.GetValueOrDefault(false) ) {
					priority = 0;
				}
			}
			// Returns the teeth of all merged bridges, upper jaw first. The priority still
			// reflects the bridge that FindNextBridge chose.
			if (CombineAllBridgesOfOneJawIntoOne.GetValueOrDefault() && GetApplicableTeethSouldReturnTeethOfAllBridges.GetValueOrDefault() && bridgeTeeth.Count > 0) {
				var allTeethToLoad = new List<Tooth>();
				foreach(List<Tooth> bridge in possibleBridgesAllowed) {
					if(bridge.Count == 0) continue;
					allTeethToLoad.AddRange(bridge);
				}
				return allTeethToLoad;
			}

			return bridgeTeeth;
		}

		/// <summary>
		/// Only models that this processor loaded, by processor mark and metadata key, are touched.
		/// Models from other steps keep their serialization state.
		/// </summary>
		public override void UndoAction() {
			base.UndoAction();
			// re-enable serialization of bridge models that was disabled after loading them
			foreach(Tooth t in ApplicableTeeth) {
				bool loadedByThisProcessor;
				ToothPart toothPart = GetBridgeToothModel(t, out loadedByThisProcessor);
				if(toothPart != null && loadedByThisProcessor) {
					toothPart.SerializationDisabled = false;
				}
			}
		}

		/// <summary>
		/// teeth must hold at least one tooth, because the reference axis comes from teeth[0]. Each
		/// step moves the models and updates both moving points in place, so the next step sees
		/// where the points ended up. The success flag, reported by GetAutoAcceptOnWizardClose, is
		/// set only once all four steps succeed.
		/// </summary>
		public bool AlignBridgeToothModels( List<Tooth> teeth, Vec3 staticPoint01, Vec3 staticPoint02, ref Vec3 movingPoint01, ref Vec3 movingPoint02 ) {
			if(teeth == null) return false;

			Vec3 refOcclusalAxis = GetReferenceOcclusalAxis(teeth[0]);
			if (refOcclusalAxis == Vec3.NaN)
			{
				return false;
			}
			_isModelTeethAlignmentSuccessful = false;
			
			bool isBowFlipped = FlipBridgeToothModelsBowToFitWithReferenceOcclusalAxis(teeth, refOcclusalAxis, ref movingPoint01, ref movingPoint02);
			if (!isBowFlipped)
			{
				return false;
			}
			
			bool isFirstRegistrationDone = RegisterBridgeModelTeethToClickPoints(teeth, staticPoint01, staticPoint02, ref movingPoint01, ref movingPoint02);
			if (!isFirstRegistrationDone)
			{
				return false;
			}
			
			// NaN makes the rotation use the average axis of the first and last models after the
			// first registration.
			bool isModelsRotated = AlignBridgeToothModelsToReferenceOcclusalAxis(teeth, refOcclusalAxis, Vec3.NaN, ref movingPoint01, ref movingPoint02);
			if (!isModelsRotated)
			{
				return false;
			}

			// A second registration is needed because the rotation about the points' midpoint
			// shifts the models away from the clicked points.
			bool isSecondRegistrationDone = RegisterBridgeModelTeethToClickPoints(teeth, staticPoint01, staticPoint02, ref movingPoint01, ref movingPoint02);
			if (!isSecondRegistrationDone)
			{
				return false;
			}
			
			_isModelTeethAlignmentSuccessful = true;
			return true;
		}

		/// <summary>
		/// Only the first tooth that has a model with an occlusal axis is tested. If its axis is at
		/// 90 degrees or more from the reference, every model and both moving points are rotated by
		/// 180 degrees about the X axis. For example, 2.5 rad is about 143 degrees, so the models
		/// flip; 1.0 rad is about 57 degrees, so nothing moves. Either way the method returns true.
		/// It returns false when no tooth qualifies or no angle is found.
		/// </summary>
		public bool FlipBridgeToothModelsBowToFitWithReferenceOcclusalAxis(List<Tooth> teeth, Vec3 refOcclusalAxis, ref Vec3 movingPoint01, ref Vec3 movingPoint02)
		{
			// first make sure the bow fits the scan info -> it can happen that the mirrored version fits better
			foreach (Tooth singleTooth in teeth) {
				ToothPart toothPart = GetBridgeToothModel(singleTooth);
				if (toothPart != null && toothPart.AxisOcclusal != Vec3.NaN) {
					Vec3 curOcclusalAxis = toothPart.AxisOcclusal;
					double angle = refOcclusalAxis.CalculateInnerAngle(curOcclusalAxis);
					// float.MaxValue is treated as a failed angle calculation; the loop then stops
					// and the method returns false.
					if (angle != float.MaxValue) {
						if (angle * 180.0 / Math.PI >=90) {
							// rotate all models around X-Axis to fit the reference occlusal axis
							Vec3 rotationAxis = new Vec3(1, 0, 0);
							Matrix4 flipMatrixBow = Matrix4.Rotation( rotationAxis, (float)Math.PI );
							movingPoint01 = flipMatrixBow.Mult(movingPoint01);
							movingPoint02 = flipMatrixBow.Mult(movingPoint02);
							foreach (Tooth tooth in teeth) {
								ToothPart bridgeToothModel = GetBridgeToothModel( tooth );
								if (bridgeToothModel != null) {	
									Matrix4 m = flipMatrixBow;
									bridgeToothModel.MatrixToWorld = bridgeToothModel.MatrixToWorld * m;
									
									var curAxyOcclusal = bridgeToothModel.AxisOcclusal;
									Vec3 correctedOcclusalAxis = flipMatrixBow.MultDirMatrix(curAxyOcclusal).GetNormalized();
									bridgeToothModel.AxisOcclusal = correctedOcclusalAxis;

									var curAxisMesial = bridgeToothModel.AxisMesial;
									// A mesial axis that is NaN or infinite is left as it is
									// instead of being rotated.
									if (!curAxisMesial.isNaN_Or_Infinity)
									{
										Vec3 correctedMesialAxis = flipMatrixBow.MultDirMatrix(curAxisMesial).GetNormalized();
										bridgeToothModel.AxisMesial = correctedMesialAxis;	
									}
								}
							}
						}
						GC.KeepAlive(this);
						return true;	
					}
					break;
				}
			}
			GC.KeepAlive(this);
			return false;
		}

		/// <summary>
		/// Builds one rotation that turns the chosen axis onto the reference axis, keeps the
		/// direction between the moving points as the preferred axis, and pivots about their
		/// midpoint. The rotation is applied to both points and to every model's matrix and axes.
		/// It always returns true.
		/// </summary>
		public bool AlignBridgeToothModelsToReferenceOcclusalAxis(List<Tooth> teeth, Vec3 refOcclusalAxis, Vec3 avgOcclusalAxis, ref Vec3 movingPoint01, ref Vec3 movingPoint02)
		{
			Vec3 axis = new Vec3();
			// A usable average passed in by the caller wins. Otherwise the axis is averaged from
			// the first and last models.
			if (!avgOcclusalAxis.isZeroVector && !avgOcclusalAxis.isNaN_Or_Infinity)
			{
				axis = avgOcclusalAxis;
			}
			else
			{
				axis = GetAverageOcclusalAxisOfAlignedToothModels(teeth);
			}

			// For points (0,0,0) and (10,2,0) the pivot is (5,1,0).
			Vec3 avgRotationPoint = (movingPoint01 + movingPoint02) / 2;
			
			// flip models to fit to static points of model scan
			// next we need to align the teeth parts alongside the axis connecting the two selected points to become the symmetry axis of the dental bridge -> Compute the angle between those two axes
			Vec3 movingPointsNormalized = (movingPoint01 - movingPoint02).GetNormalized();
			Matrix4 flipMatrix = Matrix4.RotationWithPreferredAxis(axis, refOcclusalAxis, movingPointsNormalized, avgRotationPoint);
			
			movingPoint01 = flipMatrix.Mult(movingPoint01);
			movingPoint02 = flipMatrix.Mult(movingPoint02);
			
			foreach (Tooth tooth in teeth) {
				ToothPart bridgeToothModel = GetBridgeToothModel(tooth);
				if (bridgeToothModel != null) {	
					Matrix4 m = flipMatrix;
					bridgeToothModel.MatrixToWorld = bridgeToothModel.MatrixToWorld * m;
					
					var curAxyOcclusal = bridgeToothModel.AxisOcclusal;
					Vec3 correctedOcclusalAxis = flipMatrix.MultDirMatrix(curAxyOcclusal).GetNormalized();
					bridgeToothModel.AxisOcclusal = correctedOcclusalAxis;

					var curAxisMesial = bridgeToothModel.AxisMesial;
					if (!curAxisMesial.isNaN_Or_Infinity)
					{
						Vec3 correctedMesialAxis = flipMatrix.MultDirMatrix(curAxisMesial).GetNormalized();
						bridgeToothModel.AxisMesial = correctedMesialAxis;	
					}
				}
			}
			GC.KeepAlive(this);
			return true;
		}

		/// <summary>
		/// tooth must not be null. The jaw needs DicomInfo and a non-null first head scan.
		/// </summary>
		public bool IsDicomScanAvailable(Tooth tooth) {
			return tooth.Jaw != null && tooth.Jaw.DicomInfo != null && tooth.Jaw.DicomHeadScans.Count > 0 && tooth.Jaw.DicomHeadScans[0] != null;
		}

		/// <summary>
		/// Lets the wizard auto-accept only after AlignBridgeToothModels has completed all its
		/// steps.
		/// </summary>
		public override Nullable<bool> GetAutoAcceptOnWizardClose() {
			return _isModelTeethAlignmentSuccessful;
		}
		
		/// <summary>
		/// With a clicked DICOM scan, the axis is the third axis of the scan's oriented bounding
		/// box, negated for quadrants up to 2. Otherwise the input part's occlusal axis is used.
		/// Both results are normalized.
		/// </summary>
		public virtual Vec3 GetReferenceOcclusalAxis(Tooth tooth) {
			Vec3 result = Vec3.NaN;
			// decide between reference models or DICOM scans (normal or mirrored)
			if (DicomObject != null && _isDicomObjectClicked)
			{
				OBox3 bb3 = DicomObject.BoundingBoxO;
				result = bb3.GetAxis(2);
				if (tooth.Quadrant <= 2)
				{
					result *= -1;
				}
			}
			else
			{
				ToothPart inputPart = this.GetPartForInput(tooth);
				if (inputPart == null)
				{
					return Vec3.NaN;
				}
				result = inputPart.AxisOcclusal;
			}
			Vec3 refOcclusalAxis = result.GetNormalized();
			GC.KeepAlive(this);
			return refOcclusalAxis;
		}
		
		/// <summary>
		/// The 01 point types take the first click and the 02 types take the second. Any other type
		/// gives Vec3.Zero.
		/// </summary>
		public Vec3 ComputeStaticRegistrationPoint(Vec3 firstClickPos, Vec3 secondClickPos, RegistrationPointType registrationPointType) {
			Vec3 result = Vec3.Zero;
			switch(registrationPointType) {
				case RegistrationPointType.Static_Contact_Point_01:
				case RegistrationPointType.Static_Gingiva_Point_01:
					result = firstClickPos;
					break;
				case RegistrationPointType.Static_Contact_Point_02:
				case RegistrationPointType.Static_Gingiva_Point_02:
					result = secondClickPos;
					break;
				default:
					break;
			}
			return result;
		}

		/// <summary>
		/// Dispatches to the contact or gingiva computation for the mesial (01) or distal (02) end
		/// of the bridge. Any other type gives Vec3.Zero.
		/// </summary>
		public Vec3 ComputeMovingRegistrationPoint(RegistrationPointType registrationPointType) {
			Vec3 result = Vec3.Zero;
			switch(registrationPointType) {
				case RegistrationPointType.Moving_Contact_Point_01:
					result = ComputeMovingContactPoint01();
					break;
				case RegistrationPointType.Moving_Contact_Point_02:
					result = ComputeMovingContactPoint02();
					break;
				case RegistrationPointType.Moving_Gingiva_Point_01:
					result = ComputeMovingGingivaPoint01();
					break;
				case RegistrationPointType.Moving_Gingiva_Point_02:
					result = ComputeMovingGingivaPoint02();
					break;
				default:
					break;
			}
			return result;
		}
		
		/// <summary>
		/// The click count is cleared only for a new placement. The cached cervical centers are
		/// always cleared, so the next gingiva point is recomputed from the current models.
		/// </summary>
		public virtual void Reset( bool newPlacementRequested ) {
			if(newPlacementRequested) {
				this.NumLeftButtonClicks = 0;
			}
			
			if(!_centerPointOfCervicalBorder01.isNaN) {
				_centerPointOfCervicalBorder01 = Vec3.NaN;
			}
			if(!_centerPointOfCervicalBorder02.isNaN) {
				_centerPointOfCervicalBorder02 = Vec3.NaN;
			}
		}
		
		/// <summary>
		/// ApplicableTeeth must not be empty. When both end teeth are in odd quadrants, the last
		/// index is the mesial end; otherwise index 0 is. For three teeth in quadrant 1 this
		/// returns 2, and for three teeth in quadrant 2 it returns 0.
		/// </summary>
		public int GetMesialToothIDAccordingToCurrentBridge() {
			if(this.ApplicableTeeth[0].Quadrant % 2 != 0 && this.ApplicableTeeth[this.ApplicableTeeth.Count-1].Quadrant % 2 != 0) {
				return this.ApplicableTeeth.Count - 1;
			} else {
				return 0;
			}
		}

		/// <summary>
		/// Returns the opposite end from the mesial tooth. For a single tooth both ends are index
		/// 0, so mesial and distal name the same tooth.
		/// </summary>
		public int GetDistalToothIDAccordingToCurrentBridge() {
			if(GetMesialToothIDAccordingToCurrentBridge() == ApplicableTeeth.Count - 1) {
				return 0;
			} else {
				return ApplicableTeeth.Count - 1;
			}
		}

		/// <summary>
		/// A part counts as loaded by this processor only if it carries this processor's runtime
		/// type mark and at least one of the metadata keys.
		/// </summary>
		public virtual ToothPart GetBridgeToothModel(Tooth t, out bool out_partWasLoadedByThisProcessor) {
			ToothPart res = GetBridgeToothModel(t);
			if(res == null) {
				out_partWasLoadedByThisProcessor = false;
				return null;
			}

			if(res.GetProcessorsUsed(this.GetType()) && HasToothModelSpecificMetaData(res)) {
				out_partWasLoadedByThisProcessor = true;
			} else {
				out_partWasLoadedByThisProcessor = false;
			}
			return res;
		}

		/// <summary>
		/// Uses GetToothModelTypes, so derived processors that change those types also change what
		/// counts as the bridge model here.
		/// </summary>
		public virtual ToothPart GetBridgeToothModel(Tooth t) {
			var tmpRes = t.GetPartByType(this.GetToothModelTypes());
			GC.KeepAlive(this);
			return tmpRes;
		}

		/// <summary>
		/// Returns false as soon as the tooth has an anatomic part or a model part. Without
		/// occlusal-surface and bite-splint model parts, a bite-splint tooth is low priority only
		/// in this exact class, not in derived ones. Any other tooth is high priority when its
		/// WritePontic parameter is above 0.
		/// </summary>
		public virtual bool IsToothModelLoadingStillHighPriority(Tooth t) {
			
			var tmpToothParts = ToothPartTypeCollection.AnatomicParts.Join(this.GetToothModelTypes());
			if(t.GetPartByType(tmpToothParts) != null) {
				GC.KeepAlive(this);
				return false;
			}
			
			if(t[ToothPartType.MGXOccSurface] == null && t[ToothPartType.BiteSplintModel] == null) {
				if(ReconstructionTypeCollection.BiteSplints.Contains(t.ReconstructionType) && this.GetType() == typeof(DentalProcessors.LoadBridgeModelsProcessor)) {
					// bite splints are only evaluated in the derived load bridge processors -> give them less priority otherwise
					GC.KeepAlive(this);
					return false;
				}
				
				var constructionParamValue = t.GetConstructionParam(ConstructionParam.WritePontic, false);
				GC.KeepAlive(this);
				return constructionParamValue > 0;
			}
			GC.KeepAlive(this);
			return false;
		}

		/// <summary>
		/// Null or empty input gives a new empty list. Teeth keep their input order.
		/// </summary>
		public List<Tooth> GetTeethWithMissingToothModels( List<Tooth> teeth) {
			if(teeth == null || teeth.Count == 0) return new List<Tooth>();
			List<Tooth> teethWithMissingToothModels = new List<Tooth>();
			foreach(Tooth t in teeth) {
				ToothPart tPart = this.GetBridgeToothModel(t);
				if(tPart == null) {
					teethWithMissingToothModels.Add(t);
				}
			}
			GC.KeepAlive(this);
			return teethWithMissingToothModels;
		}

		/// <summary>
		/// Loads models with the given library only for applicable teeth that still lack one,
		/// leaving already placed models untouched.
		/// </summary>
		public void CloseGapsOfMissingToothModels(string libName, Scene scene, double opacity) {
			if(scene == null || string.IsNullOrEmpty(libName)) {GC.KeepAlive(this); return;} 
			
			List<Tooth> teethWithMissingToothModels = this.GetTeethWithMissingToothModels(ApplicableTeeth);
			if(teethWithMissingToothModels.Count > 0) {
				LoadAndInitMissingToothModels(teethWithMissingToothModels, libName, opacity);
			}
		}

		/// <summary>
		/// Sets the library override and clears both bow fields before FinalizeActionForJaw loads
		/// the models. Unlike LoadAndInitToothModelsForAllTeeth, the new models are shown and stay
		/// serializable. A tooth still lacking a model after loading returns false and leaves the
		/// remaining teeth unconfigured. A missing library file is recorded as "ModelFileNotFound"
		/// and reported; any other exception is recorded with its message.
		/// </summary>
		private bool LoadAndInitMissingToothModels(List<Tooth> teethWithMissingToothModels, string libName, double opacity) {
			this.SetOverrideFilename(libName); // use the fitting library for the missing tooth numbers
			m_LowerToothBow = null;
			m_UpperToothBow = null;
			try {
				FinalizeActionForJaw(teethWithMissingToothModels);
				
				foreach(Tooth t in teethWithMissingToothModels) {
					ToothPart toothModelOfBridge = GetBridgeToothModel(t);
					if(toothModelOfBridge != null) {						
						toothModelOfBridge.Visible = true;
						toothModelOfBridge.Opacity = opacity;
						toothModelOfBridge.IsMouseCollider = MouseColliderState.Active;
                        toothModelOfBridge.SerializationDisabled = false;
					} else {
						return false;
					}
				}
			} catch( ToothLibraryFileNotFoundException ) {
				this.ProcessorException.AddError("ModelFileNotFound", teethWithMissingToothModels);
				ErrorReporting.HandleException(new ToothLibraryFileNotFoundException(libName));
				return false;
			} catch( Exception ex ) {
				this.ProcessorException.AddError( ex.Message, teethWithMissingToothModels );
				return false;
			}
			return true;
		}

		/// <summary>
		/// With one tooth, that model's axis is returned without normalizing. With more, the
		/// normalized mean of the first and last models is returned and middle teeth are ignored:
		/// (0,0,1) and (0,1,0) give (0,0.5,0.5), normalized to about (0,0.707,0.707). A missing
		/// model gives NaN.
		/// </summary>
		public DentalBaseDotNet.Vec3 GetAverageOcclusalAxisOfAlignedToothModels(List<Tooth> teethWithToothModels)
		{
			if (teethWithToothModels is null || teethWithToothModels.Count == 0)
			{
				return Vec3.NaN;
			}
			Vec3 avgOcclusalAxisInternal = new Vec3(0,0,0);
			if (teethWithToothModels.Count == 1)
			{
				ToothPart tmFirst = GetBridgeToothModel( teethWithToothModels[ 0 ] );
				if(tmFirst != null) {
					Vec3 tmFirstAxisOcclusal = tmFirst.AxisOcclusal;
					avgOcclusalAxisInternal += tmFirstAxisOcclusal;	
				} else {
					return Vec3.NaN;
				}
			}
			else
			{
				// use the average occlusal axis calculated of the FIRST and LAST tooth
				ToothPart tmFirst = GetBridgeToothModel(teethWithToothModels[0]);
				ToothPart tmLast = GetBridgeToothModel(teethWithToothModels[teethWithToothModels.Count-1]);
				if (tmFirst != null && tmLast != null) {
					Vec3 tmLastAxisOcclusal = tmLast.AxisOcclusal;
					avgOcclusalAxisInternal = tmFirst.AxisOcclusal + tmLastAxisOcclusal;
					avgOcclusalAxisInternal /= 2.0;
					avgOcclusalAxisInternal = avgOcclusalAxisInternal.GetNormalized();
				} else {
					return Vec3.NaN;
				}
			}
			GC.KeepAlive(this);
			return avgOcclusalAxisInternal;
		}
		
		/// <summary>
		/// Clears earlier errors, sets the library override and the bow fields, and calls
		/// Reset(false), which keeps the click count but drops the cached cervical centers. Drawing
		/// is suppressed until the using block ends, including on the early returns. Loaded models
		/// start hidden, and their serialization follows
		/// SerializationDisabledAfterLoadAndInitToothModelsForAllTeeth, which UndoAction later
		/// undoes.
		/// </summary>
		public bool LoadAndInitToothModelsForAllTeeth(string libName, double opacity ) {
			this.ProcessorExceptionReset();
			this.SetOverrideFilename( libName );
			m_UpperToothBow = null;
			m_LowerToothBow = null;
			this.Reset( false );
			
			using (var v = this.GetScene().GetSuppressDrawLock()) {
				try {
					this.FinalizeAction();

                    foreach( Tooth t in ApplicableTeeth ) {
						ToothPart bridgeToothModels = GetBridgeToothModel(t);
						if(bridgeToothModels == null) {
							return false;
						}

						bridgeToothModels.Visible = false;
						bridgeToothModels.Opacity = opacity;
						bridgeToothModels.IsMouseCollider = MouseColliderState.Active;
						bridgeToothModels.SerializationDisabled = SerializationDisabledAfterLoadAndInitToothModelsForAllTeeth;
					}
				} catch( ToothLibraryFileNotFoundException ) {
					this.ProcessorException.AddError("ModelFileNotFound", this.ApplicableTeeth);
					ErrorReporting.HandleException(new ToothLibraryFileNotFoundException(libName));
					return false;
				} catch( Exception ex ) {
					this.ProcessorException.AddError( ex.Message, this.ApplicableTeeth );
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Virtual so derived processors can choose whether freshly loaded models are serialized;
		/// here they are not.
		/// </summary>
		protected virtual bool SerializationDisabledAfterLoadAndInitToothModelsForAllTeeth {
			get {
				return true;
			}
		}

		/// <summary>
		/// True when any mesh data key of tp matches one of the seven keys tested by
		/// IsEqualToSpecificMetaDataKey.
		/// </summary>
		public bool HasToothModelSpecificMetaData(ToothPart tp) {
			return tp.GetMeshDataKeys().Exists( IsEqualToSpecificMetaDataKey );
		}

		private bool IsEqualToSpecificMetaDataKey(string s) {
			var res = MeshDataStaticPoint01Label.Equals(s) ||
				MeshDataStaticPoint02Label.Equals(s) ||
				MeshDataStaticPoint01TypeLabel.Equals(s) ||
				MeshDataStaticPoint02TypeLabel.Equals(s) ||
				MeshDataIsDicomObjectClicked.Equals(s) ||
				MeshDataMinimumAllowedDistance.Equals(s) ||
				MeshDataMaximumAllowedDistance.Equals(s);
			GC.KeepAlive(this);
			return res;
		}
		
		/// <summary>
		/// DICOM scans are always clickable, as are parts of input types. A model-type part is
		/// clickable only when it belongs to none of the applicable teeth, so the bridge models
		/// being placed are not targets.
		/// </summary>
		public virtual bool IsClickableObject( ViewerObject vo ) {
			if(vo == null) {
				return false;
			}
			ToothPart toothPart = vo as ToothPart;
			
			bool isModelOfBridge = (toothPart != null && this.GetToothModelTypes().Contains( toothPart.PartType ));
			if (isModelOfBridge) {
				foreach( Tooth t in this.ApplicableTeeth ) {
					if( !toothPart.Teeth.Contains( t ) ) continue;
					isModelOfBridge = false;
					break;
				}
			}

			DicomScan dicomScan = vo as DicomScan;
			var res = (dicomScan != null || (toothPart != null && (this.GetInputParts().Contains( toothPart.PartType ) || isModelOfBridge )));
			GC.KeepAlive(this);
			return res;
		}

		/// <summary>
		/// Static, so every instance shares these two helpers; GetApplicableTeeth creates them on
		/// first use.
		/// </summary>
		private static CopyAndPasteToothProcessor _copyAndPasteToothProcessor = null;
		private static VirtualToothExtractionProcessor _VirtualToothExtractionProcessor = null;
		/// <summary>
		/// ApplicableTeeth must not be empty. Returns the first head scan of the first tooth's jaw,
		/// or null when IsDicomScanAvailable fails.
		/// </summary>
		public DicomScan DicomObject {
			get {
				List<Tooth> t = ApplicableTeeth;
				DicomScan dicomScan;
				if(IsDicomScanAvailable(t[0])) {
					dicomScan = ApplicableTeeth[ 0 ].Jaw.DicomHeadScans[0];
					return dicomScan;
				}
				return null;
			}
		}

		public override Nullable < bool > DicomDataIsInputPart {
			get {
				return true;
			}
		}

		public bool IsDicomObjectClicked {
			get {
				return _isDicomObjectClicked;
			}
			set {
				_isDicomObjectClicked = value;
			}
		}

		// Center of cervical border of the first tooth clicked by the user
		public Vec3 CenterPointOfCervicalBorder01 {
			get {
				return _centerPointOfCervicalBorder01;
			}
			set {
				_centerPointOfCervicalBorder01 = value;
			}
		}

		// Center of cervical border of the second tooth clicked by the user
		public Vec3 CenterPointOfCervicalBorder02 {
			get {
				return _centerPointOfCervicalBorder02;
			}
			set {
				_centerPointOfCervicalBorder02 = value;
			}
		}

		/// <summary>
		/// PrepareAction sets this to ApplicableTeeth before the base preparation runs.
		/// </summary>
		public List<Tooth> CurrentBridgeTeeth {
			get {
				return _currentBridgeTeeth;
			}
			set {
				_currentBridgeTeeth = value;
			}
		}

		// indicate whether pontic bow placement or the applicable teeth is reseted
		public bool IsPreviewMode {
			get {
				return _isPreviewMode;
			}
			set {
				_isPreviewMode = value;
			}
		}

		// Defines the initial mouse positions of the secondary views when the user enters an interactive register mode for bow placement (or when he switches from one register to another one).
		public PlacementSettingsForSecondaryViews PlacementSettingsForSecondaryView {
			get {
				return _placementSettingsForSecondaryView;
			}
			set {
				_placementSettingsForSecondaryView = value;
			}
		}

		// Triggers always whenever the mouse moves inside the occluso-mesial-view over the current 3D-object during the movement process of the current preseted pontic models and the mouse is still not clicked.
		protected void raise_OnSecondaryViewMouseMoveOverObjectForPlacementEvent( PlacementSettingsForSecondaryViews value0 ) {
			// Copying the handler to a local first means an unsubscribe between the null check and
			// the call cannot lead to calling null.
			var handler = OnSecondaryViewMouseMoveOverObjectForPlacementEvent;
			if( handler != null ) {
				handler(value0);
			}
		}

		// Triggers always whenever the mouse is left or right clicked inside the occluso-mesial-view over the current 3D-object during the movement process of the current preseted pontic models.
		protected void raise_OnSecondaryViewMouseDownObjectForPlacementEvent( PlacementSettingsForSecondaryViews value0 ) {
			// Same local copy as above, so the handler checked is the one called.
			var handler = OnSecondaryViewMouseDownObjectForPlacementEvent;
			if( handler != null ) {
				handler(value0);
			}
		}

		/// <summary>
		/// Drops teeth with a forbidden part or a forbidden reconstruction type and keeps the rest
		/// in input order.
		/// </summary>
		protected List<Tooth> FilterOutForbiddenTeeth( List<Tooth> allTeeth ) {
			List<Tooth> applicableTeeth = new List<Tooth>();
			foreach(Tooth t in allTeeth) {
				if( HasForbiddenParts( t ) ) continue;
				if(!this.GetForbiddenReconstructionType().Contains(t.ReconstructionType)) {
					applicableTeeth.Add(t);
				}
			}
			GC.KeepAlive(this);
			return applicableTeeth;
		}
		
		/// <summary>
		/// A null or empty list gives false; the first tooth with a forbidden part gives true.
		/// </summary>
		protected bool HasForbiddenParts( List<Tooth> teeth ) {
			if( teeth == null ) { return false; }
			foreach(Tooth tooth in teeth) {
				if( HasForbiddenParts( tooth ) ) {
					GC.KeepAlive(this);
					return true;
				}
			}
			return false;
		}

		protected bool HasForbiddenParts( Tooth tooth ) {
			foreach(ToothPart toothPart in tooth.Parts) {
				if( this.GetForbiddenParts().Contains( toothPart.PartType ) ) {
					GC.KeepAlive(this);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True when any tooth of toothList is also in bridge.
		/// </summary>
		protected bool IsBridgeInToothList( List<Tooth> bridge, List<Tooth> toothList ) {
			foreach(Tooth t in toothList) {
				if(bridge.Contains(t)) {
					GC.KeepAlive(this);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Checks only the first and last applicable teeth. Each must have a model marked with this
		/// processor's type and carrying a metadata key. An empty ApplicableTeeth leaves placed at
		/// true.
		/// </summary>
		protected bool IsBridgeAlreadyPlacedByProcessor() {
			bool placed = true;
			foreach(Tooth t in ApplicableTeeth) {
				// only start and end teeth of the bridge must be checked
				if(object.ReferenceEquals(t,ApplicableTeeth[0]) || object.ReferenceEquals(t,ApplicableTeeth[ApplicableTeeth.Count-1])) {
					ToothPart part = GetBridgeToothModel(t);
					if(part == null) {
						placed = false; break; // no pontic at this tooth
					} else {
						if(part.GetProcessorsUsed(this.GetType()) && HasToothModelSpecificMetaData(part) == true){
							placed = true; // So far so good
						} else {
							placed = false; break; // not placed by processor
						}
					}
				}
			}
			return placed;
		}
		
		/// <summary>
		/// The try/finally makes sure the base disposal always runs. The disposing path releases
		/// the owned objects first; the finalizing path only runs the empty reset hook.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				try {
					{ _initializeClass_InnerCalledWhenConsturctorFinished_(); }
				} finally { base.Dispose( true ); }
				return ;
			}
			try {
				_initializeClass_InnerCalledWhenConsturctorIsCallingReset_();
			} finally { base.Dispose( false ); }
		}

		/// <summary>
		/// Takes the mesial tooth's model. The contact side depends on whether both the mesial
		/// tooth and the tooth at the mirrored index are in odd quadrants: if so the right contact
		/// point is used, otherwise the left. Returns Vec3.Zero when the model is missing.
		/// </summary>
		Vec3 ComputeMovingContactPoint01() {
			int mesialToothID = GetMesialToothIDAccordingToCurrentBridge();
			ToothPart toothPart = GetBridgeToothModel(this.ApplicableTeeth[mesialToothID]);
			Vec3 movingPoint01 = Vec3.Zero;
			if(toothPart != null) {
				if(this.ApplicableTeeth[mesialToothID].Quadrant % 2 != 0 && this.ApplicableTeeth[this.ApplicableTeeth.Count-mesialToothID-1].Quadrant % 2 != 0) {
					movingPoint01 = GetRightContactPoint(toothPart);
				} else {
					movingPoint01 = GetLeftContactPoint(toothPart);
				}
			}
			return movingPoint01;
		}

		/// <summary>
		/// Mirrors ComputeMovingContactPoint01 for the distal tooth, with left and right swapped.
		/// </summary>
		Vec3 ComputeMovingContactPoint02() {
			int distalToothID = GetDistalToothIDAccordingToCurrentBridge();
			ToothPart toothPart = GetBridgeToothModel(this.ApplicableTeeth[distalToothID]);
			Vec3 movingPoint02 = Vec3.Zero;
			if(toothPart != null) {
				if(this.ApplicableTeeth[distalToothID].Quadrant % 2 != 0 && this.ApplicableTeeth[this.ApplicableTeeth.Count-distalToothID-1].Quadrant % 2 != 0) {
					movingPoint02 = GetLeftContactPoint(toothPart);
				} else {
					movingPoint02 = GetRightContactPoint(toothPart);
				}
			}
			return movingPoint02;
		}

		/// <summary>
		/// The cervical border center is cached in model coordinates and moved to world each time
		/// through MatrixToWorld, so it stays right while the model moves. When the gingiva point
		/// is not to be the center, the mesial contact point is projected onto the plane through
		/// the cervical center with the occlusal axis as normal. This gives a point at gum-line
		/// height under the contact point.
		/// </summary>
		Vec3 ComputeMovingGingivaPoint01() {
			int mesialToothID = GetMesialToothIDAccordingToCurrentBridge();
			ToothPart toothPart = GetBridgeToothModel(this.ApplicableTeeth[mesialToothID]);
			Vec3 movingPoint01 = Vec3.Zero;
			if(toothPart != null) {
				if (_centerPointOfCervicalBorder01.isNaN) {
					Vec3 centerPointOfCervicalBorder = GetCenterOfCervicalBorder(toothPart);
					_centerPointOfCervicalBorder01 = centerPointOfCervicalBorder;	
				}
				
				Matrix4 mtw = toothPart.MatrixToWorld;
				movingPoint01 = mtw.Mult(_centerPointOfCervicalBorder01);
				// if required, project the position on the occlusal plane
				if(!GingivaClickPointIsCenter.GetValueOrDefault(DentalData.Config.ApplicationSettings.LoadBridgeModelGingivaPointIsCenter)) {
					Vec3 cpForMovingPoint01 = ComputeMovingContactPoint01();
					Vec3 normal = toothPart.AxisOcclusal;
					CPlane cPlane = new CPlane(normal, movingPoint01);
					movingPoint01 = cPlane.projectPoint(cpForMovingPoint01);	
				}
			}

			GC.KeepAlive(this);
			return movingPoint01;
		}

		/// <summary>
		/// Same as ComputeMovingGingivaPoint01, but for the distal tooth and its own cache.
		/// </summary>
		Vec3 ComputeMovingGingivaPoint02() {
			int distalToothID = GetDistalToothIDAccordingToCurrentBridge();
			ToothPart toothPart = GetBridgeToothModel(this.ApplicableTeeth[distalToothID]);
			Vec3 movingPoint02 = Vec3.Zero;
			if(toothPart != null) {
				if(_centerPointOfCervicalBorder02.isNaN) {
					Vec3 centerPointOfCervicalBorder = GetCenterOfCervicalBorder(toothPart);
					_centerPointOfCervicalBorder02 = centerPointOfCervicalBorder;	
				}
				
				Matrix4 mtw = toothPart.MatrixToWorld;
				movingPoint02 = mtw.Mult(_centerPointOfCervicalBorder02);
				// if required, project the position on the occlusal plane
				if(!GingivaClickPointIsCenter.GetValueOrDefault(DentalData.Config.ApplicationSettings.LoadBridgeModelGingivaPointIsCenter)) {
					Vec3 cpForMovingPoint02 = ComputeMovingContactPoint02();
					Vec3 normal = toothPart.AxisOcclusal;
					CPlane cPlane = new CPlane(normal, movingPoint02);
					movingPoint02 = cPlane.projectPoint(cpForMovingPoint02);	
				}
			}
			GC.KeepAlive(this);
			return movingPoint02;
		}

		/// <summary>
		/// Each pass picks the oriented box corner with the lowest z that has not yet been picked;
		/// the four picks are then averaged. For an axis-aligned box whose z runs from 0 to 10,
		/// this gives the center of the face at z = 0.
		/// </summary>
		public static Vec3 GetToothPartButtomCenter(ToothPart tp) {
			OBox3 bb3 = tp.BoundingBoxO;
			List<Vec3> boundingBoxGrundflaechenPoints = new List<Vec3>(new List<Vec3>());
			for(uint j = 0; j < 4; j++) {
				Vec3 lowest = new Vec3();
				// Starting at float.MaxValue means the first corner not yet picked is always
				// taken.
				double zWorldMinimum = float.MaxValue;
				for(int i = 0; i < 8; i++) {
					Vec3 corner = bb3.GetCorner(i);
					if(!boundingBoxGrundflaechenPoints.Contains(corner) && zWorldMinimum > corner.z) {
						lowest = corner;
						zWorldMinimum = lowest.z;
					}
				}
				boundingBoxGrundflaechenPoints.Add(lowest);
			}
			var center = Vec3.Zero;
			for(int index = 0; index < boundingBoxGrundflaechenPoints.Count; ++index) {
				Vec3 b = boundingBoxGrundflaechenPoints[ index ];
				center += b;
			}
			center /= 4.0;
			return center;
		}
		
		# region Private variables

		/// <summary>
		/// Released and set to null by the disposing cleanup.
		/// </summary>
		SphereObject _debugPos01;
		SphereObject _debugPos02;
		
		List< Tooth > _currentBridgeTeeth = null;
		/// <summary>
		/// Starts true, so an instance begins in preview mode.
		/// </summary>
		bool _isPreviewMode = true;
		PlacementSettingsForSecondaryViews _placementSettingsForSecondaryView = null;
		/// <summary>
		/// Reset(true) sets this back to 0.
		/// </summary>
		int _numLeftButtonClicks = 0;
		public int NumLeftButtonClicks {
			get {
				return _numLeftButtonClicks;
			}
			set {
				_numLeftButtonClicks = value;
			}
		}

		/// <summary>
		/// NaN means not yet computed. The values are in model coordinates and are cleared by
		/// Reset.
		/// </summary>
		Vec3 _centerPointOfCervicalBorder01 = Vec3.NaN;
		Vec3 _centerPointOfCervicalBorder02 = Vec3.NaN;

		/// <summary>
		/// Set only by AlignBridgeToothModels, and returned by GetAutoAcceptOnWizardClose.
		/// </summary>
		bool _isModelTeethAlignmentSuccessful = false;

		/// <summary>
		/// Created in the constructor and released by the disposing cleanup.
		/// </summary>
		System.Collections.Generic.Dictionary< DentalBaseDotNet.ViewerObject, Boolean > _visibilityFlagsOfAllViewerObjects;

		
		#endregion
		
		private static LoadToothmodelProcessor _LoadToothmodelProcessor;
	}
}
