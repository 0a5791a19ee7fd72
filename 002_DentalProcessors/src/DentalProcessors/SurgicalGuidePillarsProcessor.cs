using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Collections.Generic;

using DentalData;
using static DentalData.ImplantPlanning;
using DentalHelperLib;
using DentalBaseDotNet;
using DentalGUIHelper;


namespace DentalProcessors
{
    /// <summary>
    /// This dental processor is used for designing supportive structures (e.g. sleeve pillars and anchor pin pillars) of the surgical guide
    /// </summary>
    public partial class SurgicalGuidePillarsProcessor : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// This is the currently modified anchor pin pillar parameter name. If it is null, no changes have been applied.
        /// </summary>
        public string CurrentlyModifiedAnchorPinPillarParameterName = null;

        /// <summary>Variable is to understand our wish to add pillar windows</summary>
        public bool _createDefaultPillarWindows = false;

        /// <summary>This variable will disable to show the clearance part structures when the processor is active</summary>
        public bool _keepPillarClearancesHidden = false;

        /// <summary>
        /// For each tooth, this dictionary contains its sleeve window data, because the processors 
        /// calculate this data during runtime and saves them into this dictionary. When applying, 
        /// the data are written in the sleeve(window) data structures (i.e. to not corrupt
        /// the tooth data during execution, 2017-10-26).
        /// </summary>
        public ConcurrentDictionary<Tooth, SurgicalGuideData.SleeveWindowData> _sleeveWindowData = null;

        /// <summary>
        /// For each tooth, this dictionary contains its pillar data, because the processors 
        /// calculate this data during runtime and saves them into this dictionary. When applying, 
        /// the data are written in the pillar part structures (i.e. to not corrupt
        /// the tooth data during execution, Fix 2017-10-30).
        /// </summary>
        public ConcurrentDictionary<Tooth, SurgicalGuideData.PillarData> _pillarData = null;

        /// <summary>
        /// The list stores the values of the removed structures due to the rotation step.
        /// Thus, it is possible to undo the operation of the processor.
        /// </summary>
        public ConcurrentDictionary<Tooth, List<ViewerObject>> _removeStructuresPillarHoles = null;

        /// <summary> Is this the mode where the pillar window is inserted? </summary>
        public bool _createPillarWindow = false;

        /// <summary>Buffer to store the actual translations (3d-Cursors) for each slider of the pillar window</summary>
        public ConcurrentDictionary<Tooth, TranslationPillarWindowEditInterface>
            _translationPillarWindowEditInterfaces = new ConcurrentDictionary<Tooth, TranslationPillarWindowEditInterface>();
        /// <summary>Buffer to store the actual rotation (3d-Cursors) for each slider of the pillar window</summary>
        public ConcurrentDictionary<Tooth, RotationPillarWindowEditInterface>
            _rotationPillarWindowEditInterfaces = new ConcurrentDictionary<Tooth, RotationPillarWindowEditInterface>();

        /// <summary>
        /// This dictionary stores the principle direction penetrating the bone (along direction axisDistal). 
        /// If this is inactive, the direction is determined as direction vector between the two pillars (default).
        /// </summary>
        public ConcurrentDictionary<Tooth, Vec3> _initialDirectionPillarHoles = new ConcurrentDictionary<Tooth, Vec3>();

        /// <summary>Stores the actual sleeve axes within the script for each tooth.</summary>
        public ConcurrentDictionary<Tooth, Vec3> _sleeveAxes = new ConcurrentDictionary<Tooth, Vec3>();
        /// <summary>Stores the actual point on sleeve axes within the script for each tooth.</summary>
        public ConcurrentDictionary<Tooth, Vec3> _pointsOnSleeveAxes = new ConcurrentDictionary<Tooth, Vec3>();
        /// <summary>Variable is to understand whether we are running the algorithm for the first time (for each tooth)</summary>
        public ConcurrentDictionary<Tooth, bool> _firstRunForTooth = new ConcurrentDictionary<Tooth, bool>();
        /// <summary>Stores the actual bounding box of the pillars unattached to the bone.</summary>
        public ConcurrentDictionary<Tooth, OBox3> _pillarBoundingBoxes = new ConcurrentDictionary<Tooth, OBox3>();


        /// <summary>
        /// Metadata key for sleeve pillars, whereas the sleeve pillar instance stores the transformed sleeve axis, which is determined by the sleeve processor. It is used by the pillar processor.
        /// </summary>
        public static string MetaDataKeyForSleevePillarSleeveAxis = "SurgicalGuidePillarsProcessor_SleevePillarSleeveAxis";

        /// <summary>
        /// Metadata key for sleeve pillars, whereas the sleeve pillar instance stores a point on the transformed sleeve axis, which is determined by the sleeve processor. It is used by the pillar processor.
        /// </summary>
        public static string MetaDataKeyForSleevePillarPointOnSleeveAxis = "SurgicalGuidePillarsProcessor_SleevePillarPointOnSleeveAxis";

        /// <summary>
        /// Metadata key for anchor pin pillars, whereas the fixation instance stores the value for the Offset Radius parameter. It is used by the pillar processor.
        /// </summary>
        public static string MetaDataKeyForFixationSupportGeometryOffsetRadial = "SurgicalGuidePillarsProcessor_" + ConstructionParam.ANCHOR_PIN_PILLAR_OFFSET_RADIUS.ToString();

        /// <summary>
        /// Metadata key for anchor pin pillars, whereas the fixation instance stores the value for the Top Clearance Height parameter. It is used by the pillar processor.
        /// </summary>
        public static string MetaDataKeyForFixationPillarTopClearanceHeight = "SurgicalGuidePillarsProcessor_" + ConstructionParam.ANCHOR_PIN_PILLAR_TOP_CLEARANCE_HEIGHT.ToString();

        /// <summary>
        /// Metadata key for anchor pin pillars, whereas the fixation instance stores the value for the Top Clearance Radius parameter. It is used by the pillar processor.
        /// </summary>
        public static string MetaDataKeyForFixationPillarTopClearanceRadius = "SurgicalGuidePillarsProcessor_" + ConstructionParam.ANCHOR_PIN_PILLAR_TOP_CLEARANCE_RADIUS.ToString();

        /// <summary>
        /// Metadata key for anchor pin pillars, whereas the fixation instance stores the value for the Enable Auto Top Clearance Radius parameter. It is used by the pillar processor.
        /// </summary>
        public static string MetaDataKeyForFixationPillarEnableAutoTopClearanceRadius = "SurgicalGuidePillarsProcessor_" + ConstructionParam.ANCHOR_PIN_PILLAR_ENABLE_AUTO_TOP_CLEARANCE_RADIUS.ToString();

        /// <summary>
        /// Metadata key for anchor pin pillars, whereas the fixation instance stores the value for the Smooth Edges Radius parameter. It is used by the pillar processor.
        /// </summary>
        public static string MetaDataKeyForFixationPillarSmoothEdgesRadius = "SurgicalGuidePillarsProcessor_" + ConstructionParam.ANCHOR_PIN_PILLAR_SMOOTH_EDGES_RADIUS.ToString();

        /// <summary>
        /// Metadata key for anchor pin pillars, whereas the fixation instance stores the value for the Height parameter. It is used by the pillar processor.
        /// </summary>
        public static string MetaDataKeyForFixationPillarHeight = "SurgicalGuidePillarsProcessor_" + ConstructionParam.ANCHOR_PIN_PILLAR_HEIGHT.ToString();

        /// <summary>
        /// Metadata key for anchor pin pillars, whereas the fixation instance stores the value for the Thickness parameter. It is used by the pillar processor.
        /// </summary>
        public static string MetaDataKeyForFixationPillarThickness = "SurgicalGuidePillarsProcessor_" + ConstructionParam.ANCHOR_PIN_PILLAR_THICKNESS.ToString();

        /// <summary>
        /// Metadata key for anchor pin pillars, whereas the fixation instance stores the value for the IsOverridePillarMinRimHeight variable. It is used by the pillar processor.
        /// </summary>
        public static string MetaDataKeyForFixationIsOverridePillarMinRimHeight = "SurgicalGuidePillarsProcessor_FixationIsOverridePillarMinRimHeight";

        /// <summary>
        /// Metadata key for anchor pin pillars, whereas the fixation instance stores the value for the OverridePillarSleeveAxis variable. It is used by the pillar processor.
        /// </summary>
        public static string MetaDataKeyForFixationPillarSleeveAxis = "SurgicalGuidePillarsProcessor_FixationPillarSleeveAxis";

        /// <summary>
        /// Metadata key for anchor pin pillars, whereas the fixation instance stores the value for the OverridePillarPointOnSleeveAxis variable. It is used by the pillar processor.
        /// </summary>
        public static string MetaDataKeyForFixationPillarPointOnSleeveAxis = "SurgicalGuidePillarsProcessor_FixationPillarPointOnSleeveAxis";

