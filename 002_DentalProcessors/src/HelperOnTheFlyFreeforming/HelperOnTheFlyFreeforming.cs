/*
 * Holds the session state for on-the-fly freeforming of tooth parts in a scene and drives its
 * setup and teardown. The constructor turns the tool flags off, clears the references and hooks
 * four mouse and key handlers on the scene; DisposeManaged unhooks them and disposes the per-tooth
 * infos, the antagonist data and the scaling helper. A typical setup runs in this order. First,
 * SetInitStatesAccordingToApplicationSettings copies tool activation from ApplicationSettings into
 * module flags. Then InitHelper builds one TPInfoForOnTheFlyFreeforming per reacting tooth part,
 * applies those flags through SetInitStatesForTPI, averages antagonist distances and initializes
 * tooth modules and, if enabled, antagonists. Static helpers pick allowed input and antagonist
 * part types from an ortho planning mode that is given or estimated, and chain-mode and backup
 * methods keep infos and backups in step with outside changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using ApplicationSettings = DentalData.Config.ApplicationSettings;

namespace HelperOnTheFlyFreeforming
{
    public partial class HelperOnTheFlyFreeforming : System.IDisposable
    {
        /// <summary>
        /// Null means undecided. InitHelper fills it from its first applicable tooth part through
        /// EstimateOrthoPlanningMode and passes it to every info it creates. Once it holds a value,
        /// later InitHelper calls keep it and do not estimate again, even for other teeth.
        /// </summary>
        public bool? OrthoPlanningMode = null;

        #region Private variables

        private List<ViewerObject> m_ViewerObjects;

        [NonSerialized]
        private SymmetryPlaneActionFinishedEventHandler m_SymmetryPlaneActionFinished;

        /// <summary>
        /// Null leaves the helper without event hooks and makes InitHelper return false without
        /// building anything.
        /// </summary>
        [NonSerialized]
        private Scene m_Scene;
        /// <summary>
        /// Fetched once in the constructor and only when a scene is given, so it stays null without
        /// one.
        /// </summary>
        private DentalBaseDotNet.Viewer m_ControlViewerNative;

        /// <summary>
        /// Parallel to m_ReactingTPsInfo by position. ForChainMode_CheckAndUpdateInternalData maps
        /// an info to its tooth part by index and acts only when both lists have the same count. A
        /// null entry here gets no info, and the count check then skips chain-mode updates.
        /// </summary>
        private List<ToothPart> m_ReactingTPs;
        private List<TPInfoForOnTheFlyFreeforming> m_ReactingTPsInfo;

        //Freeforming-tool (tooth restoration)
        [NonSerialized]
        private ToothPart m_CurrentlyFreeformingTP;

        [NonSerialized]
        private TPInfoForOnTheFlyFreeforming m_CurrentlyFreeformingTPInfo;

        private bool m_OnTheFlyHelperToolsTabSelected;

        #region Abrasion

        private bool m_OnTheFlyModuleActive_Abrasion;
        /// <summary>
        /// Which tooth group abrasion acts on. It is derived from the anterior and posterior
        /// settings in SetInitStatesAccordingToApplicationSettings and read per tooth in
        /// SetInitStatesForTPI.
        /// </summary>
        private OnTheFlyActingTeethBlocks m_OnTheFlyActingTeethBlocks_Abrasion;

        #endregion

        #region Special scaling

        private bool m_OnTheFlyModuleActive_SpecialScaling;

        [NonSerialized]
        private HelperOnTheFlyScaling m_OnTheFlyScalingHelper;

        #endregion

        #region Tooth feature deformation

        bool m_OnTheFlyModuleActive_FeatureDeformation;
        bool m_OnTheFly_FeatureDeformation_Actuated;
        bool m_OnTheFly_FeatureDeformation_PerformingNow;

        OnTheFlyMode_FeatureDeform m_OnTheFly_FeatureDeformation_Mode;

        OnTheFlyMode_ToothFeatureFreeform m_OnTheFly_ToothFeatureFreeform_Mode;
        /// <summary>
        /// Starts at the small ROI size from ApplicationSettings.
        /// </summary>
        double m_OnTheFly_ToothFeatureFreeform_ROI_Size;

        #endregion

        #region Symmetry

        bool m_OnTheFlySymmetry_GlobalPlaneSymmetry_Actuated;

        bool m_OnTheFlySymmetry_KeepExactShape_Actuated;
        bool m_OnTheFlySymmetry_KeepExactScale_Actuated;
        bool m_OnTheFlySymmetry_ApplyRelativeScale_Actuated;
        bool m_OnTheFlySymmetry_MirrorDuringScalingOnly_Actuated;
        bool m_OnTheFlySymmetry_GlobalSymmetry_KeepExactMirroredIncisal;
        bool m_OnTheFlySymmetry_GlobalSymmetry_EnforceSymmetry;
        bool m_OnTheFlySymmetry_MirrorToContralateralDirectlyDuringFeatureDeformation;
        bool m_OnTheFlySymmetry_AtPlaneAction_AvoidAnyMouseUpReaction;

        List<ToothPart> m_SymmetryPlaneReferenceTPs_UJ;
        List<ToothPart> m_SymmetryPlaneReferenceTPs_LJ;
        List<ToothPart> m_SymmetryTPs_UJ;
        List<ToothPart> m_SymmetryTPs_LJ;
        List<TPInfoForOnTheFlyFreeforming> m_SymmetryTPIs_UJ;
        List<TPInfoForOnTheFlyFreeforming> m_SymmetryTPIs_LJ;

        AdvancedSymmetryPlaneMode m_OnTheFlySymmetry_SymmetryPlaneMode;

        HelperOnTheFlySymmetry.SymmetryPlaneWithControls m_SymmetryPlaneWithControls_UJ;
        HelperOnTheFlySymmetry.SymmetryPlaneWithControls m_SymmetryPlaneWithControls_LJ;
        float m_SymmetryPlaneWithControls_OccludedControlsOpacity;

        #endregion

        #region Deformation with antagonist

        private bool m_OnTheFlyModuleActive_DeformWithAntagonist;
        private OnTheFlyAntagonistInfo m_OnTheFlyAntagonist_Static_UJ;
        private OnTheFlyAntagonistInfo m_OnTheFlyAntagonist_Static_LJ;
        private OnTheFlyAntagonistInfo m_OnTheFlyAntagonist_Dynamic_UJ;
        private OnTheFlyAntagonistInfo m_OnTheFlyAntagonist_Dynamic_LJ;
        /// <summary>
        /// Averages of the per-tooth distance to antagonist, computed in InitHelper. The static
        /// value is handed to Init_Static_Antagonists as the scan offset. Both keep their previous
        /// value, 0.0 at first, when InitHelper finds nothing to average.
        /// </summary>
        private double m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Static;
        private double m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Dynamic;

        #endregion

        #region Deformation with enforcement of minimum thickness

        private bool m_OnTheFlyModuleActive_DeformWithMinThickness;
        private OnTheFlyActingTeethBlocks m_OnTheFlyActingTeethBlocks_DeformWithMinThickness;

        #endregion

        #region Abrasion facets

        /// <summary>
        /// When set, Init_Static_Antagonists also runs AbrasionFacets_Init_Static_Antagonists with
        /// m_OnTheFly_AbrasionFacets_ReferenceOffset_Static after the static antagonists are built.
        /// </summary>
        bool m_OnTheFly_AbrasionFacets_InitAdditionalData;
        double m_OnTheFly_AbrasionFacets_ReferenceOffset_Static;
        OnTheFlyAntagonistInfo m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static;
        OnTheFlyAntagonistInfo m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static;

        double m_OnTheFly_AbrasionFacets_ReferenceOffset_Dynamic;
        OnTheFlyAntagonistInfo m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic;
        OnTheFlyAntagonistInfo m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic;

        #endregion

        #endregion

        /// <summary>
        /// The scene may be null. The helper is then inert: it has no viewer and no event hooks,
        /// and InitHelper returns false. SetInitStatesAccordingToApplicationSettings must be called
        /// afterwards, because every module starts off here.
        /// </summary>
        public unsafe HelperOnTheFlyFreeforming(Scene scene)
        {
            // symmetry init
            m_OnTheFlySymmetry_GlobalPlaneSymmetry_Actuated = false;
            m_OnTheFlySymmetry_KeepExactShape_Actuated = false;
            m_OnTheFlySymmetry_KeepExactScale_Actuated = false;
            m_OnTheFlySymmetry_ApplyRelativeScale_Actuated = false;
            m_OnTheFlySymmetry_MirrorDuringScalingOnly_Actuated = false;
            m_OnTheFlySymmetry_GlobalSymmetry_KeepExactMirroredIncisal = false;
            m_OnTheFlySymmetry_GlobalSymmetry_EnforceSymmetry = false;
            m_OnTheFlySymmetry_MirrorToContralateralDirectlyDuringFeatureDeformation = false;
            m_OnTheFlySymmetry_AtPlaneAction_AvoidAnyMouseUpReaction = false;
            m_SymmetryPlaneReferenceTPs_UJ = null;
            m_SymmetryPlaneReferenceTPs_LJ = null;
            m_SymmetryTPs_UJ = null;
            m_SymmetryTPs_LJ = null;
            m_SymmetryTPIs_UJ = null;
            m_SymmetryTPIs_LJ = null;
            m_OnTheFlySymmetry_SymmetryPlaneMode = AdvancedSymmetryPlaneMode.None;
            m_SymmetryPlaneWithControls_UJ = null;
            m_SymmetryPlaneWithControls_LJ = null;
            m_SymmetryPlaneWithControls_OccludedControlsOpacity = 0.4f;

            m_Scene = scene;
            if (m_Scene != null)
                m_ControlViewerNative = m_Scene.getViewerNative();

            m_ReactingTPs = null;
            m_ReactingTPsInfo = null;

            m_CurrentlyFreeformingTP = null;
            m_CurrentlyFreeformingTPInfo = null;
            m_OnTheFlyHelperToolsTabSelected = false;

            //Abrasion
            m_OnTheFlyModuleActive_Abrasion = false;
            m_OnTheFlyActingTeethBlocks_Abrasion = OnTheFlyActingTeethBlocks.NoBlocks;


            //Special scaling
            m_OnTheFlyModuleActive_SpecialScaling = false;
            m_OnTheFlyScalingHelper = null;

            //Tooth feature deformation
            m_OnTheFlyModuleActive_FeatureDeformation = false;
            m_OnTheFly_FeatureDeformation_Actuated = false;
            m_OnTheFly_FeatureDeformation_PerformingNow = false;
            m_OnTheFly_FeatureDeformation_Mode = OnTheFlyMode_FeatureDeform.CompleteFeature;

            m_OnTheFly_ToothFeatureFreeform_Mode = OnTheFlyMode_ToothFeatureFreeform.Convex;
            m_OnTheFly_ToothFeatureFreeform_ROI_Size = ApplicationSettings.SingleToothPlacementOnTheFlyFreeformingROI_small;

            //Deformation with antagonist
            m_OnTheFlyModuleActive_DeformWithAntagonist = false;
            m_OnTheFlyAntagonist_Static_UJ = null;
            m_OnTheFlyAntagonist_Static_LJ = null;
            m_OnTheFlyAntagonist_Dynamic_UJ = null;
            m_OnTheFlyAntagonist_Dynamic_LJ = null;
            m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Static = 0.0;
            m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Dynamic = 0.0;

            //Deformation with enforcement of minimum thickness
            m_OnTheFlyModuleActive_DeformWithMinThickness = false;
            m_OnTheFlyActingTeethBlocks_DeformWithMinThickness = OnTheFlyActingTeethBlocks.NoBlocks;

            //Abrasion facets may require special initialization steps
            m_OnTheFly_AbrasionFacets_InitAdditionalData = false;
            m_OnTheFly_AbrasionFacets_ReferenceOffset_Static = 0.0;
            m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static = null;
            m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static = null;
            m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic = null;
            m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic = null;

            if (m_Scene != null)
            {
                // DisposeManaged removes these same four handlers. The scene's delegates keep this
                // instance reachable, so it must be disposed to stop receiving viewer events.
                m_Scene.MouseUp -= _OnViewerMouseUp;
                m_Scene.MouseUp += _OnViewerMouseUp;

                m_Scene.OnMouseMoveOverObject -= _OnViewerMouseMoveOverObject;
                m_Scene.OnMouseMoveOverObject += _OnViewerMouseMoveOverObject;

                m_Scene.OnViewerKeyDown -= _OnViewerKeyDown;
                m_Scene.OnViewerKeyDown += _OnViewerKeyDown;

                m_Scene.OnViewerKeyUp -= _OnViewerKeyUp;
                m_Scene.OnViewerKeyUp += _OnViewerKeyUp;
            }

            // GC.KeepAlive keeps this instance reachable at least up to this point of the call.
            // The same call ends several methods below.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Handlers are unhooked first, so no viewer event reaches the helper while its data is
        /// released. Each disposed object is set to null, so a second call finds nothing left to
        /// dispose. The scaling visualization is switched back on, and the global plane symmetry is
        /// left last.
        /// </summary>
        private void DisposeManaged()
        {
            //Release controls from event handling
            if (m_Scene != null)
            {
                m_Scene.MouseUp -= _OnViewerMouseUp;

                m_Scene.OnViewerKeyDown -= _OnViewerKeyDown;
                m_Scene.OnViewerKeyUp -= _OnViewerKeyUp;

                m_Scene.OnMouseMoveOverObject -= _OnViewerMouseMoveOverObject;
            }

            //Release data
            if (m_ReactingTPsInfo != null)
            {
                // Null entries are skipped. After the loop the list is dropped as a whole.
                foreach (var tpInfo in m_ReactingTPsInfo)
                    if (tpInfo != null)
                        tpInfo.Dispose();
                m_ReactingTPsInfo = null;
            }

            if (m_OnTheFlyAntagonist_Static_UJ != null)
            {
                m_OnTheFlyAntagonist_Static_UJ.Dispose();
                m_OnTheFlyAntagonist_Static_UJ = null;
            }


            if (m_OnTheFlyAntagonist_Static_LJ != null)
            {
                m_OnTheFlyAntagonist_Static_LJ.Dispose();
                m_OnTheFlyAntagonist_Static_LJ = null;
            }

            if (m_OnTheFlyAntagonist_Dynamic_UJ != null)
            {
                m_OnTheFlyAntagonist_Dynamic_UJ.Dispose();
                m_OnTheFlyAntagonist_Dynamic_UJ = null;
            }

            if (m_OnTheFlyAntagonist_Dynamic_LJ != null)
            {
                m_OnTheFlyAntagonist_Dynamic_LJ.Dispose();
                m_OnTheFlyAntagonist_Dynamic_LJ = null;
            }

            if (m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static != null)
            {
                m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static.Dispose();
                m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static = null;
            }

            if (m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static != null)
            {
                m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static.Dispose();
                m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static = null;
            }

            if (m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic != null)
            {
                m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic.Dispose();
                m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic = null;
            }

            if (m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic != null)
            {
                m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic.Dispose();
                m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic = null;
            }

            if (m_OnTheFlyScalingHelper != null)
            {
                m_OnTheFlyScalingHelper.Dispose();
                m_OnTheFlyScalingHelper = null;
            }
            // Freeforming may have hidden the scaling visualization. Disposal always leaves it
            // shown.
            if (m_Scene != null && !m_Scene.ShowFreeformScalingVisualization)
            {
                m_Scene.ShowFreeformScalingVisualization = true;
            }
            //Remove symmetry-feature
            OnTheFlySymmetry_LeaveGlobalPlaneSymmetry();
        }

        private void DisposeUnmanaged()
        {
        }

        #region Static helper logic
        /// <summary>
        /// The result starts as the jaw scan data types minus the three antagonist-providing types:
        /// wax rim, virtual imprint and interim solution. The scan spacer implant type is added in
        /// implant planning mode. In ortho mode, when the part's tooth has a jaw that already holds
        /// an ortho restorative plan part or the master-model type, the whole set is replaced by
        /// that single master-model type. For example, a non-ortho part with implant planning off
        /// gets only the jaw scan types minus those three.
        /// </summary>
        public static ToothPartTypeCollection GetAllowedAntagonistPartTypes(ToothPart forThisToothPart, bool? OrthoPlanningMode)
        {
            //Default
            ToothPartTypeCollection allowedPartTypes = ToothPartTypeCollection.ScanDataOfJaw;

            ToothPartTypeCollection undesiredPartTypes = new ToothPartTypeCollection(
                ToothPartType.antagonistProvidingWaxRimPart,
                ToothPartType.antagonistProvidingVirtualImprintPart,
                ToothPartType.antagonistProvdingInterimSolution);

            // Wrapping the difference in a new collection means the Add below changes this
            // collection and not ScanDataOfJaw.
            allowedPartTypes = new ToothPartTypeCollection(allowedPartTypes.Minus(undesiredPartTypes));

            if (ApplicationSettings.ImplantPlanningMode)
                allowedPartTypes.Add((ToothPartType.scanSpacerImplant));


            // The parameter is a local copy, so estimating here changes neither the caller's value
            // nor the OrthoPlanningMode field. An undecided estimate reads as false below, and the
            // ortho branch is then skipped.
            if (!OrthoPlanningMode.HasValue)
            {
                OrthoPlanningMode = EstimateOrthoPlanningMode(forThisToothPart);
            }
            if ((OrthoPlanningMode.GetValueOrDefault() == true && (forThisToothPart != null) && (forThisToothPart.Tooth != null) &&
                forThisToothPart.Tooth.Jaw != null))
            {
                var jaw = forThisToothPart.Tooth.Jaw;
                ToothPartTypeCollection existingTargets = ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Join(ToothPartType.AutoCAD_VI_MasterModel);

                if (jaw.AllPartsOfTypes(existingTargets).Count > 0)
                {
                    allowedPartTypes = new ToothPartTypeCollection(ToothPartType.AutoCAD_VI_MasterModel);
                }
            }

            return allowedPartTypes;
        }
        /// <summary>
        /// Without a decided mode the result is the union of restorative models before adaptation
        /// and ortho plan restorative models, plus the prosthetic type if the setting allows it.
        /// Once the mode is decided, given or estimated, the whole set is replaced by one of the
        /// two collections. The prosthetic type then survives only in the undecided case.
        /// </summary>
        public static ToothPartTypeCollection GetAllowedInputPartTypes(ToothPart forThisToothPart, bool? OrthoPlanningMode)
        {
            //Default
            ToothPartTypeCollection allowedPartTypes = ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation.Join(ToothPartTypeCollection.OrthoPlanRestorativeToothModels);

            if (ApplicationSettings.CorrectPlacementProcessorAllowForProstheticTooth)
                allowedPartTypes.Add(ToothPartType.correctPlacementProcessedProstheticTooth);

            if (!OrthoPlanningMode.HasValue)
            {
                OrthoPlanningMode = EstimateOrthoPlanningMode(forThisToothPart);
            }

            if (OrthoPlanningMode.HasValue)
            {
                if (OrthoPlanningMode.Value)
                {
                    //Allow only ortho restorative models
                    allowedPartTypes = ToothPartTypeCollection.OrthoPlanRestorativeToothModels;
                }
                else
                {
                    //Allow only restorative tooth models
                    allowedPartTypes = ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation;
                }
            }

            return allowedPartTypes;
        }

        /// <summary>
        /// Returns null when there is no part or SolverenOrthoMode is off. Callers treat null as
        /// undecided. Otherwise it returns true exactly when the part type belongs to the ortho
        /// parts of an ortho restorative plan.
        /// </summary>
        public static bool? EstimateOrthoPlanningMode(ToothPart forThisToothPart)
        {
            if (forThisToothPart != null && ApplicationSettings.SolverenOrthoMode)
            {
                return ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(forThisToothPart.PartType);
            }

            return null;
        }

        #endregion

        #region Initialization

        //Find setting of ApplicationSettings for the individual on the fly tools and store activation states
        public void SetInitStatesAccordingToApplicationSettings()
        {
            //On the fly scaling
            m_OnTheFlyModuleActive_SpecialScaling = ((ApplicationSettings.OnTheFlySpecialScalingActive) ? 1 : 0) == 1;

            //Feature deformation
            m_OnTheFlyModuleActive_FeatureDeformation = ((ApplicationSettings.OnTheFlyToothFeaturesDeformationActive) ? 1 : 0) == 1;

            //Abrasion
            m_OnTheFlyModuleActive_Abrasion = ApplicationSettings.OnTheFlyAnteriorToothAbrasionActive || ApplicationSettings.OnTheFlyPosteriorToothAbrasionActive;


            // Both settings on gives AllTeeth, only posterior gives PosteriorTeeth and only
            // anterior gives AnteriorTeeth. Neither leaves NoBlocks, which matches
            // m_OnTheFlyModuleActive_Abrasion being false in that case.
            m_OnTheFlyActingTeethBlocks_Abrasion = OnTheFlyActingTeethBlocks.NoBlocks;
            if (ApplicationSettings.OnTheFlyAnteriorToothAbrasionActive && ApplicationSettings.OnTheFlyPosteriorToothAbrasionActive)
                m_OnTheFlyActingTeethBlocks_Abrasion = OnTheFlyActingTeethBlocks.AllTeeth;
            else if (!ApplicationSettings.OnTheFlyAnteriorToothAbrasionActive && ApplicationSettings.OnTheFlyPosteriorToothAbrasionActive)
                m_OnTheFlyActingTeethBlocks_Abrasion = OnTheFlyActingTeethBlocks.PosteriorTeeth;
            else if (ApplicationSettings.OnTheFlyAnteriorToothAbrasionActive && !ApplicationSettings.OnTheFlyPosteriorToothAbrasionActive)
                m_OnTheFlyActingTeethBlocks_Abrasion = OnTheFlyActingTeethBlocks.AnteriorTeeth;

            //Deformation with antagonist
            m_OnTheFlyModuleActive_DeformWithAntagonist = ApplicationSettings.OnTheFlyDeformationWithAntagonistActive || ApplicationSettings.OnTheFlyCuttingWithAntagonistActive;

            //Deformation with enforcement of minimum thickness
            m_OnTheFlyModuleActive_DeformWithMinThickness = ApplicationSettings.OnTheFlyAnteriorReactionWithMinThicknessActive || ApplicationSettings.OnTheFlyPosteriorReactionWithMinThicknessActive;

            // Same mapping as for abrasion, built from the two min-thickness settings. The module
            // flag above is the OR of the same two settings.
            m_OnTheFlyActingTeethBlocks_DeformWithMinThickness = OnTheFlyActingTeethBlocks.NoBlocks;
            if (ApplicationSettings.OnTheFlyAnteriorReactionWithMinThicknessActive && ApplicationSettings.OnTheFlyPosteriorReactionWithMinThicknessActive)
                m_OnTheFlyActingTeethBlocks_DeformWithMinThickness = OnTheFlyActingTeethBlocks.AllTeeth;
            else if (!ApplicationSettings.OnTheFlyAnteriorReactionWithMinThicknessActive && ApplicationSettings.OnTheFlyPosteriorReactionWithMinThicknessActive)
                m_OnTheFlyActingTeethBlocks_DeformWithMinThickness = OnTheFlyActingTeethBlocks.PosteriorTeeth;
            else if (ApplicationSettings.OnTheFlyAnteriorReactionWithMinThicknessActive && !ApplicationSettings.OnTheFlyPosteriorReactionWithMinThicknessActive)
                m_OnTheFlyActingTeethBlocks_DeformWithMinThickness = OnTheFlyActingTeethBlocks.AnteriorTeeth;
        }

        //Everything is initialized relying on the initialization of the data associated with the reacting tooth part - but only if there is indeed a reacting tooth part
        //The (virtual) antagonists are also initialized in this step
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool InitHelper(List<ToothPart> applicableToothParts)
        {
            if(m_ReactingTPs != null)
            { 
                m_ReactingTPs = null;
            }

            //Release potentially existing old features
            //release data
            if (m_ReactingTPsInfo != null)
            {
                // Old infos are disposed before any check, so a call with no scene or no parts
                // still releases the previous state and then returns false.
                foreach (var tpInfo in m_ReactingTPsInfo)
                {
                    if (tpInfo != null)
                        tpInfo.Dispose();
                    m_ReactingTPsInfo = null;
                }
            }

            // Without a scene nothing is built, and the previous data is already gone at this
            // point.
            if (m_Scene == null)
                return false;

            // A null or empty list skips the whole build and reaches the final return false.
            if (applicableToothParts != null && applicableToothParts.Count != 0)
            {
                //Init referencing option
                if (m_OnTheFlyScalingHelper != null)
                {
                    m_OnTheFlyScalingHelper.Dispose();
                    m_OnTheFlyScalingHelper = null;
                }

                if (m_OnTheFlyModuleActive_SpecialScaling)
                {
                    m_OnTheFlyScalingHelper = new HelperOnTheFlyScaling(m_Scene);
                }

                //Reacting tooth part
                m_ReactingTPs = new List<ToothPart>();
                m_ReactingTPs.AddRange(applicableToothParts);

                // The first part decides the mode for all parts of this call and, through the
                // field, for later calls.
                if (!OrthoPlanningMode.HasValue)
                {
                    OrthoPlanningMode = EstimateOrthoPlanningMode(applicableToothParts[0]);
                }

                //Reacting tooth part infos
                double distanceToAntagonist_Static_Maybe = 0.0;
                int distanceToAntagonist_StaticNormalizeCount = 0;
                double distanceToAntagonist_Dynamic_Maybe = 0.0;
                int distanceToAntagonist_DynamicNormalizeCount = 0;

                m_ReactingTPsInfo = new List<TPInfoForOnTheFlyFreeforming>();
                foreach (var currentReactingTP in m_ReactingTPs)
                {
                    // A null part is kept in m_ReactingTPs but gets no info, so the two lists can
                    // differ in length.
                    if (currentReactingTP != null)
                    {
                        // Each info receives its acting states from the module flags and then its
                        // defaults, before it joins the list that module init runs over.
                        var currentReactingTPInfo = new TPInfoForOnTheFlyFreeforming(currentReactingTP, OrthoPlanningMode);
                        SetInitStatesForTPI(currentReactingTPInfo);

                        currentReactingTPInfo.InitTPI_Defaults();

                        m_ReactingTPsInfo.Add(currentReactingTPInfo);

                        //Collect some necessary data (for adjusting the sliders of global parameters in the future) during reacting tooth part infos initialisation
                        if (currentReactingTP.Tooth != null)
                        {
                            //Option A) Distance to antagonist
                            //Distance to antagonist slider normalization (static)
                            if (double.IsNaN(ApplicationSettings.IATM_UseThisOffsetAsDistanceToAntagonist))
                            {
                                // With no fixed offset configured (NaN), the average uses each
                                // tooth's DistToAntagonistScanRestoInUse and skips NaN values. For
                                // example, values 0.2, NaN and 0.4 give sum 0.6 and count 2, so
                                // the average is 0.3. Both averages are fed from the same
                                // construction parameter.
                                if (!double.IsNaN(currentReactingTP.Tooth.GetConstructionParam(ConstructionParam.DistToAntagonistScanRestoInUse)))
                                {
                                    distanceToAntagonist_Static_Maybe += currentReactingTP.Tooth.GetConstructionParam(ConstructionParam.DistToAntagonistScanRestoInUse);
                                    distanceToAntagonist_StaticNormalizeCount++;
                                }

                                //Distance to antagonist slider normalization (dynamic)
                                if (!double.IsNaN(currentReactingTP.Tooth.GetConstructionParam(ConstructionParam.DistToAntagonistScanRestoInUse)))
                                {
                                    distanceToAntagonist_Dynamic_Maybe += currentReactingTP.Tooth.GetConstructionParam(ConstructionParam.DistToAntagonistScanRestoInUse);
                                    distanceToAntagonist_DynamicNormalizeCount++;
                                }
                            }
                            else
                            {
                                // A configured offset overrides the per-tooth values. Sum and
                                // count are reset to offset and 1 for every tooth with a Tooth, so
                                // the average is exactly the offset.
                                distanceToAntagonist_Static_Maybe = Config.ApplicationSettings.IATM_UseThisOffsetAsDistanceToAntagonist;
                                distanceToAntagonist_Dynamic_Maybe = Config.ApplicationSettings.IATM_UseThisOffsetAsDistanceToAntagonist;

                                distanceToAntagonist_StaticNormalizeCount = 1;
                                distanceToAntagonist_DynamicNormalizeCount = 1;
                            }
                        }
                    }
                }

                // With count 0, for example when no part has a Tooth, the field keeps its previous
                // value rather than dividing by zero.
                if (distanceToAntagonist_StaticNormalizeCount != 0)
                    m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Static = distanceToAntagonist_Static_Maybe / distanceToAntagonist_StaticNormalizeCount;

                if (distanceToAntagonist_DynamicNormalizeCount != 0)
                    m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Dynamic = distanceToAntagonist_Dynamic_Maybe / distanceToAntagonist_DynamicNormalizeCount;

                // Later steps still run after a failure. The result is true only if every step
                // succeeded.
                bool returnValue = true;
                //Init tooth part modules
                if (ApplicationSettings.IATM_RunInitReinitInParallel)
                {
                    // The parallel path applies this class's InitTPI_Modules to each info. The
                    // sequential path below calls each info's own InitTPI_Modules. One false
                    // result marks the whole init as failed.
                    Func<TPInfoForOnTheFlyFreeforming, bool> funcInitTPI = new Func<TPInfoForOnTheFlyFreeforming, bool>(InitTPI_Modules);

                    var results = DentalHelperLib.IProcessor.RunFunctionOnObjects<TPInfoForOnTheFlyFreeforming, bool>(m_ReactingTPsInfo, funcInitTPI);
                    if ((results).Contains(false))
                    {
                        returnValue = false;
                    }
                }
                else
                {
                    foreach (var tpi in m_ReactingTPsInfo)
                    {
                        if (!tpi.InitTPI_Modules())
                            returnValue = false;
                    }
                }
                //Init antagonists

                //Static antagonists allow for reducing computations in subsequent loops
                if (m_OnTheFlyModuleActive_DeformWithAntagonist)
                {
                    //Static antagonist is only initialized on demand
                    //Because we do not initialize the static antagonist when accumulating a new on the fly freeform, we need to initialize it here - including the prepared versions
                    if (!Init_Static_Antagonists(m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Static))
                        returnValue = false;

                    if (!TPIs_UpdateAllPossibleAntagonists())
                        returnValue = false;
                }
                //Abrasion facets may require the static antagonist as reference parts for certain reaction steps
                //--Within Init_Static - in case it is required--

                return returnValue;
            }

            // Reached only for a null or empty list, with the previous infos already released.
            GC.KeepAlive(this);

            return false;
        }

        //---------------------------------------------------------------
        //Static antagonist allow for reducing computations in subsequent loops - may be initialized on demand
        //---------------------------------------------------------------
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool Init_Static_Antagonists(double scanOffset)
        {
            // Requires a reacting info list, so InitHelper must have built one first.
            if (m_ReactingTPsInfo == null)
                return false;

            // The old upper and lower jaw data are disposed and nulled before
            // FindAndInitAntagonistData_Static fills both fields through ref.
            if (m_OnTheFlyAntagonist_Static_UJ != null)
            {
                m_OnTheFlyAntagonist_Static_UJ.Dispose();
                m_OnTheFlyAntagonist_Static_UJ = null;
            }

            if (m_OnTheFlyAntagonist_Static_LJ != null)
            {
                m_OnTheFlyAntagonist_Static_LJ.Dispose();
                m_OnTheFlyAntagonist_Static_LJ = null;
            }

            bool returnValue = FindAndInitAntagonistData_Static(ref m_OnTheFlyAntagonist_Static_UJ, ref m_OnTheFlyAntagonist_Static_LJ, scanOffset);

            //Abrasion facets may require special initialization steps after static antagonists
            if (m_OnTheFly_AbrasionFacets_InitAdditionalData)
            {
                // A failure of the abrasion-facet step also makes the result false, even when the
                // antagonists themselves were built.
                if (!AbrasionFacets_Init_Static_Antagonists(m_OnTheFly_AbrasionFacets_ReferenceOffset_Static))
                    returnValue = false;
            }

            return returnValue;
        }

        //---------------------------------------------------------------
        //Dynamic antagonist allow for reducing computations in subsequent loops
        //---------------------------------------------------------------
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool Init_Dynamic_Antagonists()
        {
            // The old data is always released. When virtual imprints may not serve as antagonists,
            // both fields stay null and the method returns false.
            if (m_OnTheFlyAntagonist_Dynamic_UJ != null)
            {
                m_OnTheFlyAntagonist_Dynamic_UJ.Dispose();
                m_OnTheFlyAntagonist_Dynamic_UJ = null;
            }

            if (m_OnTheFlyAntagonist_Dynamic_LJ != null)
            {
                m_OnTheFlyAntagonist_Dynamic_LJ.Dispose();
                m_OnTheFlyAntagonist_Dynamic_LJ = null;
            }

            if (!ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsIfPresent)
                return false;

            // Fresh empty infos are filled by Reinit_Dynamic_Antagonists, and its result is
            // returned.
            m_OnTheFlyAntagonist_Dynamic_UJ = new OnTheFlyAntagonistInfo();
            m_OnTheFlyAntagonist_Dynamic_LJ = new OnTheFlyAntagonistInfo();

            bool returnValue = Reinit_Dynamic_Antagonists();

            return returnValue;
        }



        #endregion

        #region Moved from HelperOnTheFlyFreeForming.9.cs (members only that piece has)
		/// <summary>
		/// A null info is ignored. Scaling, feature deformation and antagonist deformation map
		/// their module flags to CanAct or ShouldNotBeActingAtAll. Abrasion and min thickness start
		/// at ShouldNotBeActingAtAll and become TryInitForActing only when the module is on and the
		/// tooth's group matches the block setting. For example, with Posterior blocks a front
		/// tooth stays off. The two ConsiderAsFrontTooth checks are complementary, so exactly one
		/// switch runs per module.
		/// </summary>
		public unsafe void SetInitStatesForTPI(TPInfoForOnTheFlyFreeforming tpInfo)
		{
			if (tpInfo != null)
			{
				tpInfo.ActingState_SpecialScaling = (m_OnTheFlyModuleActive_SpecialScaling        == true ? OnTheFlyActingState.CanAct : OnTheFlyActingState.ShouldNotBeActingAtAll);
				tpInfo.ActingState_FeatureDeform  = (m_OnTheFlyModuleActive_FeatureDeformation    == true ? OnTheFlyActingState.CanAct : OnTheFlyActingState.ShouldNotBeActingAtAll);

				tpInfo.ActingState_Abrasion = OnTheFlyActingState.ShouldNotBeActingAtAll;
				if (m_OnTheFlyModuleActive_Abrasion)
				{
					if (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tpInfo.ForToothPart))
					{
						switch (m_OnTheFlyActingTeethBlocks_Abrasion)
						{
							case OnTheFlyActingTeethBlocks.All:
							case OnTheFlyActingTeethBlocks.Anterior:
								tpInfo.ActingState_Abrasion = OnTheFlyActingState.TryInitForActing;
								break;
						}
					}
					if (!TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tpInfo.ForToothPart))
					{
						switch (m_OnTheFlyActingTeethBlocks_Abrasion)
						{
							case OnTheFlyActingTeethBlocks.All:
							case OnTheFlyActingTeethBlocks.Posterior:
								tpInfo.ActingState_Abrasion = OnTheFlyActingState.TryInitForActing;
								break;
						}
					}
				}

				tpInfo.ActingState_DeformationWithAntagonist = (this.m_OnTheFlyModuleActive_DeformWithAntagonist == true ? OnTheFlyActingState.CanAct : OnTheFlyActingState.ShouldNotBeActingAtAll);

				tpInfo.ActingState_DeformationWithMinThickness = OnTheFlyActingState.ShouldNotBeActingAtAll;
				// Min thickness also needs a min-thickness mesh for the part. Without one it stays
				// off, whatever the block setting.
				if (this.m_OnTheFlyModuleActive_DeformWithMinThickness && TPInfoForOnTheFlyFreeforming.MinThicknessMeshFor(tpInfo.ForToothPart) != null)
				{
					if (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tpInfo.ForToothPart))
					{
						switch (m_OnTheFlyActingTeethBlocks_DeformWithMinThickness)
						{
							case OnTheFlyActingTeethBlocks.All:
							case OnTheFlyActingTeethBlocks.Anterior:
								tpInfo.ActingState_DeformationWithMinThickness = OnTheFlyActingState.TryInitForActing;
								break;
						}
					}
					if (!TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tpInfo.ForToothPart))
					{
						switch (m_OnTheFlyActingTeethBlocks_DeformWithMinThickness)
						{
							case OnTheFlyActingTeethBlocks.All:
							case OnTheFlyActingTeethBlocks.Posterior:
								tpInfo.ActingState_DeformationWithMinThickness = OnTheFlyActingState.TryInitForActing;
								break;
						}
					}
				}
				GC.KeepAlive(this);
			}
		}
		// For Supporting Chainmode - to keep internal structures within update...
		public void ForChainMode_CheckAndUpdateInternalData()
		{
			// This comes only for chainmode
			if (m_ReactingTPs != null)
			{
				// Acts only when both lists exist and have equal counts, because tooth parts are
				// looked up by the info's position.
				if (m_ReactingTPsInfo != null && m_ReactingTPs.Count == m_ReactingTPsInfo.Count)
				{
					// Update unlogged changes
					foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
					{
						if (m_ReactingTPsInfo.Contains(tpInfo))
						{
							// Maps the info to its tooth part by index. This relies on InitHelper
							// having built both lists in the same order.
							ToothPart tp = m_ReactingTPs[m_ReactingTPsInfo.IndexOf(tpInfo)];
							// A missing value reads as 0, meaning unchanged. Any nonzero value
							// marks a change made outside this helper.
							if (tp.GetMeshData_Int("OnTheFly_ChainMode_ModifiedToothPartData").GetValueOrDefault() != 0)
							{
								// Mark as to be updated
								tpInfo.RequireDeformationUpdate = true;

								// mark as backup invalid - and update on which base 
								tpInfo.ReferencesValidAfterUndoRedo = false;
								// The references are marked invalid first, and then rebuilt from
								// the part's current data.
								tpInfo.UpdateReferenceToBeValidAfterUndoRedo();

								// Reset mark afterwards...
								int? dummy = (int)0;
								// The mark is cleared, so the next check does not process the same
								// change again.
								tp.SetMeshData_Int("OnTheFly_ChainMode_ModifiedToothPartData", dummy);
							}
						}
					}

					GC.KeepAlive(this);
					return;
				}
			}
			GC.KeepAlive(this);
		}
		/// <summary>
		/// The check runs first, so infos changed in chain mode are already flagged for update when
		/// all deformations are updated.
		/// </summary>
		public void ForChainMode_UpdateDeformation()
		{
			// This comes only for chainmode
			ForChainMode_CheckAndUpdateInternalData();
	
			// Update deformation
			UpdateDeformation_AllTPs(true);
		}
		/// <summary>
		/// Nothing is stored while the mouse view is active and freeforming is running, which keeps
		/// backups from being written in the middle of an interaction.
		/// </summary>
		public void OnTheFly_Abrasion_StoreData_And_Synchronize_Backups()
		{
			// do not do during drag / drop move / rotation
			if (m_Scene.IsMouseViewIsActivated)
				if (m_Scene.IsFreeformingGoingOnRightNow(false))
				{
					GC.KeepAlive(this);
					return;
				}

			if (m_ReactingTPs != null)
			{
				// Collects reacting parts without a backup (ID below 0). It also adds parts from
				// BackupSyncAdditionalParts whose ID is -1 and that are not listed yet, so each
				// part appears once in the single store call below.
				List<ToothPart> tpsWithoutValidBackup = new List<ToothPart>();
				// Find local list and store those requiring a valid backup...
				foreach (ToothPart tp in m_ReactingTPs)
					if (tp.Backup_FindBackupID() < 0)
						tpsWithoutValidBackup.Add(tp);

				// Find alternative global list for that - and also store for those if required...
				if (BackupSyncAdditionalParts != null && BackupSyncAdditionalParts.Count > 0)
					foreach (ToothPart tp in BackupSyncAdditionalParts)
						if (!tpsWithoutValidBackup.Contains(tp) && tp.Backup_FindBackupID() == -1)
							tpsWithoutValidBackup.Add(tp);


				// Init the backup for them - also synchronizing like NoGo areas...
				ToothPart.Backup_StoreData_And_Synchronize_With_New_Backup_For_All_If_Required(tpsWithoutValidBackup);
				GC.KeepAlive(this);
			}
		}
        #endregion
    }
}
