/*
 * Sets up the viewer, the view arrangement and the first DICOM head scan when the processor
 * starts, and lets tooth models be placed by freeforming from secondary implant planning views.
 * PrepareAction applies visibilities and a preset and hooks mouse-enter on the processor's scene.
 * FinalizeAction and UndoAction both end in Reset, which unhooks every handler and turns placement
 * off in secondary views. TurnOnPlacementInSecondaryViews hooks open/close view events, the
 * mouse-down, freeform-movement and mouse-enter events of each open secondary scene, and the
 * primary scene's mouse-up. Secondary clicks are passed on through public events that carry the
 * primary copy of the clicked tooth part. Handlers are removed before they are added, so repeated
 * calls leave one subscription.
 */
using System;
using DentalData;
using DentalBaseDotNet;
using HelperOnTheFlyFreeforming;
using System.Collections.Generic;
using DentalData.ImplantPlanning;
using DentalGUIHelper;
using System.Windows.Forms;
using DentalHelperLib;
using DentalConfig;

using System.Runtime.CompilerServices;

namespace DentalProcessors
{
    public partial class CorrectPlacementForBackwardPlanningProcessor : CorrectPlacementProcessorNew
    {


        /// <summary>
        /// Runs the base preparation first, then applies this processor's visibilities and layout
        /// preset before configuring the DICOM scan.
        /// </summary>
        public override void PrepareAction() {
            base.PrepareAction();


            ViewerObjectVisibilities t_implantPlanningViewerObjectVisibilities = ViewerObjectVisibilities.CorrectPlacementForBackwardPlanningProcessorVisibilities;
            ToothPartTypeCollection t_vtpt = ToothPartTypeCollection.VisibleInCorrectPlacementForBackwardPlanningProcessor;
            ImplantPlanningProcessorBase.ApplyViewerObjectVisibilityForProcessor(GetJaw(), t_vtpt, t_implantPlanningViewerObjectVisibilities);
            

            ImplantPlanningVisualizationPreset t_preset = ImplantPlanningVisualizationPreset.CorrectPlacementForBackwardPlanningProcessorPreset;
            ImplantPlanningProcessorBase.SetImplantPlanningViewUserArrangementsFromFile(ProcessorName, t_preset);


            // Only the first head scan is configured; nothing is done when there is no jaw, no
            // scan, or the first entry is null.
            if(GetJaw() != null && GetJaw().DicomHeadScans.Count > 0 && GetJaw().DicomHeadScans[0] != null) {
                DicomScan t_dicom = GetJaw().DicomHeadScans[0];
                // The iso threshold changes only when a bone density reference exists; the
                // fallback of 0 is never used, because null was checked just before.
                if(t_dicom.GetDensityReferenceValue(VoxelationObject.density_t.bone)!=null) {
                    t_dicom.IsoInnerThreshold = t_dicom.GetDensityReferenceValue(VoxelationObject.density_t.bone)??0f;
                }
                // The scan's visualization mode is restricted to isosurface, and the earlier mode
                // is written into _priorDicomVisualizationMode through the ref argument.
                ImplantPlanningProcessorBase.RestrictDicomVisualizationMode(t_dicom, DicomVisualizationRestrictions.CorrectPlacementForBackwardPlanningProcessorRestrictions, VoxelationObject.VisualizationMode.isosurface, ref _priorDicomVisualizationMode);
                
                // The scan stays visible while the applicable teeth still lack parts needed for
                // backward planning, other than the DICOM object; once all are present it is
                // hidden.
                if(!ImplantPlanningHelper.HasRequiredToothPartsForBackwardPlanningExceptDicomObject(ApplicableTeeth)) {
                    t_dicom.Visible = true;
                } else {
                    t_dicom.Visible = false;
                }
            }

            if(GetScene() != null) {
                // Removing the handler before adding it keeps one subscription if PrepareAction
                // runs more than once.
                GetScene().MouseEnter -= OnSceneMouseEntered;
                GetScene().MouseEnter += OnSceneMouseEntered;
            }

        }

