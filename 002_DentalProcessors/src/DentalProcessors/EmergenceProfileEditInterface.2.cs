/*
 * Wraps a native emergence-profile edit object, reached through GetEmergenceProfileObject and
 * driven by Construction calls, as a tooth part that the user edits in a 3D viewer. Nearly every
 * member first checks that the edit object pointer is non-zero; if it is not, the member returns a
 * neutral value such as false, -1 or 0.0, or does nothing. Editing is switched on through
 * IsEditEnabled, which uses RegisterGUIEvents to subscribe mouse, key and frame handlers on the
 * viewer; those handlers select and delete profile points. Geometry setters can rebuild visuals
 * quickly for interaction and record timeOfLastFastUpdate, while full rebuilds happen through
 * UpdateVisuals(false). AdaptLibraryModelToBorder fits the tooth's library model under the profile
 * and, for abutment implants, enforces a minimal thickness, checking a watchdog for cancellation
 * between stages.
 */
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalConstruction;
using DentalData;
using DentalHelperLib;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Versioning;
using System.Windows.Forms;

/// \file EmergenceProfileEditInterface.cs
/// \brief Defines the  \link DentalProcessors::EmergenceProfileEditInterface EmergenceProfileEditInterface\endlink class.
namespace DentalProcessors
{
    #region Wrappers using EmergenceProfileObject's methods and accessing its values - Defines EmergenceProfileEditInterface class 
    /// \brief Encapsulates EmergenceProfileObject from project Construction.
    [Serializable]
    public partial class EmergenceProfileEditInterface : ToothPart
    {
        /// <summary>
        /// Releases what this part holds and is called from Dispose. Viewer handlers are removed
        /// first, then the temporary min-thickness part is disposed, and both part references are
        /// cleared.
        /// </summary>
        unsafe private void _dispose_()
        {
            // Unsubscribing here also resets the active point to none while an edit object still
            // exists.
            RegisterGUIEvents(false);
            // Copying the field to a local lets the null check and Dispose act on one reference.
            // The field is then cleared, so a repeated call finds null and disposes nothing a
            // second time.
            DentalData.ToothPart tmp = m_MinThicknessTempObject;
            if (tmp != null)
            {
                tmp.Dispose();
                m_MinThicknessTempObject = null;
            }
            // m_BottomObject is only dereferenced here, not disposed.
            m_BottomObject = null;
        }

        /// \brief Defines and initializes #m_BottomObject member
        ToothPart m_BottomObject = null;
        /// \brief Defines and initializes #m_MinThicknessTempObject member
        ToothPart m_MinThicknessTempObject = null;
        /// \brief Defines and initializes #m_typeOfTopObject member
        ToothPartType m_typeOfTopObject = ToothPartType.Unknown;
        /// \brief Defines #m_LastMovedID member
        int m_LastMovedID;
        /// \brief Defines #m_IsInitializedWithMaxShapeCollider member
        bool m_IsInitializedWithMaxShapeCollider;
        /// \brief Defines #m_IsFreeformEnabled member
        bool m_IsFreeformEnabled;
        /// \brief Defines #m_IsEditEnabled member
        [NonSerialized]
        bool m_IsEditEnabled;

        #region Registration of mouse events for bite collider editing

