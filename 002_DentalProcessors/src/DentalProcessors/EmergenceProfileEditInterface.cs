/*
 * Wraps a native emergence-profile object, fetched through base.GetEmergenceProfileObject() on
 * every call, with managed properties and methods. They set shape, height, offset and snapping
 * values and refresh its visuals either fast for interactivity or fully. Turning editing on
 * subscribes viewer mouse, key and frame handlers through RegisterGUIEvents; turning it off,
 * removing the part from its tooth, or disposing unsubscribes them again. A right click or the
 * Delete key deletes the active or hovered control point after a backup is stored.
 * AdaptLibraryModelToBorder deforms the tooth's library part to the profile border and, for
 * bridges and hybrid abutments, rebuilds the minimum-thickness marker and enforces thickness
 * around screw channels. Fast updates stamp timeOfLastFastUpdate, and the edit and freeform
 * setters first run a full UpdateVisuals when the current mesh was only built fast.
 */
using DentalBase;
using DentalBaseDotNet;
using DentalConstruction;
using DentalData;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DentalHelperLib;
using DentalServices;

namespace DentalProcessors
{
    [Serializable]
    public unsafe partial class EmergenceProfileEditInterface : ToothPart
    {
        /// <summary>
        /// The setter checks the old flag, so a full rebuild happens only when freeform was on and
        /// the shown mesh was built fast, whichever value is being assigned; the new flag is stored
        /// after that rebuild.
        /// </summary>
        public bool IsFreeformEnabled
        {
            get
            {
                return this.m_IsFreeformEnabled;
            }
            set
            {
                if (this.m_IsFreeformEnabled && this.CurrentMeshWasCreatedFastForInteractivity)
                {
                    this.UpdateVisuals();
                }
                this.m_IsFreeformEnabled = value;
            }
        }

        /// <summary>
        /// Has no effect at all when there is no native object. Otherwise a fast-built mesh is
        /// first replaced by a full update while editing was on, then the native flag is set and
        /// the viewer handlers are registered or removed to match.
        /// </summary>
        public bool IsEditEnabled
        {
            get
            {
                EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
                return emergenceProfileObject != null && emergenceProfileObject->GetEditEnabled();
            }
            set
            {
                EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
                if (emergenceProfileObject != null)
                {
                    if (this.IsEditEnabled && this.CurrentMeshWasCreatedFastForInteractivity)
                    {
                        this.UpdateVisuals();
                    }
                    emergenceProfileObject->SetEditEnabled(value);
                    // RegisterGUIEvents also sets ActivePointID to -1, so every toggle of editing
                    // clears the current point selection.
                    this.RegisterGUIEvents(value);
                    return;
                }
            }
        }

        /// <summary>
        /// Forwards fastForInteractivity to the native update and, for fast updates, records the
        /// current time in timeOfLastFastUpdate; nothing happens without a native object.
        /// </summary>
        public void UpdateVisuals(bool fastForInteractivity)
        {
            EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
            if (emergenceProfileObject != null)
            {
                emergenceProfileObject->UpdateVisuals(false, fastForInteractivity);
                if (fastForInteractivity)
                {
                    this.timeOfLastFastUpdate = new DateTime?(DateTime.Now);
                }
                // Keeps this managed object reachable until the native call has returned, because
                // the pointer is obtained through it and its finalizer path releases resources.
                GC.KeepAlive(this);
                return;
            }
        }

        /// <summary>
        /// Full, non-fast update, the one the edit and freeform setters use to replace a mesh that
        /// was built fast.
        /// </summary>
        public void UpdateVisuals()
        {
            this.UpdateVisuals(false);
        }

        /// <summary>
        /// Selects a control point on the native object; -1 clears the selection. Reselecting the
        /// point that is already active passes on its ActivePointDirectionRestriction, while any
        /// other point gets -1 as direction. Example: with point 3 active and restriction r,
        /// setting 3 passes r and setting 5 passes -1.
        /// </summary>
        public int ActivePointID
        {
            get
            {
                EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
                return emergenceProfileObject == null ? -1 : emergenceProfileObject->GetActivePoint();
            }
            set
            {
                EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
                if (emergenceProfileObject != null)
                {
                    int direction = (value == this.ActivePointID) ? this.ActivePointDirectionRestriction : -1;
                    emergenceProfileObject->SetActivePoint(value, direction, 0L, 0L);
                }
            }
        }