        public override void FinalizeAction() {

            base.FinalizeAction();
            // The current preset is stored as this processor's arrangement only when saving is
            // enabled and secondary views may be opened.
            if(ApplicationSettingsProviderImplantPlanning.Instance.SaveImplantPlanningViewUserArrangement&&!ImplantPlanningHelper.DisallowOpeningOfSecondaryViews) {
                ImplantPlanningVisualizationPreset t_preset = ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset;
                ImplantPlanningHelper.ImplantPlanningViewUserArrangements.AddArrangementForProcessor(ProcessorName, t_preset);
            }
            Reset();
        }

        /// <summary>
        /// Only updates the axis for the tooth; the base method is not called.
        /// </summary>
        public override void PrepareActionForTooth(Tooth t) {
            UpdateAxisForTooth(t);
        }


        /// <summary>
        /// Returns the base result only if it is non-empty, the first tooth has a jaw, that jaw has
        /// imported planning data with precise registration (null counts as false) or a DICOM
        /// object is loaded, and the check for module 11 passes; otherwise an empty list. Only the
        /// first tooth's jaw is checked.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority) {
            var t_applicableTeeth = base.GetApplicableTeeth( tryTeeth, ref priority);
            if(t_applicableTeeth.Count != 0 && t_applicableTeeth[0].Jaw != null && 
              (( t_applicableTeeth[0].Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration??false )||ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded())) {
                if(DongleActivatorCheckSyncT(11)) {
                    return t_applicableTeeth;
                } else { 
                    return new List<Tooth>();
                }
            } else {
                return new List<Tooth>();
            }   
        }