        /// <summary>
        /// Helper name for pillar Structures (Default Pillar Windows)
        /// </summary>
        public static string PillarWindowContourName = "PillarWindowContour";

        /// <summary>
        /// Name of the top curve of the sleeve support structure.
        /// </summary>
        public static string SleeveSupportTopCurveName = "SleeveSupportTopCurve";

        /// <summary>
        /// Name of the bottom curve of the sleeve support structure.
        /// </summary>
        public static string SleeveSupportBottomCurveName = "SleeveSupportBottomCurve";

        /// <summary>
        /// Name of the top curve of the fixation support structure.
        /// </summary>
        public static string FixationSupportTopCurveName = "FixationSupportTopCurve";

        /// <summary>
        /// Name of the bottom curve of the fixation support structure.
        /// </summary>
        public static string FixationSupportBottomCurveName = "FixationSupportBottomCurve";

        /// <summary>
        /// For each tooth, this dictionary contains the value of the parameter length of remove structures.
        /// </summary>
        private ConcurrentDictionary<Tooth, double> _lengthOfRemoveStructures = new ConcurrentDictionary<Tooth, double>();

        /// <summary>
        /// For each tooth, this dictionary contains the value of the parameter position of the pillar.
        /// </summary>
        private ConcurrentDictionary<Tooth, Vec3> _centerOfPillars = new ConcurrentDictionary<Tooth, Vec3>();

        /// <summary>
        /// For each tooth, this dictionary contains the value of the parameter position of the top part of the pillar.
        /// </summary>
        private ConcurrentDictionary<Tooth, Vec3> _centerTopOfPillars = new ConcurrentDictionary<Tooth, Vec3>();

        /// <summary>
        /// For each tooth, this dictionary contains the value of the parameter position of the bottom part of the pillar.
        /// </summary>
        private ConcurrentDictionary<Tooth, Vec3> _centerBottomOfPillars = new ConcurrentDictionary<Tooth, Vec3>();

        /// <summary>
        /// This contains the directions that are used to rotate a window contour of the pillar.
        /// </summary>
        private ConcurrentDictionary<Tooth, Vec3> _rotationDirectionPillarWindow = new ConcurrentDictionary<Tooth, Vec3>();


        /// <summary>Initializes a new instance of the <see cref="SurgicalGuidePillarsProcessor"/> class.</summary>
        public SurgicalGuidePillarsProcessor()
            : base()
        {
            m_DongleModuleID = 34;

            ControlTypeName = "DentalProcessorControls.SurgicalGuide.SurgicalGuidePillarsProcessorControl";

            JawMovementAllowed = false;
        }