        /// <summary>
        /// Sets or returns whether the free form modification becomes enabled.
        /// </summary>
        public bool IsFreeformEnabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return m_IsFreeformEnabled; }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // This runs whenever freeform was on before the set, whatever the new value. If
                // the shown mesh came from a fast interactive rebuild, a full UpdateVisuals
                // replaces it before the flag changes.
                if (m_IsFreeformEnabled && CurrentMeshWasCreatedFastForInteractivity)
                    UpdateVisuals();
                m_IsFreeformEnabled = value;
            }
        }

        /// <summary>
        /// Sets if mouse editing points in 3D shall be enabled, or not.
        /// </summary>
        public unsafe bool IsEditEnabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return m_IsEditEnabled; }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // Without a native edit object the setter does nothing: m_IsEditEnabled keeps its
                // old value and no events are registered, so reading the property back may not
                // return what was set.
                var editObject = GetEmergenceProfileObject();
                if ((IntPtr)editObject != IntPtr.Zero)
                {
                    // Same rule as IsFreeformEnabled: if editing was on and the shown mesh is a
                    // fast interactive one, a full rebuild is done before the state changes.
                    if (IsEditEnabled && CurrentMeshWasCreatedFastForInteractivity)
                        UpdateVisuals();
                    // The native object is told first and the managed flag is stored afterwards,
                    // so the flag only changes on this path.
                    Construction.SetEditEnabled(editObject, value);
                    m_IsEditEnabled = value;

                    // Event registration follows the new state; RegisterGUIEvents also resets the
                    // active point to none.
                    RegisterGUIEvents(value);
                }
            }
        }

        /// <summary>
        /// Static colors of the edit points
        /// </summary>

        private static Color colBelow = Color.Red;
        private static Color colZero = Color.Yellow;
        private static Color colAbove = Color.Blue;

        #region Part for fast updates, time management

        /// <summary>
        /// The time of the last change of the mouse dragging point.
        /// </summary>
        DateTime timeOfLastPointChange;

        /// <summary>
        /// The time of the last free form event.
        /// </summary>
        DateTime timeOfLastFreeformEvent;

        /// <summary>
        /// The time the last fast update was made.
        /// </summary>
        DateTime? timeOfLastFastUpdate;
        #endregion

        // --------------- wrapper for controlling the edit object ---------------

        /// <summary>
        /// Updates the visuals of the emergence profile object
        /// </summary>
        unsafe public void UpdateVisuals(
             [MarshalAs(UnmanagedType.U1)] bool fastForInteractivity
        )
        {
            // With no edit object the call does nothing, including no timestamp.
            var editObject = GetEmergenceProfileObject();
            if ((IntPtr)editObject != IntPtr.Zero)
            {
                // The second native argument is false on every UpdateVisuals call in this file;
                // only the fast flag varies.
                Construction.UpdateVisuals(editObject, false, fastForInteractivity);

                // Only fast rebuilds are stamped; a full rebuild leaves timeOfLastFastUpdate as it
                // was.
                if (fastForInteractivity)
                {
                    DateTime tNow = DateTime.Now;
                    timeOfLastFastUpdate = tNow;
                }

                // Keeps this wrapper reachable until the native call above has returned; most
                // native calls in this class are followed by the same call.
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Alias for UpdateVisuals(false)
        /// </summary>
        public void UpdateVisuals()
        {
            // Full-quality rebuild, used by the IsFreeformEnabled and IsEditEnabled setters before
            // they change state.
            UpdateVisuals(
                 false);
        }

        /// <summary>
        /// Sets or returns the id of the active point of the emergence profile.
        /// The active point is the point which the user moves right now
        /// (mouse button down).
        /// </summary>
        unsafe public int ActivePointID
        {
            get
            {
                // Returns -1 when no edit object exists, the same value used throughout for no
                // active point.
                var editObject = GetEmergenceProfileObject();
                if ((IntPtr)editObject != IntPtr.Zero)
                {
                    var ret = Construction.GetActivePoint(editObject);
                    GC.KeepAlive(this);
                    return ret;
                }
                GC.KeepAlive(this);
                return -1;
            }

            set
            {
                var editObject = GetEmergenceProfileObject();
                if ((IntPtr)editObject != IntPtr.Zero)
                {
                    int activePointDirectionRestriction;
                    // Reading ActivePointID queries the native object again. Selecting a different
                    // point clears any direction restriction (-1), while re-setting the current
                    // point keeps ActivePointDirectionRestriction. Example: with point 3 active,
                    // setting 5 passes restriction -1, and setting 3 again passes the current
                    // restriction on. Without an edit object the value is dropped.
                    if (value != ActivePointID)
                    {
                        activePointDirectionRestriction = -1;
                    }
                    else
                    {
                        activePointDirectionRestriction = ActivePointDirectionRestriction;
                    }
                    Construction.SetActivePoint(editObject, value, activePointDirectionRestriction, 0, 0);
                }
            }
        }
        #endregion

        #region Functions


        /// <summary>
        /// Set the no point active at all.
        /// </summary>
        public void SetActivePointIDNone()
        {
            // Passes -1, the same none value that ActivePointID returns when nothing is active.
            SetActivePointID(-1, 0);
        }

        /// <summary>
        /// Makes the emergence profile adhere to the defined gingiva control points
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe public bool SnapToGingivaControlPoints(
             [MarshalAs(UnmanagedType.U1)] bool enabled
        )
        {
            // Returns the native result, or false when no edit object exists, so false can mean
            // either outcome.
            var editObject = GetEmergenceProfileObject();
            if ((IntPtr)editObject != IntPtr.Zero)
            {

                bool ret = Construction.SnapToGingivaControlPoints(editObject, enabled);
                GC.KeepAlive(this);
                return ret;
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Passes the four shape values, narrowed to float, together with the fast flag to the
        /// native deformation. Unlike UpdateVisuals it makes no separate rebuild call, and a fast
        /// request stamps timeOfLastFastUpdate.
        /// </summary>
        unsafe public void DeformInputGlobal(
            double heightDifference,
            double radDifference,
            double obecityDifference,
            double topBottomRatio,
            [MarshalAs(UnmanagedType.U1)] bool fastForInteractivity
        )
        {
            var editObject = GetEmergenceProfileObject();
            if ((IntPtr)editObject != IntPtr.Zero)
            {
                // Each double is narrowed to float, so precision beyond float is lost before the
                // native object sees it.
                Construction.DeformInputGlobal(editObject,
                    (float)heightDifference,
                    (float)radDifference,
                    (float)obecityDifference,
                    (float)topBottomRatio,
                    fastForInteractivity);

                if (fastForInteractivity)
                {
                    timeOfLastFastUpdate = DateTime.Now;
                }

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Passes four shape values, narrowed to float, to the native object. It neither makes a
        /// rebuild call nor touches timeOfLastFastUpdate.
        /// </summary>
        unsafe public void SetFormGlobal(
            double height,
            double rad,
            double obecity,
            double topBottomRatio
        )
        {
            var editObject = GetEmergenceProfileObject();
            if ((IntPtr)editObject != IntPtr.Zero)
            {
                Construction.SetFormGlobal(editObject,
                    (float)height,
                    (float)rad,
                    (float)obecity,
                    (float)topBottomRatio);
                GC.KeepAlive(this);
            }
        }

        unsafe public void SetObecityTopBottom(
            double obecityTop,
            double obecityBottom)
        {
            var editObject = GetEmergenceProfileObject();
            if ((IntPtr)editObject != IntPtr.Zero)
            {
                Construction.SetObecityTopBottom(editObject,
                    (float)obecityTop,
                    (float)obecityBottom);
                // Unlike SetFormGlobal, this setter rebuilds the visuals right away at full
                // quality, with the fast flag false.
                Construction.UpdateVisuals(editObject, false, false);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Both accessors tolerate a missing edit object: the getter returns false and the setter
        /// drops the value.
        /// </summary>
        unsafe public bool UseExistingEmergenceProfileForSnapping
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                var editObject = GetEmergenceProfileObject();
                if ((IntPtr)editObject != IntPtr.Zero)
                {
                    var ret = Construction.GetUseExistingEmergenceProfileForSnapping(editObject);
                    GC.KeepAlive(this);
                    return ret;
                }
                GC.KeepAlive(this);
                return false;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                var editObject = GetEmergenceProfileObject();
                if ((IntPtr)editObject != IntPtr.Zero)
                    Construction.SetUseExistingEmergenceProfileForSnapping(editObject, value);
                GC.KeepAlive(this);
            }
        }

        #endregion

        #region Serialization
        /// <summary>
        /// Post-deserialization work for this class happens in InvokeOnRestartAfterDeserialization,
        /// not in this hook.
        /// </summary>
        [OnDeserialized]
        public void OnEmergenceProfileEditInterfaceDeserialized(StreamingContext context)
        {
        }

        /// <summary>
        /// Rebuilds the edit state of the native object from the mesh of tp. Returns false when
        /// there is no edit object or tp is null, otherwise the native result; dontUpdateVisualsNow
        /// is passed through unchanged.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe public bool RestoreEmergenceProfileEditInformationFromToothPart(
            ToothPart tp,
            [MarshalAs(UnmanagedType.U1)] bool dontUpdateVisualsNow
        )
        {
            var editObject = GetEmergenceProfileObject();
            if ((IntPtr)editObject == IntPtr.Zero)
                return false;
            if (tp == null)
                return false;
            bool ret = Construction.RestoreEditInformationFromMesh(editObject, tp.GetMesh(), dontUpdateVisualsNow);
            GC.KeepAlive(this);
            return ret;
        }
        #endregion

        /// <summary>
        /// Adapts the old model (=input) to fit exactly below the computed emergence profile on the prepared tooth
        /// After that it assures a minimal thickness of the resulting tooth model.
        /// Allows adaption of the input model on prepared and unprepared teeth
        /// </summary>
        /// <param name="cutBelow">True to cut the library model below during the adaptation.</param>
        /// <param name="assureThickness">True = Makes sure the model has a minimal thickness. This parameter is ignored for sessions with tooth.ImplantType != ImplantType.AbutmentImplant and tooth.ImplantType != ImplantType.AbutmentOnImplant</param>
        /// <param name="minThicknessMarkerIsUpToDate">True if the user edit session has a topMarker part with min thickness where the min top_bottom thickness matches the user's desired min thickness</param>
        /// <returns>RetVal.OK upon success. See source code documentation for error conditions</returns>
        unsafe public RetVal AdaptLibraryModelToBorder(
            [MarshalAs(UnmanagedType.U1)] bool cutBelow,
            [MarshalAs(UnmanagedType.U1)] bool assureThickness,
            bool? minThicknessMarkerIsUpToDate,
            DentalBaseDotNet.AsyncOperationWatchDog watchDog)
        {
            // Returns INVALID_TOOTH before any work when the part is not attached to a tooth.
            // Cancellation through watchDog throws UserBreakException rather than returning a
            // RetVal, and it is checked at the start and between stages.
            Tooth tooth = Tooth;
            if (tooth == null) return RetVal.INVALID_TOOTH;
            if (watchDog != null)
            {
                if (watchDog.CancellationPending)
                    throw new DentalBaseDotNet.UserBreakException();
            }

            ////
            // find the input model
            //////

            DentalData.ToothPart bibModel = tooth[ToothPartType.LibraryModel];
            // Input model search order is LibraryModel, then LibraryModelUnprepared, then
            // RestorationWithoutScrewChannel; the first one that exists is adapted.
            if (bibModel == null)
                bibModel = tooth[ToothPartType.LibraryModelUnprepared];
            if (bibModel == null)
                bibModel = tooth[ToothPartType.RestorationWithoutScrewChannel];
            // With no input part the tooth is left untouched.
            if (bibModel == null)
            {
                GC.KeepAlive(this);
                return RetVal.INPUT_PART_NOT_EXISTING;
            }

            ////
            // actual adaptation
            //////

            RetVal ret = AdaptLibraryModelToBorderDirectWithoutThickness(bibModel, cutBelow,
                watchDog);

            // Any non-OK result of the main adaptation, such as NOT_APPLICABLE or
            // ALREADY_CONSTRUCTED, is returned unchanged and the thickness stage is skipped.
            if (ret != RetVal.OK)
                return ret;


            ////
            // For abutment implants, adapt library model also to their RestorationWithoutScrewChannel
            //////

            DentalData.ToothPart bibRestorationWithoutScrewChannel = null;

            // bibRestorationWithoutScrewChannel stays null unless cutBelow is set, so the
            // thickness pass for that part further down also only happens with cutBelow.
            if (cutBelow)
            {
                // Only the two abutment implant types get this second adaptation.
                if (tooth.ImplantType == ImplantType.AbutmentImplant ||
                    tooth.ImplantType == ImplantType.AbutmentOnImplant)
                {
                    bibRestorationWithoutScrewChannel
                        = tooth[ToothPartType.RestorationWithoutScrewChannel];

                    // The reference check skips this part when it was already chosen as bibModel
                    // above, so it is never adapted twice.
                    if (bibRestorationWithoutScrewChannel != null &&
                        bibRestorationWithoutScrewChannel != bibModel)
                    {
                        AdaptLibraryModelToBorderDirectWithoutThickness(bibRestorationWithoutScrewChannel, cutBelow,
                            watchDog);
                    }
                }

            }


            if (watchDog != null)
            {
                if (watchDog.CancellationPending)
                    throw new DentalBaseDotNet.UserBreakException();
            }

            ////
            // special handling for custom abutments (assure CAD/CAM abutments obeys at least a minimal thickness everywhere)!
            //////

            if (assureThickness)
            {
                //an add some thickness to the designed model, if it is too thin
                if (tooth.ImplantType == ImplantType.AbutmentImplant
                    || tooth.ImplantType == ImplantType.AbutmentOnImplant)
                {
                    // A missing or empty marker overrides the caller's claim that it is up to
                    // date.
                    if (tooth[ToothPartType.MinimalThicknessMarker] == null
                        || tooth[ToothPartType.MinimalThicknessMarker].TriangleCount == 0
                    )
                        minThicknessMarkerIsUpToDate = false;

                    // The marker is rebuilt unless the caller passed true and no
                    // RestorationGingivaApproved part exists; null counts as not up to date.
                    // Example: null leads to removal and a new marker, while true with no approved
                    // restoration keeps the existing one.
                    if (minThicknessMarkerIsUpToDate != true
                        || tooth[ToothPartType.RestorationGingivaApproved] != null
                    )
                    {
                        tooth.RemovePartByType(ToothPartType.MinimalThicknessMarker);
                        MinThicknessMarkerMaker.MakeMarker(tooth, null, watchDog);

                        if (watchDog != null)
                        {
                            if (watchDog.CancellationPending)
                                throw new DentalBaseDotNet.UserBreakException();
                        }
                    }

                    // Thickness is enforced against the screw channels on the adapted model, using
                    // that model's own static feature labels.
                    AbutmentBottomProcessor.AssureMinThicknessToScrewChannels(bibModel,
                        bibModel.FreeformStaticFeatureLabels,
                        watchDog);

                    // Same guard as for the adaptation above: the restoration part is only
                    // thickened if it was adapted as a separate part.
                    if (bibRestorationWithoutScrewChannel != null && bibRestorationWithoutScrewChannel != bibModel)
                        AbutmentBottomProcessor.AssureMinThicknessToScrewChannels(bibRestorationWithoutScrewChannel,
                            bibRestorationWithoutScrewChannel.FreeformStaticFeatureLabels,
                            watchDog);



                }
            }

            // This final check means a cancel that arrives during the thickness stage still throws
            // instead of returning OK.
            if (watchDog != null)
            {
                if (watchDog.CancellationPending)
                    throw new DentalBaseDotNet.UserBreakException();
            }

            GC.KeepAlive(this);
            return RetVal.OK;
        }

        /// <summary>
        /// Gets/sets the additional material height on the gingiva.
        /// </summary>
        unsafe public double AdditionalMaterialHeightOnGingiva
        {
            get
            {
                // Returns 0.0 when there is no edit object.
                var editObject = GetEmergenceProfileObject();
                if (editObject == null)
                {
                    return 0.0;
                }

                var ret = Construction.GetAdditionalMaterialHeightOnGingiva(editObject);
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                var editObject = GetEmergenceProfileObject();
                if ((IntPtr)editObject != IntPtr.Zero)
                {
                    // The property setter passes false as the third argument, unlike
                    // SetAdditionalMaterialHeightOnGingiva, which can request a fast update.
                    Construction.SetAdditionalMaterialHeightOnGingiva(editObject, (float)value, false);
                    GC.KeepAlive(this);
                }
            }
        }

        /// <summary>
        /// Write-only. The value goes to the native object narrowed to float and is dropped when
        /// there is no edit object.
        /// </summary>
        unsafe public double AbutmentSupportOffsetAngle
        {
            set
            {
                var editObject = GetEmergenceProfileObject();
                if (editObject != null)
                {
                    Construction.SetAbutmentSupportOffsetAngle(editObject, (float)(value));
                    GC.KeepAlive(this);
                }
            }
        }

        /// <summary>
        /// Has the same effect as SetAbutmentSupportOffset with updateNow true: the third argument
        /// is false and no timestamp is recorded.
        /// </summary>
        unsafe public double AbutmentSupportOffsetRadius
        {
            set
            {
                var editObject = GetEmergenceProfileObject();
                if ((IntPtr)editObject != IntPtr.Zero)
                {
                    Construction.SetAbutmentSupportOffsetRadius(editObject, (float)(value), false);
                    GC.KeepAlive(this);
                }
            }
        }

        /// <summary>
        /// updateNow_NullForFastUpdate selects one of three paths. true: the native flag is false,
        /// with no extra rebuild and no timestamp. false: the native flag is true and a timestamp
        /// is set, but no rebuild happens here. null: the native flag is true, then a fast
        /// UpdateVisuals runs and a timestamp is set. Example: null with value 0.3 sets the radius
        /// to 0.3f, rebuilds fast and stamps timeOfLastFastUpdate.
        /// </summary>
        unsafe public void SetAbutmentSupportOffset(
            double value,
            bool? updateNow_NullForFastUpdate)
        {
            var editObject = GetEmergenceProfileObject();
            if ((IntPtr)editObject != IntPtr.Zero)
            {
                Construction.SetAbutmentSupportOffsetRadius(editObject, (float)(value),
                    updateNow_NullForFastUpdate != true);
                if (updateNow_NullForFastUpdate == null)
                {
                    Construction.UpdateVisuals(editObject, false, true);
                }
                if (updateNow_NullForFastUpdate != true)
                {
                    DateTime tNow = DateTime.Now;
                    timeOfLastFastUpdate = tNow;
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Same three-way handling of updateNow_NullForFastUpdate as SetAbutmentSupportOffset,
        /// applied to the additional material height.
        /// </summary>
        unsafe public void SetAdditionalMaterialHeightOnGingiva(
            double value,
            bool? updateNow_NullForFastUpdate)
        {
            var editObject = GetEmergenceProfileObject();
            if ((IntPtr)editObject != IntPtr.Zero)
            {
                Construction.SetAdditionalMaterialHeightOnGingiva(editObject, (float)(value),
                    updateNow_NullForFastUpdate != true);
                if (updateNow_NullForFastUpdate == null)
                {
                    Construction.UpdateVisuals(editObject, false, true);
                }
                if (updateNow_NullForFastUpdate != true)
                {
                    DateTime tNow = DateTime.Now;
                    timeOfLastFastUpdate = tNow;
                }
                GC.KeepAlive(this);
            }
        }

        public override void OnRemovedFromTooth(Tooth tooth)
        {
            // IsEditEnabled changes nothing when no edit object exists. The explicit
            // RegisterGUIEvents(false) that follows makes sure viewer handlers are removed in that
            // case too, before the base class detaches.
            IsEditEnabled = false;
            RegisterGUIEvents(false);
            base.OnRemovedFromTooth(tooth);
        }

        /// <summary>
        /// Gets the type of the top object the #m_EmergenceProfileObject was created with.
        /// </summary>
        public ToothPartType TypeOfTopObject
        {
            get { return m_typeOfTopObject; }
        }

        /// <summary>
        /// The getter returns false without an edit object. The setter never stores true when the
        /// static check forbids it.
        /// </summary>
        unsafe public bool AllowBelowImplantBorder
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                var editObject = GetEmergenceProfileObject();
                if ((IntPtr)editObject == IntPtr.Zero)
                    return false;
                bool ret = Construction.GetAllowBelowImplantBorder(editObject);
                GC.KeepAlive(this);
                return ret;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                var editObject = GetEmergenceProfileObject();
                if ((IntPtr)editObject != IntPtr.Zero)
                {
                    // A request to allow is downgraded to false before it reaches the native
                    // object; setting false is always passed through.
                    if (value == true && AllowBelowImplantBorderIsForbiddenDueToSettingsImplantLibraryOrRegulatoryMarker(
                        Tooth))
                    {
                        // The logged event carries the tooth number, or the text null when the
                        // part has no tooth.
                        DentalConfig.ErrorReporting.AddSessionEvent("EmergenceProfileEditInterfaceAllowBelowImplantBorderForcedToFalse(" + "Tooth=" + (Tooth != null ? Tooth.ToothNumber.ToString() : "null") + ")");
                        value = false;
                    }
                    Construction.SetAllowBelowImplantBorder(editObject, value);
                    GC.KeepAlive(this);
                }
            }
        }

        /// <summary>
        /// Provides function wrapper for commonly used test: Do not set Gingival margin heights below baseline
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool AllowBelowImplantBorderIsForbiddenDueToSettingsImplantLibraryOrRegulatoryMarker(
            DentalData.Tooth t)
        {
            // Checks run in order and the first match decides. The global setting off means
            // forbidden; no tooth means allowed; a selected gingival margin height limit whose
            // minimum is 0 or more means forbidden; any required regulatory market entry means
            // forbidden; otherwise allowed.
            if (!DentalData.Config.ApplicationSettings.EmergenceProfileAllowBelowImplantBorder)
                return true;
            if (t == null)
                return false; // abstract usage
            var implantConfig = t.ImplantConfig;
            if (implantConfig != null)
            {
                var gMarginLimit = implantConfig.SelectedGingivalMarginHeightLimit;
                if (gMarginLimit != null)
                {
                    if (gMarginLimit.Value.Min != null)
                    {
                        // Example: a Min of 0.0 or 0.5 forbids. A Min of -0.3, a missing Min or no
                        // limit at all falls through to the regulatory check.
                        if (gMarginLimit.Value.Min.Value >= 0.0)
                            return true;
                    }
                }
            }
            // Any entry in the compliance list forbids it, whatever the entries are.
            if (DentalData.Config.ApplicationSettings.RegulatoryMarketComplianceRequiredForAbutmentCAD.Count > 0)
                return true;
            return false;
        }

        /// <summary>
        /// Reports whether the mesh now shown came from a fast interactive rebuild, and false
        /// without an edit object. The freeform and edit setters use it to decide whether to make a
        /// full rebuild.
        /// </summary>
        unsafe public bool CurrentMeshWasCreatedFastForInteractivity
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                var editObject = GetEmergenceProfileObject();
                if (editObject == null)
                    return false;
                bool ret = Construction.GetCurrentMeshWasCreatedFastForInteractivity(editObject);
                GC.KeepAlive(this);
                return ret;
            }
        }

        /// <inheritdoc/>
        public override void InvokeOnRestartAfterDeserialization()
        {
            base.InvokeOnRestartAfterDeserialization();
            WriteConstructionParamsFromToothToEmergenceObject(true);

            // m_IsEditEnabled is not serialized, so it reads false after deserialization unless
            // something has set it since. In that case this call only unsubscribes handlers and
            // clears the active point.
            RegisterGUIEvents(IsEditEnabled && !IsDisposedViewerObject);
        }

        /// <summary>
        /// Fits one given part under the profile, without thickness handling. It rejects, in order:
        /// no tooth (INVALID_TOOTH); dual or triple crowns on AbutmentImplant, and
        /// MinimalPreparation (NOT_IMPLEMENTED); an existing RestorationGingivaApproved
        /// (ALREADY_CONSTRUCTED); a null part or a missing edit object (INVALID_TOOTH); and teeth
        /// that need the adapt-tooth-model strategy (NOT_APPLICABLE).
        /// </summary>
        unsafe private RetVal AdaptLibraryModelToBorderDirectWithoutThickness(
            ToothPart bibModel,
            [MarshalAs(UnmanagedType.U1)] bool cutBelow,
            DentalBaseDotNet.AsyncOperationWatchDog watchDog)
        {
            Tooth tooth = Tooth;
            if (tooth == null) return RetVal.INVALID_TOOTH;
            if (watchDog != null)
            {
                if (watchDog.CancellationPending)
                    throw new DentalBaseDotNet.UserBreakException();
            }

            ////
            // check correct input model for counter respected to tooth
            //////
            if (tooth.ReconstructionType == ReconstructionType.DualCrown || tooth.ReconstructionType == ReconstructionType.TripleCrown)
            {
                // Dual and triple crowns are rejected only for AbutmentImplant; AbutmentOnImplant
                // and other implant types continue.
                if (tooth.ImplantType == ImplantType.AbutmentImplant)
                {
                    GC.KeepAlive(this);
                    return RetVal.NOT_IMPLEMENTED;
                }
            }

            // MinimalPreparation is rejected for every implant type.
            if (tooth.ReconstructionType == ReconstructionType.MinimalPreparation)
            {
                GC.KeepAlive(this);
                return RetVal.NOT_IMPLEMENTED;
            }

            // An existing RestorationGingivaApproved part stops adaptation here, and through the
            // caller also stops the thickness stage.
            if (tooth[ToothPartType.RestorationGingivaApproved] != null)
            {
                GC.KeepAlive(this);
                return RetVal.ALREADY_CONSTRUCTED;
            }

            // A null part is checked only after the tooth-type checks, so those return codes take
            // precedence.
            if (bibModel == null)
                return RetVal.INVALID_TOOTH;

            // The jaw matrix is baked into the mesh before the native adaptation reads it. This
            // happens even when a later check returns INVALID_TOOTH or NOT_APPLICABLE.
            bibModel.ApplyTransformationToMeshUsingJawMatrix();

            ////
            // actual adaptation
            //////

            bool useAdaptToothModelStrategy;

            {

                var mayBeEmerObj = GetEmergenceProfileObject();
                if ((IntPtr)mayBeEmerObj == IntPtr.Zero)
                    return RetVal.INVALID_TOOTH;

                // The strategy applies when the global setting asks for it or when
                // AdaptToothmodelProcessor says the input part needs it. In that case the model is
                // left untouched apart from the jaw transformation.
                useAdaptToothModelStrategy =
                    DentalData.Config.ApplicationSettings.AbutmentBottomDeformModelWithAdaptToothModelStrategy
                    || AdaptToothmodelProcessor.DoesInputPartRequireWaxupStrategy(tooth, bibModel);
                if (useAdaptToothModelStrategy)
                {
                    GC.KeepAlive(this);
                    return RetVal.NOT_APPLICABLE;
                }

                if (watchDog != null)
                {
                    if (watchDog.CancellationPending)
                        throw new DentalBaseDotNet.UserBreakException();
                }

                Construction.AdaptModelToBorder(mayBeEmerObj, bibModel.GetMesh(), cutBelow);
                // allow recognition of the last library model type
                bibModel.SetMeshData_String("AdaptToothModelLastAdaptationType", "EmergenceProfileAdaptation");
                // allow recognition of the last library model type in filename, if not already set by other reason
                if (string.IsNullOrWhiteSpace(bibModel.GetMeshData_String("AdaptToothModelAdaptationType")))
                {
                    // The generic adaptation type is only filled when it is empty or whitespace,
                    // so a type set earlier by another step is kept; the last-type key is always
                    // overwritten.
                    string tmp = bibModel.GetMeshData_String("AdaptToothModelLastAdaptationType");
                    bibModel.SetMeshData_String("AdaptToothModelAdaptationType", tmp);
                }
                if (cutBelow)
                {
                    // After cutting below, a LibraryModel part is retyped as
                    // LibraryModelUnprepared; LibraryModelUnprepared and
                    // RestorationWithoutScrewChannel parts keep their type.
                    if (bibModel.PartType == ToothPartType.LibraryModel)
                    {
                        bibModel.PartType = ToothPartType.LibraryModelUnprepared;
                    }

                    // Clears the record that ConvertLibraryModelToPonticProcessor was used on this
                    // model, so the cut model no longer reports that processor.
                    if (bibModel.GetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor)))
                    {
                        bibModel.ClearProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor));
                    }
                }
            }

            // redraw render effect overlay
            bibModel.ReapplyRenderEffect();
            GC.KeepAlive(this);
            return RetVal.OK;
        }

        #region events routines

        /// <summary>
        /// Handles presses only while an edit object exists, editing is on, the viewer object is
        /// not disposed and the part is visible in the draw area.
        /// </summary>
        unsafe void OnViewerMouseDown(
            System.Object sender,
            MouseEventArgs args)
        {
            var editObject = GetEmergenceProfileObject();
            if ((IntPtr)editObject != IntPtr.Zero && args != null && IsEditEnabled && !IsDisposedViewerObject &&
                Visible && Visible_InDrawArea)
            {
                // In mouse-view mode a press drops any active point and stamps
                // timeOfLastPointChange.
                if (Viewer.IsMouseViewIsActivated)
                {
                    if (ActivePointID >= 0)
                    {
                        timeOfLastPointChange = DateTime.Now;
                        SetActivePointIDNone();
                    }
                }
                else
                {
                    //right button removes the active point
                    if (args.Button == MouseButtons.Right)
                    {
                        // Right button: with a point active, a backup is stored, that point is
                        // removed natively, and the viewer's context menu is kept from opening on
                        // the matching mouse up. The active point is cleared either way. Left
                        // presses are not handled here.
                        if (ActivePointID >= 0)
                        {
                            Backup_StoreData(true);
                            Construction.RemovePoint(editObject, ActivePointID);
                            Viewer.SetContextMenuDisabledForNextMouseUpEvent();
                        }

                        ActivePointID = -1;
                    }
                    else if (args.Button != MouseButtons.Left)
                    {
                        GC.KeepAlive(this);
                    }
                }
            }
        }

        /// <summary>
        /// Delete removes a profile point while editing is on and the part is visible, except in
        /// mouse-view mode. The active point is used if there is one; otherwise the point under the
        /// cursor is found by hit testing. The event is not marked handled.
        /// </summary>
        unsafe void OnViewerKeyDown(
            System.Object sender,
            KeyEventArgs e)
        {
            if (e != null && !e.Handled)
            {
                if (e.KeyCode == Keys.Delete)
                {
                    if (IsEditEnabled && Visible)
                    {
                        if (Viewer.IsMouseViewIsActivated)
                        {
                            GC.KeepAlive(this);
                            return;
                        }

                        int activePointID = ActivePointID;
                        if (activePointID < 0)
                        {
                            // Refreshes ObjectsUnderCursor before it is scanned.
                            Viewer.UpdateObjectsUnderMouseCursor(true, null);
                            foreach (var o in Viewer.ObjectsUnderCursor)
                            {
                                // Only hits on this part that are not triangle hits count. A
                                // negative VertexID encodes point id -1 - VertexID: for example,
                                // VertexID -1 gives point 0 and VertexID -4 gives point 3. The
                                // first hit on this part ends the search even if its VertexID is 0
                                // or more, which leaves no point to delete.
                                if (object.ReferenceEquals(o.ViewerObject, this)
                                    && o.TriangleID < 0)
                                {
                                    if (o.VertexID < 0)
                                        activePointID = -1 - o.VertexID;
                                    break;
                                }
                            }

                            // With no point active and none under the cursor, nothing is deleted.
                            if (activePointID < 0)
                            {
                                GC.KeepAlive(this);
                                return;
                            }
                        }

                        var editObject = GetEmergenceProfileObject();
                        if ((IntPtr)editObject != IntPtr.Zero)
                        {
                            // A backup is stored before removal, as on the right-click path.
                            Backup_StoreData(true);
                            Construction.RemovePoint(editObject, activePointID);
                            GC.KeepAlive(this);
                        }
                    }
                }
                else
                {
                    GC.KeepAlive(this);
                }
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        unsafe void _mouseUpObjectEvent(DentalBaseDotNet.ViewerMouseEventArgs argsMayBeNull)
        {
        }

        unsafe void _mouseMoveObjectEvent(DentalBaseDotNet.ViewerMouseEventArgs argsMayBeNull)
        {
        }

        /// <summary>
        /// Returns early for frames of any viewer other than this part's own.
        /// </summary>
        unsafe private void OnBeginFrameEvent(DentalBaseDotNet.Viewer viewer)
        {
            if (GetEmergenceProfileObject() != null)
            {
                if (!object.ReferenceEquals(viewer, Viewer))
                {
                    GC.KeepAlive(this);
                    return;
                }

                if (!IsEditEnabled || IsDisposedViewerObject || Viewer.IsMouseViewIsActivated)
                {
                    GC.KeepAlive(this);
                }
            }
        }
        #endregion

        #region Registration of GUI events

        /// <summary>
        /// Every subscription is removed first and only re-added when onOff is set, so repeated
        /// calls never stack duplicate handlers. Removing a handler that was not subscribed has no
        /// effect on a C# event.
        /// </summary>
        unsafe private void RegisterGUIEvents(
            [MarshalAs(UnmanagedType.U1)] bool onOff)
        {
            // Runs before the viewer check and only reaches native code when an edit object
            // exists.
            ActivePointID = -1; // sets active point to none

            // Without a viewer no handler is added or removed.
            var viewer = Viewer;
            if (viewer != null)
            {
                // The viewer's mouse events, frame events and object events are all dropped here;
                // the same set is re-added below.
                viewer.MouseMove -= OnViewerMouseMove;
                viewer.MouseDown -= OnViewerMouseDown;
                viewer.MouseUp -= OnViewerMouseUp;
                viewer.MouseDoubleClick -= OnViewerMouseDoubleClick;
                viewer.OnBeginFrame -= OnBeginFrameEvent;
                viewer.OnFinishedFrame -= OnFinishedFrameEvent;
                viewer.OnMouseDownObject -= _mouseDownObjectEvent;
                viewer.OnMouseUpObject -= _mouseUpObjectEvent;
                viewer.OnMouseMoveOverObject -= _mouseMoveObjectEvent;

                // These are this part's own object events, as opposed to the viewer's events
                // above.
                OnMouseDownObject -= _mouseDownObjectEvent;
                OnMouseUpObject -= _mouseUpObjectEvent;
                OnMouseMoveOverObject -= _mouseMoveObjectEvent;

                viewer.OnViewerKeyDown -= OnViewerKeyDown;

                
                // Handlers are added only when enabling, when the viewer object is not disposed
                // and when an edit object exists. Of the viewer's object events only
                // OnMouseDownObject is re-added; up and move are subscribed on this part's own
                // events.
                if (onOff && !IsDisposedViewerObject && GetEmergenceProfileObject() != null)
                {
                    OnMouseDownObject += _mouseDownObjectEvent;
                    OnMouseUpObject += _mouseUpObjectEvent;
                    OnMouseMoveOverObject += _mouseMoveObjectEvent;
                    viewer.OnMouseDownObject += _mouseDownObjectEvent;

                    
                    viewer.OnViewerKeyDown += OnViewerKeyDown;

                    viewer.MouseMove += OnViewerMouseMove;
                    viewer.MouseDown += OnViewerMouseDown;
                    viewer.MouseUp += OnViewerMouseUp;
                    viewer.MouseDoubleClick += OnViewerMouseDoubleClick;
                    viewer.OnBeginFrame += OnBeginFrameEvent;
                    viewer.OnFinishedFrame += OnFinishedFrameEvent;

                }
            }
            GC.KeepAlive(this);
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// _dispose_ runs inside try so that base.Dispose is still reached if releasing this part's
        /// resources throws.
        /// </summary>
        protected override void Dispose(
            [MarshalAs(UnmanagedType.U1)] bool disposing
        )
        {
            try
            {
                this._dispose_();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        #endregion
    }

    #endregion

}