        /// <summary>
        /// Outside implant planning mode every part is forbidden; inside it, tooth model and
        /// antagonist ghost parts are taken out of the base set so they may be changed.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts() {
            if(!Config.ApplicationSettings.ImplantPlanningMode) {
                return ToothPartTypeCollection.All;
            } else {
                return base.GetForbiddenParts().Minus(ToothPartType.ToothModel).Minus(ToothPartType.ToothAntagonistGhost);
            }
        }

        public override ToothPartTypeCollection GetModifiedParts() {
            return ToothPartTypeCollection.ToothModelToothPartTypes;
        }


        public override void UndoAction() {
            base.UndoAction();
            Reset();
        }

		/// <summary>
		/// Public relay for freeform movement in secondary views; raising it with no subscribers
		/// does nothing.
		/// </summary>
		public delegate void OnSecondaryViewOnFreeformMovementObjectForPlacementEventHandler(ViewerObject vo,Matrix4 relativeMatrix);
		public event OnSecondaryViewOnFreeformMovementObjectForPlacementEventHandler OnSecondaryViewOnFreeformMovementObjectForPlacementEvent;
		public void OnSecondaryViewOnFreeformMovementObjectForPlacement(ViewerObject vo, Matrix4 relativeMatrix) {
			OnSecondaryViewOnFreeformMovementObjectForPlacementEvent?.Invoke(vo, relativeMatrix);
		}

		/// <summary>
		/// Relay for placement mouse-downs; SecondaryView_OnMouseDownObject raises it with the
		/// primary copy of the clicked part.
		/// </summary>
		public delegate void OnSecondaryViewMouseDownObjectForPlacementEventHandler(ViewerMouseEventArgs argsMayBeNullInPrimaryView);
		public event OnSecondaryViewMouseDownObjectForPlacementEventHandler OnSecondaryViewMouseDownObjectForPlacementEvent;
		public void OnSecondaryViewMouseDownObjectForPlacement(ViewerMouseEventArgs argsMayBeNullInPrimaryView) {
			OnSecondaryViewMouseDownObjectForPlacementEvent?.Invoke(argsMayBeNullInPrimaryView);
		}


		/// <summary>
		/// Hands the entered scene to the freeforming helper only if it is the processor's own
		/// scene or the secondary scene of an opened planning view; other scenes, or a missing
		/// helper, leave it unchanged.
		/// </summary>
		public void OnSceneMouseEntered(object obj, EventArgs args) {

			if(obj is Scene t_s && OnTheFlyFreeformingHelper!=null) {
                if(ReferenceEquals(GetScene(), t_s)) {
                    OnTheFlyFreeformingHelper.SetScene(t_s);
                    return;
                }
				foreach(var t_ipv in ImplantPlanningHelper.OpenedImplantPlanningViews) {
					if(ReferenceEquals(t_s, t_ipv.SceneSecondary)) {
						OnTheFlyFreeformingHelper.SetScene(t_s);
						break;
					}
				}
			}
		}

        private void EnableDisableToothModelPropertiesForFreeformingInSecondaryViewInAllOpenSecondaryViews(bool enableTrueDisableFalse) {
			foreach(var t_ipv in ImplantPlanningHelper.OpenedImplantPlanningViews) {
                EnableDisableToothModelPropertiesForFreeformingInSecondaryView(t_ipv,enableTrueDisableFalse);
            }
        }

        /// <summary>
        /// Accepts only tooth model parts whose tooth number belongs to an applicable tooth. Any
        /// viewer object of another type is rejected.
        /// </summary>
        private bool IsValidModelTooth(ViewerObject vo) {
            if(vo == null) return false;
            if(!(vo is ToothPart) || !ToothPartTypeCollection.ToothModelToothPartTypes.Contains(((ToothPart)vo).PartType)) return false;
            foreach(var t_tooth in ApplicableTeeth) {
                // Teeth are matched by tooth number, so a part from another jaw object with the
                // same number also passes.
                if(t_tooth.ToothNumber == ((ToothPart)vo).Tooth.ToothNumber) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Restores visualization and visibilities, then detaches the primary mouse-enter handler
        /// and every secondary-scene handler, and disables tooth model freeforming in all open
        /// secondary views.
        /// </summary>
        private void Reset() {
            ResetAndRestoreVisualizationModeAndSceneObjectVisibilities();
            if(GetScene() != null) {
                GetScene().MouseEnter -= OnSceneMouseEntered;
            }
            AddRemoveProcessorEventsForAllOpenSecondaryScenes(false);
            EnableDisableToothModelPropertiesForFreeformingInSecondaryViewInAllOpenSecondaryViews(false);
            TurnOffPlacementInSecondaryViews();
        }

		/// <summary>
		/// Starts as model and is overwritten in PrepareAction by RestrictDicomVisualizationMode.
		/// </summary>
		private DentalBaseDotNet.VoxelationObject.VisualizationMode _priorDicomVisualizationMode = VoxelationObject.VisualizationMode.model;

		/// <summary>
		/// A newly opened view gets the processor's scene handlers and tooth model freeforming;
		/// null arguments or a null view are ignored.
		/// </summary>
		private void OnOpenImplantPlanningView(object sender, ImplantPlanningEventArgs eventArgs) {
			if(eventArgs != null) {
				ImplantPlanningView t_ipv = eventArgs.ipv;
				if(t_ipv != null) {
                    AddRemoveProcessorEventsForSecondaryScene(true, t_ipv.SceneSecondary);
                    EnableDisableToothModelPropertiesForFreeformingInSecondaryView(eventArgs.ipv,true);
				}
			}
		}

		/// <summary>
		/// Undoes OnOpenImplantPlanningView for the closing view, disabling freeforming before
		/// detaching handlers.
		/// </summary>
		private void OnCloseImplantPlanningView(object sender, ImplantPlanningEventArgs eventArgs) {
			ImplantPlanningView t_ipv = eventArgs.ipv;
			if(t_ipv != null) {
                EnableDisableToothModelPropertiesForFreeformingInSecondaryView(t_ipv, false);
                AddRemoveProcessorEventsForSecondaryScene(false, eventArgs.ipv.SceneSecondary);
            }
		}


        
        private void AddRemoveProcessorEventsForAllOpenSecondaryScenes(bool addEvent) {
			foreach(var t_ipv in ImplantPlanningHelper.OpenedImplantPlanningViews) {
                AddRemoveProcessorEventsForSecondaryScene(addEvent, t_ipv.SceneSecondary);
            }
        }

        /// <summary>
        /// All three handlers are always removed first, so passing true leaves exactly one
        /// subscription each and false leaves none; a null scene is skipped.
        /// </summary>
        private void AddRemoveProcessorEventsForSecondaryScene(bool addEvents, Scene scene) {
            if(scene != null) {
                scene.OnMouseDownObject -= SecondaryView_OnMouseDownObject;
                scene.OnViewerFreeformMovement -= OnFreeformMovement_SecondaryView;
                scene.MouseEnter -= OnSceneMouseEntered;
                if(addEvents) {
                    scene.OnMouseDownObject += SecondaryView_OnMouseDownObject;
                    scene.OnViewerFreeformMovement += OnFreeformMovement_SecondaryView;
                    scene.MouseEnter += OnSceneMouseEntered;
                }
            }
        }

        /// <summary>
        /// Reacts only to an exclusive left-button press on an object that belongs to an opened
        /// planning view.
        /// </summary>
        private void SecondaryView_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull) {
            if( argsMayBeNull!=null && argsMayBeNull.ViewerObject!=null && MouseHelper.IsMouseButtonPressedExclusively(MouseButtons.Left)) {
				ImplantPlanningView t_ipv = ImplantPlanningHelper.GetImplantPlanningViewOfSecondaryViewerObject(argsMayBeNull.ViewerObject);
				if(t_ipv == null) return;
				
				ToothPart t_o = null;
                ToothPartTypeCollection t_vTPT = ToothPartTypeCollection.All;
                t_vTPT = t_vTPT.Minus(ToothPartTypeCollection.ToothModelToothPartTypes);
				// In these two axial view types the part is found by casting a ray from the
				// clicked point along the view's right direction; other views use the scene's
				// mouse ray.
				if(t_ipv.ImplantPlanningViewType == ImplantPlanningViewType.implantPlanningViewDistalLingualOcclusalAxial || t_ipv.ImplantPlanningViewType == ImplantPlanningViewType.implantPlanningViewFrontalAxial) {
					Vec3 t_dir = t_ipv.SecondaryDirectionRight;
					Vec3 t_origin = argsMayBeNull.ObjectPartInfo.LocationGlobal;
					Ray t_ray = new Ray(t_origin, t_dir);
					t_o = t_ipv.GetFirstVisibleAndIntersectedToothPartUnderMouseRay(t_vTPT, t_ray);
				} else {
					Ray ray = t_ipv.SceneSecondary.MouseRay;
					t_o = t_ipv.GetFirstVisibleAndIntersectedToothPartUnderMouseRay(t_vTPT, ray);
				}
				if(t_ipv != null && t_o != null && IsValidModelTooth(t_o)) {
					// The secondary part is unlocked only when its primary copy allows
					// freeforming; the placement event then receives the primary copy, not the
					// secondary one.
					if(t_ipv.GetPrimary(t_o).FreeformingAllowed) {
						t_o.FreeformingAllowed = true;
						var t_ip = argsMayBeNull.ObjectPartInfo.LocationGlobal;
						var t_vme = new ViewerMouseEventArgs(new ObjectPartInfo(t_ipv.GetPrimary(t_o)));
						OnSecondaryViewMouseDownObjectForPlacement(t_vme);
						// The primary freeform settings are copied, changed in a local and
						// assigned back with MoveRotateScaleAll off and no freeform buttons.
						t_ipv.SceneSecondary.FreeformSettings = t_ipv.ScenePrimary.FreeformSettings;
						var t_fs = t_ipv.SceneSecondary.FreeformSettings;
						t_fs.MoveRotateScaleAll = false;
						t_ipv.SceneSecondary.FreeformSettings = t_fs;
						t_ipv.SceneSecondary.FreeformButtons = ViewerMouseButtons.none;
					}
				}
            }
        }

        private void PrimaryViewer_OnMouseUpObject(ViewerMouseEventArgs argsMayBeNull) {
            if( argsMayBeNull!=null) {
                // Acts on Ctrl plus right button, and only while the primary scene moves, rotates
                // and scales all.
                if(Control.ModifierKeys.HasFlag(Keys.Control) && argsMayBeNull.MouseEventArgs.Button == MouseButtons.Right) {
                    var t_fs = ImplantPlanningHelper.ScenePrimary.FreeformSettings;
                    if(t_fs.MoveRotateScaleAll) {
                        var t_priTP = argsMayBeNull.ObjectPartInfo.obj;
                        if(t_priTP != null && IsValidModelTooth(t_priTP)) {
                            foreach(var t_ipv in ImplantPlanningHelper.OpenedImplantPlanningViews ) { 
							    ToothPart t_secTP = t_ipv.GetSecondary(t_priTP);
							    if(t_secTP != null) {
								    // A copy that may be freeformed gets a highlight colour with
								    // 1.0 thickness and is locked. Otherwise the copy gets the
								    // freeform material with 2.0 thickness and is unlocked.
								    if(t_secTP.FreeformingAllowed) {
									    var t_cHL = DentalData.Config.ColorParams.GetColor("ImplantPlanningSpecialOutliningColorSecondaryViews");
									    t_secTP.ColorDiffuse = t_cHL;
									    t_secTP.LineThickness = 1.0f;
									    t_secTP.FreeformingAllowed = false;
								    } else {
									    var t_rm = DentalData.Config.ColorParams.GetFreeformRenderMaterial(t_secTP.PartType);
									    t_secTP.ColorDiffuse = t_rm.ColorDiffuse;
									    t_secTP.LineThickness = 2.0f;
									    t_secTP.FreeformingAllowed = true;
								    }
							    }
                            }
						    
                        }
                    }
                }

            }
        }



		/// <summary>
		/// Calling TurnOff first keeps a second call from adding duplicate handlers.
		/// </summary>
		public void TurnOnPlacementInSecondaryViews() {
            TurnOffPlacementInSecondaryViews();
			ImplantPlanningHelper.OpenImplantPlanningViewEvent += OnOpenImplantPlanningView;
			ImplantPlanningHelper.CloseImplantPlanningViewEvent += OnCloseImplantPlanningView;
            AddRemoveProcessorEventsForAllOpenSecondaryScenes(true);
            EnableDisableToothModelPropertiesForFreeformingInSecondaryViewInAllOpenSecondaryViews(true);
            ImplantPlanningHelper.ScenePrimary.OnMouseUpObject += PrimaryViewer_OnMouseUpObject;
		}

		/// <summary>
		/// Mirrors TurnOnPlacementInSecondaryViews step for step and is also called from Reset.
		/// </summary>
		public void TurnOffPlacementInSecondaryViews() {
			ImplantPlanningHelper.OpenImplantPlanningViewEvent -= OnOpenImplantPlanningView;
			ImplantPlanningHelper.CloseImplantPlanningViewEvent -= OnCloseImplantPlanningView;
            AddRemoveProcessorEventsForAllOpenSecondaryScenes(false);
            EnableDisableToothModelPropertiesForFreeformingInSecondaryViewInAllOpenSecondaryViews(false);
            ImplantPlanningHelper.ScenePrimary.OnMouseUpObject -= PrimaryViewer_OnMouseUpObject;
        }


        /// <summary>
        /// Offered in implant planning but not in the standalone surgical guide mode.
        /// </summary>
        public override bool IsAvailableInImplantPlanning => true;
        public override bool IsAvailableInSurgicalGuideStandaloneMode => false;
        public CorrectPlacementForBackwardPlanningProcessor() : base() {
            // Module 11 matches the number passed to the check in GetApplicableTeeth.
            m_DongleModuleID = 11;            
        }

    }
}