        /// <summary>
        /// Clears the selection through SetActivePointID with DirectionRestriction.None rather than
        /// through the property setter.
        /// </summary>
        public void SetActivePointIDNone()
        {
            this.SetActivePointID(-1, DirectionRestriction.None);
        }

        /// <summary>
        /// Returns the native result, or false when no native object exists, so a false result does
        /// not tell a missing object apart from a native false.
        /// </summary>
        public bool SnapToGingivaControlPoints(bool enabled)
        {
            EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
            if (emergenceProfileObject != null)
            {
                bool result = emergenceProfileObject->SnapToGingivaControlPoints(enabled);
                GC.KeepAlive(this);
                return result;
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// False without a native object; otherwise asks the native object whether any control
        /// point currently snaps to gingiva.
        /// </summary>
        public bool SnapToGingivaControlPointsIsActiveForAtLeastOnePoint
        {
            get
            {
                EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
                if (emergenceProfileObject != null)
                {
                    bool result = emergenceProfileObject->IsSnapToGingivaActiveForAtLeastOnePoint();
                    GC.KeepAlive(this);
                    return result;
                }
                GC.KeepAlive(this);
                return false;
            }
        }

        /// <summary>
        /// Narrows the four doubles to float for the native call; a fast call stamps
        /// timeOfLastFastUpdate the same way UpdateVisuals(true) does.
        /// </summary>
        public void DeformInputGlobal(double heightDifference, double radDifference, double obecityDifference, double topBottomRatio, bool fastForInteractivity)
        {
            EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
            if (emergenceProfileObject != null)
            {
                emergenceProfileObject->DeformInputGlobal((float)heightDifference, (float)radDifference, (float)obecityDifference, (float)topBottomRatio, fastForInteractivity);
                if (fastForInteractivity)
                {
                    this.timeOfLastFastUpdate = new DateTime?(DateTime.Now);
                }
                GC.KeepAlive(this);
                return;
            }
        }

        /// <summary>
        /// Passes the four values as floats; unlike DeformInputGlobal it has no fast flag, leaves
        /// timeOfLastFastUpdate unchanged and makes no UpdateVisuals call in this code.
        /// </summary>
        public void SetFormGlobal(double height, double rad, double obecity, 
            double topBottomRatio)
        {
            EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
            if (emergenceProfileObject != null)
            {
                emergenceProfileObject->SetFormGlobal((float)height, (float)rad, (float)obecity, (float)topBottomRatio);
                GC.KeepAlive(this);
                return;
            }
        }

        /// <summary>
        /// Sets both values and then always runs a full, non-fast native update, so the change
        /// shows at once and timeOfLastFastUpdate stays unchanged.
        /// </summary>
        public void SetObecityTopBottom(double obecityTop, double obecityBottom)
        {
            EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
            if (emergenceProfileObject != null)
            {
                emergenceProfileObject->SetObecityTopBottom((float)obecityTop, (float)obecityBottom);
                emergenceProfileObject->UpdateVisuals(false, false);
                GC.KeepAlive(this);
                return;
            }
        }

        /// <summary>
        /// Plain pass-through to the native flag: reads false and ignores writes when no native
        /// object exists.
        /// </summary>
        public bool UseExistingEmergenceProfileForSnapping
        {
            get
            {
                EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
                if (emergenceProfileObject != null)
                {
                    bool result = emergenceProfileObject->GetUseExistingEmergenceProfileForSnapping();                    
                    GC.KeepAlive(this);
                    return result;
                }
                GC.KeepAlive(this);
                return false;
            }
            set
            {
                EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
                if (emergenceProfileObject != null)
                {
                    emergenceProfileObject->SetUseExistingEmergenceProfileForSnapping(value);
                }
                GC.KeepAlive(this);
                return;
            }
        }

        /// <summary>
        /// Called by the serializer once this object is deserialized; its body does nothing, and
        /// the native state is rebuilt in InvokeOnRestartAfterDeserialization.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        public void OnEmergenceProfileEditInterfaceDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
        }

        /// <returns>true if method did something</returns>
        public bool RestoreEmergenceProfileEditInformationFromToothPart(ToothPart tp, bool dontUpdateVisualsNow)
        {
            // Reads saved edit information from the mesh of tp into the native object and returns
            // the native result; returns false first when the native object or tp is missing.
            // dontUpdateVisualsNow is passed straight through.
            EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
            if (emergenceProfileObject == null)
            {
                return false;
            }
            if (tp == null)
            {
                return false;
            }
            bool result = emergenceProfileObject->RestoreEditInformationFromMesh((IMesh*)tp.GetMesh(), dontUpdateVisualsNow);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Cancellation is checked before and after each long step and raised as UserBreakException
        /// rather than returned. Returns MissingInput without a tooth, LibraryPartNotFound without
        /// a candidate part, the first adaptation's non-success code unchanged, and Success
        /// otherwise.
        /// </summary>
        public RetVal AdaptLibraryModelToBorder(bool cutBelow, bool assureThickness, bool? minThicknessMarkerIsUpToDate, AsyncOperationWatchDog watchDog)
        {
            Tooth tooth = base.Tooth;
            if (tooth == null)
            {
                return RetVal.MissingInput;
            }
            if (watchDog != null && watchDog.CancellationPending)
            {
                throw new UserBreakException();
            }
            // First existing part wins in the order BridgeInBridgeModel, BridgeAsTemplateModel,
            // ConstructionObject; e.g. a tooth holding only a ConstructionObject adapts that one.
            ToothPart toothPart = tooth[ToothPartType.BridgeInBridgeModel] ?? tooth[ToothPartType.BridgeAsTemplateModel] ?? tooth[ToothPartType.ConstructionObject];
            if (toothPart == null)
            {
                GC.KeepAlive(this);
                return RetVal.LibraryPartNotFound;
            }
            // A non-success result here, such as WaxUpStrategyRequired, stops the method before
            // any thickness work runs on the unadapted model.
            RetVal retVal = this.AdaptLibraryModelToBorderDirectWithoutThickness(toothPart, cutBelow, watchDog);
            if (retVal != RetVal.Success)
            {
                return retVal;
            }
            ToothPart toothPart2 = null;
            // With cutBelow on bridges and hybrid abutments the ConstructionObject is adapted too,
            // unless it is the part already adapted. Its return code is ignored, and toothPart2
            // stays set for the thickness step even if that adaptation returned early.
            if (cutBelow && 
                (tooth.ImplantType == ImplantType.Bridge || tooth.ImplantType == ImplantType.HybridAbutment))
            {
                toothPart2 = tooth[ToothPartType.ConstructionObject];
                if (toothPart2 != null && toothPart2 != toothPart)
                {
                    this.AdaptLibraryModelToBorderDirectWithoutThickness(toothPart2, cutBelow, watchDog);
                }
            }
            if (watchDog != null && watchDog.CancellationPending)
            {
                throw new UserBreakException();
            }
            if (assureThickness && 
                (tooth.ImplantType == ImplantType.Bridge || tooth.ImplantType == ImplantType.HybridAbutment))
            {
                // A missing or empty marker forces a rebuild whatever the caller passed in
                // minThicknessMarkerIsUpToDate.
                if (tooth[ToothPartType.MinThicknessMarker] == null || tooth[ToothPartType.MinThicknessMarker].TriangleCount == 0)
                {
                    minThicknessMarkerIsUpToDate = false;
                }
                // null counts as not up to date, so only an explicit true skips the rebuild, and a
                // WaxUpRecommendation part forces it even then. Example: true with no
                // WaxUpRecommendation reuses the marker; null rebuilds it.
                if (!minThicknessMarkerIsUpToDate.GetValueOrDefault(false) ||
                    tooth[ToothPartType.WaxUpRecommendation] != null)
                {
                    // The old marker is removed before MakeMarker runs, so the tooth never holds
                    // two markers at once.
                    tooth.RemovePartByType(ToothPartType.MinThicknessMarker);
                    
                    MinThicknessMarkerMaker.MakeMarker(tooth, null, null, null, watchDog);
                    if (watchDog != null && watchDog.CancellationPending)
                    {
                        throw new UserBreakException();
                    }
                }
                // Screw-channel thickness is enforced on each adapted part with its own
                // FreeformStaticFeatureLabels, whether or not the marker was rebuilt.
                AbutmentBottomProcessor.AssureMinThicknessToScrewChannels(toothPart, 
                    toothPart.FreeformStaticFeatureLabels, watchDog);
                if (toothPart2 != null && toothPart2 != toothPart)
                {
                    AbutmentBottomProcessor.AssureMinThicknessToScrewChannels(toothPart2, 
                        toothPart2.FreeformStaticFeatureLabels, watchDog);
                }
            }
            if (watchDog != null && watchDog.CancellationPending)
            {
                throw new UserBreakException();
            }            
            GC.KeepAlive(this);
            return RetVal.Success;
        }

        /// <summary>
        /// Reads 0.0 without a native object. The setter always passes false as the second native
        /// argument, which SetAdditionalMaterialHeightOnGingiva below instead derives from its
        /// nullable flag.
        /// </summary>
        public double AdditionalMaterialHeightOnGingiva
        {
            get
            {
                EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
                if (emergenceProfileObject == null)
                {
                    return 0.0;
                }
                double result = emergenceProfileObject->GetAdditionalMaterialHeightOnGingiva();
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
                if (emergenceProfileObject != null)
                {
                    emergenceProfileObject->SetAdditionalMaterialHeightOnGingiva((float)value, false);
                    GC.KeepAlive(this);
                    return;
                }
            }
        }

        /// <summary>
        /// Write-only; sends the angle as float, and this code triggers no UpdateVisuals and no
        /// fast timestamp for it.
        /// </summary>
        public double AbutmentSupportOffsetAngle
        {
            set
            {
                EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
                if (emergenceProfileObject != null)
                {
                    emergenceProfileObject->SetAbutmentSupportOffsetAngle((float)value);
                    GC.KeepAlive(this);
                    return;
                }
            }
        }

        /// <summary>
        /// Write-only; like the AdditionalMaterialHeightOnGingiva setter it passes false as the
        /// second native argument and stamps no time.
        /// </summary>
        public double AbutmentSupportOffsetRadius
        {
            set
            {
                EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
                if (emergenceProfileObject != null)
                {
                    emergenceProfileObject->SetAbutmentSupportOffsetRadius((float)value, false);
                    GC.KeepAlive(this);
                    return;
                }
            }
        }

        /// <summary>
        /// updateNow_NullForFastUpdate chooses among three modes. true: the native setter gets
        /// false as second argument and no time is stamped. false: it gets true and
        /// timeOfLastFastUpdate is set, with no visual update here. null: it gets true, a fast
        /// UpdateVisuals runs at once and the time is stamped.
        /// </summary>
        public void SetAbutmentSupportOffset(double value, bool? updateNow_NullForFastUpdate)
        {
            EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
            if (emergenceProfileObject != null)
            {
                emergenceProfileObject->SetAbutmentSupportOffsetRadius((float)value, !updateNow_NullForFastUpdate.GetValueOrDefault(false));
                if (updateNow_NullForFastUpdate == null)
                {
                    emergenceProfileObject->UpdateVisuals(false, true);
                }
                if (!updateNow_NullForFastUpdate.GetValueOrDefault(false))
                {
                    this.timeOfLastFastUpdate = new DateTime?(DateTime.Now);
                }
                GC.KeepAlive(this);
                return;
            }
        }

        /// <summary>
        /// Same three-way handling of updateNow_NullForFastUpdate as SetAbutmentSupportOffset,
        /// applied to the additional material height.
        /// </summary>
        public void SetAdditionalMaterialHeightOnGingiva(double value, bool? updateNow_NullForFastUpdate)
        {
            EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
            if (emergenceProfileObject != null)
            {
                emergenceProfileObject->SetAdditionalMaterialHeightOnGingiva((float)value, !updateNow_NullForFastUpdate.GetValueOrDefault(false));
                if (updateNow_NullForFastUpdate == null)
                {
                    emergenceProfileObject->UpdateVisuals(false, true);
                }
                if (!updateNow_NullForFastUpdate.GetValueOrDefault(false))
                {
                    this.timeOfLastFastUpdate = new DateTime?(DateTime.Now);
                }
                GC.KeepAlive(this);
                return;
            }
        }

        /// <summary>
        /// Editing is turned off before the base class detaches the part. RegisterGUIEvents is
        /// called again because the IsEditEnabled setter skips it when no native object exists, and
        /// the handlers must still be removed.
        /// </summary>
        public override void OnRemovedFromTooth(Tooth tooth)
        {
            this.IsEditEnabled = false;
            this.RegisterGUIEvents(false);
            base.OnRemovedFromTooth(tooth);
        }

        public ToothPartType TypeOfTopObject
        {
            get
            {
                return this.m_typeOfTopObject;
            }
        }

        /// <summary>
        /// Reads false without a native object. Setting true becomes false, with a session event
        /// logged, whenever the forbidding helper below returns true, so the native flag can only
        /// turn true when settings, implant limit and market rules allow it.
        /// </summary>
        public bool AllowBelowImplantBorder
        {
            get
            {
                EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
                if (emergenceProfileObject == null)
                {
                    return false;
                }
                bool result = emergenceProfileObject->GetAllowBelowImplantBorder();
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();                
                if (emergenceProfileObject != null)
                {
                    if (value && AllowBelowImplantBorderIsForbiddenDueToSettingsImplantLibraryOrRegulatoryMarker(this.Tooth))
                    {
                        DentalConfig.ErrorReporting.AddSessionEvent("EmergenceProfileEditInterfaceAllowBelowImplantBorderForcedToFalse" +
                            "(Tooth=" + (this.Tooth != null ? this.Tooth.ToothNumber.ToString() : "null") + ")");
                        value = false;
                    }
                    emergenceProfileObject->SetAllowBelowImplantBorder(value);                    
                    GC.KeepAlive(this);
                    return;
                }
            }
        }

        private static Color colBelow = Color.Red;
        private static Color colZero = Color.Yellow;
        private static Color colAbove = Color.Blue;

        /// <summary>
        /// Returns true, meaning below-border placement is forbidden, when the application setting
        /// is off, when the selected gingival margin height limit has a minimum of zero or more, or
        /// when any regulatory market compliance entry exists for abutment CAD. A null tooth
        /// returns false right after the setting check, so the market check is not reached for it.
        /// Example: setting on, minimum -0.5, no markets gives false; minimum 0 gives true.
        /// </summary>
        public static bool AllowBelowImplantBorderIsForbiddenDueToSettingsImplantLibraryOrRegulatoryMarker(Tooth t)
        {
            if (!DentalData.Config.ApplicationSettings.EmergenceProfileAllowBelowImplantBorder)
            {
                return true;
            }
            if (t == null)
            {
                return false;
            }
            ImplantConfig implConfig = t.ImplantConfig;
            if (implConfig != null &&
                implConfig.SelectedGingivalMarginHeightLimit != null &&
                implConfig.SelectedGingivalMarginHeightLimit.Value.Min != null &&
                implConfig.SelectedGingivalMarginHeightLimit.Value.Min.Value >= 0)
            {
                return true;
            }
            if (DentalData.Config.ApplicationSettings.RegulatoryMarketComplianceRequiredForAbutmentCAD.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// False without a native object, so the edit and freeform setters then skip their full
        /// rebuild.
        /// </summary>
        public bool CurrentMeshWasCreatedFastForInteractivity
        {
            get
            {
                EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
                if (emergenceProfileObject == null)
                {
                    return false;
                }
                bool result = emergenceProfileObject->GetCurrentMeshWasCreatedFastForInteractivity();                
                GC.KeepAlive(this);
                return result;
            }
        }

        /// <summary>
        /// After the base restart, construction parameters are written from the tooth into the
        /// native object before handlers are subscribed, and they are subscribed only if editing is
        /// on and the viewer object is not disposed.
        /// </summary>
        public override void InvokeOnRestartAfterDeserialization()
        {
            base.InvokeOnRestartAfterDeserialization();
            base.WriteConstructionParamsFromToothToEmergenceObject(true);
            this.RegisterGUIEvents(this.IsEditEnabled && !base.IsDisposedViewerObject);
        }

        /// <summary>
        /// Adapts one part to the border without any thickness work. A scan body, a bar design in
        /// the wizard that is a bridge or set never to adapt tooth models, or a sponge lifter
        /// returns BridgeFoundWorkAroundInWrongDirectness, and a WaxUpRecommendation part returns
        /// WaxUpRecommendationInTooth; all of these return before bibModel is checked for null or
        /// touched.
        /// </summary>
        private RetVal AdaptLibraryModelToBorderDirectWithoutThickness(ToothPart bibModel, bool cutBelow, AsyncOperationWatchDog watchDog)
        {
            Tooth tooth = base.Tooth;
            if (tooth == null)
            {
                return RetVal.MissingInput;
            }
            if (watchDog != null && watchDog.CancellationPending)
            {
                throw new UserBreakException();
            }
            if (tooth[ToothPartType.ScanBody] != null)
            {
                GC.KeepAlive(this);
                return RetVal.BridgeFoundWorkAroundInWrongDirectness;
            }
            if (BarDesignHelper.IsBarDesignInWizard(tooth) && 
                (tooth.ImplantType == ImplantType.Bridge ||
                 DentalData.Config.ApplicationSettings.BarDesignNeverAdaptToothModelsToEmergenceProfile))
            {
                GC.KeepAlive(this);
                return RetVal.BridgeFoundWorkAroundInWrongDirectness;
            }
            if (tooth.ReconstructionType == ReconstructionType.SpongeLifter)
            {
                GC.KeepAlive(this);
                return RetVal.BridgeFoundWorkAroundInWrongDirectness;
            }
            if (tooth[ToothPartType.WaxUpRecommendation] != null)
            {
                GC.KeepAlive(this);
                return RetVal.WaxUpRecommendationInTooth;
            }
            if (bibModel == null)
            {
                return RetVal.MissingInput;
            }
            // The jaw-matrix transformation is applied to the mesh before the native object reads
            // it, and it stays applied even when the later checks return early.
            bibModel.ApplyTransformationToMeshUsingJawMatrix();
            EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
            if (emergenceProfileObject == null)
            {
                return RetVal.MissingInput;
            }
            bool waxupStrategyFound;
            // The wax-up strategy is required when the application setting forces deforming with
            // the adapt-tooth-model strategy or the part itself requires it; the caller then gets
            // WaxUpStrategyRequired and the mesh is not adapted.
            if (!DentalData.Config.ApplicationSettings.AbutmentBottomDeformModelWithAdaptToothModelStrategy &&
                !AdaptToothmodelProcessor.DoesInputPartRequireWaxupStrategy(tooth, bibModel))                
            {
                waxupStrategyFound = false;
            }
            else
            {
                waxupStrategyFound = true;
            }
            if (waxupStrategyFound)
            {
                GC.KeepAlive(this);
                return RetVal.WaxUpStrategyRequired;
            }
            if (watchDog != null && watchDog.CancellationPending)
            {
                throw new UserBreakException();
            }
            // The native object adapts the part's mesh to the border, with cutBelow passed
            // straight through.
            emergenceProfileObject->AdaptMeshToBorder((IMesh*)bibModel.GetMesh(), cutBelow);

            // The last adaptation type is always overwritten, while the first adaptation type is
            // written only when it is empty or whitespace, so it keeps the type of the first
            // adaptation ever made.
            bibModel.SetMeshData_String("AdaptToothModelLastAdaptationType",
                "EmergenceProfileAdaptation");
            if (String.IsNullOrWhiteSpace(bibModel.GetMeshData_String("AdaptToothModelAdaptationType")))
            {
                // This means that the adaptation has been done for the first time for this model
                String tempStr = bibModel.GetMeshData_String("AdaptToothModelLastAdaptationType");
                bibModel.SetMeshData_String("AdaptToothModelAdaptationType", tempStr);
            }
            // A cut model in BridgeInBridgeModel is retyped to BridgeAsTemplateModel, and any
            // record of ConvertLibraryModelToPonticProcessor on it is cleared.
            if (cutBelow)
            {
                if (bibModel.PartType == ToothPartType.BridgeInBridgeModel)
                {
                    bibModel.PartType = ToothPartType.BridgeAsTemplateModel;
                }
                if (bibModel.GetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor)))
                {
                    bibModel.ClearProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor));
                }
            }
            // Runs after the mesh and possibly the part type have changed, so the render effect
            // matches the adapted model.
            bibModel.ReapplyRenderEffect();
            GC.KeepAlive(this);
            return RetVal.Success;
        }