        /// <summary>
        /// This method returns the required tooth parts.
        /// </summary>
        /// <returns>The required tooth parts.</returns>
        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ImplantPlanningSleeveSupportStructure);
        }


        /// <summary>
        /// This method returns the input tooth parts.
        /// </summary>
        /// <returns>The input tooth parts.</returns>
        public override ToothPartTypeCollection GetInputParts()
        {
            // Required parts plus the planning implant output object, which IsApplicableTooth and
            // the rotation marker methods read.
            ToothPartTypeCollection returnParts =
                GetRequiredParts()                                                     // Requirements
                .Join(ToothPartType.ImplantPlanningPlanningImplantOutputObject);       // Inputs required for processing a tooth
            
            // GC.KeepAlive only keeps this instance reachable up to this point and has no other
            // effect.
            GC.KeepAlive(this);

            return returnParts;
        }


        /// <summary>
        /// This method returns the modified tooth parts.
        /// </summary>
        /// <returns>The modified tooth parts.</returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(
                DentalData.ToothPartType.ImplantPlanningSleevePillarStructure,
                DentalData.ToothPartType.ImplantPlanningSleeveCoreCylinder,
                DentalData.ToothPartType.ImplantPlanningSleeveWindowStructure,
                DentalData.ToothPartType.ImplantPlanningSleeveDefectStructure,
                DentalData.ToothPartType.ImplantPlanningAnchorPinPillarStructure,
                DentalData.ToothPartType.ImplantPlanningAnchorPinPillarEraser
                );
        }


        /// <summary>
        /// This method returns the modified tooth parts indirectly, which are those that are affected by the modified parts of this processor. Mostly, this means that they have been attached to one of the modified parts. 
        /// </summary>
        /// <returns>Returns the modified tooth parts indirectly.</returns>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // Parents of the modified parts: the sleeve support holds the sleeve pillar curves,
            // and the anchor pin holds its pillar and fixation curves.
            ToothPartTypeCollection returnParts =
                new ToothPartTypeCollection(ToothPartType.ImplantPlanningSleeveSupportStructure, ToothPartType.ImplantPlanningAnchorPin); // Modified parts of the processor that has modified parts of ATTACHED to them       

            GC.KeepAlive(this);

            return returnParts;
        }


        /// <summary>
        /// This method returns the parts of the tooth are are forbidden for edition while the processor is running. 
        /// </summary>
        /// <returns>The forbidden parts.</returns>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Three-state dongle check shared through Module1: 0 means not yet checked, 1 means
            // checking or failed, 2 means passed. The state moves to 1 before the check runs, so
            // after a failed check every later call forbids all parts without checking again.
            if (Module1.ForbiddenPartsDongleCheckState == 0)
            {
                Module1.ForbiddenPartsDongleCheckState = 1;

                // Uses the same module ID that the constructor stores in m_DongleModuleID.
                Boolean dongleSuccessful = Module1.DongleActivatorCheckSyncT(34, 0);

                if (!(dongleSuccessful))
                {
                    Module1.OnDongleCheckFailed();

                    ToothPartTypeCollection result1_forbidden =
                        ToothPartTypeCollection.All;                              // System dongle does not provide the functionalities required by this tooth.

                    GC.KeepAlive(this);

                    return result1_forbidden;
                }
                else
                {
                    Module1.ForbiddenPartsDongleCheckState = 2;
                }

            }
            else if (Module1.ForbiddenPartsDongleCheckState == 1)
            {
                // State 1 is seen while a check is still running or after it failed, and both
                // cases forbid every part.
                ToothPartTypeCollection result2_forbidden =
                    ToothPartTypeCollection.All;                                  // System dongle does not provide the functionalities required by this tooth.

                GC.KeepAlive(this);

                return result2_forbidden;
            }

            // Once the dongle check has passed, only the two anchor pin pillar remover part types
            // are forbidden.
            ToothPartTypeCollection returnForbidden =
                        new ToothPartTypeCollection(                              // Should Not Return With Removers
                           ToothPartType.ImplantPlanningAnchorPinPillarStructureRemover
                        )
                        .Join(ToothPartType.ImplantPlanningAnchorPinPillarEraserRemover); // Cannot Modify these anchor pin pillar elements

            GC.KeepAlive(this);

            return returnForbidden;
        }


        /// <summary>
        /// This method returns true if the processor can handle the input tryTeeth and false otherwise. In order words, if it returns true, then
        /// it should be possible to execute the processor with no inputs.
        /// </summary>
        /// <param name="tryTeeth">Teeth in which forbidden tooth part listed in GetForbiddenParts() are checked. </param>
        /// <returns>Returns true if the action is ready for tooth that input selected list</returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Each guard in this chain looks only at the first tooth. If any of them fails, no
            // tooth is applicable.
            if (DentalData.Config.ApplicationSettings.ImplantPlanningMode)
                if (tryTeeth.Count > 0)
                    if (tryTeeth[0].Jaw != null)
                        if (tryTeeth[0].Jaw.ImplantPlanningData != null)
                            if (tryTeeth[0].Jaw.SurgicalGuideData != null)
                                if (tryTeeth[0].Jaw.SurgicalGuideData.SurgicalGuideDesignInformation.IsBaseMeshDefined)
                                { // Everything ok!
                                    // This is the same three-state dongle check as in
                                    // GetForbiddenParts, but it keeps its own state. A failure
                                    // here makes every later call return an empty list.
                                    if (Module1.ApplicableTeethDongleCheckState == 0)
                                    {
                                        Module1.ApplicableTeethDongleCheckState = 1;

                                        Boolean dongleSuccessful = Module1.DongleActivatorCheckSyncT(34, 0);

                                        if (!(dongleSuccessful))
                                        {
                                            Module1.OnDongleCheckFailed();

                                            GC.KeepAlive(this);

                                            return new List<Tooth>();
                                        }
                                        else
                                        {
                                            Module1.ApplicableTeethDongleCheckState = 2;
                                        }

                                    }
                                    else if (Module1.ApplicableTeethDongleCheckState == 1)
                                    {
                                        return new List<Tooth>();
                                    }

                                    if (DentalData.Config.ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled)
                                    {
                                        GC.KeepAlive(this);
                                        return new List<Tooth>();
                                    }
                                    if (!tryTeeth[0].Jaw.ImplantPlanningData.HasEnoughRegistrationInformationToStartSurgicalGuideWorkflow)
                                    {
                                        GC.KeepAlive(this);
                                        return new List<Tooth>();
                                    }

                                    // The priority is only ever raised below, never lowered. A
                                    // single tooth that still needs pillars lifts the priority for
                                    // the whole call.
                                    List<Tooth> result = base.GetApplicableTeeth(tryTeeth, ref priority);

                                    foreach (Tooth t in result)
                                    {
                                        // Teeth without a sleeve support are skipped and never
                                        // raise the priority.
                                        if (t[DentalData.ToothPartType.ImplantPlanningSleeveSupportStructure] == null)
                                            continue;

                                        // The processor is offered with high priority when the
                                        // sleeve pillar is missing. The same holds when its stored
                                        // sleeve axis is absent, zero, or NaN/infinite, since the
                                        // pillars still have to be built.
                                        if (t[DentalData.ToothPartType.ImplantPlanningSleevePillarStructure] != null)
                                        {
                                            Vec3? axis = t[DentalData.ToothPartType.ImplantPlanningSleevePillarStructure].GetMeshData_Direction(MetaDataKeyForSleevePillarSleeveAxis, false);
                                            if (axis == null)
                                                priority = HighPriority;
                                            else
                                            {
                                                if (axis.Value.isZeroVector)
                                                    priority = HighPriority;
                                                if (axis.Value.isNaN_Or_Infinity)
                                                    priority = HighPriority;
                                            }
                                        }
                                        else
                                            priority = HighPriority;
                                    }

                                    // Any anchor pin without an attached anchor pin pillar
                                    // structure also raises the priority.
                                    foreach (Tooth t in result)
                                    {
                                        foreach (ToothPart part in t.GetPartsOfTypes(ToothPartType.ImplantPlanningAnchorPin))
                                        {
                                            bool containsPart = false;
                                            foreach (DentalBaseDotNet.ViewerObject v in part.ChildObjects)
                                            {
                                                ToothPart tp = v as ToothPart;
                                                if (tp != null)
                                                    if (tp.PartType == ToothPartType.ImplantPlanningAnchorPinPillarStructure)
                                                        containsPart = true;
                                            }
                                            if (!containsPart)
                                                priority = HighPriority;
                                        }
                                    }

                                    return result;
                                }

            GC.KeepAlive(this);

            return new List<Tooth>();
        }


        /// <summary>
        /// This method prepares the actions for the given tooth.
        /// It checks, whether the optional tooth part is available.
        /// If the part is not available, then the LogException-Property is filled with an adequate entry.
        /// </summary>
        /// <param name="t">Relevant tooth, on which the processor should work.</param>
        public override unsafe void PrepareActionForTooth(Tooth t)
        {
            base.PrepareActionForTooth(t);

            {
                ToothPart supportPart = t[DentalData.ToothPartType.ImplantPlanningSleeveSupportStructure];

                // A missing support or support mesh is recorded as an error and ends preparation
                // for this tooth.
                if (supportPart == null)
                {
                    this.ProcessorException.AddError(
                        "Missing Sleeve Support"
                    );

                    GC.KeepAlive(this);

                    return;
                }

                if (supportPart.GetMesh() == null)
                {
                    this.ProcessorException.AddError(
                        "Sleeve Support Mesh Missing"
                    );

                    GC.KeepAlive(this);

                    return;
                }
            }
        }


        /// <summary>
        /// This method prepares all involved teeth for belonging to this action. 
        /// This means that teethFailed, teethCompleted, teethSkipped is empty and it increases the actionid +1. 
        /// Furthermore, the jaw is unlocked and the ActionTeeths gets the state ActionTeeth.AllTeethFromMainJaw.
        /// Also, the ClonedJawBackup is empty.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();

            { // Data
                // Edits during the action go into these concurrent copies. They reach the jaw only
                // in FinalizeAction, so an undone action leaves the jaw data as it was before
                // PrepareAction.
                this.PillarData = new ConcurrentDictionary<Tooth, SurgicalGuideData.PillarData>(
                            this.GetJaw().SurgicalGuideData.PillarDataForTooths
                        );

                this.SleeveWindowData = new ConcurrentDictionary<Tooth, SurgicalGuideData.SleeveWindowData>(
                            this.GetJaw().SurgicalGuideData.SleeveWindowDataForTooths
                        );
            }
            
            // Setup Backup!
            this.RemoveStructuresPillarHoles = new ConcurrentDictionary<Tooth, List<ViewerObject>>();

            this.BackupSelectedPrinterPreset();
        }


        /// <summary>
        /// This method finalizes the action for the given tooth, if actionid corresponds to this.actionid. 
        /// It stores the new tooth part and its underlying xml data. Furthermore the tooth is added to the list teethCompleted.
        /// </summary>
        /// <param name="t">Tooth to be processed</param>
        public override void FinalizeActionForTooth(Tooth t)
        {
            // use base method to add the new viewers for visualization of tooth parts
            base.FinalizeActionForTooth(t);
            // Without a sleeve support, this tooth has nothing to clean up or reattach.
            ToothPart supportPart = t[DentalData.ToothPartType.ImplantPlanningSleeveSupportStructure];

            if (supportPart == null)
            {
                GC.KeepAlive(this);
                return;
            }
            
            // Remove sleeve pillar top and bottom curves, if they exist
            this.RemoveSleevePillarTopAndBottomCurves(supportPart);
            // The custom rotation marker curve is removed both here from the support part and
            // below from the pillar part.
            this.RemoveCustomImplantRotationMarkerCurve(supportPart);

            ToothPart pillarPart = t[DentalData.ToothPartType.ImplantPlanningSleevePillarStructure];
            if (pillarPart == null)
            {
                GC.KeepAlive(this);
                return;
            }

            // Remove eventual window contours
            pillarPart.OnVisibilityChanged -= this.OnSleevePillarVisibilityChanged;
            
            // This removes every child viewer of the pillar, not only the window contours. The
            // visibility handler is detached beforehand, so the pillar no longer drives visibility
            // from this processor.
            RemoveWindowContourForPillar(pillarPart);
            RemoveCustomImplantRotationMarkerCurve(pillarPart);
            // Transfer Backuped ImplantPillarHoleStructures
            ToothPart implantPillarHoleStructures = t.GetPartByType(DentalData.ToothPartType.ImplantPlanningImplantPillarHoleStructure);

            // Modified parts are reattached only when a pillar hole structure part exists.
            // Otherwise they stay attached where they are.
            if (implantPillarHoleStructures != null)
            {
                // Anchor pin pillar structures and erasers are not moved here.
                foreach (ToothPart modifiedPart in t.GetPartsOfTypes(this.GetModifiedParts()))
                {
                    if ((modifiedPart.PartType != ToothPartType.ImplantPlanningSleeveLimitedByOppositeStructure) &&
                        (modifiedPart.PartType != ToothPartType.ImplantPlanningAnchorPinPillarStructure) &&
                        (modifiedPart.PartType != ToothPartType.ImplantPlanningAnchorPinPillarEraser))
                    {
                        implantPillarHoleStructures.AttachViewerObject(modifiedPart);
                    }
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// This method finalizes the action. This means that the underlying xml-data and viewer data of the processor
        /// is updated in the surgical guide data by updating the modified parts. 
        /// Furthermore, the jaw is relocked and the clonedjaw data is erased.
        /// </summary>
        public override void FinalizeAction()
        {
            base.FinalizeAction();

            // The per-tooth data is written back only after base.FinalizeAction. Copying into a
            // new Dictionary means later adds or removals in the processor's dictionaries no
            // longer reach the jaw.
            this.GetJaw().SurgicalGuideData.PillarDataForTooths = new Dictionary<Tooth, SurgicalGuideData.PillarData>(
                                        this.PillarData);

            this.GetJaw().SurgicalGuideData.SleeveWindowDataForTooths = new Dictionary<Tooth, SurgicalGuideData.SleeveWindowData>(
                                        this.SleeveWindowData);

            // Apply Observable Changes
            this.RemoveAllPillarWindowContours();
            this.RemoveAllSleevePillarTopAndBottomCurves();
            this.RemoveAllAnchorPinPillarTopAndBottomCurves();

            
            // Visibility handlers are detached only after contours and curves are removed.
            this.RemoveAllEvents();
        }

        /// <summary>
        /// This method returns a list of all construction parameters that can be modified by this processor.
        /// </summary>
        /// <returns>List of modified construction parameters.</returns>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            ConstructionParamCollection result = new ConstructionParamCollection(
                    ConstructionParam.IMPLANT_PLANNING_SURGICAL_GUIDE_SUPPORT_PILLAR_OFFSET_BONE_BASE,
                    ConstructionParam.IMPLANT_PLANNING_SURGICAL_GUIDE_SUPPORT_PILLAR_DISTANCE_ANY_CYLINDER,
                    ConstructionParam.IMPLANT_PLANNING_SURGICAL_GUIDE_SUPPORT_PILLAR_OFFSET_TOOTH,
                    ConstructionParam.IMPLANT_PLANNING_SURGICAL_GUIDE_SUPPORT_PILLAR_EMBED_SLEEVE_IN_PILLARS,
                    ConstructionParam.IMPLANT_PLANNING_SURGICAL_GUIDE_SUPPORT_PILLAR_IS_SLEEVE_OFFSET_ALIGNED_ON_PILLAR_MIDPOINT_AXIS,
                    ConstructionParam.IMPLANT_PLANNING_SURGICAL_GUIDE_SUPPORT_PILLAR_PLACE_ON_BONE,
                    ConstructionParam.IMPLANT_PLANNING_SURGICAL_GUIDE_SUPPORT_PILLAR_LENGHT_OF_REMOVE_STRUCTURES_TO_SLEEVE,
                    ConstructionParam.IMPLANT_PLANNING_SURGICAL_GUIDE_SUPPORT_PILLAR_POSITION_X_DELETE_HOLE,
                    ConstructionParam.IMPLANT_PLANNING_SURGICAL_GUIDE_SUPPORT_PILLAR_POSITION_Y_DELETE_HOLE,
                    ConstructionParam.IMPLANT_PLANNING_SURGICAL_GUIDE_SUPPORT_PILLAR_POSITION_Z_DELETE_HOLE,
                    ConstructionParam.IMPLANT_PLANNING_SURGICAL_GUIDE_SUPPORT_PILLAR_ROTATION_Y_DELETE_DEGREE,
                    ConstructionParam.IMPLANT_PLANNING_SURGICAL_GUIDE_SUPPORT_PILLAR_ROTATION_Z_DELETE_DEGREE,
                    DentalData.ConstructionParam.DELETE_SUPPORT_ENABLE_CYLINDR,
                    DentalData.ConstructionParam.DELETE_SUPPORT_ENABLE_SPHERE,
                    DentalData.ConstructionParam.DELETE_SUPPORT_CYLINDER_BOTTOM_RADIUS,
                    DentalData.ConstructionParam.DELETE_SUPPORT_CYLINDER_TOP_RADIUS,
                    DentalData.ConstructionParam.DELETE_SUPPORT_SPHERE_RADIUS
                );

            result.AddRange(ConstructionParamCollection.AnchorPinPillarParameters);

            GC.KeepAlive(this);

            return result;
        }

        /// <summary>
        /// This method undos the recently performed action.
        /// </summary>
        public override void UndoAction()
        {
            // Same view cleanup as FinalizeAction, but PillarData and SleeveWindowData are not
            // written back, so the jaw keeps the data it had before PrepareAction.
            this.RemoveAllPillarWindowContours();
            this.RemoveAllSleevePillarTopAndBottomCurves();
            this.RemoveAllAnchorPinPillarTopAndBottomCurves();
            this.RemoveAllEvents();

            base.UndoAction();
        }

        /// <summary>
        /// This method cleans all storage dictionaries, which are used for determining specific algorithm operations.
        /// The dictionaries are rebuilt during GetApplicableTeeth, which is the earliest point in build action.
        /// </summary>
        public void DisposeToothPartDictionaries()
        {
            {
                // Entries are disposed before the dictionaries are cleared, and null entries are
                // skipped. The dictionaries themselves are kept for reuse.
                if (this._removeStructuresPillarHoles != null)
                {
                    foreach (List<ViewerObject> valuesPerTooth in this._removeStructuresPillarHoles.Values)
                        foreach (ViewerObject value in valuesPerTooth)
                        {
                            if (value != null)
                            {
                                value.Dispose();
                            }
                        }

                    this._removeStructuresPillarHoles.Clear();
                }
            }

            {
                if (this._translationPillarWindowEditInterfaces != null)
                {
                    foreach (TranslationPillarWindowEditInterface value in this._translationPillarWindowEditInterfaces.Values)
                    {
                        if (value != null)
                        {
                            value.Dispose();
                        }
                    }

                    this._translationPillarWindowEditInterfaces.Clear();
                }
            }

            {
                if (this._rotationPillarWindowEditInterfaces != null)
                {
                    foreach (RotationPillarWindowEditInterface value in this._rotationPillarWindowEditInterfaces.Values)
                    {
                        if (value != null)
                        {
                            value.Dispose();
                        }
                    }

                    this._rotationPillarWindowEditInterfaces.Clear();
                }
            }

            GC.KeepAlive(this);
        }

        #region Parameter Handling

        /// <summary>
        /// This method removes all kinds of window contour for a pillar or possible stuff
        /// </summary>
        /// <param name="tooth"> tooth part whose child viewers should be removed </param>
        public void RemoveWindowContourForPillar(DentalData.ToothPart tooth)
        {
            // Every child is removed from the scene and then detached, whatever its name. The
            // parameter is a tooth part despite its name.
            foreach (DentalBaseDotNet.ViewerObject vo in tooth.ChildObjects)
            {
                this.GetScene().RemoveObject(vo, true);
            }

            tooth.ChildObjectRemoveAll();

            GC.KeepAlive(this);
        }


        /// <summary>
        /// This method sets a common construction parameter for the selected anchor pin pillars and all applicable teeth.
        /// </summary>
        /// <param name="param">Construction parameter to set.</param>
        /// <param name="value">Value, which it should become. If value == null, nothing is changed.</param>
        public void SetCommonParameterForAnchorPinPillars(DentalData.ConstructionParam param, double? value)
        {
            // Nothing happens for a null value or for a parameter outside
            // AnchorPinPillarParameters.
            if (value.HasValue && ConstructionParamCollection.AnchorPinPillarParameters.Contains(param))
            {
                string metaDataName = GetMeshMetaDataNameByConstructionParam(param);
                // Only selected anchor pins that already have a pillar get the per-pillar value.
                // The common value below applies to all applicable teeth.
                foreach (AnchorPin ac in this.SelectedAnchorPins)
                {
                    ToothPart part = ac.GetAssociatedPartOfType(ToothPartType.ImplantPlanningAnchorPinPillarStructure);
                    if ((part != null) && !String.IsNullOrEmpty(metaDataName))
                        part.SetMeshData_Double(metaDataName, value);
                }

                this.SetCommonParameterForApplicableTeeth(param, value);
            }

            GC.KeepAlive(this);
        }

        #endregion Parameter Handling

        #region Prop Modified Property

        /// <summary>
        /// This method returns the selected anchor pins, if implant planning is selected and null, otherwise.
        /// </summary>
        /// <returns>Returns the selected anchor pins, if implant planning is selected and null, otherwise.</returns>
        public List<AnchorPin> SelectedAnchorPins
        {
            get
            {
                // Computed afresh on each read, so every loop sees the anchor pins of the current
                // applicable teeth.
                List<AnchorPin> result = ImplantPlanningHelper.GetSelectableAnchorPins(this.ApplicableTeeth);

                GC.KeepAlive(this);
                return result;
            }
        }


        /// <summary>
        /// This method returns whether the processor should be included in the choice of implant planning processors, 
        /// otherwise it is not included.
        /// </summary>
        /// <returns>Returns true, if the processor should be included in the choice of implant planning processors.
        /// Returns false, otherwise.</returns>
        public override bool IsAvailableInImplantPlanning
        {
            get { return true; }
        }

        /// <summary>
        /// This method returns whether the processor is available in standalone mode of the surgical guide or no, otherwise.
        /// </summary>
        /// <returns>Boolean value regarding status.</returns>
        public override bool IsAvailableInSurgicalGuideStandaloneMode
        {
            get { return true; }
        }

        /// <summary>
        /// This method returns whether the dental module requires a DICOM object to exist prior execution.
        /// </summary>
        /// <returns>Returns true if DICOM object is required.</returns>
        public override bool DicomObjectRequiredForProcessor
        {
            get { return false; }
        }

        #endregion Prop Modified Property

        #region Helper Function Section

        /// <summary>
        /// This variable checks whether a tooth is applicable for this processor, i.e. whether a tooth can be 
        /// used as input of this processor. If the tooth is applicable for the processor then the output will be true. 
        /// Otherwise, if the tooth is not applicable for the processor than the output will be false. 
        /// If the tryTeeth input is applicable for this processor, toothPriority sets the priority of the input tooth t.
        /// This priority only has influence if this processor is enabled in the Priority menu.
        /// By default, this priority sets the value to one.
        /// Specific processors may use this variable for giving their output relevant teeth a higher priority 
        /// than other teeth.
        /// This could be useful, if  for instance a processor should output all teeth, but should have one specific 
        /// tooth as output.
        /// </summary>
        /// <param name="t">Tooth to check </param>
        /// <param name="tryTeeth">List of teeth to be examined</param>
        /// <param name="toothPriority">Priority of tooth</param>
        /// <returns></returns>
        public  override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if
            (
                t != null &&
                t.Jaw != null &&
                t.Jaw.ImplantPlanningData != null &&
                t.Jaw.SurgicalGuideData != null
            )
            {
                // The cast requires the part stored under
                // ImplantPlanningPlanningImplantOutputObject to be a PlanningImplant. Any other
                // type throws InvalidCastException.
                PlanningImplant tooth = (PlanningImplant)t[ToothPartType.ImplantPlanningPlanningImplantOutputObject];
                // The implant must have generated its output, or the jaw must hold imported
                // planning with precise registration. Otherwise the tooth is rejected.
                if (t.Jaw != null && tooth != null && (tooth.IsOutputDataGeneratedForMe || t.Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration == true))
                { // Output was calculated if a mesh is available!
                    if (!t.Jaw.SurgicalGuideData.SurgicalGuideDesignInformation.IsApplicableTooth(t))
                    {
                        GC.KeepAlive(this);

                        return false;
                    }

                    // Null means no objection, unlike false, which rejects the tooth.
                    return null; // everything ok
                }
            }

            GC.KeepAlive(this);

            return false;
        }

        /// <summary>
        /// Variable is to understand our wish to add pillar windows
        /// </summary>
        public bool CreateDefaultPillarWindows
        {
            get
            {
                return _createDefaultPillarWindows;
            }
            set
            {
                _createDefaultPillarWindows = value;
            }
        }

        /// <summary>
        /// Variable is set to true to prevent that reaching the sleeve top part makes the pillar always
        /// visible afterwards. The default value is disabled.
        /// </summary>
        public bool KeepPillarClearancesHidden
        {
            get
            {
                return _keepPillarClearancesHidden;
            }
            set
            {
                _keepPillarClearancesHidden = value;
            }
        }

        /// <summary>
        /// For each tooth, this dictionary contains its sleeve window data, because the processors 
        /// calculate this data during runtime and saves them into this dictionary. When applying, 
        /// the data are written in the sleeve(window) data structures (i.e. to not corrupt
        /// the tooth data during execution, 2017-10-26).
        /// </summary>
        public ConcurrentDictionary<Tooth, SurgicalGuideData.SleeveWindowData> SleeveWindowData
        {
            get
            {
                return _sleeveWindowData;
            }
            set
            {
                _sleeveWindowData = value;
            }
        }

        /// <summary>
        /// For each tooth, this dictionary contains its pillar data, because the processors 
        /// calculate this data during runtime and saves them into this dictionary. When applying, 
        /// the data are written in the pillar part structures (i.e. to not corrupt
        /// the tooth data during execution, Fix 2017-10-30).
        /// </summary>
        public ConcurrentDictionary<Tooth, SurgicalGuideData.PillarData> PillarData
        {
            get
            {
                return _pillarData;
            }
            set
            {
                _pillarData = value;
            }
        }

        /// <summary>
        /// The list stores the values of the removed structures due to the rotation step.
        /// Thus, it is possible to undo the operation of the processor.
        /// </summary>
        public ConcurrentDictionary<Tooth, List<ViewerObject>> RemoveStructuresPillarHoles
        {
            get
            {
                return _removeStructuresPillarHoles;
            }
            set
            {
                _removeStructuresPillarHoles = value;
            }
        }

        /// <summary> Is this the mode where the pillar window is inserted?  </summary>
        public bool CreatePillarWindowX
        {
            get
            {
                return _createPillarWindow;
            }
            set
            {
                _createPillarWindow = value;
            }
        }

        /// <summary>
        /// Buffer to store the actual translations (3d-Cursors) for each slider of the pillar window 
        /// </summary>
        public ConcurrentDictionary<Tooth, TranslationPillarWindowEditInterface> 
            TranslationPillarWindowEditInterfaces
        {
            get
            {
                return _translationPillarWindowEditInterfaces;
            }
            set
            {
                _translationPillarWindowEditInterfaces = value;
            }
        }

        /// <summary>
        /// Buffer to store the actual rotation (3d-Cursors) for each slider of the pillar window 
        /// </summary>
        public ConcurrentDictionary<Tooth, RotationPillarWindowEditInterface> 
            RotationPillarWindowEditInterfaces
        {
            get
            {
                return _rotationPillarWindowEditInterfaces;
            }
            set
            {
                _rotationPillarWindowEditInterfaces = value;
            }
        }

        /// <summary>
        /// This dictionary stores the principle direction penetrating the bone (along direction axisDistal). 
        /// If this is inactive, the direction is determined as direction vector between the two pillars (default).
        /// </summary>
        public ConcurrentDictionary<Tooth, Vec3> InitialDirectionPillarHoles
        {
            get
            {
                return _initialDirectionPillarHoles;
            }
            set
            {
                _initialDirectionPillarHoles = value;
            }
        }

        /// <summary>
        /// Stores the actual sleeve axes within the script for each tooth.
        /// </summary>
        public ConcurrentDictionary<Tooth, Vec3> SleeveAxes
        {
            get
            {
                return _sleeveAxes;
            }
            set
            {
                _sleeveAxes = value;
            }
        }

        /// <summary>
        /// Stores the actual point on sleeve axes within the script for each tooth.
        /// </summary>
        public ConcurrentDictionary<Tooth, Vec3> PointsOnSleeveAxes
        {
            get
            {
                return _pointsOnSleeveAxes;
            }
            set
            {
                _pointsOnSleeveAxes = value;
            }
        }

        /// <summary>
        /// Variable is to understand whether we are running the algorithm for the first time (for each tooth)
        /// </summary>
        public ConcurrentDictionary<Tooth, bool> FirstRunForTooth
        {
            get
            {
                return _firstRunForTooth;
            }
            set
            {
                _firstRunForTooth = value;
            }
        }

        /// <summary>
        /// Stores the actual bounding box of the pillars unattached to the bone.
        /// </summary>
        public ConcurrentDictionary<Tooth, OBox3> PillarBoundingBoxes
        {
            get
            {
                return _pillarBoundingBoxes;
            }
            set
            {
                _pillarBoundingBoxes = value;
            }
        }

        #endregion Prop Modified Property


        #region Methods and Functions
        
        /// <summary>
        /// This function determines the vector, which should be transformed into STL coordiate system. 
        /// The function is used during implant planning only.
        /// Such vector is required for creating a viewer object of the rotation maker.
        /// It is chosen by the user in the Surgical Guide > Implant Rotation Marker page.
        /// The vector is stored in device independent instance values for the current tooth.
        /// </summary>
        /// <param name="tooth">This input tooth should be part of the current implant planning context.</param>
        /// <returns>Either a direction (with a unit length) or null.</returns>
        public static Vec3? DetermineImplantRotationMarkerDirection(Tooth tooth)
        {
            // Applies only when a rotation marker offset is set (not NaN).
            // DeterminePossibleCustomImplantRotationMarkerDirections covers the opposite case, so
            // at most one of the two yields directions for a tooth.
            if
            (
                tooth != null &&
                tooth.ImplantConfigs != null &&
                tooth.ImplantConfigs.ImplantForImplantPlanningConfig != null &&
                !Double.IsNaN(tooth.ImplantConfigs.ImplantForImplantPlanningConfig.SelectedRotationMarkerToReferenceOffset) &&
                tooth[ToothPartType.ImplantPlanningPlanningImplantOutputObject] != null
            )
            {
                ToothPart implant = tooth[ToothPartType.ImplantPlanningPlanningImplantOutputObject];

                {   
                    Vec3 sourceDirectionImplantAxis = tooth.ImplantConfigs.ImplantForImplantPlanningConfig.SelectedRotationMarkerDirectionInSTLCoordinateSystem;

                    // A missing "ImplantMatrixOnFileLoad" matrix becomes the zero matrix. The
                    // product with it is then zero, and the check below returns null.
                    Matrix4 sourceImplantPlacement = implant.GetMeshData_Matrix4("ImplantMatrixOnFileLoad") ?? Matrix4.Zero;
                    Matrix4 implantToWorld = implant.MatrixToWorld;
                    // File-load placement first, then implant-to-world. Matrix products do not
                    // commute, so swapping the factors gives a different transform.
                    Matrix4 mWorld = sourceImplantPlacement * implantToWorld;

                    if (!mWorld.isZero && !mWorld.isNaN_Or_Infinity && !sourceDirectionImplantAxis.isZeroVector && !sourceDirectionImplantAxis.isNaN_Or_Infinity)
                    {                        
                        Vec3 targetDirectionImplantAxis = mWorld.MultDirMatrix(sourceDirectionImplantAxis);

                        // Normalized so that callers get unit length even if the world matrix
                        // scales.
                        return targetDirectionImplantAxis.GetNormalized();
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// This function determines the shortest possible direction for rotate the implant rotation marker according to the user settings. 
        /// The function is used during implant planning only.
        /// Such vector is required for adding a backup axis rotation curve / marker to the sleeve support.
        /// Among the possible directions, the one with the smallest angle to the buccal axis of the tooth is chosen.
        /// </summary>
        /// <param name="tooth">This input tooth should be part of the current implant planning context.</param>
        /// <param name="markerType">Type of the custom implant rotation marker.</param>
        /// <returns>Either a direction (with a unit length) or null.</returns>
        public static Vec3? DetermineCustomImplantRotationMarkerDirection(Tooth tooth, SurgicalGuideCustomImplantRotationMarkerType markerType)
        {
            List<Vec3> validatedRotationMarkers = DeterminePossibleCustomImplantRotationMarkerDirections(tooth, markerType);
            // An empty list gives null without touching tooth.AxisBuccal. This also covers a null
            // tooth and the BestPosition type.
            if (validatedRotationMarkers.Count > 0)
            {
                Vec3 refDir = tooth.AxisBuccal;

                Vec3? bestDir = null;
                for (int i = 0; i < validatedRotationMarkers.Count; i++)
                {
                    // The strict comparison keeps the first of equally good directions. Example:
                    // inner angles of 30°, 30° and 90° to the buccal axis pick the first
                    // direction.
                    if ((bestDir == null) || (bestDir.Value.CalculateInnerAngle(refDir) > validatedRotationMarkers[i].CalculateInnerAngle(refDir)))
                    {
                        bestDir = validatedRotationMarkers[i];
                    }
                }

                return bestDir;
            }

            return null;
        }


        /// <summary>
        /// This function determines the possible directions of the custom implant rotation marker, one for each rotation lock of the implant.
        /// The function is used during implant planning only.
        /// The directions are only determined if no implant rotation marker offset is defined for the implant.
        /// The vector is not stored in device independent instance values for the tooth instance.
        /// </summary>
        /// <param name="tooth">This input tooth should be part of the current implant planning context.</param>
        /// <param name="markerType">Type of the custom implant rotation marker.</param>
        /// <returns>List of directions (with a unit length) or an empty list.</returns>
        public static List<Vec3> DeterminePossibleCustomImplantRotationMarkerDirections(Tooth tooth, SurgicalGuideCustomImplantRotationMarkerType markerType)
        {
            List<Vec3> result = new List<Vec3>();

            // BestPosition never yields candidate directions here.
            if (markerType != SurgicalGuideCustomImplantRotationMarkerType.BestPosition && tooth != null)
            {
                // Directions are built only when no rotation marker offset is set (NaN). With an
                // offset, DetermineImplantRotationMarkerDirection applies instead.
                if
                (
                    tooth.ImplantConfigs != null &&
                    tooth.ImplantConfigs.ImplantForImplantPlanningConfig != null &&
                    Double.IsNaN(tooth.ImplantConfigs.ImplantForImplantPlanningConfig.SelectedRotationMarkerToReferenceOffset) &&
                    tooth[ToothPartType.ImplantPlanningPlanningImplantOutputObject] != null
                )
                { // Possible 3D Cursor Configuration by using Rotation Lock
                    // A lock count of zero gives an empty list and keeps the angle increment below
                    // from dividing by zero.
                    if (tooth.ImplantConfigs.ImplantForImplantPlanningConfig.SelectedRotationLockCount > 0)
                    {
                        ToothPart implant = tooth[ToothPartType.ImplantPlanningPlanningImplantOutputObject];

                        ImplantConfig implantConfig = tooth.ImplantConfigs.ImplantForImplantPlanningConfig;

                        int rotationLockCount = (int)implantConfig.SelectedRotationLockCount;

                        // A missing library axis becomes the zero vector, and the check below then
                        // produces no directions at all.
                        Vec3 axis = implant.AxisOcclusalFromLibrary(implantConfig, false) ?? Vec3.Zero;

                        Matrix4 sourceImplantPlacement = implant.GetMeshData_Matrix4("ImplantMatrixOnFileLoad") ?? Matrix4.Zero;
                        Matrix4 implantToWorld = implant.MatrixToWorld;
                        Matrix4 mWorld = sourceImplantPlacement * implantToWorld;

                        if (!mWorld.isZero && !mWorld.isNaN_Or_Infinity && !axis.isZeroVector)
                        {
                            Vec3 sourceAxisImplantOrientation = implantConfig.SelectedAxisImplantOrientation;

                            Vec3 targetAxisImplantOrientation = mWorld.MultDirMatrix(sourceAxisImplantOrientation);

                            Vec3 normalizedAxis = targetAxisImplantOrientation.GetNormalized();

                            // Example: 6 rotation locks give 2π/6, i.e. steps of 60°.
                            double angleIncrement = 2.0 * Math.PI / rotationLockCount;

                            for (int i = 0; i < rotationLockCount; i++)
                            {
                                double angle;
                                // AtRotationLock places the markers on the locks. With 4 locks
                                // they sit at 0°, 90°, 180° and 270°. Any other type puts them
                                // halfway between the locks, at 45°, 135°, 225° and 315°.
                                if (markerType == SurgicalGuideCustomImplantRotationMarkerType.AtRotationLock)
                                {
                                    angle = i * angleIncrement;
                                }
                                else
                                {
                                    angle = (i + 0.5) * angleIncrement;
                                }

                                // Each candidate is the world-space orientation axis rotated about
                                // the implant's occlusal axis by the lock angle.
                                Matrix4 mRot = Matrix4.Rotation(axis, angle); // Rotation Lock 

                                Vec3 possibleMarkerDirectionOnThisRotationLock = mRot.MultDirMatrix(normalizedAxis);

                                result.Add(possibleMarkerDirectionOnThisRotationLock);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// This method creates or updates the anchor pin pillars of all selected anchor pins, using the stored values of each pillar
        /// or the common construction parameters of the applicable teeth.
        /// </summary>
        public void UpdateAnchorPinPillars()
        {
            // Existing top and bottom curves of all selected pins are removed before any pillar is
            // created or updated.
            this.RemoveAllAnchorPinPillarTopAndBottomCurves();

            // Common value of the applicable teeth, falling back to the configured default when no
            // common value is returned. The same fallback applies to each parameter below.
            double offsetRadius = this.GetCommonParameterForApplicableTeeth(ConstructionParam.ANCHOR_PIN_PILLAR_OFFSET_RADIUS) ?? (double)DentalData.Config.DefaultParameters[ConstructionParam.ANCHOR_PIN_PILLAR_OFFSET_RADIUS];

            double topClearanceHeight = this.GetCommonParameterForApplicableTeeth(ConstructionParam.ANCHOR_PIN_PILLAR_TOP_CLEARANCE_HEIGHT) ?? (double)DentalData.Config.DefaultParameters[ConstructionParam.ANCHOR_PIN_PILLAR_TOP_CLEARANCE_HEIGHT];
            double topClearanceRadius = this.GetCommonParameterForApplicableTeeth(ConstructionParam.ANCHOR_PIN_PILLAR_TOP_CLEARANCE_RADIUS) ?? (double)DentalData.Config.DefaultParameters[ConstructionParam.ANCHOR_PIN_PILLAR_TOP_CLEARANCE_RADIUS];
            double enableAutoTopClearanceRadius = this.GetCommonParameterForApplicableTeeth(ConstructionParam.ANCHOR_PIN_PILLAR_ENABLE_AUTO_TOP_CLEARANCE_RADIUS) ?? (double)DentalData.Config.DefaultParameters[ConstructionParam.ANCHOR_PIN_PILLAR_ENABLE_AUTO_TOP_CLEARANCE_RADIUS];

            double material1Thickness = this.GetCommonParameterForApplicableTeeth(ConstructionParam.ANCHOR_PIN_PILLAR_THICKNESS) ?? (double)DentalData.Config.DefaultParameters[ConstructionParam.ANCHOR_PIN_PILLAR_THICKNESS];
            double material1Height = this.GetCommonParameterForApplicableTeeth(ConstructionParam.ANCHOR_PIN_PILLAR_HEIGHT) ?? (double)DentalData.Config.DefaultParameters[ConstructionParam.ANCHOR_PIN_PILLAR_HEIGHT];

            double material1SmoothEdgesRadius = this.GetCommonParameterForApplicableTeeth(ConstructionParam.ANCHOR_PIN_PILLAR_SMOOTH_EDGES_RADIUS) ?? (double)DentalData.Config.DefaultParameters[ConstructionParam.ANCHOR_PIN_PILLAR_SMOOTH_EDGES_RADIUS];

            
            foreach (AnchorPin ac in this.SelectedAnchorPins)
            {                 
                ToothPart anchorPinPillarForSingleAnchorPin = ac.GetAssociatedPartOfType(ToothPartType.ImplantPlanningAnchorPinPillarStructure);
                ToothPart anchorPinForSingleAnchorPin = ac.GetAssociatedPartOfType(ToothPartType.ImplantPlanningAnchorPin);

                // A pin that already has a pillar uses the values stored on that pillar, not the
                // common ones. The common values only apply to pins without a pillar. A null read
                // back for any of these keys makes the float cast below throw
                // InvalidOperationException.
                double? topClearanceRadiusForSingleAnchorPin = anchorPinPillarForSingleAnchorPin != null ? anchorPinPillarForSingleAnchorPin.GetMeshData_Double(MetaDataKeyForFixationPillarTopClearanceRadius) : topClearanceRadius;
                double? enableAutoTopClearanceRadiusForSingleAnchorPin = anchorPinPillarForSingleAnchorPin != null ? anchorPinPillarForSingleAnchorPin.GetMeshData_Double(MetaDataKeyForFixationPillarEnableAutoTopClearanceRadius) : enableAutoTopClearanceRadius;
                double? topClearanceHeightForSingleAnchorPin = anchorPinPillarForSingleAnchorPin != null ? anchorPinPillarForSingleAnchorPin.GetMeshData_Double(MetaDataKeyForFixationPillarTopClearanceHeight) : topClearanceHeight;
                double? offsetRadiusForSingleAnchorPin = anchorPinPillarForSingleAnchorPin != null ? anchorPinPillarForSingleAnchorPin.GetMeshData_Double(MetaDataKeyForFixationSupportGeometryOffsetRadial) : offsetRadius;
                double? material1SmoothEdgesRadiusForSingleAnchorPin = anchorPinPillarForSingleAnchorPin != null ? anchorPinPillarForSingleAnchorPin.GetMeshData_Double(MetaDataKeyForFixationPillarSmoothEdgesRadius) : material1SmoothEdgesRadius;
                double? material1HeightForSingleAnchorPin = anchorPinPillarForSingleAnchorPin != null ? anchorPinPillarForSingleAnchorPin.GetMeshData_Double(MetaDataKeyForFixationPillarHeight) : material1Height;
                double? material1ThicknessForSingleAnchorPin = anchorPinPillarForSingleAnchorPin != null ? anchorPinPillarForSingleAnchorPin.GetMeshData_Double(MetaDataKeyForFixationPillarThickness) : material1Thickness;

                float offsetRadiusX = (float)offsetRadiusForSingleAnchorPin;

                float topClearanceHeightX = (float)topClearanceHeightForSingleAnchorPin;

                float topClearanceRadiusX = (float)topClearanceRadiusForSingleAnchorPin;
                float enableAutoTopClearanceRadiusX = (float)enableAutoTopClearanceRadiusForSingleAnchorPin;

                float material1SmoothEdgesRadiusX = (float)material1SmoothEdgesRadiusForSingleAnchorPin;
                float material1HeightX = (float)material1HeightForSingleAnchorPin;
                float material1ThicknessX = (float)material1ThicknessForSingleAnchorPin;

                Jaw modifiedJaw = this.GetJaw();
                Scene scene = this.GetScene();

                CreateOrUpdateAnchorPinPillar(scene, modifiedJaw, ac, anchorPinForSingleAnchorPin, material1ThicknessX, material1HeightX, material1SmoothEdgesRadiusX, topClearanceRadiusX, enableAutoTopClearanceRadiusX, topClearanceHeightX, offsetRadiusX);
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// This method configures a value slider for an anchor pin pillar parameter from the limits of all applicable teeth.
        /// The slider is enabled only if there are applicable teeth and the limits leave a valid range.
        /// </summary>
        /// <param name="param">Parameter, whose vlaue will be adapted between the teeth.</param>
        /// <param name="vs">All teeth are assigned to this slider.</param>
        /// <param name="val">Value to show; if null, the common value of the teeth is taken.</param>
        public void ConfigureValueSliderForAnchorPinParam(ConstructionParam param, IValueSlider vs, double? val)
        {
            double max = IProcessor.GetHighestParameterMinimumForTeeth(this.ApplicableTeeth, param);
            double min = IProcessor.GetLowestParameterMaximumForTeeth(this.ApplicableTeeth, param);
            // Without an explicit value, the slider shows the value common to all applicable
            // teeth.
            double? defVal = val ?? IProcessor.GetCommonParameterForTeeth(this.ApplicableTeeth, param);
            double? stepsize = IProcessor.GetLowestParameterStepSizeForTeeth(this.ApplicableTeeth, param);
            vs.ConfigureSlider(max, min, defVal, false, stepsize, null);
            if (defVal != null && double.IsNaN(defVal.Value))
                vs.IsEnabled = false;
            if (this.ApplicableTeeth.Count > 0 && !(max >= min) && !(defVal != null && double.IsNaN(defVal.Value)))
            {
                vs.IsEnabled = true;
                GC.KeepAlive(this);
            }
            else
            {
                vs.IsEnabled = false;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// This method write the surgical data to the metadata of sleeve pillars.
        /// This feedback is used for a consistent implementation of the processors.
        /// </summary>
        /// <param name="jaw">Jaw whose tooth data is to be saved.</param>
        /// <param name="tooth">Tooth whose pillar structures are to be updated.</param>
        /// <param name="sleeveAxis">This vector stores the direction of the sleeve axis, which is determined by the sleeve processor.</param>
        /// <param name="pointOnSleeveAxis">This vector stores a point on the sleeve axis, which is determined by the sleeve processor.</param>
        /// <param name="pillarThickness">Thickness of the pillar itself.</param>
        /// <param name="pillarHeight">Height of the pillar itself (corresponds to the thickness of the sleeve window).</param>
        /// <param name="smoothEdgesRadius">Radius for smoothening the pillar window surface.</param>
        public void WriteSurgicalGuideDataForPillar(Jaw jaw, Tooth tooth, Vec3 sleeveAxis, Vec3 pointOnSleeveAxis, float pillarThickness, float pillarHeight, float smoothEdgesRadius)
        {
            SurgicalGuideData.PillarData pillarData = new SurgicalGuideData.PillarData();
            pillarData.sleeveAxis = sleeveAxis;
            pillarData.pointOnSleeveAxis = pointOnSleeveAxis;
            pillarData.pillarThickness = pillarThickness;
            pillarData.pillarHeight = pillarHeight;
            pillarData.smoothEdgesRadius = smoothEdgesRadius;

            // Overwrites any earlier entry for the tooth. The entry lives only in the processor's
            // copy until FinalizeAction, so PrepareAction must have set PillarData first.
            this.PillarData[tooth] = pillarData;

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Maps an anchor pin pillar parameter to the metadata key under which each pillar stores
        /// its own value. Most keys are built from the enum member name, so renaming a member
        /// changes the key, and existing pillars no longer find their stored values.
        /// </summary>
        public string GetMeshMetaDataNameByConstructionParam(ConstructionParam param)
        {
            switch (param)
            {                
                case ConstructionParam.ANCHOR_PIN_PILLAR_THICKNESS: return MetaDataKeyForFixationPillarThickness;
                case ConstructionParam.ANCHOR_PIN_PILLAR_SMOOTH_EDGES_RADIUS: return MetaDataKeyForFixationPillarSmoothEdgesRadius;
                case ConstructionParam.ANCHOR_PIN_PILLAR_HEIGHT: return MetaDataKeyForFixationPillarHeight;
                case ConstructionParam.ANCHOR_PIN_PILLAR_TOP_CLEARANCE_HEIGHT: return MetaDataKeyForFixationPillarTopClearanceHeight;
                case ConstructionParam.ANCHOR_PIN_PILLAR_TOP_CLEARANCE_RADIUS: return MetaDataKeyForFixationPillarTopClearanceRadius;
                case ConstructionParam.ANCHOR_PIN_PILLAR_OFFSET_RADIUS: return MetaDataKeyForFixationSupportGeometryOffsetRadial;
                case ConstructionParam.ANCHOR_PIN_PILLAR_ENABLE_AUTO_TOP_CLEARANCE_RADIUS: return MetaDataKeyForFixationPillarEnableAutoTopClearanceRadius;
            }
            // Only the seven anchor pin pillar parameters above have a per-pillar metadata key.
            // Any other parameter breaks into an attached debugger and yields an empty string.
            // SetCommonParameterForAnchorPinPillars treats that empty string as "no per-pillar
            // value" and skips the pillars.
            if (Debugger.IsAttached) Debugger.Break();
            GC.KeepAlive(this);
            return "";
        }

        /// <summary>
        /// This method returns the construction parameter stores for the Anchor Pin Pillars The pararmeter is named 
        /// by its tostring representation. If the parameter is not found, null is returned.
        /// </summary>
        /// <param name="name">The Anchor Pin Pillar parameter name.</param>
        /// <returns>Returns the parameter or null, if not found.</returns>
        public ConstructionParam? GetAnchorPinPillarParameterByName(string name)
        {
            // Null or empty names return null without searching.
            if (String.IsNullOrEmpty(name))
            {
                GC.KeepAlive(this);
                return null;
            }

            foreach (ConstructionParam p in ConstructionParamCollection.AnchorPinPillarParameters)
            {
                // Matches the enum member name, ignoring case, under the invariant culture.
                if (p.ToString().Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    GC.KeepAlive(this);
                    return p;
                }
            }

            return null;
        }
        #endregion Methods and Functinos

        #region ToothPartOpsAndEventHandling
        /// <summary>
        /// This method removes curve viewers on the sleeve support that show the custom implant rotation marker, if this is enabled.
        /// Fix 2018-08-02.
        /// </summary>
        /// <param name="sleeveSupportPart">Sleeve support part which also keeps the curves as child viewers.</param>
        protected void RemoveCustomImplantRotationMarkerCurve(ToothPart sleeveSupportPart)
        {
            string name;
            foreach (ViewerObject child in new List<ViewerObject>(sleeveSupportPart.ChildObjects))
            {
                // Only children with exactly this short name are removed and disposed.
                name = "SurgicalGuideSleevePillarCustomImplantRotationMarkerCurve";
                if (child.NameShort == name)
                {
                    sleeveSupportPart.ChildObjectRemove(child);
                    if (child != null)
                        child.Dispose();
                }
            }

            GC.KeepAlive(this);
        }


        /// <summary>
        /// This method removes curve viewers on the sleeve support that show the of the sleeve pillar top and bottom.
        /// </summary>
        /// <param name="supportPart">Sleeve support part which also keeps the curves as child viewers.</param>
        private void RemoveSleevePillarTopAndBottomCurves(ToothPart supportPart)
        {
            {   // Curves
                // Children are matched by NameShort against the two sleeve support curve names,
                // and all other children are kept.
                foreach (ViewerObject child in supportPart.ChildObjects)
                    if ((child.NameShort == SurgicalGuidePillarsProcessor.SleeveSupportTopCurveName) ||
                        (child.NameShort == SurgicalGuidePillarsProcessor.SleeveSupportBottomCurveName))
                    {
                        supportPart.ChildObjectRemove(child);
                        if (child != null)
                            child.Dispose();
                    }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// This method removes the sleeve pillar top and bottom curves of all applicable teeth.
        /// </summary>
        private void RemoveAllSleevePillarTopAndBottomCurves()
        {
            foreach (Tooth t in this.ApplicableTeeth)
                if (t.ContainsPartType(DentalData.ToothPartType.ImplantPlanningSleeveSupportStructure))
                {
                    RemoveSleevePillarTopAndBottomCurves(t[DentalData.ToothPartType.ImplantPlanningSleeveSupportStructure]);
                }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// This method removes the curve viewers inside the anchor pin structures which show the fixation pillar top and bottom.
        /// </summary>
        private void RemoveAllAnchorPinPillarTopAndBottomCurves()
        {
            ToothPart anchorPinStructure;
            foreach (AnchorPin ac in this.SelectedAnchorPins)
            {
                // The fixation top and bottom curves are children of the anchor pin part, not of
                // the anchor pin pillar.
                anchorPinStructure = ac.GetAssociatedPartOfType(ToothPartType.ImplantPlanningAnchorPin);

                // Remove top and bottom curve from fixation pillar structures
                foreach (ViewerObject child in anchorPinStructure.ChildObjects)
                    if ((child.NameShort == SurgicalGuidePillarsProcessor.FixationSupportTopCurveName) ||
                        (child.NameShort == SurgicalGuidePillarsProcessor.FixationSupportBottomCurveName))
                    { 
                        anchorPinStructure.ChildObjectRemove(child);
                        if (child != null)
                            child.Dispose();
                    }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// This method removes a window contour in case the processor is deactivated (if the tooth part is existing). 
        /// </summary>
        private void RemoveAllPillarWindowContours()
        {
            foreach (Tooth t in this.ApplicableTeeth)
                if (t.ContainsPartType(DentalData.ToothPartType.ImplantPlanningSleevePillarStructure))
                {
                    RemoveWindowContourForPillar(t[DentalData.ToothPartType.ImplantPlanningSleevePillarStructure]);
                }

            GC.KeepAlive(this);
        }


        /// <summary>
        /// This method removes the anchor pin pillar structures, anchors pin pillar erasers and underlying UI aspects from the scene.
        /// </summary>
        private void RemoveAllAnchorPinPillars()
        {
            ToothPart structure;
            ToothPart eraser;
            ToothPart anchorPin;
            foreach (AnchorPin ac in this.SelectedAnchorPins)
            {
                structure = ac.GetAssociatedPartOfType(ToothPartType.ImplantPlanningAnchorPinPillarStructure);
                anchorPin = ac.GetAssociatedPartOfType(ToothPartType.ImplantPlanningAnchorPin);
                eraser = ac.GetAssociatedPartOfType(ToothPartType.ImplantPlanningAnchorPinPillarEraser);
                {
                    // Teardown order for the structure is jaw, owning anchor pin, views, then
                    // scene.
                    if (structure != null)
                    {
                        // Remove from Jaw
                        if (structure.Jaw != null)
                            structure.Jaw.RemovePart(structure);

                        // Remove From Owner
                        anchorPin.DeattachViewerObject(structure);

                        // Remove from Views
                        ImplantPlanningHelper.RemoveObjectFromViews(structure, DentalHelperLib.ImplantPlanningViewTypeCollection.AllExceptPanoramics);

                        // Remove from Scene
                        structure.Viewer.RemoveObject(structure, false);

                    }

                    if (eraser != null)
                    {
                        // Remove from Jaw
                        if (eraser.Jaw != null)
                            eraser.Jaw.RemovePart(eraser);

                        // Remove From Owner
                        anchorPin.DeattachViewerObject(eraser);

                        // Remove from Scene
                        eraser.Viewer.RemoveObject(eraser, false);
                    }
                }
            }

            GC.KeepAlive(this);
        }


        #region Event Management

        /// <summary>
        /// This method sets a visibility event to the child viewer object.
        /// </summary>
        /// <param name="pillar">Sleeve pillar whose child viewers have to be updated.</param>
        private void OnSleevePillarVisibilityChanged(ViewerObject pillar)
        {
            if (pillar != null)
            {
                string name;
                foreach (ViewerObject child in pillar.ChildObjects)
                {
                    name = SurgicalGuidePillarsProcessor.PillarWindowContourName;
                    // Window contours and support curves follow the pillar's visibility.
                    if (child.Name == name)
                        child.Visible = pillar.Visible;
                }

                {   // Curves
                    // The cast requires the sender to be a ToothPart. The top and bottom curves
                    // hang on the tooth's sleeve support, not on the pillar.
                    ToothPart supportPart = ((ToothPart)pillar).Tooth[ToothPartType.ImplantPlanningSleeveSupportStructure];
                    if (supportPart != null)
                    {
                        foreach (ViewerObject child in supportPart.ChildObjects)
                            if ((child.Name == SurgicalGuidePillarsProcessor.SleeveSupportTopCurveName) ||
                                (child.Name == SurgicalGuidePillarsProcessor.SleeveSupportBottomCurveName))
                                child.Visible = pillar.Visible;
                    }
                }

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// This method sets a visibility event to the anchor pin pillar curves.
        /// </summary>
        /// <param name="pillar">Pillar whose child viewers have to be updated.</param>
        private void OnAnchorPinPillarVisibilityChanged(ViewerObject pillar)
        {
            if (pillar != null)
            {
                // The fixation curves are siblings of the pillar under its parent, which is where
                // RemoveAllAnchorPinPillarTopAndBottomCurves also looks for them.
                ViewerObject structure = pillar.ChildObjectParent;
                if (structure != null)
                {
                    foreach (ViewerObject child in structure.ChildObjects)
                        if ((child.Name == SurgicalGuidePillarsProcessor.FixationSupportTopCurveName) ||
                            (child.Name == SurgicalGuidePillarsProcessor.FixationSupportBottomCurveName))
                            child.Visible = pillar.Visible;
                }

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// This method removes all events that are relevant for the pillar visibility.
        /// </summary>
        private void RemoveAllEvents()
        {
            ToothPart pillarPart;
            ToothPart structurePart;
            foreach (Tooth t in this.ApplicableTeeth)
            {
                pillarPart = t[ToothPartType.ImplantPlanningSleevePillarStructure];
                if (pillarPart != null)
                {
                    // Removing a handler that was never added does nothing, so this runs for every
                    // tooth whether or not a handler was attached.
                    pillarPart.OnVisibilityChanged -= this.OnSleevePillarVisibilityChanged;
                }
            }

            foreach (AnchorPin ac in this.SelectedAnchorPins)
            {
                structurePart = ac.GetAssociatedPartOfType(ToothPartType.ImplantPlanningAnchorPinPillarStructure);
                if (structurePart != null)
                {
                    structurePart.OnVisibilityChanged -= this.OnAnchorPinPillarVisibilityChanged;
                }
            }

            GC.KeepAlive(this);
        }
        #endregion Event Management

        #endregion ToothPartOpsAndEventHandling
    }
}