        /// <summary>
        /// Acts only with a native object, non-null args, editing on, a live viewer object and the
        /// part visible in the draw area. During mouse-view navigation any press clears the active
        /// point and stamps timeOfLastPointChange. Otherwise a right click deletes the active point
        /// and clears the selection; other buttons change nothing.
        /// </summary>
        private void OnViewerMouseDown(object sender, MouseEventArgs args)
        {
            EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
            if (emergenceProfileObject != null)
            {
                if (args != null)
                {
                    if (this.IsEditEnabled)
                    {
                        if (!base.IsDisposedViewerObject)
                        {
                            if (base.Visible && base.Visible_InDrawArea)
                            {
                                if (base.Viewer.IsMouseViewIsActivated)
                                {
                                    if (this.ActivePointID >= 0)
                                    {
                                        this.timeOfLastPointChange = DateTime.Now;
                                        this.SetActivePointIDNone();
                                    }
                                }
                                else 
                                {
                                    if (args.Button == MouseButtons.Right)
                                    {
                                        if (this.ActivePointID >= 0)
                                        {
                                            // Stores the state before the point is removed.
                                            base.Backup_StoreData(true);
                                            emergenceProfileObject->DeletePoint(this.ActivePointID);
                                            // Keeps the right-button release from also opening the
                                            // viewer's context menu.
                                            base.Viewer.SetContextMenuDisabledForNextMouseUpEvent();
                                        }
                                        // Clears the selection even when no point was active or
                                        // deleted.
                                        this.ActivePointID = -1;
                                    }
                                    else if (args.Button != MouseButtons.Left)
                                    {
                                        GC.KeepAlive(this);
                                    }
                                }                         
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles only unhandled Delete presses while editing is on, the part is visible and
        /// mouse-view navigation is off. The point deleted is the active one, or else one found
        /// under the cursor; e.Handled is never set here.
        /// </summary>
        private void OnViewerKeyDown(object sender, KeyEventArgs e)
        {
            if (e != null)
            {
                if (!e.Handled)
                {
                    if (e.KeyCode != Keys.Delete)
                    {
                        GC.KeepAlive(this);
                    }
                    else
                    {
                        if (this.IsEditEnabled && this.Visible)
                        {
                            if (base.Viewer.IsMouseViewIsActivated)
                            {
                                GC.KeepAlive(this);
                            }
                            else
                            {
                                int activePointId = this.ActivePointID;
                                if (activePointId < 0)
                                {
                                    // Refreshes the hit list so ObjectsUnderCursor matches the
                                    // current cursor position before it is searched.
                                    base.Viewer.UpdateObjectsUnderMouseCursor(true, null);
                                    foreach (ObjectPartInfo info in base.Viewer.ObjectsUnderCursor)
                                    {
                                        // The first hit on this object without a triangle ends the
                                        // search. A negative VertexID maps to point -1 - VertexID,
                                        // e.g. -1 gives point 0 and -4 gives point 3; a
                                        // non-negative VertexID leaves activePointId at -1, so
                                        // nothing is deleted.
                                        if (object.ReferenceEquals(info.ViewerObject, this) && info.TriangleID < 0)
                                        {
                                            if (info.VertexID < 0)
                                            {
                                                activePointId = -1 - info.VertexID;
                                            }
                                            break;
                                        }
                                    }
                                    if (activePointId < 0)
                                    {
                                        GC.KeepAlive(this);
                                        return;
                                    }
                                }
                                EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
                                if (emergenceProfileObject != null)
                                {
                                    // Stores the state before the point is removed, as in the
                                    // right-click path.
                                    base.Backup_StoreData(true);
                                    emergenceProfileObject->DeletePoint(activePointId);
                                    GC.KeepAlive(this);
                                    return;
                                }
                                return;
                            }
                        }
                    }
                    return;
                }
            }
            GC.KeepAlive(this);
        }

        private void _mouseUpObjectEvent(ViewerMouseEventArgs argsMayBeNull) 
        {
        }

        private void _mouseMoveObjectEvent(ViewerMouseEventArgs argsMayBeNull)
        {
        }

        private void OnBeginFrameEvent(Viewer viewer)
        {
            if (base.GetEmergenceProfileObject() == null)
            {
                return;
            }
            if (!object.ReferenceEquals(viewer, base.Viewer))
            {
                GC.KeepAlive(this);
                return;
            }
            if (!this.IsEditEnabled || base.IsDisposedViewerObject || base.Viewer.IsMouseViewIsActivated)
            {
                GC.KeepAlive(this);
                return;
            }
        }

        /// <summary>
        /// Always removes every handler first, so repeated calls never subscribe twice, then
        /// re-adds them only when onOff is true, the viewer object is not disposed and a native
        /// object exists. Without a Viewer nothing is added or removed.
        /// </summary>
        private void RegisterGUIEvents(bool onOff)
        {
            // Goes through the ActivePointID setter, which does nothing when no native object
            // exists.
            this.ActivePointID = -1;
            Viewer viewer = base.Viewer;
            if (viewer != null)
            {
                viewer.MouseMove -= this.OnViewerMouseMove;
                viewer.MouseDown -= this.OnViewerMouseDown;
                viewer.MouseUp -= this.OnViewerMouseUp;
                viewer.MouseDoubleClick -= this.OnViewerMouseDoubleClick;
                viewer.OnBeginFrame -= this.OnBeginFrameEvent;
                viewer.OnFinishedFrame -= this.OnFinishedFrameEvent;
                viewer.OnMouseDownObject -= this._mouseDownObjectEvent;
                viewer.OnMouseUpObject -= this._mouseUpObjectEvent;
                viewer.OnMouseMoveOverObject -= this._mouseMoveObjectEvent;
                // Handlers sit both on the viewer and on this part's own object events, and both
                // sets are removed together.
                base.OnMouseDownObject -= this._mouseDownObjectEvent;
                base.OnMouseUpObject -= this._mouseUpObjectEvent;
                base.OnMouseMoveOverObject -= this._mouseMoveObjectEvent;
                viewer.OnViewerKeyDown -= this.OnViewerKeyDown;
                if (onOff)
                {
                    if (!base.IsDisposedViewerObject)
                    {
                        if (base.GetEmergenceProfileObject() != null)
                        {
                            base.OnMouseDownObject += this._mouseDownObjectEvent;
                            base.OnMouseUpObject += this._mouseUpObjectEvent;
                            base.OnMouseMoveOverObject += this._mouseMoveObjectEvent;
                            viewer.OnMouseDownObject += this._mouseDownObjectEvent;
                            viewer.OnViewerKeyDown += this.OnViewerKeyDown;
                            viewer.MouseMove += this.OnViewerMouseMove;
                            viewer.MouseDown += this.OnViewerMouseDown;
                            viewer.MouseUp += this.OnViewerMouseUp;
                            viewer.MouseDoubleClick += this.OnViewerMouseDoubleClick;
                            viewer.OnBeginFrame += this.OnBeginFrameEvent;
                            viewer.OnFinishedFrame += this.OnFinishedFrameEvent;
                        }
                    }
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Set when a mouse press during mouse-view navigation drops the active point.
        /// </summary>
        private DateTime timeOfLastPointChange;

        private DateTime timeOfLastFreeformEvent;

        /// <summary>
        /// Null until the first fast update; every fast path in this file writes the current time
        /// here.
        /// </summary>
        private DateTime? timeOfLastFastUpdate;

        private int m_LastMovedID;

        private bool m_IsInitializedWithMaxShapeCollider;

        private bool m_IsFreeformEnabled;

        /// <summary>
        /// Dropped, not disposed, when resources are released.
        /// </summary>
        private ToothPart m_BottomObject;

        /// <summary>
        /// Owned by this part: ReleaseResources disposes it and clears the field.
        /// </summary>
        private ToothPart m_MinThicknessTempObject;

        private ToothPartType m_typeOfTopObject;

        /// <summary>
        /// Both paths run ReleaseResources, through DisposeManagedResources when disposing, and the
        /// finally blocks make the base Dispose run with the same flag even if releasing throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.DisposeManagedResources();
                }
                finally
                {
                    base.Dispose(true);
                }
                return;
            }
            try
            {
                this.ReleaseResources();
                return;
            }
            finally
            {
                base.Dispose(false);
            }
        }

        private void DisposeManagedResources()
        {
            this.ReleaseResources();
        }

        /// <summary>
        /// Unsubscribes all viewer handlers first so no event reaches a part that is being torn
        /// down, then disposes the temporary thickness object; a second call finds both fields null
        /// and only repeats the unsubscribe.
        /// </summary>
        private void ReleaseResources()
        {
            this.RegisterGUIEvents(false);
            ToothPart minThicknessTempObject = this.m_MinThicknessTempObject;
            if (minThicknessTempObject != null)
            {
                ((IDisposable)minThicknessTempObject).Dispose();
                this.m_MinThicknessTempObject = null;
            }
            this.m_BottomObject = null;
        }
    }
}
