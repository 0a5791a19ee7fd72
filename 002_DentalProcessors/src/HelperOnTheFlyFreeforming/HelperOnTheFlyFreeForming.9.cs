/*
 * Keeps a list of reacting tooth parts and a parallel list of per-part info objects, and drives
 * their on-the-fly deformation, abrasion, scaling previews and antagonist lookup from scene events
 * and from outside calls. InitHelper reads the module flags set by
 * SetInitStatesAccordingToApplicationSettings or the module properties. It then builds both lists,
 * averages the teeth's scan offsets and, for the antagonist module, finds static antagonists and
 * fills each info's antagonist list. Dynamic antagonists come from separate Init and Reinit calls
 * and can be rebuilt without touching the parts. Mouse-up, key and mouse-move events, hooked in
 * the constructor and SetScene, drive the scaling preview, the feature-deformation state and the
 * deformation of the part under the cursor. Deformation and abrasion updates rewrite per-part
 * usage flags in mesh data, and Dispose unhooks the events and disposes the infos, antagonist
 * objects and scaling helper.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using DentalBaseDotNet;
using DentalData;
using DentalConfig;
using DentalBase;
using DentalHelperLib;
using DentalNesting;

namespace HelperOnTheFlyFreeforming
{
	///////////////////////////////////////////////////////////////
	public partial class HelperOnTheFlyFreeforming : IDisposable
	{
		#region Class variables
		/// <summary>
		/// List exposed through BackupSyncAdditionalParts; it starts as null and is assigned only
		/// through that property.
		/// </summary>
		List<ToothPart> m_BackupSyncAdditionalParts = null;

		/// <summary>
		/// Static, so all instances share it. The constructor sets it to the same key string that
		/// UsageMetaData_CheckIfSomeFunctionalityWasApplied writes into each reacting part's mesh
		/// data.
		/// </summary>
		public static string SomeInstantMorphingFunctionalityWasApplied; // OnTheFly_Done_SomeFunctionality
		#endregion // End Class variables

		#region OnTheFly Freeform shared data
		[NonSerialized]
		Scene		m_Scene = null;
		/// <summary>
		/// Native viewer pointer taken from Scene.getViewerNative in the constructor and in
		/// SetScene. A null scene leaves whatever value it already had.
		/// </summary>
		unsafe DentalBase.Viewer* m_ControlViewerNative = null;

		/// <summary>
		/// m_ReactingTPs and m_ReactingTPsInfo are parallel lists: the info for m_ReactingTPs[i]
		/// sits at m_ReactingTPsInfo[i]. FindReactingTPInfo and the abrasion methods map a part to
		/// its info by IndexOf and check that the counts are equal, so entries must be added to and
		/// removed from both lists together.
		/// </summary>
		List<ToothPart>     m_ReactingTPs = null;
		List<TPInfoForOnTheFlyFreeforming> m_ReactingTPsInfo = null;

		/// <summary>
		/// The part being freeformed and its info. Handlers touch the info only while the part is
		/// non-null, and mouse-up sets the part back to null but leaves the info field as it was.
		/// </summary>
		[NonSerialized]
		ToothPart   m_CurrentlyFreeformingTP = null;

		// Some performance specific variables
		[NonSerialized]
		TPInfoForOnTheFlyFreeforming m_CurrentlyFreeformingTPInfo = null;    // currrently freeforming ToothPart info
		#endregion // End OnTheFly Freeform shared data

		#region OnTheFly Modules
		// common
		bool  m_OnTheFlyHelperToolsTabSelected = false; // this is globl info, which tells if any tool of this console is actually used...

		// Abrasion Module
		bool m_OnTheFlyModuleActive_Abrasion = false;
		/// <summary>
		/// Tooth group the abrasion module acts on. SetInitStatesAccordingToApplicationSettings
		/// derives it from the anterior and posterior abrasion settings.
		/// </summary>
		OnTheFlyActingTeethBlocks m_OnTheFlyActingTeethBlocks_Abrasion = OnTheFlyActingTeethBlocks.None;

		// SpecialScaling Module
		bool				 m_OnTheFlyModuleActive_SpecialScaling = false;
		/// <summary>
		/// Created in InitHelper only when special scaling is active, so every handler checks it
		/// for null before use.
		/// </summary>
		[NonSerialized]
		HelperOnTheFlyScaling m_OnTheFlyScalingHelper = null;

		// Feature Freeform Module
		bool m_OnTheFlyModuleActive_FeatureDeformation = false;
		/// <summary>
		/// While true and the module is active, key-down is used for switching the
		/// feature-deformation mode, and the mouse-move scaling preview is skipped.
		/// </summary>
		bool m_OnTheFly_FeatureDeformation_Actuated = false;
		/// <summary>
		/// Checked on mouse-up to skip the deformation update, then cleared by both mouse-up and
		/// key-up.
		/// </summary>
		bool m_OnTheFly_FeatureDeformation_PerformingNow = false;
		/// <summary>
		/// Set from the Ctrl and Shift state on key-down and reset to SimpleOrCusps on key-up.
		/// </summary>
		OnTheFlyMode_FeatureDeform m_OnTheFly_FeatureDeformation_Mode = OnTheFlyMode_FeatureDeform.SimpleOrCusps;
		OnTheFlyMode_ToothFeatureFreeform m_OnTheFly_ToothFeatureFreeform_Mode = OnTheFlyMode_ToothFeatureFreeform.None;
		/// <summary>
		/// Starts at the small ROI size from the settings; callers change it through
		/// OnTheFly_ToothFeatureFreeform_ROI_Size.
		/// </summary>
		double m_OnTheFly_ToothFeatureFreeform_ROI_Size = Config.ApplicationSettings.SingleToothPlacementOnTheFlyFreeformingROI_small;

		// DeformWithAntagonist Module
		bool m_OnTheFlyModuleActive_DeformWithAntagonist = false;
		/// <summary>
		/// Jaw-wide antagonists for the deformation module. The _Static_ pair comes from scan parts
		/// through Init_Static_Antagonists, and the _Dynamic_ pair comes from virtual imprints
		/// through Init_Dynamic_Antagonists and Reinit_Dynamic_Antagonists. Each object is owned
		/// here and disposed before it is replaced.
		/// </summary>
		OnTheFlyAntagonistInfo m_OnTheFlyAntagonist_Static_UJ  = null;
		OnTheFlyAntagonistInfo m_OnTheFlyAntagonist_Static_LJ  = null;
		OnTheFlyAntagonistInfo m_OnTheFlyAntagonist_Dynamic_UJ = null;
		OnTheFlyAntagonistInfo m_OnTheFlyAntagonist_Dynamic_LJ = null;
		/// <summary>
		/// Average of the teeth's ScanOffset construction parameter, or the
		/// IATM_UseThisOffsetAsDistanceToAntagonist setting when that is a number. The static value
		/// is passed to Init_Static_Antagonists from InitHelper, and the dynamic value is the
		/// offset for the dynamic antagonists.
		/// </summary>
		double m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Static = 0.0;
		double m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Dynamic = 0.0;

		// DeformWithMinThickness Module
		bool m_OnTheFlyModuleActive_DeformWithMinThickness           = false;
		/// <summary>
		/// Tooth group the min-thickness reaction acts on, derived like the abrasion block from the
		/// anterior and posterior settings.
		/// </summary>
		OnTheFlyActingTeethBlocks m_OnTheFlyActingTeethBlocks_DeformWithMinThickness = OnTheFlyActingTeethBlocks.None;

		// AbrasionFacets Feature
		bool m_OnTheFly_AbrasionFacets_InitAdditionalData = false;
		/// <summary>
		/// Offsets for the abrasion-facet reference antagonists below. Those references are built
		/// only while m_OnTheFly_AbrasionFacets_InitAdditionalData is true.
		/// </summary>
		double m_OnTheFly_AbrasionFacets_ReferenceOffset_Static = 0.0;
		double m_OnTheFly_AbrasionFacets_ReferenceOffset_Dynamic = 0.0;
		/// <summary>
		/// Reference antagonists kept apart from the deformation ones so they can be offset and
		/// shown on their own. Their offset objects are renamed and coloured blue for static and
		/// green for dynamic.
		/// </summary>
		OnTheFlyAntagonistInfo m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static  = null;
		OnTheFlyAntagonistInfo m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static  = null;
		OnTheFlyAntagonistInfo m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic = null;
		OnTheFlyAntagonistInfo m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic = null;
		#endregion // End OnTheFly Modules

		#region Constructor / destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="scene"></param>
		public unsafe HelperOnTheFlyFreeforming(Scene scene)
		{
			// Every field is reset explicitly, with the same values the initialisers already give.
			// With a null scene no events are hooked and the native pointer stays null, so nothing
			// reacts to viewer input until SetScene supplies a scene.
			m_Scene = scene;
			if (scene != null)
				m_ControlViewerNative = (DentalBase.Viewer*)scene.getViewerNative();

			// Default 1 set all on TPInfo data
			m_ReactingTPs = null;
			m_ReactingTPsInfo = null;

			m_CurrentlyFreeformingTP = null;
			m_CurrentlyFreeformingTPInfo = null;

			// OnTheFly specific data
			m_OnTheFlyHelperToolsTabSelected = false;

			// Abrasion Module
			m_OnTheFlyModuleActive_Abrasion = false;
			m_OnTheFlyActingTeethBlocks_Abrasion = OnTheFlyActingTeethBlocks.None;

			// SpecialScaling Module
			m_OnTheFlyModuleActive_SpecialScaling = false;
			m_OnTheFlyScalingHelper = null;

			// Feature Freeform Module
			m_OnTheFlyModuleActive_FeatureDeformation = false;
			m_OnTheFly_FeatureDeformation_Actuated = false;
			m_OnTheFly_FeatureDeformation_PerformingNow = false;
			m_OnTheFly_FeatureDeformation_Mode = OnTheFlyMode_FeatureDeform.SimpleOrCusps;
			m_OnTheFly_ToothFeatureFreeform_Mode = OnTheFlyMode_ToothFeatureFreeform.None;
			m_OnTheFly_ToothFeatureFreeform_ROI_Size = Config.ApplicationSettings.SingleToothPlacementOnTheFlyFreeformingROI_small;

			// DeformWithAntagonist Module
			m_OnTheFlyModuleActive_DeformWithAntagonist = false;
			m_OnTheFlyAntagonist_Static_UJ  = null;
			m_OnTheFlyAntagonist_Static_LJ  = null;
			m_OnTheFlyAntagonist_Dynamic_UJ = null;
			m_OnTheFlyAntagonist_Dynamic_LJ = null;
			m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Static = 0.0;
			m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Dynamic = 0.0;

			// DeformWithMinThickness Module
			m_OnTheFlyModuleActive_DeformWithMinThickness = false;
			m_OnTheFlyActingTeethBlocks_DeformWithMinThickness = OnTheFlyActingTeethBlocks.None;

			// AbrasionFacets Feature
			m_OnTheFly_AbrasionFacets_InitAdditionalData     = false;
			m_OnTheFly_AbrasionFacets_ReferenceOffset_Static = 0.0;
			m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static  = null;
			m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static  = null;
			m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic = null;
			m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic = null;

			// Register OnViewerMouseUp event in order to Update ToothDeformation when
			// this event comes...
			if (m_Scene != null)
			{
				// Each handler is removed before it is added, so hooking the same scene again
				// leaves exactly one subscription per event. Removing a delegate that is not
				// subscribed does nothing.
				m_Scene.MouseUp -= new MouseEventHandler(_OnViewerMouseUp);
				m_Scene.MouseUp += new MouseEventHandler(_OnViewerMouseUp);

				m_Scene.OnMouseMoveOverObject -= new OnMouseMoveOverObjectEvent(_OnViewerMouseMoveOverObject);
				m_Scene.OnMouseMoveOverObject += new OnMouseMoveOverObjectEvent(_OnViewerMouseMoveOverObject);

				m_Scene.OnViewerKeyDown -= new KeyEventHandler(_OnViewerKeyDown);
				m_Scene.OnViewerKeyDown += new KeyEventHandler(_OnViewerKeyDown);

				m_Scene.OnViewerKeyUp -= new KeyEventHandler(_OnViewerKeyUp);
				m_Scene.OnViewerKeyUp += new KeyEventHandler(_OnViewerKeyUp);
			}

			// Do not delete -> support for some fake helper dll
			SomeInstantMorphingFunctionalityWasApplied = "OnTheFly_Done_SomeFunctionality";

			// KeepAlive this, to avoid being deleted already!
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Destructor
		/// </summary>
		void _Dispose() 
		{
			// Unregister OnViewerMouseUp event in order to Update ToothDeformation when
			// this event comes...
			if (m_Scene != null)
			{
				// Removes the four subscriptions made in the constructor and SetScene. Without
				// this the scene would keep referencing this object and keep calling its handlers
				// after disposal.
				m_Scene.MouseUp -= new MouseEventHandler(_OnViewerMouseUp);
				m_Scene.OnViewerKeyDown -= new KeyEventHandler(_OnViewerKeyDown);
				m_Scene.OnViewerKeyUp -= new KeyEventHandler(_OnViewerKeyUp);
				m_Scene.OnMouseMoveOverObject -= new OnMouseMoveOverObjectEvent(_OnViewerMouseMoveOverObject);
			}

			// OnTheFly members removal
			if (m_ReactingTPsInfo != null)
			{
				// Each non-null info is disposed before the list is dropped. The parts in
				// m_ReactingTPs are only referenced here and are not disposed.
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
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

			// AbrasionFacets Feature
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

			// SpecialScalModule
			if (m_OnTheFlyScalingHelper != null)
			{
				m_OnTheFlyScalingHelper.Dispose();
				m_OnTheFlyScalingHelper = null;
			}

			// Restores the scaling visualisation that OnTheFlyHelperToolsTabSelected(true) hides
			// while special scaling is active.
			if (m_Scene != null && !m_Scene.ShowFreeformScalingVisualization)
				m_Scene.ShowFreeformScalingVisualization = true;
		}
		/// <summary>
		/// Body is empty, so Dispose(false) releases nothing.
		/// </summary>
		void _DisposeAll() {}
		#endregion // End Constructor / destructor

		public List<ToothPart> BackupSyncAdditionalParts
		{
			get { return m_BackupSyncAdditionalParts;    }
			set { m_BackupSyncAdditionalParts = value;   }
		}

		public static ToothPartTypeCollection GetAllowedAntagonistPartTypes()
		{
			// Takes all scan-data part types of a jaw and removes PDM_Tooth, Gingiva and
			// Attachment. In implant planning mode ImplantDeviceClassObject is added. The result
			// is the type filter passed to Jaw.AllPartsOfType whenever antagonist parts are
			// searched.
			ToothPartTypeCollection allPartTypes     = ToothPartTypeCollection.ScanDataOfJaw;
			ToothPartTypeCollection invalidPartTypes = new ToothPartTypeCollection(ToothPartType.PDM_Tooth, ToothPartType.Gingiva, ToothPartType.Attachment);
			ToothPartTypeCollection allowedPartTypes = new ToothPartTypeCollection(allPartTypes.Minus(invalidPartTypes));

			if (Config.ApplicationSettings.ImplantPlanningMode)
			{
				allowedPartTypes.Add(ToothPartType.ImplantDeviceClassObject);
			}
			return allowedPartTypes;
		}

		public static ToothPartTypeCollection GetAllowedInputPartTypes()
		{
			// Crown and ImplantDevice are always allowed, and ProstheticTooth only when the
			// placement setting allows it.
			var allowedPartTypes = new ToothPartTypeCollection(ToothPartType.Crown, ToothPartType.ImplantDevice);
			if (Config.ApplicationSettings.CorrectPlacementProcessorAllowForProstheticTooth)
			{
				allowedPartTypes.Add(ToothPartType.ProstheticTooth);
			}
			return allowedPartTypes;
		}

		public void SetInitStatesAccordingToApplicationSettings()
		{
			// Copies the module switches from the settings. Abrasion and min-thickness each turn
			// two booleans into one block value: both set gives All, only posterior gives
			// Posterior, only anterior gives Anterior, and neither leaves None. Each module flag
			// is the OR of its two booleans.
			m_OnTheFlyModuleActive_SpecialScaling = Config.ApplicationSettings.OnTheFlySpecialScalingActive;
			m_OnTheFlyModuleActive_FeatureDeformation = Config.ApplicationSettings.OnTheFlyToothFeaturesDeformationActive;

			m_OnTheFlyModuleActive_Abrasion = Config.ApplicationSettings.OnTheFlyAnteriorToothAbrasionActive || Config.ApplicationSettings.OnTheFlyPosteriorToothAbrasionActive;
			m_OnTheFlyActingTeethBlocks_Abrasion = OnTheFlyActingTeethBlocks.None;
			if (Config.ApplicationSettings.OnTheFlyAnteriorToothAbrasionActive && Config.ApplicationSettings.OnTheFlyPosteriorToothAbrasionActive)
				m_OnTheFlyActingTeethBlocks_Abrasion = OnTheFlyActingTeethBlocks.All;
			else if (!Config.ApplicationSettings.OnTheFlyAnteriorToothAbrasionActive && Config.ApplicationSettings.OnTheFlyPosteriorToothAbrasionActive)
				m_OnTheFlyActingTeethBlocks_Abrasion = OnTheFlyActingTeethBlocks.Posterior;
			else if (Config.ApplicationSettings.OnTheFlyAnteriorToothAbrasionActive && !Config.ApplicationSettings.OnTheFlyPosteriorToothAbrasionActive)
				m_OnTheFlyActingTeethBlocks_Abrasion = OnTheFlyActingTeethBlocks.Anterior;

			// On when either deformation with antagonist or cutting with antagonist is enabled.
			m_OnTheFlyModuleActive_DeformWithAntagonist = Config.ApplicationSettings.OnTheFlyDeformationWithAntagonistActive || Config.ApplicationSettings.OnTheFlyCuttingWithAntagonistActive;

			m_OnTheFlyModuleActive_DeformWithMinThickness = Config.ApplicationSettings.OnTheFlyAnteriorReactionWithMinThicknessActive || Config.ApplicationSettings.OnTheFlyPosteriorReactionWithMinThicknessActive;
			m_OnTheFlyActingTeethBlocks_DeformWithMinThickness = OnTheFlyActingTeethBlocks.None;
			if (Config.ApplicationSettings.OnTheFlyAnteriorReactionWithMinThicknessActive && Config.ApplicationSettings.OnTheFlyPosteriorReactionWithMinThicknessActive)
				m_OnTheFlyActingTeethBlocks_DeformWithMinThickness = OnTheFlyActingTeethBlocks.All;
			else if (!Config.ApplicationSettings.OnTheFlyAnteriorReactionWithMinThicknessActive && Config.ApplicationSettings.OnTheFlyPosteriorReactionWithMinThicknessActive)
				m_OnTheFlyActingTeethBlocks_DeformWithMinThickness = OnTheFlyActingTeethBlocks.Posterior;
			else if (Config.ApplicationSettings.OnTheFlyAnteriorReactionWithMinThicknessActive && !Config.ApplicationSettings.OnTheFlyPosteriorReactionWithMinThicknessActive)
				m_OnTheFlyActingTeethBlocks_DeformWithMinThickness = OnTheFlyActingTeethBlocks.Anterior;

			// Do not Init AbrasionFacets at this stage, because its required another step - Antagonists are described outside independently...
		}

		/// <summary>
		/// Rebuilds the helper from scratch. It drops the old part list and disposes the old infos.
		/// Then, given a scene and non-empty input, it copies the parts, creates one info per
		/// non-null part, averages the offsets, initialises each info's modules and, if the
		/// antagonist module is on, sets up the static antagonists and every info's antagonist
		/// lists. Returns false for a null scene, empty input or any failed step, and later steps
		/// still run after a failure.
		/// </summary>
		public bool InitHelper(List<ToothPart> applicableToothParts)
		{
			// First Deinit the OnTheFly helper (to avoid any troubles...)
			if (m_ReactingTPs != null)
				m_ReactingTPs = null;

			// Cleanup first
			if (m_ReactingTPsInfo != null)
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
				{
					// The old infos are disposed even when the call then returns false for a
					// missing scene or empty input.
					if (tpInfo != null)
						tpInfo.Dispose();
					m_ReactingTPsInfo = null;
				}

			if (m_Scene == null)
			    return false;

			if (applicableToothParts != null && applicableToothParts.Count > 0)
			{
				if (m_OnTheFlyScalingHelper != null)
				{
					m_OnTheFlyScalingHelper.Dispose();
					m_OnTheFlyScalingHelper = null;
				}
				// The scaling helper is replaced on each init that has input, and it is created
				// only when special scaling is active.
				if (m_OnTheFlyModuleActive_SpecialScaling)
					m_OnTheFlyScalingHelper = new HelperOnTheFlyScaling(m_Scene);

				// The parts are copied into a new list, so later changes to the caller's list do
				// not reach this helper. A null entry keeps its slot here but gets no info. The
				// two lists then differ in count, and every count-checked lookup fails.
				m_ReactingTPs = new List<ToothPart>();
				m_ReactingTPs.AddRange(applicableToothParts);

				double stAverageConstructionParam = 0.0;
				int    stAverageConstructionParamC = 0;
				double dyAverageConstructionParam = 0.0;
				int    dyAverageConstructionParamC = 0;
				m_ReactingTPsInfo = new List<TPInfoForOnTheFlyFreeforming>();
				foreach (ToothPart tp in m_ReactingTPs)
				{
					if (tp != null)
					{
						// Module states are copied onto the info from the helper's flags before
						// its defaults are initialised.
						TPInfoForOnTheFlyFreeforming tpInfo = new TPInfoForOnTheFlyFreeforming(tp);
						SetInitStatesForTPI(tpInfo);
						tpInfo.InitTPI_Defaults();
						m_ReactingTPsInfo.Add(tpInfo);

						if (tp.Tooth != null)
						{
							// When the override setting is NaN, each tooth with a numeric
							// ScanOffset adds to both sums; offsets 0.05 and 0.07, for example,
							// average to 0.06. With a numeric override such as 0.1, each tooth
							// overwrites the sums with 0.1 and count 1, so both averages become
							// 0.1. The static and dynamic sums read the same ScanOffset parameter.
							if (Double.IsNaN(Config.ApplicationSettings.IATM_UseThisOffsetAsDistanceToAntagonist))
							{
								if (!Double.IsNaN(tp.Tooth.GetConstructionParam(ConstructionParam.ScanOffset, false)))
								{
									stAverageConstructionParam += tp.Tooth.GetConstructionParam(ConstructionParam.ScanOffset, false);
									stAverageConstructionParamC += 1;
								}
								if (!Double.IsNaN(tp.Tooth.GetConstructionParam(ConstructionParam.ScanOffset, false)))
								{
									dyAverageConstructionParam += tp.Tooth.GetConstructionParam(ConstructionParam.ScanOffset, false);
									dyAverageConstructionParamC += 1;
								}
							}
							else
							{
								stAverageConstructionParam = Config.ApplicationSettings.IATM_UseThisOffsetAsDistanceToAntagonist;
								dyAverageConstructionParam = Config.ApplicationSettings.IATM_UseThisOffsetAsDistanceToAntagonist;
								stAverageConstructionParamC = 1;
								dyAverageConstructionParamC = 1;
							}
						}
					}
				}
				// When no tooth was counted, the previous averages are kept rather than reset to
				// zero.
				if (stAverageConstructionParamC != 0)
					m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Static = stAverageConstructionParam / stAverageConstructionParamC;
				if (dyAverageConstructionParamC != 0)
					m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Dynamic = dyAverageConstructionParam / dyAverageConstructionParamC;

				// Init module things
				bool retval = true;
				// The setting selects IProcessor.RunFunctionOnObjects with the static null-safe
				// wrapper, whose results are searched for false. Otherwise the infos are
				// initialised one at a time, and a failure does not stop the loop. In both cases
				// any failing info makes the result false.
				if (Config.ApplicationSettings.IATM_RunInitReinitInParallel)
				{
					Func<TPInfoForOnTheFlyFreeforming, bool> iMFunc = InitTPI_Modules;
					if (IProcessor.RunFunctionOnObjects(m_ReactingTPsInfo, iMFunc).Contains(false))
						retval = false;
				}
				else
				{
					foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
						if (!tpInfo.InitTPI_Modules())
							retval = false;
				}

				// The static antagonists are built first because TPIs_UpdateAllPossibleAntagonists
				// copies them into each info's antagonist list.
				if (m_OnTheFlyModuleActive_DeformWithAntagonist)
				{
					if (!Init_Static_Antagonists(m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Static))
						retval = false;
					if (!TPIs_UpdateAllPossibleAntagonists())
						retval = false;
				}
				return retval;
			}
			else
			{
				GC.KeepAlive(this);
				return false;
			}
		}
		/// <summary>
		/// Needs InitHelper's info list. Disposes the previous static pair before
		/// FindAndInitAntagonistData_Static fills it again, so a side with no reacting teeth or no
		/// allowed part stays null. When that feature is flagged, the abrasion-facet static
		/// references are rebuilt too, with their own offset instead of scanOffset.
		/// </summary>
		public bool Init_Static_Antagonists(double scanOffset)
		{
			// Simple test, whether all required input information of this module is present
			if (m_ReactingTPsInfo == null)
				return false;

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

			bool retval = FindAndInitAntagonistData_Static(ref m_OnTheFlyAntagonist_Static_UJ, ref m_OnTheFlyAntagonist_Static_LJ, scanOffset);
			if (m_OnTheFly_AbrasionFacets_InitAdditionalData)
				if (!AbrasionFacets_Init_Static_Antagonists(m_OnTheFly_AbrasionFacets_ReferenceOffset_Static))
					retval = false;

			return retval;
		}
		public bool Init_Dynamic_Antagonists()
		{
			// The dynamic pair is always discarded first. When virtual imprints are not allowed as
			// antagonists, the call returns false and leaves the pair null. Otherwise two fresh
			// infos go to the parameterless Reinit_Dynamic_Antagonists for initialisation.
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

			if (!Config.ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsIfPresent)
			{
				GC.KeepAlive(this);
				return false;
			}

			m_OnTheFlyAntagonist_Dynamic_UJ = new OnTheFlyAntagonistInfo();
			m_OnTheFlyAntagonist_Dynamic_LJ = new OnTheFlyAntagonistInfo();
			return Reinit_Dynamic_Antagonists();

		}
		public bool Reinit_Dynamic_Antagonists(OnTheFlyMode_DynamicAntagonistType dat, bool cutByBB, bool addToViewer, bool visibleInViewer)
		{
			// Disposes and recreates the dynamic pair, fills it from the imprint type dat, and
			// validates the result by type. When that feature is flagged it also rebuilds the
			// abrasion-facet dynamic references, then refreshes every info's antagonist lists.
			bool retval = true;

			// release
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

			if (!Config.ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsIfPresent)
			{
				GC.KeepAlive(this);
				return false;
			}

			// Re-init it
			m_OnTheFlyAntagonist_Dynamic_UJ = new OnTheFlyAntagonistInfo();
			m_OnTheFlyAntagonist_Dynamic_LJ = new OnTheFlyAntagonistInfo();
			FindAndInitAntagonistData_Dynamic(dat, ref m_OnTheFlyAntagonist_Dynamic_UJ, ref m_OnTheFlyAntagonist_Dynamic_LJ, cutByBB, addToViewer, visibleInViewer, m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Dynamic);
			// JawMovementPathData needs both sides, so if either is missing the other is disposed
			// too and the call fails. ArticulatorMovementPathData fails only when both are
			// missing, so a single remaining side is kept. Other types are not checked. A side
			// whose jaw has no reacting teeth or no allowed part keeps its fresh, uninitialised
			// info and counts as present here.
			if (dat == OnTheFlyMode_DynamicAntagonistType.JawMovementPathData)
			{
				if (m_OnTheFlyAntagonist_Dynamic_UJ == null || m_OnTheFlyAntagonist_Dynamic_LJ == null)
				{
					// Remove everything...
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

					retval = false;
				}
			}
			else if (dat == OnTheFlyMode_DynamicAntagonistType.ArticulatorMovementPathData)
			{
				if (m_OnTheFlyAntagonist_Dynamic_UJ == null && m_OnTheFlyAntagonist_Dynamic_LJ == null)
				{
					retval = false;
				}
			}

			// initial init also required additional init for others
			if (m_OnTheFly_AbrasionFacets_InitAdditionalData)
			{
				// The abrasion-facet references use the same imprint type but their own offset.
				// Their visibility follows the ShowReference setting instead of visibleInViewer.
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

				m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic = new OnTheFlyAntagonistInfo();
				m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic = new OnTheFlyAntagonistInfo();
				FindAndInitAntagonistData_Dynamic(dat, 
												  ref m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic, 
												  ref m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic,
												  cutByBB, 
												  addToViewer, 
												  Config.ApplicationSettings.SingleToothPlacementOnTheFlyHelperAbrasionFacets_ShowReference,
												  m_OnTheFly_AbrasionFacets_ReferenceOffset_Dynamic);
				if (m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic != null)
				{
					if (m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic.RefAntagonistOffsetObject != null)
					{
						// Renamed and coloured green so the dynamic reference can be told apart
						// from the blue static one in the viewer.
						m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic.RefAntagonistOffsetObject.NameShort = "Abrasion Facets: Dynamic Cut offset";
						m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic.RefAntagonistOffsetObject.RenderMaterial = RenderMaterial.GetDefaultRenderMaterial(System.Drawing.Color.Green);
					}
				}
				if (m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic != null)
				{
					if (m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic.RefAntagonistOffsetObject != null)
					{
						m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic.RefAntagonistOffsetObject.NameShort = "Abrasion Facets: Dynamic Cut offset";
						m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic.RefAntagonistOffsetObject.RenderMaterial = RenderMaterial.GetDefaultRenderMaterial(System.Drawing.Color.Green);
					}
				}
			}

			// Each info's antagonist lists are rebuilt so they point at the new objects; this step
			// fails only when there is no info list.
			if (!TPIs_UpdateAllPossibleAntagonists())
				retval = false;
			return retval;
		}
		public bool Reinit_Dynamic_Antagonists()
		{
			// Keeps the existing dynamic infos when both exist and reinitialises them in place,
			// and otherwise replaces a half pair with two fresh infos. After the three-argument
			// FindAndInitAntagonistData_Dynamic both sides must remain, or both are dropped and
			// false is returned. This overload neither refreshes the infos' antagonist lists nor
			// touches the abrasion-facet references.
			bool retval = true;

			// release
			if (!Config.ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsIfPresent)
			{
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

				return false;
			}

			if (!(m_OnTheFlyAntagonist_Dynamic_UJ != null && m_OnTheFlyAntagonist_Dynamic_LJ != null))
			{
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
				m_OnTheFlyAntagonist_Dynamic_UJ = new OnTheFlyAntagonistInfo();
				m_OnTheFlyAntagonist_Dynamic_LJ = new OnTheFlyAntagonistInfo();
			}

			// Re-init it
			FindAndInitAntagonistData_Dynamic(ref m_OnTheFlyAntagonist_Dynamic_UJ, ref m_OnTheFlyAntagonist_Dynamic_LJ,
				m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Dynamic);

			if (!(m_OnTheFlyAntagonist_Dynamic_UJ != null && m_OnTheFlyAntagonist_Dynamic_LJ != null))
			{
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
				retval = false;
			}
			return retval;
		}
		public bool TPIs_UpdateAllPossibleAntagonists()
		{
			// Simple test, whether all required input information of this module is present
			if (m_ReactingTPsInfo == null)
				return false;

			// For each info, the deformation antagonist list is built from the static jaw-wide
			// pair, because the dynamic flag is false. The abrasion-facet lists come from the
			// matching reference objects. The call returns false only when there is no info list.
			foreach (TPInfoForOnTheFlyFreeforming tpInfo_outer in m_ReactingTPsInfo)
			{
				ToothPart tp = tpInfo_outer.ForToothPart;
				tpInfo_outer.AllPossibleAntagonistsInfo             = GetAntagonistToothPartsInfoFor(tp, false, m_ReactingTPsInfo, m_OnTheFlyAntagonist_Static_UJ, m_OnTheFlyAntagonist_Static_LJ, m_OnTheFlyAntagonist_Dynamic_UJ, m_OnTheFlyAntagonist_Dynamic_LJ);
				tpInfo_outer.AbrasionFacetsReferenceAntagonistsInfo_Static  = AbrasionFacets_GetAntagonistsInfo_Static(tp, m_ReactingTPsInfo);
				tpInfo_outer.AbrasionFacetsReferenceAntagonistsInfo_Dynamic = AbrasionFacets_GetAntagonistsInfo_Dynamic(tp, m_ReactingTPsInfo);
			}
			GC.KeepAlive(this);

			return true;
		}

		// Partial copy / load
		public bool ReinitHelper_TPIs(bool forChangedMeshesOnly)
		{
			// Test on base list and size
			if (m_ReactingTPs == null)
				return false;

			// Reinitialises the module data of the existing infos without creating or removing
			// any. It needs both lists with equal counts and uses the same IProcessor-or-loop
			// choice as InitHelper.
			if (m_ReactingTPsInfo != null && m_ReactingTPsInfo.Count == m_ReactingTPs.Count)
			{
				// Run init part again
				bool retval = true;
				if (Config.ApplicationSettings.IATM_RunInitReinitInParallel)
				{
					Func<TPInfoForOnTheFlyFreeforming, bool> iMFunc = ReinitTPI_Modules;
					if (IProcessor.RunFunctionOnObjects(m_ReactingTPsInfo, iMFunc).Contains(false))
						retval = false;
				}
				else
				{
					foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
						if (!tpInfo.ReinitTPI_Modules())
							retval = false;
				}
				GC.KeepAlive(this);
				return retval;
			}
			GC.KeepAlive(this);
			return false;
		}
		public bool AnyTeethWithActive_SpecialScaling()
		{
			// An ActingState above ShouldNotBeActingAtAll counts as active, and the first active
			// info ends the search.
			if (m_ReactingTPsInfo != null && m_ReactingTPsInfo.Count > 0)
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
					if (tpInfo.ActingState_SpecialScaling > OnTheFlyActingState.ShouldNotBeActingAtAll)
						return true;
			GC.KeepAlive(this);
      		return false;
		}
		public bool AnyTeethWithActive_FeatureDeformation()
		{
			if (m_ReactingTPsInfo != null && m_ReactingTPsInfo.Count > 0)
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
					if (tpInfo.ActingState_FeatureDeform > OnTheFlyActingState.ShouldNotBeActingAtAll)
						return true;
			GC.KeepAlive(this);
      		return false;
		}
		public bool AnyTeethWithActive_Abrasion(bool anteriorOnly)
		{
			// With anteriorOnly true only front teeth count, and with false only non-front teeth
			// count, so neither value checks both groups at once.
			if (m_ReactingTPsInfo != null && m_ReactingTPsInfo.Count > 0)
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
				{
					if (tpInfo.ActingState_Abrasion > OnTheFlyActingState.ShouldNotBeActingAtAll)
					{
						if (anteriorOnly)
						{
							if (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tpInfo.ForToothPart))
								return true;
						}
						else
						{
							if (!TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tpInfo.ForToothPart))
								return true;
						}
					}
				}
			GC.KeepAlive(this);
      		return false;
		}
		public bool AnyTeethWithActive_DeformWithAntagonist(JawType jawType)
		{
			// The info's tooth IsUpper or IsLower must match jawType. JawType values other than
			// Upper and Lower never match.
			if (m_ReactingTPsInfo != null && m_ReactingTPsInfo.Count > 0)
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
					if (tpInfo.ActingState_DeformationWithAntagonist > OnTheFlyActingState.ShouldNotBeActingAtAll && tpInfo.ForToothPart != null)
					{
						if (jawType == JawType.Upper && tpInfo.ForToothPart.Tooth.IsUpper == true)
						{
							GC.KeepAlive(this);
							return true;
						}
						else if (jawType == JawType.Lower && tpInfo.ForToothPart.Tooth.IsLower == true)
						{
							GC.KeepAlive(this);
							return true;
						}
					}
			GC.KeepAlive(this);
			return false;
		}
		public bool AnyTeethWithActive_DeformWithAntagonist2(JawType jawType)
		{
			if (m_ReactingTPsInfo != null && m_ReactingTPsInfo.Count > 0)
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
					if (tpInfo.ActingState_DeformationWithAntagonist > OnTheFlyActingState.ShouldNotBeActingAtAll && tpInfo.ForToothPart != null)
					{
						// Same test as AnyTeethWithActive_DeformWithAntagonist, but the info must
						// also hold a non-empty AllPossibleAntagonistsInfo list.
						if (jawType == JawType.Upper && tpInfo.ForToothPart.Tooth.IsUpper == true && tpInfo.AllPossibleAntagonistsInfo != null && tpInfo.AllPossibleAntagonistsInfo.Count > 0)
						{
							GC.KeepAlive(this);
							return true;
						}
						else if (jawType == JawType.Lower && tpInfo.ForToothPart.Tooth.IsLower == true && tpInfo.AllPossibleAntagonistsInfo != null && tpInfo.AllPossibleAntagonistsInfo.Count > 0)
						{
							GC.KeepAlive(this);
							return true;
						}
					}
      		GC.KeepAlive(this);
      		return false;
		}
		public bool AnyTeethWithActive_DeformWithMinThickness(JawType jawType)
		{
			if (m_ReactingTPsInfo != null && m_ReactingTPsInfo.Count > 0)
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
					if (tpInfo.ActingState_DeformationWithMinThickness > OnTheFlyActingState.ShouldNotBeActingAtAll && tpInfo.ForToothPart != null)
					{
						if (jawType == JawType.Upper && tpInfo.ForToothPart.Tooth.IsUpper == true)
						{
							GC.KeepAlive(this);
							return true;
						}
						else if (jawType == JawType.Lower && tpInfo.ForToothPart.Tooth.IsLower == true)
						{
							GC.KeepAlive(this);
							return true;
						}
					}
			GC.KeepAlive(this);
			return false;
		}

		public bool Jaw_AnyDynamicAntagonistIn(JawType jawType)
		{
			// Reports only whether the field is non-null, not whether its Init succeeded. Values
			// other than Upper and Lower give false.
			if (jawType == JawType.Lower)
			{
				if (m_OnTheFlyAntagonist_Dynamic_LJ != null)
					return true;
			}
			else if (jawType == JawType.Upper)
			{
				if (m_OnTheFlyAntagonist_Dynamic_UJ != null)
					return true;
			}
			return false;
		}

		public void UpdateDeformation_AllTPs(ref List<TPInfoForOnTheFlyFreeforming> tpis)
		{
			if (tpis != null)
			{
				// Forces an update for each listed info through the per-tooth path, so each info
				// gets its own viewer refresh and, if the setting is on, a self-intersection
				// check.
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in tpis)
				{
					tpInfo.RequireDeformationUpdate = true;
					UpdateToothDeformation(tpInfo);
				}
			}
		}
		public void UpdateDeformation_AllTPs(JawType jawType)
		{
			// Marks the infos of one jaw, then deforms only marked infos through the bool
			// overload. Infos still marked from earlier calls are deformed as well.
			if (m_ReactingTPsInfo != null)
			{
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
				{
					if (tpInfo.ForToothPart != null && tpInfo.ForToothPart.Tooth != null)
						if (jawType == JawType.Upper)
						{
							if (tpInfo.ForToothPart.Tooth.IsUpper == true)
								tpInfo.RequireDeformationUpdate = true;
						}
						else if (jawType == JawType.Lower)
						{
							if (tpInfo.ForToothPart.Tooth.IsLower == true)
								tpInfo.RequireDeformationUpdate = true;
						}
				}
				UpdateDeformation_AllTPs(true);
			}
		}
		public void UpdateDeformation_AllTPs(bool updateOnlyForRequiredTPs)
		{
			// Deforms with an identity relative matrix. Afterwards, each info whose antagonist and
			// min-thickness states are both below TryInitForActing is refreshed again. The others
			// get only the UpdateTPInViewer(false) done inside DeformAllTPs, and only if they were
			// deformed.
			Matrix4 relativeMatrix = Matrix4.Identity;
			DeformAllTPs(relativeMatrix, updateOnlyForRequiredTPs);

			// show them (important for dynamic and other antagonists, where the scene update will not show that!)
			if (m_ReactingTPsInfo != null)
			{
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
				{
					// Workaround to avoid double update of these objects
					if (tpInfo.ActingState_DeformationWithAntagonist < OnTheFlyActingState.TryInitForActing && tpInfo.ActingState_DeformationWithMinThickness < OnTheFlyActingState.TryInitForActing)
						tpInfo.UpdateTPInViewer(true);
				}
				GC.KeepAlive(this);
			}
		}
		public void UpdateDeformation_AllTPs()
		{
			UpdateDeformation_AllTPs(false);
		}
		public void ResetDeformation_AllTPs()
		{
			if (m_ReactingTPsInfo != null)
			{
				// Returns each info to its reference state, without a viewer refresh or a
				// usage-flag update.
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
				{
					tpInfo.ResetToReference();
				}
				GC.KeepAlive(this);
			}
		}
		public void UpdateToothDeformation_OnViewerMouseUp()
		{
			if (m_Scene != null)
			{
				// The hit list is refreshed first. The new behaviour takes the first ToothPart
				// anywhere in the list, while the old one looks only at the first hit and stops on
				// a null entry. Only a part found in m_ReactingTPs is deformed: its flag is forced
				// on, the per-tooth update runs, and the flag is cleared again.
				m_Scene.UpdateObjectsUnderMouseCursor(true, null);

				if (m_Scene.ObjectsUnderCursor != null && m_Scene.ObjectsUnderCursor.Count > 0)
				{
					ToothPart tpUnderCursor = null;

					if (Config.ApplicationSettings.OnTheFlyUseNewObjectsUnderCursorBehaviorToFindReactingToothModel)
					{
						foreach (ObjectPartInfo opInfo in m_Scene.ObjectsUnderCursor)
						{
							tpUnderCursor = opInfo.obj as ToothPart;
							if (tpUnderCursor != null)
								break;
						}
					}
					else
					{
						ObjectPartInfo opInfo = m_Scene.ObjectsUnderCursor[0];
						if (opInfo == null)
						{
							GC.KeepAlive(this);
							return;
						}

						tpUnderCursor = opInfo.obj as ToothPart;
					}

					TPInfoForOnTheFlyFreeforming info = null;
					if (FindReactingTPInfo(tpUnderCursor, ref info))
					{
						if (info == null)
							return;

						info.RequireDeformationUpdate = true;
						UpdateToothDeformation(info);
						info.RequireDeformationUpdate = false;
					}
				}
				GC.KeepAlive(this);
			}
		}
		public void UpdateToothDeformation(TPInfoForOnTheFlyFreeforming reactingTPInfo)
		{
			// Deforms only when an antagonist or min-thickness module is on and the info is
			// flagged. The self-intersection correction runs after the viewer update when the
			// setting asks for it. Usage flags and the final refresh for low-state infos happen
			// whether or not a deformation ran.
			if (reactingTPInfo != null)
			{
				// Do freeform only in case modules are active...
				if (m_OnTheFlyModuleActive_DeformWithAntagonist || m_OnTheFlyModuleActive_DeformWithMinThickness)
				{
					if (reactingTPInfo.RequireDeformationUpdate)
					{
						Matrix4 relativeMatrix = Matrix4.Identity;
						reactingTPInfo.DeformWith(ref relativeMatrix);
						reactingTPInfo.RequireDeformationUpdate = false;
						reactingTPInfo.UpdateTPInViewer(false);

						if (Config.ApplicationSettings.OnTheFlyCheckAndCorrectSelfIntersections)
							reactingTPInfo.CheckAndCorrectSelfIntersections();
					}
				}
				UsageMetaData_CheckIfSomeFunctionalityWasApplied();

				// Workaround to avoid double update of these objects
				if (reactingTPInfo.ActingState_DeformationWithAntagonist < OnTheFlyActingState.TryInitForActing && reactingTPInfo.ActingState_DeformationWithMinThickness < OnTheFlyActingState.TryInitForActing)
					reactingTPInfo.UpdateTPInViewer(true);

				GC.KeepAlive(this);
			}
		}

		public void UpdateDeformWithMinThickness_AllTPs(ref List<TPInfoForOnTheFlyFreeforming> tpis)
		{
			if (tpis != null)
			{
				// Runs the min-thickness deformation directly, without the module check that
				// UpdateToothDeformation makes. RequireDeformationUpdate is left true, so a later
				// UpdateDeformation_AllTPs(true) deforms these infos again.
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in tpis)
				{
					tpInfo.RequireDeformationUpdate = true;

					Matrix4 relativeMatrix = Matrix4.Identity;
					tpInfo.DeformWithMinThickness(ref relativeMatrix);
					tpInfo.UpdateTPInViewer(false);
				}
				GC.KeepAlive(this);
			}
		}

		#region Module Abrasion
		public bool OnTheFlyModuleActive_Abrasion
		{
			get { return m_OnTheFlyModuleActive_Abrasion; }
			set { m_OnTheFlyModuleActive_Abrasion = value; }
		}
		public OnTheFlyActingTeethBlocks OnTheFlyActingTeethBlocks_Abrasion
		{
			get { return m_OnTheFlyActingTeethBlocks_Abrasion; }
			set { m_OnTheFlyActingTeethBlocks_Abrasion = value; }
		}

		public void UpdateAbrasion_AllTeeth(double newRatioDelta, bool frontOrPreMolars, bool updateDeformationToo)
		{
			// Concurrency problem - and list of parts...
			List<TPInfoForOnTheFlyFreeforming> tpInfoUJ = null;
			List<TPInfoForOnTheFlyFreeforming> tpInfoLJ = null;

			// Handle both cases of being called from UI or from "outside"
			if (m_ReactingTPs != null)
			{
				// Applies one abrasion ratio to a tooth group and needs both lists with equal
				// counts. frontOrPreMolars true selects teeth whose number modulo 10 is below 4,
				// and false selects the rest. For example 21 gives 1 and 13 gives 3, both in the
				// first group, while 24 and 36 are in the second.
				if (m_ReactingTPsInfo != null && m_ReactingTPs.Count == m_ReactingTPsInfo.Count)
				{
					// Update values
					tpInfoUJ = new List<TPInfoForOnTheFlyFreeforming>();
					tpInfoLJ = new List<TPInfoForOnTheFlyFreeforming>();
					foreach (ToothPart tp in m_ReactingTPs)
					{
						if (tp.Tooth.ToothNumber % 10 < 4 && frontOrPreMolars || tp.Tooth.ToothNumber % 10 >= 4 && !frontOrPreMolars)
						{
							TPInfoForOnTheFlyFreeforming tpInfo = null;
							// Always true here because tp comes from m_ReactingTPs. IndexOf maps
							// the part to its info, and a part listed twice maps to its first
							// occurrence.
							if (m_ReactingTPs.Contains(tp))
								tpInfo = m_ReactingTPsInfo[m_ReactingTPs.IndexOf(tp)];

							if (tpInfo != null)
							{
								// The ratio is narrowed to float, and the info goes to the upper
								// or lower list by the tooth's IsUpper.
								tpInfo.NewAbrasionRatio = (float)newRatioDelta;
								if ((bool)tp.Tooth.IsUpper)
									tpInfoUJ.Add(tpInfo);
								else
									tpInfoLJ.Add(tpInfo);
							}
						}
					}

					// Okay, do it - do not update if functionality is not set
					if (tpInfoUJ.Count == 0 && tpInfoLJ.Count == 0)
					{
						GC.KeepAlive(this);
						return;
					}

					// For performance: if only one jaw is in a scan....
					bool updateViewerToothDataLocal = (tpInfoUJ.Count != 0 && tpInfoLJ.Count != 0) ? true : false;

					// Apply - abarsion to the whole jaw, not respecting special scaling, which has to be reupdated per chunk
					if (tpInfoUJ.Count > 0)
					{
						// The viewer refresh during abrasion happens only when both jaws are
						// involved, and in both branches only upper infos get it. With one jaw,
						// the only refresh comes from the deformation step, and only if
						// updateDeformationToo is set.
						if (Config.ApplicationSettings.IATM_RunInitReinitInParallel)
						{
							Func<TPInfoForOnTheFlyFreeforming, bool> iMFunc = UpdateToothAbrasion;
							IProcessor.RunFunctionOnObjects(tpInfoUJ, iMFunc);
							foreach (TPInfoForOnTheFlyFreeforming tpInfo in tpInfoUJ)
								if (updateViewerToothDataLocal)
									tpInfo.UpdateTPInViewer(false);
						}
						else
						{
							foreach (TPInfoForOnTheFlyFreeforming tpInfo in tpInfoUJ)
							{
								if (tpInfo != null)
									tpInfo.UpdateToothAbrasion();
								if (updateViewerToothDataLocal)
									tpInfo.UpdateTPInViewer(false);
							}
						}
					}
					if (tpInfoLJ.Count > 0)
					{
						if (Config.ApplicationSettings.IATM_RunInitReinitInParallel)
						{
							Func<TPInfoForOnTheFlyFreeforming, bool> iMFunc = UpdateToothAbrasion;
							IProcessor.RunFunctionOnObjects(tpInfoLJ, iMFunc);
						}
						else
						{
							foreach (TPInfoForOnTheFlyFreeforming tpInfo in tpInfoLJ)
							{
								if (tpInfo != null)
									tpInfo.UpdateToothAbrasion();
							}
						}
					}

					// Update deformation, too
					if (updateViewerToothDataLocal)
					{
						// With both jaws involved and updateDeformationToo set, the upper infos
						// first get a min-thickness deformation. Then lower and upper infos are
						// fully deformed, lower first.
						if (updateDeformationToo)
						{
							// Update the reacting (antagonist) jaw part too
							if (tpInfoUJ.Count > 0)
								UpdateDeformWithMinThickness_AllTPs(ref tpInfoUJ);
						}
					}
					if (updateDeformationToo)
					{
						UpdateDeformation_AllTPs(ref tpInfoLJ);
						UpdateDeformation_AllTPs(ref tpInfoUJ);
					}

					UsageMetaData_CheckIfSomeFunctionalityWasApplied();
					GC.KeepAlive(this);
					return;
				}
			}
			GC.KeepAlive(this);
		}
		public void UpdateAbrasion_OneTooth(double newRatioDelta, bool frontActive, bool preAndMolarsActive)
		{
			// Test on base list and size
			if (m_ReactingTPs != null)
			{
				if (m_ReactingTPsInfo != null && m_ReactingTPs.Count == m_ReactingTPsInfo.Count)
				{
					// Uses the scene's current ObjectsUnderCursor without refreshing it and picks
					// the part the same way as the mouse-up path. Only reacting parts are handled.
					if (m_Scene != null && m_Scene.ObjectsUnderCursor != null && m_Scene.ObjectsUnderCursor.Count > 0)
					{
						ToothPart tpUnderCursor = null;

						if (Config.ApplicationSettings.OnTheFlyUseNewObjectsUnderCursorBehaviorToFindReactingToothModel)
						{
							foreach (ObjectPartInfo opInfo in m_Scene.ObjectsUnderCursor)
							{
								tpUnderCursor = opInfo.obj as ToothPart;
								if (tpUnderCursor != null)
									break;
							}
						}
						else
						{
							ObjectPartInfo opInfo = m_Scene.ObjectsUnderCursor[0];
							if (opInfo == null)
							{
								GC.KeepAlive(this);
								return;
							}
							tpUnderCursor = opInfo.obj as ToothPart;
						}

						if (tpUnderCursor != null)
						{
							if (m_ReactingTPs.Contains(tpUnderCursor))
							{
								// Check whether it is a front or molar tooth... and determin whether this reaction is active or not...
								if (tpUnderCursor.Tooth.ToothNumber % 10 < 4 && !frontActive)
								{
									GC.KeepAlive(this);
									return;
								}
								if (tpUnderCursor.Tooth.ToothNumber % 10 >= 4 && !preAndMolarsActive)
								{
									GC.KeepAlive(this);
									return;
								}


								// Update values
								TPInfoForOnTheFlyFreeforming tpInfo = m_ReactingTPsInfo[m_ReactingTPs.IndexOf(tpUnderCursor)];
								if (tpInfo == null)
								{
									GC.KeepAlive(this);
									return;
								}

								// Abrasion and deformation run for this info alone. There is no
								// module-flag check, self-intersection check or usage-flag update
								// here.
								tpInfo.NewAbrasionRatio = (float)newRatioDelta;
								tpInfo.UpdateToothAbrasion();

								Matrix4 relativeMatrix = Matrix4.Identity;
								tpInfo.DeformWith(ref relativeMatrix);

								tpInfo.UpdateTPInViewer(false);
								GC.KeepAlive(this);
								return;
							}
						}
					}
				}
			}
			GC.KeepAlive(this);
		}
		#endregion

		#region Module Special Scaling
		public bool OnTheFlyModuleActive_SpecialScaling
		{
			get { return m_OnTheFlyModuleActive_SpecialScaling; }
			set { m_OnTheFlyModuleActive_SpecialScaling = value; }
		}
		public HelperOnTheFlyScaling OnTheFlyScalingHelper
		{
			get { return m_OnTheFlyScalingHelper; }	
			set { m_OnTheFlyScalingHelper = value; }	
		}
		#endregion
		#region Module Feature Deformation
		public bool OnTheFlyModuleActive_FeatureDeformation
		{
			get { return m_OnTheFlyModuleActive_FeatureDeformation; }
			set { m_OnTheFlyModuleActive_FeatureDeformation = value; }
		}
		public bool OnTheFly_FeatureDeformation_Actuated
		{
			get { return m_OnTheFly_FeatureDeformation_Actuated; }
			set { m_OnTheFly_FeatureDeformation_Actuated = value; }
		}
		public OnTheFlyMode_ToothFeatureFreeform OnTheFly_ToothFeatureFreeform_Mode
		{
			get { return m_OnTheFly_ToothFeatureFreeform_Mode; }	
			set { m_OnTheFly_ToothFeatureFreeform_Mode = value; }	
		}
		public double OnTheFly_ToothFeatureFreeform_ROI_Size
		{
			get { return m_OnTheFly_ToothFeatureFreeform_ROI_Size; }
			set { m_OnTheFly_ToothFeatureFreeform_ROI_Size = value; }
		}
		#endregion
		#region Module Deformation With Antagonist
		public bool OnTheFlyModuleActive_DeformWithAntagonist
		{
			get { return m_OnTheFlyModuleActive_DeformWithAntagonist; }
			set { m_OnTheFlyModuleActive_DeformWithAntagonist = value; }
		}
		public double OnTheFly_AverageConstructionParamStaticDistanceToAntagonist
		{
			get { return m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Static; }	
			set { m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Static = value; }	
		}
		public double OnTheFly_AverageConstructionParamDynamicDistanceToAntagonist
		{
			get { return m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Dynamic; }	
			set { m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Dynamic = value; }	
		}
		#endregion
		#region Module Deformation With MinThickness ("Invalid" Reaction)
		public bool OnTheFlyModuleActive_DeformWithMinThickness
		{
			get { return m_OnTheFlyModuleActive_DeformWithMinThickness; }
			set { m_OnTheFlyModuleActive_DeformWithMinThickness = value; }
		}
		public OnTheFlyActingTeethBlocks OnTheFlyActingTeethBlocks_DeformWithMinThickness
		{
			get { return m_OnTheFlyActingTeethBlocks_DeformWithMinThickness; }	
			set { m_OnTheFlyActingTeethBlocks_DeformWithMinThickness = value; }	
		}

		public bool Reinit_MinThicknessData()
		{
			// Simple test, whether all required input information of this module is present
			if (m_ReactingTPs == null)
				return false;

			// Reinitialises min-thickness data on each info. It needs equal list counts and keeps
			// going after a failure, which only makes the result false.
			if (m_ReactingTPsInfo != null && m_ReactingTPsInfo.Count == m_ReactingTPs.Count)
			{
				bool retval = true;
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
					if (!tpInfo.Reinit_MinThicknessData())
						retval = false;

				GC.KeepAlive(this);
				return retval;
			}
			GC.KeepAlive(this);
			return false;
		}
		#endregion

		// Common sync
		public bool OnTheFlyHelperToolsTabSelected()
		{
			return m_OnTheFlyHelperToolsTabSelected;
		}
		public void OnTheFlyHelperToolsTabSelected(bool valueToUse)
		{
			// Without a scene the flag is not stored at all. With special scaling active, the
			// scene's scaling visualisation is hidden while the tab is selected and shown
			// otherwise. SetScene calls this method to apply the stored state to a new scene.
			if (m_Scene != null)
			{
				m_OnTheFlyHelperToolsTabSelected = valueToUse;

				if (this.m_OnTheFlyModuleActive_SpecialScaling)
				{
					if (valueToUse)
						m_Scene.ShowFreeformScalingVisualization = false;
					else
						m_Scene.ShowFreeformScalingVisualization = true;
				}
				GC.KeepAlive(this);
			}
		}

		// ChainMode info for sync with backup: This is done "outside", as well as the one that is used to sync it with Undo/Redo
		public void OnTheFly_OnBeforeBackup_StoreMetaData(ToothPart tp)
		{
			// State is stored only for parts that have a reacting info; other parts are ignored
			// without any report.
			if (tp != null)
			{
				TPInfoForOnTheFlyFreeforming tpInfo = null;
				if (FindReactingTPInfo(tp, ref tpInfo))
				{
					if (tpInfo != null)
					{
						// Store meta data...
						tpInfo.StoreMetaData_CurrentState();

						GC.KeepAlive(this);
						return;
					}
				}
			}
		}

		public void OnTheFly_MarkUndoRedoDone()
		{
			if (m_ReactingTPsInfo != null)
			{
				// Tells each info that an undo or redo has been done.
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
					tpInfo.MarkUndoRedoDone();

				GC.KeepAlive(this);
			}
		}

		// Static
		public static void OnTheFly_CheckAndUpdateMetaDataToBeValid(List<ToothPart> refTPs)
		{
			// Works on the given parts directly, so no helper instance or reacting list is
			// involved.
			if (refTPs != null && refTPs.Count > 0)
				foreach (ToothPart tp in refTPs)
					TPInfoForOnTheFlyFreeforming.CheckAndUpdateMetaData(tp);
		}

		public void ResetAndInit_OffsetArrays_FromMesh(ToothPart tp)
		{
			// Offset arrays are reset from the mesh only for a reacting part; other parts are
			// ignored.
			if (tp != null)
			{
				TPInfoForOnTheFlyFreeforming tpInfo = null;
				if (FindReactingTPInfo(tp, ref tpInfo))
				{
					if (tpInfo != null)
					{
						// Perform reset
						tpInfo.ResetAndInit_OffsetArrays_FromMesh();

						GC.KeepAlive(this);
						return;
					}
				}
			}
		}
		#region Event Handlers
		public void _OnViewerMouseUp(object sender, MouseEventArgs argsMayBeNull)
		{
			// A call with null event args does nothing at all.
			if (m_Scene != null && argsMayBeNull != null)
			{
				// Clear the current
				if (m_OnTheFlyModuleActive_SpecialScaling)
				{
					if (m_OnTheFlyScalingHelper != null)
						m_OnTheFlyScalingHelper.OnTheFlyCurrentlyAlreadyPerformingScaling = false;
				}

				// Checked before the next block clears
				// m_OnTheFly_FeatureDeformation_PerformingNow. A release while that flag is true
				// therefore skips this update.
				if (Config.ApplicationSettings.OnTheFlyUIUpdateToothDeformationOnMouseUp && m_OnTheFlyModuleActive_FeatureDeformation && m_OnTheFly_FeatureDeformation_PerformingNow == false)
					this.UpdateToothDeformation_OnViewerMouseUp();

				if (m_OnTheFlyModuleActive_FeatureDeformation)
				{
					m_OnTheFly_FeatureDeformation_PerformingNow = false;
					if (m_CurrentlyFreeformingTP != null)
					{
						if (m_CurrentlyFreeformingTPInfo != null)
						{
							// The feature deformation must re-initialise before its next use, and
							// an info above ShouldNotBeActingAtAll is set back to CanAct.
							m_CurrentlyFreeformingTPInfo.FeatureDeform_DelayedInitRequired = true;
							if (m_CurrentlyFreeformingTPInfo.ActingState_FeatureDeform > OnTheFlyActingState.ShouldNotBeActingAtAll)
								m_CurrentlyFreeformingTPInfo.ActingState_FeatureDeform = OnTheFlyActingState.CanAct;
						}
					}
				}

				if (Config.ApplicationSettings.OnTheFlyCheckAndCorrectSelfIntersections)
				{
					if (m_CurrentlyFreeformingTP != null)
					{
						TPInfoForOnTheFlyFreeforming tpInfo = m_CurrentlyFreeformingTPInfo;
						if (tpInfo != null)
							tpInfo.CheckAndCorrectSelfIntersections();
					}
				}

				// Special things for module abrasion and for non mouse interaction (e.g. parts deformations from UI like mesh cutting or morphing...) - explicity or implicit on add / set
				if (this.m_OnTheFlyHelperToolsTabSelected && m_OnTheFlyModuleActive_Abrasion)
				{
					// Abrasion data is stored and backups synchronised on each release while the
					// tools tab is selected and abrasion is active.
					OnTheFly_Abrasion_StoreData_And_Synchronize_Backups();
				}

				// And also the state
				m_CurrentlyFreeformingTP = null;

				// Usage flags are refreshed on each mouse-up, after the current part has been
				// cleared.
				UsageMetaData_CheckIfSomeFunctionalityWasApplied();
			}
		}
		public void _OnViewerKeyUp(object sender, KeyEventArgs argsMayBeNull)
		{
			if (m_Scene != null && argsMayBeNull != null)
			{
				// Clear the current
				if (m_OnTheFlyModuleActive_SpecialScaling)
				{
					if (m_OnTheFlyScalingHelper != null)
						m_OnTheFlyScalingHelper.OnTheFlyCurrentlyAlreadyPerformingScaling = false;
				}

				// Releasing any key ends the feature deformation, restores the SimpleOrCusps mode
				// and asks for a delayed init. Unlike mouse-up, the acting state is left as it is.
				if (m_OnTheFlyModuleActive_FeatureDeformation)
				{
					m_OnTheFly_FeatureDeformation_PerformingNow = false;
					m_OnTheFly_FeatureDeformation_Mode = OnTheFlyMode_FeatureDeform.SimpleOrCusps;
					if (m_CurrentlyFreeformingTP != null)
					{
						TPInfoForOnTheFlyFreeforming tpInfo = m_CurrentlyFreeformingTPInfo;
						if (tpInfo != null)
							tpInfo.FeatureDeform_DelayedInitRequired = true;
					}
				}

				// Special things for module abrasion and for non mouse interaction (e.g. parts deformations from UI like mesh cutting or morphing...) - explicity or implicit on add / set
				if (this.m_OnTheFlyHelperToolsTabSelected && m_OnTheFlyModuleActive_Abrasion)
				{
					OnTheFly_Abrasion_StoreData_And_Synchronize_Backups();
				}
			}
		}
		public void _OnViewerMouseMoveOverObject(ViewerMouseEventArgs argsMayBeNull)
		{
			// Don't let this function happen in case the feature deformation is actuated anyway...
			bool wasHandled = false;

			// This check comes first, so an actuated feature deformation suppresses the whole
			// scaling preview while the tools tab is selected.
			if (m_Scene != null && argsMayBeNull != null && m_OnTheFlyHelperToolsTabSelected)
			{
				if (m_OnTheFlyModuleActive_FeatureDeformation && m_OnTheFly_FeatureDeformation_Actuated)
					wasHandled = true;
			}
			if (!wasHandled)
			{
				if (m_Scene != null && argsMayBeNull != null && m_OnTheFlyHelperToolsTabSelected)
				{
					// With Ctrl or Shift held and no scaling in progress, the hit list is
					// refreshed and the picked part's reference axes are previewed. A missing or
					// non-reacting part hides the axes. With neither key held, the in-progress
					// flag is cleared.
					if (m_OnTheFlyModuleActive_SpecialScaling && m_OnTheFlyScalingHelper != null)
					{
						bool ctrlIsDown  = (Control.ModifierKeys & Keys.Control) != 0;
						bool shiftIsDown = (Control.ModifierKeys & Keys.Shift)   != 0;

						if (ctrlIsDown || shiftIsDown)
						{
							if (!m_OnTheFlyScalingHelper.OnTheFlyCurrentlyAlreadyPerformingScaling)
							{
								m_Scene.UpdateObjectsUnderMouseCursor(true, null);

								if (m_Scene.ObjectsUnderCursor != null && m_Scene.ObjectsUnderCursor.Count > 0)
								{
									ToothPart tpUnderCursor = null;

									if (Config.ApplicationSettings.OnTheFlyUseNewObjectsUnderCursorBehaviorToFindReactingToothModel)
									{
										foreach (ObjectPartInfo opInfo in m_Scene.ObjectsUnderCursor)
										{
											tpUnderCursor = opInfo.obj as ToothPart;
											if (tpUnderCursor != null)
												break;
										}
									}
									else
									{
										ObjectPartInfo opInfo = m_Scene.ObjectsUnderCursor[0];
										if (opInfo == null)
										{
											GC.KeepAlive(this);
											return;
										}
										tpUnderCursor = opInfo.obj as ToothPart;
									}

									TPInfoForOnTheFlyFreeforming info = null;
									if (FindReactingTPInfo(tpUnderCursor, ref info))
									{
										// The arguments go Shift first, then Ctrl.
										m_OnTheFlyScalingHelper.IdentifyAndPreviewReferenceAxes(tpUnderCursor, shiftIsDown, ctrlIsDown);
									}
									else
									{
									   m_OnTheFlyScalingHelper.Hide_ScalingAxes();
									}
								}
							}
						}
						else
						{
							m_OnTheFlyScalingHelper.OnTheFlyCurrentlyAlreadyPerformingScaling = false;
						}
					}

					// KeepAlive this, to avoid being deleted already!
					GC.KeepAlive(this);
				}
			}
		}
		public void _OnViewerKeyDown(object sender, KeyEventArgs argsMayBeNull)
		{
			if (m_Scene != null && argsMayBeNull != null && m_OnTheFlyHelperToolsTabSelected)
			{
				// Keys already marked handled elsewhere are ignored.
				if (argsMayBeNull.Handled)
				{
					GC.KeepAlive(this);
					return;
				}

				// Key down indicates rotation - so immediately....
				bool ctrlIsDown  = (Control.ModifierKeys & Keys.Control) != 0;
				bool shiftIsDown = (Control.ModifierKeys & Keys.Shift) != 0;

				if (m_OnTheFlyModuleActive_FeatureDeformation && m_OnTheFly_FeatureDeformation_Actuated)
				{
					// The mode number is Ctrl times 2 plus Shift: Ctrl alone gives 2, Shift alone
					// 1, both 3 and neither 0. It is cast straight to OnTheFlyMode_FeatureDeform,
					// so the enum's numbering must follow this scheme.
					int newMode = 0;
					if (ctrlIsDown || shiftIsDown)
						newMode = (ctrlIsDown ? 2 : 0) + (shiftIsDown ? 1 : 0);
					// A changed mode makes the current info re-initialise. The key is marked
					// handled in either case, so the scaling branch below never sees it.
					if (newMode != (int)m_OnTheFly_FeatureDeformation_Mode)
					{
						m_OnTheFly_FeatureDeformation_Mode = (OnTheFlyMode_FeatureDeform)newMode;
						if (m_CurrentlyFreeformingTP != null)
						{
							TPInfoForOnTheFlyFreeforming tpInfo = m_CurrentlyFreeformingTPInfo;
							if (tpInfo != null)
								tpInfo.FeatureDeform_DelayedInitRequired = true;
						}
					}

					// KeepAlive this, to avoid being deleted already!
					argsMayBeNull.Handled = true;
					GC.KeepAlive(this);
					return;
				}
				
				// Same preview logic as the mouse-move handler, reached only when the feature
				// deformation is not actuated.
				if (m_OnTheFlyModuleActive_SpecialScaling)
				{
					if (m_OnTheFlyScalingHelper != null)
					{
						if (ctrlIsDown || shiftIsDown)
						{
							if (!m_OnTheFlyScalingHelper.OnTheFlyCurrentlyAlreadyPerformingScaling)
							{
								m_Scene.UpdateObjectsUnderMouseCursor(true, null);

								if (m_Scene.ObjectsUnderCursor != null && m_Scene.ObjectsUnderCursor.Count > 0)
								{
									ToothPart tpUnderCursor = null;
									if (Config.ApplicationSettings.OnTheFlyUseNewObjectsUnderCursorBehaviorToFindReactingToothModel)
									{
										foreach (ObjectPartInfo opInfo in m_Scene.ObjectsUnderCursor)
										{
											tpUnderCursor = opInfo.obj as ToothPart;
											if (tpUnderCursor != null)
												break;
										}
									}
									else
									{
										ObjectPartInfo opInfo = m_Scene.ObjectsUnderCursor[0];
										if (opInfo == null)
										{
											GC.KeepAlive(this);
											return;
										}
										tpUnderCursor = opInfo.obj as ToothPart;
									}

									TPInfoForOnTheFlyFreeforming info = null;
									if (FindReactingTPInfo(tpUnderCursor, ref info))
									{
										m_OnTheFlyScalingHelper.IdentifyAndPreviewReferenceAxes(tpUnderCursor, shiftIsDown, ctrlIsDown);
									}
									else
									{
									   m_OnTheFlyScalingHelper.Hide_ScalingAxes();
									}
								}
							}
						}
						else
						{
							m_OnTheFlyScalingHelper.OnTheFlyCurrentlyAlreadyPerformingScaling = false;
						}
					}
				}
				// KeepAlive this, to avoid being deleted already!
				GC.KeepAlive(this);
			}
		}
		#endregion

		public void TPIs_SetInitStates()
		{
			// Reapplies SetInitStatesForTPI to every info; module data is not reinitialised here.
			if (m_ReactingTPsInfo != null)
			{
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
					SetInitStatesForTPI(tpInfo);
			}
		}
		public void TPIs_UpdateWithOptionsMask(uint optionMask)
		{
			// The same mask goes to each info; GetOptionsMaskFor builds it.
			if (m_ReactingTPsInfo != null)
			{
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
					tpInfo.SetOptionsMask(optionMask);
				GC.KeepAlive(this);
			}
		}
		public static uint GetOptionsMaskFor(JawType forJawType, bool withActiveDeformation, bool withActiveCutting, bool withActiveMinThickness)
		{
			// Bit 0 is the upper jaw, bit 1 deformation, bit 2 cutting and bit 3 min thickness.
			// For example, Upper with deformation and min thickness gives 1 | 2 | 8 = 11, and
			// Lower with only cutting gives 4.
			uint retval = 0;
			retval |= (forJawType == JawType.Upper) ? (uint)1 : (uint)0; 
			if (withActiveDeformation)
				retval |= 0x02;
			if (withActiveCutting)
				retval |= 0x04;
			if (withActiveMinThickness)
				retval |= 0x08;
			return retval;
		}

		public void TPIs_ResetAntagonistToType(JawType jawType, OnTheFlyAntagonistInfoType onTheFlyAntagonistType)
		{
			// Each branch iterates m_ReactingTPsInfo directly, so it must be set. The reset covers
			// the infos of both jaws. None clears the antagonist lists, and ScanPart rebuilds them
			// from the static pair.
			if (onTheFlyAntagonistType == OnTheFlyAntagonistInfoType.None)
			{
				// All in all no antagonists...
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
					tpInfo.AllPossibleAntagonistsInfo = null;
				GC.KeepAlive(this);
			}
			else if (onTheFlyAntagonistType == OnTheFlyAntagonistInfoType.ScanPart)
			{
				// Indeed required only for scans... so reinit than to inital ones - as they are the reference...
				foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
				{
					ToothPart tp = tpInfo.ForToothPart;
					tpInfo.AllPossibleAntagonistsInfo = GetAntagonistToothPartsInfoFor(tp, false, m_ReactingTPsInfo, m_OnTheFlyAntagonist_Static_UJ, m_OnTheFlyAntagonist_Static_LJ, m_OnTheFlyAntagonist_Dynamic_UJ, m_OnTheFlyAntagonist_Dynamic_LJ);
				}
				GC.KeepAlive(this);
			}
			else if (onTheFlyAntagonistType == OnTheFlyAntagonistInfoType.VirtualImprint)
			{
				// VirtualImprint needs both dynamic sides, while ArticulatorVirtualImprint below
				// needs only one. Without them, every info falls back to the static pair.
				if (m_OnTheFlyAntagonist_Dynamic_UJ != null && m_OnTheFlyAntagonist_Dynamic_LJ != null)
				{
					// Reset it to dynamic ones, which was not upated - this happens only if there are any to be updated anyway
					foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
					{
						ToothPart tp = tpInfo.ForToothPart;
						bool chooseAsPossibleAnt = false;
						// When imprints are allowed, a posterior tooth gets the dynamic antagonist
						// only when the PosteriorOnly setting is on, and a front tooth only when
						// it is off. In every other case, and when imprints are disallowed, the
						// static one is used.
						if (Config.ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsIfPresent)
						{
							if (!TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tp))
								if (Config.ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsForPosteriorOnly)
									chooseAsPossibleAnt = true;

							if (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tp))
								if (!Config.ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsForPosteriorOnly)
									chooseAsPossibleAnt = true;
						}

						tpInfo.AllPossibleAntagonistsInfo = GetAntagonistToothPartsInfoFor(tp, 
							chooseAsPossibleAnt,
							m_ReactingTPsInfo, m_OnTheFlyAntagonist_Static_UJ, m_OnTheFlyAntagonist_Static_LJ, m_OnTheFlyAntagonist_Dynamic_UJ, m_OnTheFlyAntagonist_Dynamic_LJ);
					}
				}
				else
				{
					// Reset it to static ones, which was not upated - this happens only if there are any to be updated anyway
					foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
					{
						ToothPart tp = tpInfo.ForToothPart;
						tpInfo.AllPossibleAntagonistsInfo = GetAntagonistToothPartsInfoFor(tp, false, m_ReactingTPsInfo, m_OnTheFlyAntagonist_Static_UJ, m_OnTheFlyAntagonist_Static_LJ, m_OnTheFlyAntagonist_Dynamic_UJ, m_OnTheFlyAntagonist_Dynamic_LJ);
					}
				}
				GC.KeepAlive(this);
			}
			else if (onTheFlyAntagonistType == OnTheFlyAntagonistInfoType.ArticulatorVirtualImprint)
			{
				if (m_OnTheFlyAntagonist_Dynamic_UJ != null || m_OnTheFlyAntagonist_Dynamic_LJ != null)
				{
					// Reset it to dynamic ones, which was not upated - this happens only if there are any to be updated anyway
					foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
					{
						ToothPart tp = tpInfo.ForToothPart;
						bool chooseAsPossibleAnt = false;
						if (Config.ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsIfPresent)
						{
							if (!TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tp))
								if (Config.ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsForPosteriorOnly)
									chooseAsPossibleAnt = true;

							if (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tp))
								if (!Config.ApplicationSettings.OnTheFlyVirtualImprintsAllowUsingAsAntagonistsForPosteriorOnly)
									chooseAsPossibleAnt = true;
						}

						tpInfo.AllPossibleAntagonistsInfo = GetAntagonistToothPartsInfoFor(tp, 
							chooseAsPossibleAnt,
							m_ReactingTPsInfo, m_OnTheFlyAntagonist_Static_UJ, m_OnTheFlyAntagonist_Static_LJ, m_OnTheFlyAntagonist_Dynamic_UJ, m_OnTheFlyAntagonist_Dynamic_LJ);
					}
				}
				else
				{
					// Reset it to static ones, which was not upated - this happens only if there are any to be updated anyway
					foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
					{
						ToothPart tp = tpInfo.ForToothPart;
						tpInfo.AllPossibleAntagonistsInfo = GetAntagonistToothPartsInfoFor(tp, false, m_ReactingTPsInfo, m_OnTheFlyAntagonist_Static_UJ, m_OnTheFlyAntagonist_Static_LJ, m_OnTheFlyAntagonist_Dynamic_UJ, m_OnTheFlyAntagonist_Dynamic_LJ);
					}
				}
				GC.KeepAlive(this);
			}
		}

		public static bool AnyApplicationSettingsActiveFor()
		{
			// True if any on-the-fly setting is on, including the tools-tab switch.
			return (Config.ApplicationSettings.OnTheFlyHelperToolsTabActive					||
				    Config.ApplicationSettings.OnTheFlySpecialScalingActive					||
				    Config.ApplicationSettings.OnTheFlyToothFeaturesDeformationActive		||
				    Config.ApplicationSettings.OnTheFlyAnteriorToothAbrasionActive 			||
					Config.ApplicationSettings.OnTheFlyPosteriorToothAbrasionActive			||
					Config.ApplicationSettings.OnTheFlyDeformationWithAntagonistActive		||
					Config.ApplicationSettings.OnTheFlyCuttingWithAntagonistActive			||
					Config.ApplicationSettings.OnTheFlyAnteriorReactionWithMinThicknessActive		||
					Config.ApplicationSettings.OnTheFlyPosteriorReactionWithMinThicknessActive		) ? true : false;
		}
		// Static test - required for performance purposes as used quite often
		public static bool AnyTeethInJaw_AndRequireVisibleUI(JawType jawType, List<ToothPart> refTPs)
		{	
			// True only when the jaw has teeth and a jaw-related module is enabled: deformation or
			// cutting with antagonist, or a min-thickness reaction that fits the teeth.
			if (refTPs != null && refTPs.Count != 0)
			{
				if (!AnyTeethInJaw(jawType, refTPs))
					return false;

				// Determin whether it is required - if there is not module active, which is jaw related right now...
				if (Config.ApplicationSettings.OnTheFlyDeformationWithAntagonistActive ||
					Config.ApplicationSettings.OnTheFlyCuttingWithAntagonistActive     ||
					MinThicknessReactionActivatedFor(jawType, refTPs)					)
						return true;

				return false;
			}
			return false;
		}
		// Static test - required for performance purposes as used quite often
		public static bool AnyTeethInJaw(JawType jawType, List<ToothPart> refTPs)
		{
			// IsUpper and IsLower are cast to bool, so each part needs a tooth with these values
			// set.
			if (refTPs != null && refTPs.Count != 0)
			{
				foreach (ToothPart tp in refTPs)
					if (jawType == JawType.Upper)
					{
						if ((bool)tp.Tooth.IsUpper)
							return true;
					}
					else if (jawType == JawType.Lower)
					{
						if ((bool)tp.Tooth.IsLower)
							return true;
					}
				return false;
			}
			return false;
		}

		// Static test - required for performance purposes as used quite often
		public static bool AnyTeethAs(bool frontOrPosteriors, List<ToothPart> refTPs)
		{
			// frontOrPosteriors true looks for any front tooth, and false for any non-front tooth.
			if (refTPs != null && refTPs.Count != 0)
			{
				foreach (ToothPart tp in refTPs)
				{
					if (frontOrPosteriors)
					{
						if (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tp))
							return true;
					}
					else
					{
						if (!TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tp))
							return true;
					}
				}
				return false;
			}
			return false;
		}

		// Static test - required for performance purposes as used quite often
		public static bool AnyTeethInJawAs(JawType jawType, bool frontOrPosteriors, List<ToothPart> refTPs)
		{
			if (refTPs != null && refTPs.Count != 0)
			{
				// Filters by the part's own JawType rather than by the tooth's IsUpper and
				// IsLower, then looks for a tooth of the requested group.
				List<ToothPart> tpsInJawT = new List<ToothPart>();
				foreach (ToothPart tp in refTPs)
				{
					if (tp.JawType == jawType)
						tpsInJawT.Add(tp);
				}
				if (tpsInJawT != null && tpsInJawT.Count != 0)
				{
					foreach (ToothPart tp in tpsInJawT)
					{
						if (frontOrPosteriors)
						{
							if (TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tp))
								return true;
						}
						else
						{
							if (!TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tp))
								return true;
						}
					}
					return false;
				}
			}
			return false;
		}
		// Static test - required for performance purposes as used quite often
		public static bool AnyAllowedAntagonistPartInJaw(JawType jawType, List<ToothPart> refTPs)
		{
			if (refTPs != null && refTPs.Count != 0)
			{
				// True when GetAllowedAntagonistPartsInJaw finds at least one allowed part; its
				// null result counts as none.
				List<ToothPart> tps = GetAllowedAntagonistPartsInJaw(jawType, refTPs);
				if (tps != null && tps.Count != 0)
					return true;
				return false;
			}
			return false;
		}
		public static List<ToothPart> GetAllowedAntagonistPartsInJaw(JawType jawType, List<ToothPart> refTPs)
		{
			if (refTPs != null && refTPs.Count != 0)
			{
				List<ToothPart> allowedTPs = null;
				Jaw refTpJaw = null;
				// Searches only the jaw of the first part. It returns null rather than an empty
				// list when nothing is found, and AllPartsOfType gets true for Upper.
				if (refTPs[0] != null && refTPs[0].Tooth != null)
					refTpJaw = refTPs[0].Tooth.Jaw;
				if (refTpJaw == null)
					return null;

				allowedTPs = refTpJaw.AllPartsOfType(GetAllowedAntagonistPartTypes(), jawType == JawType.Upper);
				if (allowedTPs != null && allowedTPs.Count != 0)
					return allowedTPs;
			}
			return null;
		}

		// Static test - required for performance purposes as used quite often
		public static bool AnyAllowedMinThicknessPartInJaw(JawType jawType, List<ToothPart> refTPs)
		{
			if (refTPs != null && refTPs.Count != 0)
			{
				if (!MinThicknessReactionActivatedFor(jawType, refTPs))
					return false;

				// Each part checks the reaction setting of its own group and succeeds when a
				// min-thickness mesh exists for it. The loop covers all of refTPs, not only the
				// parts in jawType.
				foreach (ToothPart tp in refTPs)
				{
					if (Config.ApplicationSettings.OnTheFlyAnteriorReactionWithMinThicknessActive && TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tp))
					{
						if (TPInfoForOnTheFlyFreeforming.MinThicknessMeshFor(tp) != null)
							return true;
						continue;
					}
					if (Config.ApplicationSettings.OnTheFlyPosteriorReactionWithMinThicknessActive && !TPInfoForOnTheFlyFreeforming.ConsiderAsFrontTooth(tp))
					{
						if (TPInfoForOnTheFlyFreeforming.MinThicknessMeshFor(tp) != null)
							return true;
						continue;
					}
				}
				return false;
			}
			return false;
		}
		// Static test - required for performance purposes as used quite often
		public static bool MinThicknessReactionActivatedFor(JawType jawType, List<ToothPart> refTPs)
		{
			if (refTPs != null && refTPs.Count != 0)
			{
				// The jaw only gates the test, and AnyTeethAs then looks at the whole refTPs list,
				// not only at parts in jawType.
				if (AnyTeethInJaw(jawType, refTPs))
				{
					if (Config.ApplicationSettings.OnTheFlyAnteriorReactionWithMinThicknessActive && AnyTeethAs(true, refTPs))
						return true;
					if (Config.ApplicationSettings.OnTheFlyPosteriorReactionWithMinThicknessActive && AnyTeethAs(false, refTPs))
						return true;
				}
				return false;
			}
			return false;
		}
		public void UsageMetaData_CheckIfSomeFunctionalityWasApplied()
		{
			if (m_ReactingTPs != null)
			{
				// For each reacting part, OnTheFly_Done_SomeFunctionality is reset to 0, then set
				// to 1 if any of the four integer flags is non-zero or the stored abrasion
				// magnitude exceeds 1e-08. Missing values read as 0. An abrasion of -0.002, for
				// example, gives 1, while one of 5e-09 leaves 0.
				foreach (ToothPart tp in m_ReactingTPs)
				{
					int? dummy = (int)0;
					tp.SetMeshData_Int("OnTheFly_Done_SomeFunctionality", dummy);

					if (!(tp.GetMeshData_Int("OnTheFly_Done_DeformationWithAntagonist").GetValueOrDefault() == 0)	||
						!(tp.GetMeshData_Int("OnTheFly_Done_CuttingWithAntagonist").GetValueOrDefault() == 0)		||
						!(tp.GetMeshData_Int("OnTheFly_Done_DeformationWithMinThickness").GetValueOrDefault() == 0)	||
						!(tp.GetMeshData_Int("OnTheFly_Done_FeatureFreeforming").GetValueOrDefault() == 0)			||
						 !(Math.Abs(tp.GetMeshData_Double("OnTheFly_Done_Abrasion").GetValueOrDefault()) <= 1e-08)	)
					{
						dummy = (int)1;
						tp.SetMeshData_Int("OnTheFly_Done_SomeFunctionality", dummy);
					}
				}
				GC.KeepAlive(this);
			}
		}

		#region AbrasionFacets Feature
		public bool OnTheFly_AbrasionFacets_InitAdditionalData
		{
			get { return m_OnTheFly_AbrasionFacets_InitAdditionalData; }
			set { m_OnTheFly_AbrasionFacets_InitAdditionalData = value; }
		}
		public double OnTheFly_AbrasionFacets_ReferenceOffset_Static
		{
			get { return m_OnTheFly_AbrasionFacets_ReferenceOffset_Static; }
			set { m_OnTheFly_AbrasionFacets_ReferenceOffset_Static = value; }
		}
		public double OnTheFly_AbrasionFacets_ReferenceOffset_Dynamic
		{
			get { return m_OnTheFly_AbrasionFacets_ReferenceOffset_Dynamic; }
			set { m_OnTheFly_AbrasionFacets_ReferenceOffset_Dynamic = value; }
		}
		public void AbrasionFacets_OffsetAntagonist_Static(double byOffset)
		{
			// Both static reference surfaces move occlusally by the same amount, and a missing
			// side is skipped.
			if (m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static != null)
				m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static.OffsetOcclusallyReferenceSurface(byOffset);

			if (m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static != null)
				m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static.OffsetOcclusallyReferenceSurface(byOffset);

			GC.KeepAlive(this);
		}
		public void AbrasionFacets_OffsetAntagonist_Dynamic(double byOffset)
		{
			if (m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic != null)
				m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic.OffsetOcclusallyReferenceSurface(byOffset);

			if (m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic != null)
				m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic.OffsetOcclusallyReferenceSurface(byOffset);

			GC.KeepAlive(this);
		}
		#endregion
	
		public unsafe void SetScene(Scene scene)
		{
			// Reassigning the same scene is a no-op. A different scene gets its handlers
			// re-registered, and the old scene's handlers are removed here first.
			if (m_Scene != null && ReferenceEquals(m_Scene, scene))
			{
				GC.KeepAlive(this);
				return;
			}
			// The old scene's handlers are removed before the switch, so the old scene no longer
			// calls into this object.
			if (m_Scene != null)
			{
				m_Scene.MouseUp -= new MouseEventHandler(_OnViewerMouseUp);
				m_Scene.OnViewerKeyDown -= new KeyEventHandler(_OnViewerKeyDown);
				m_Scene.OnViewerKeyUp -= new KeyEventHandler(_OnViewerKeyUp);
				m_Scene.OnMouseMoveOverObject -= new OnMouseMoveOverObjectEvent(_OnViewerMouseMoveOverObject);
			}
			m_Scene = scene;
			// A null scene leaves the old native pointer in place.
			if (scene != null)
				m_ControlViewerNative = (DentalBase.Viewer*)scene.getViewerNative();

			// The scaling helper follows the new scene, even when that scene is null.
			if (m_OnTheFlyScalingHelper != null)
				m_OnTheFlyScalingHelper.SetScene(m_Scene);

			// Handlers are hooked with the same remove-then-add step as in the constructor.
			// Reapplying the stored tab state afterwards sets the scaling visualisation on the new
			// scene.
			if (m_Scene != null)
			{
				// Register OnViewerMouseUp event in order to Update ToothDeformation when
				// this event comes...
				m_Scene.MouseUp -= new MouseEventHandler(_OnViewerMouseUp);
				m_Scene.MouseUp += new MouseEventHandler(_OnViewerMouseUp);

				m_Scene.OnMouseMoveOverObject -= new OnMouseMoveOverObjectEvent(_OnViewerMouseMoveOverObject);
				m_Scene.OnMouseMoveOverObject += new OnMouseMoveOverObjectEvent(_OnViewerMouseMoveOverObject);

				m_Scene.OnViewerKeyDown -= new KeyEventHandler(_OnViewerKeyDown);
				m_Scene.OnViewerKeyDown += new KeyEventHandler(_OnViewerKeyDown);

				m_Scene.OnViewerKeyUp -= new KeyEventHandler(_OnViewerKeyUp);
				m_Scene.OnViewerKeyUp += new KeyEventHandler(_OnViewerKeyUp);

				// Outsource:
				OnTheFlyHelperToolsTabSelected(m_OnTheFlyHelperToolsTabSelected);
			}
		}

		/// <summary>
		/// Adding an already present part, or removing an absent one, returns false without change.
		/// A removed info is dropped from the list and disposed.
		/// </summary>
		public bool UpdateListOfToothPartsForOnTheFlyFreeForming(ToothPart tp, bool trueForAddFalseForRemove)
		{
			TPInfoForOnTheFlyFreeforming tpInfo = null;
			// The lists, the scene, the part and its tooth must all exist, or the call returns
			// false.
			if (m_ReactingTPs != null)
				if (m_ReactingTPsInfo != null)
					if (m_Scene != null)
						if (tp != null)
							if (tp.Tooth != null)
							{
								// Quick tests
								if (m_ReactingTPs.Contains(tp) && trueForAddFalseForRemove == true)
								{
									GC.KeepAlive(this);
									return false;
								}
								if (!m_ReactingTPs.Contains(tp) && trueForAddFalseForRemove == false)
								{
									GC.KeepAlive(this);
									return false;
								}

								// Remove and delete it (no error)
								tpInfo = null;
								// The info is looked up and removed before the part, because
								// FindReactingTPInfo finds it by the part's index in
								// m_ReactingTPs. The part is removed and true returned even when
								// no info is found.
								if (m_ReactingTPs.Contains(tp) && trueForAddFalseForRemove == false)
								{
									// Free related TPInfo if it exists
									if (FindReactingTPInfo(tp, ref tpInfo))
									{
										m_ReactingTPsInfo.Remove(tpInfo);
										if (tpInfo != null)
											tpInfo.Dispose();
									}

									m_ReactingTPs.Remove(tp);
									GC.KeepAlive(this);
									return true;
								}
								else if (!m_ReactingTPs.Contains(tp) && trueForAddFalseForRemove == true)
								{
									// The part and its new info are appended at the same end,
									// which keeps the lists aligned. The averages are then
									// recomputed over all parts in the same way as InitHelper
									// does.
									m_ReactingTPs.Add(tp);
									tpInfo = new TPInfoForOnTheFlyFreeforming(tp);
									SetInitStatesForTPI(tpInfo);
									tpInfo.InitTPI_Defaults();
									m_ReactingTPsInfo.Add(tpInfo);

									// Recalc GUI ShowOffset information
									double stAverageConstructionParam = 0.0;
									int    stAverageConstructionParamC = 0;
									double dyAverageConstructionParam = 0.0;
									int    dyAverageConstructionParamC = 0;
									foreach (ToothPart tpLocal in m_ReactingTPs)
									{
										if (Double.IsNaN(Config.ApplicationSettings.IATM_UseThisOffsetAsDistanceToAntagonist))
										{
											if (!Double.IsNaN(tpLocal.Tooth.GetConstructionParam(ConstructionParam.ScanOffset, false)))
											{
												stAverageConstructionParam += tpLocal.Tooth.GetConstructionParam(ConstructionParam.ScanOffset, false);
												stAverageConstructionParamC += 1;
											}
											if (!Double.IsNaN(tpLocal.Tooth.GetConstructionParam(ConstructionParam.ScanOffset, false)))
											{
												dyAverageConstructionParam += tpLocal.Tooth.GetConstructionParam(ConstructionParam.ScanOffset, false);
												dyAverageConstructionParamC += 1;
											}
										}
										else
										{
											stAverageConstructionParam = Config.ApplicationSettings.IATM_UseThisOffsetAsDistanceToAntagonist;
											dyAverageConstructionParam = Config.ApplicationSettings.IATM_UseThisOffsetAsDistanceToAntagonist;
											stAverageConstructionParamC = 1;
											dyAverageConstructionParamC = 1;
										}
									}
									if (stAverageConstructionParamC != 0)
										m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Static = stAverageConstructionParam / stAverageConstructionParamC;
									if (dyAverageConstructionParamC != 0)
										m_OnTheFly_AverageConstructionParam_DistanceToAntagonist_Dynamic = dyAverageConstructionParam / dyAverageConstructionParamC;

									bool retval = true;
									if (tpInfo != null)
									{
										// Only the new info gets module and antagonist data here.
										// Existing infos keep their antagonist lists, which do not
										// include the new part's GivenToothAsAntagonistInfo until
										// TPIs_UpdateAllPossibleAntagonists runs.
										if (!tpInfo.InitTPI_Modules())
											retval = false;

										// we also require KL method init data - for only those introduced as new ones... as well as old init (might be empty)
										if (m_OnTheFlyModuleActive_DeformWithAntagonist)
										{
											ToothPart tpOuter = tpInfo.ForToothPart;
											List<OnTheFlyAntagonistInfo> antagonistInfo = GetAntagonistToothPartsInfoFor(tpOuter, false, m_ReactingTPsInfo, m_OnTheFlyAntagonist_Static_UJ, m_OnTheFlyAntagonist_Static_LJ, m_OnTheFlyAntagonist_Dynamic_UJ, m_OnTheFlyAntagonist_Dynamic_LJ);
											tpInfo.AllPossibleAntagonistsInfo = antagonistInfo;
											// New things...
											List<OnTheFlyAntagonistInfo> antagonistInfo2 = AbrasionFacets_GetAntagonistsInfo_Static(tpOuter, m_ReactingTPsInfo);
											tpInfo.AbrasionFacetsReferenceAntagonistsInfo_Static = antagonistInfo2;
											List<OnTheFlyAntagonistInfo> antagonistInfo3 = AbrasionFacets_GetAntagonistsInfo_Dynamic(tpOuter, m_ReactingTPsInfo);
											tpInfo.AbrasionFacetsReferenceAntagonistsInfo_Dynamic = antagonistInfo3;
										}
									}

									GC.KeepAlive(this);
									return retval;
								}
								else
								{
									string tpName = tp.Name;
									string tpNameCheck = "could not be handled properly in UpdateListOfToothPartsForOnTheFlyFreeForming!";
									ErrorReporting.AddSessionEvent("Tooth part" + tpName + tpNameCheck);

									GC.KeepAlive(this);
									return false;
								}
							}
			GC.KeepAlive(this);
			return false;
		}

		bool FindReactingTPInfo(ToothPart referenceTP, ref TPInfoForOnTheFlyFreeforming reactingTPInfo)
		{
			// Simple test, whether all required input information of this module is present
			if (referenceTP == null || m_ReactingTPs == null)
			    return false;
			// Returns true whenever the part is listed, even if the info at its index is null, so
			// callers still check the info. A part listed twice maps to the first info.
			if (m_ReactingTPsInfo == null || m_ReactingTPs.Count != m_ReactingTPsInfo.Count)
		    {
				GC.KeepAlive(this);
				return false;
			}
	
			if (!m_ReactingTPs.Contains(referenceTP))
			{
				GC.KeepAlive(this);
				return false;
			}
			reactingTPInfo = (m_ReactingTPsInfo)[m_ReactingTPs.IndexOf(referenceTP)];
			GC.KeepAlive(this);
			return true;
		}

		static bool InitTPI_Modules(TPInfoForOnTheFlyFreeforming tpInfo)
		{
			// These static wrappers give the IProcessor path a Func that treats a null info as a
			// failure.
			if (tpInfo == null)
				return false;

			return tpInfo.InitTPI_Modules();
		}
		static bool ReinitTPI_Modules(TPInfoForOnTheFlyFreeforming tpInfo)
		{
			if (tpInfo == null)
				return false;

			return tpInfo.ReinitTPI_Modules();
		}
		static bool UpdateToothAbrasion(TPInfoForOnTheFlyFreeforming reactingTPsInfo)
		{
			if (reactingTPsInfo == null)
				return false;

			reactingTPsInfo.UpdateToothAbrasion();
			return true;
		}
		void AsyncUpdateToothAbrasion(Object o)
		{
			// Takes an object, so it fits an object-typed callback; an argument that is not an
			// info is ignored.
			TPInfoForOnTheFlyFreeforming tpInfo = o as TPInfoForOnTheFlyFreeforming;
			if (tpInfo != null)
			{
				tpInfo.UpdateToothAbrasion();
				GC.KeepAlive(this);
			}
		}
		void DeformAllTPs(Matrix4 relativeMatrix, bool updateOnlyForRequiredTPs)
		{
			// Cross checked
			if (m_ReactingTPs != null)
			{
      			if (m_ReactingTPsInfo != null && m_ReactingTPs.Count == m_ReactingTPsInfo.Count)
      			{
					// Deformation runs only with an antagonist or min-thickness module on, but
					// usage flags are rewritten either way. Each deformed info has its flag
					// cleared, is refreshed in the viewer and, if the setting asks, is checked for
					// self-intersections.
					if (m_OnTheFlyModuleActive_DeformWithAntagonist || m_OnTheFlyModuleActive_DeformWithMinThickness)
					{
						foreach (TPInfoForOnTheFlyFreeforming tpInfo in m_ReactingTPsInfo)
						{
							if (!updateOnlyForRequiredTPs || tpInfo.RequireDeformationUpdate)
							{
								tpInfo.DeformWith(ref relativeMatrix);
								tpInfo.RequireDeformationUpdate = false;
								tpInfo.UpdateTPInViewer(false);
							
								if (Config.ApplicationSettings.OnTheFlyCheckAndCorrectSelfIntersections)
									tpInfo.CheckAndCorrectSelfIntersections();
							}
						}
					}
					UsageMetaData_CheckIfSomeFunctionalityWasApplied();

					// KeepAlive this, to avoid being deleted already!
					GC.KeepAlive(this);
					return;
			    }
			}
			// KeepAlive this, to avoid being deleted already!
			GC.KeepAlive(this);
		}
		List<OnTheFlyAntagonistInfo> AbrasionFacets_GetAntagonistsInfo_Static(ToothPart referenceTP, List<TPInfoForOnTheFlyFreeforming> TPsInfo)
		{
			// Simple test, whether all required input information of this module is present
			if (referenceTP == null)
				return null;

			if (referenceTP.Tooth != null && referenceTP.Tooth.Jaw != null)
			{
				// Returns a list of zero or one reference: the _LJ_ static reference for a part
				// ConsiderAsUpperTooth accepts, and the _UJ_ one otherwise. null means there is no
				// part, tooth or jaw.
				OnTheFlyAntagonistInfo antagonist = m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static;
				if (!TPInfoForOnTheFlyFreeforming.ConsiderAsUpperTooth(referenceTP))
					antagonist = m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static;

				List<OnTheFlyAntagonistInfo> retval = new List<OnTheFlyAntagonistInfo>();
				if (antagonist != null && !retval.Contains(antagonist))
					retval.Add(antagonist);

				GC.KeepAlive(this);
				return retval;
			}			

			GC.KeepAlive(this);
			return null;
		}
		List<OnTheFlyAntagonistInfo> AbrasionFacets_GetAntagonistsInfo_Dynamic(ToothPart referenceTP, List<TPInfoForOnTheFlyFreeforming> TPsInfo)
		{
			// Simple test, whether all required input information of this module is present
			if (referenceTP == null)
				return null;

			if (referenceTP.Tooth != null && referenceTP.Tooth.Jaw != null)
			{
				// Same selection as the static variant, using the dynamic references.
				OnTheFlyAntagonistInfo antagonist = m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Dynamic;
				if (!TPInfoForOnTheFlyFreeforming.ConsiderAsUpperTooth(referenceTP))
					antagonist = m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Dynamic;

				List<OnTheFlyAntagonistInfo> retval = new List<OnTheFlyAntagonistInfo>();
				if (antagonist != null && !retval.Contains(antagonist))
					retval.Add(antagonist);

				GC.KeepAlive(this);
				return retval;
			}			

			GC.KeepAlive(this);
			return null;
		}
		bool AbrasionFacets_Init_Static_Antagonists(double scanOffsetStatic)
		{
			// Simple test, whether all required input information of this module is present
			if (m_ReactingTPsInfo == null)
				return false;

			// Rebuilds the static facet references with scanOffsetStatic, then renames their
			// offset objects and colours them blue.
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

			bool retval = FindAndInitAntagonistData_Static(ref m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static, ref m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static, scanOffsetStatic);
			if (m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static != null)
			{
				if (m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static.RefAntagonistOffsetObject != null)
				{
					m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static.RefAntagonistOffsetObject.NameShort = "Abrasion Facets: Static Morph offset";
					m_OnTheFly_AbrasionFacets_AntagonistReference_UJ_Static.RefAntagonistOffsetObject.RenderMaterial = RenderMaterial.GetDefaultRenderMaterial(System.Drawing.Color.Blue);
				}
			}
			if (m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static != null)
			{
				if (m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static.RefAntagonistOffsetObject != null)
				{
					m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static.RefAntagonistOffsetObject.NameShort = "Abrasion Facets: Static Morph offset";
					m_OnTheFly_AbrasionFacets_AntagonistReference_LJ_Static.RefAntagonistOffsetObject.RenderMaterial = RenderMaterial.GetDefaultRenderMaterial(System.Drawing.Color.Blue);
				}
			}

			GC.KeepAlive(this);
			return retval;
		}
		bool FindAndInitAntagonistData_Static(ref OnTheFlyAntagonistInfo antagonistInUpperJaw, ref OnTheFlyAntagonistInfo antagonistInLowerJaw, double scanOffset)
		{
			bool retval = true;
			Jaw refTpJaw = null;
			List<ToothPart> groupOfToothPartsFound;

			// Uses the jaw of the first reacting part. Lower teeth fill antagonistInUpperJaw from
			// the first allowed part found with the upper flag, and upper teeth fill
			// antagonistInLowerJaw from the first allowed part found with the lower flag. A side
			// stays as passed when its jaw has no reacting teeth or no allowed part, and a failed
			// Init sets it to null and the result to false.
			if (m_ReactingTPs != null && m_ReactingTPs.Count > 0)
			{
				if (m_ReactingTPs[0].Tooth != null)
					refTpJaw = m_ReactingTPs[0].Tooth.Jaw;
				if (refTpJaw == null)
				{
					GC.KeepAlive(this);
					return false;
				}

				// Init from related allowed antagonist part
				if (AnyTeethInJaw(JawType.Lower, m_ReactingTPs))
				{
					groupOfToothPartsFound = refTpJaw.AllPartsOfType(GetAllowedAntagonistPartTypes(), true);
					if (groupOfToothPartsFound != null && groupOfToothPartsFound.Count != 0)
					{
						antagonistInUpperJaw = new OnTheFlyAntagonistInfo();
						if (!antagonistInUpperJaw.Init(groupOfToothPartsFound[0], OnTheFlyAntagonistInfoType.ScanPart, null, scanOffset))
						{
							antagonistInUpperJaw = null;
							retval = false;
						}
					}
				}
				if (AnyTeethInJaw(JawType.Upper, m_ReactingTPs))
				{
					groupOfToothPartsFound = refTpJaw.AllPartsOfType(GetAllowedAntagonistPartTypes(), false);
					if (groupOfToothPartsFound != null && groupOfToothPartsFound.Count != 0)
					{
						antagonistInLowerJaw = new OnTheFlyAntagonistInfo();
						if (!antagonistInLowerJaw.Init(groupOfToothPartsFound[0], OnTheFlyAntagonistInfoType.ScanPart, null, scanOffset))
						{
							antagonistInLowerJaw = null;
							retval = false;
						}
					}
				}
				GC.KeepAlive(this);
				return retval;
			}
			GC.KeepAlive(this);
			return false;
		}
		// Additional params... cutting
		void FindAndInitAntagonistData_Dynamic(OnTheFlyMode_DynamicAntagonistType dat, ref OnTheFlyAntagonistInfo antagonistInUpperJaw, ref OnTheFlyAntagonistInfo antagonistInLowerJaw, bool cutByBB, bool addToViewer, bool visibleInViewer, double scanOffset)
		{
			// Works only when both infos exist and leaves both unchanged otherwise. Sides are
			// paired as in the static search: lower teeth get the JawType.Upper imprint from
			// GetVirtualImprint and upper teeth the JawType.Lower one.
			if (antagonistInUpperJaw != null && antagonistInLowerJaw != null)
			{
				OnTheFlyAntagonistInfo dummy;
				Jaw refTpJaw = null;

				if (m_ReactingTPs != null && m_ReactingTPs.Count > 0)
				{
					if (m_ReactingTPs[0] != null && m_ReactingTPs[0].Tooth != null)
						refTpJaw = m_ReactingTPs[0].Tooth.Jaw;
					if (refTpJaw == null)
					{
						GC.KeepAlive(this);
						return;
					}

					// Init from related dynamic antagonist
					if (AnyTeethInJaw(JawType.Lower, m_ReactingTPs))
					{
						List<ToothPart> allowedParts = refTpJaw.AllPartsOfType(GetAllowedAntagonistPartTypes(), true);
						if (allowedParts != null && allowedParts.Count != 0)
						{
							// The offset direction comes from the first allowed scan part, while
							// the imprint is the object that gets initialised.
							antagonistInUpperJaw.OffsetDirection = OnTheFlyAntagonistInfo.GetAxisOcclusalForScanPart(allowedParts[0]);
							ViewerObject dynamicMorphObject = GetVirtualImprint(dat, JawType.Upper, refTpJaw, m_ReactingTPs[0].Viewer);
							if (dynamicMorphObject != null)
							{
								if (cutByBB)
								{
									// The box is the XY bounding box of the first reacting part
									// only, widened by CutBBAxisOffset.
									DentalBaseDotNet.OBox3 BBxO = m_ReactingTPs[0].GetBoundingBoxO_XY(m_ReactingTPs[0].AxisOcclusal);
									// Cut the mesh by its extended bounding box and store it in jaw copy
									BBxO = BBxO.GetExtendedAxisLengthOffset(Config.ApplicationSettings.CutBBAxisOffset);

									// change only the meshes local data...
									DentalBaseDotNet.MeshFactoryDotNet.CutMeshByBox(dynamicMorphObject, BBxO, false);
								}

								if (addToViewer)
								{
									// An added imprint starts hidden at 0.4 opacity in the
									// visibility group
									// "VirtualJawImprints\VirtualJawImprint_Articulator_UpperJaw$",
									// and visibleInViewer shows it afterwards.
									dynamicMorphObject.IsAddedToViewer = true;
									dynamicMorphObject.Visible = false;
									dynamicMorphObject.ColorAmbient = Config.ColorParams.GetColor("VirtualJawImprint_Articulator_UpperJaw");
									dynamicMorphObject.ColorDiffuse = Config.ColorParams.GetColor("VirtualJawImprint_Articulator_UpperJaw");
									dynamicMorphObject.SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("VirtualJawImprint_Articulator_UpperJaw"));
									dynamicMorphObject.Opacity = 0.4;
									dynamicMorphObject.RenderMaterial_FreeformingAllowed = null; // hide that
									dynamicMorphObject.NameShort = "VirtualJawImprint_Articulator_UpperJaw";
									string partName = "VirtualJawImprint_Articulator_UpperJaw";
									string group = @"VirtualJawImprints" + @"\";
									string viewerGroup = group + partName + "$";
									dynamicMorphObject.VisibilityGroupName = viewerGroup;
								}

								if (visibleInViewer)
									dynamicMorphObject.Visible = true;

								// A failed Init disposes this side and sets it to null, and a
								// missing imprint below does the same.
								if (!antagonistInUpperJaw.Init(dynamicMorphObject, OnTheFlyAntagonistInfoType.VirtualImprint, null, scanOffset))
								{
									dummy = antagonistInUpperJaw;
									if (dummy != null)
										dummy.Dispose();

									antagonistInUpperJaw = null;
								}
							}
							else
							{
								if (antagonistInUpperJaw != null)
								{
									antagonistInUpperJaw.Dispose();
									antagonistInUpperJaw = null;
								}
							}
						}
					}
					if (AnyTeethInJaw(JawType.Upper, m_ReactingTPs))
					{
						List<ToothPart> allowedParts = refTpJaw.AllPartsOfType(GetAllowedAntagonistPartTypes(), false);
						if (allowedParts != null && allowedParts.Count != 0)
						{
							antagonistInLowerJaw.OffsetDirection = OnTheFlyAntagonistInfo.GetAxisOcclusalForScanPart(allowedParts[0]);
							ViewerObject dynamicMorphObject = GetVirtualImprint(dat, JawType.Lower, refTpJaw, m_ReactingTPs[0].Viewer);
							if (dynamicMorphObject != null)
							{
								if (cutByBB)
								{
									DentalBaseDotNet.OBox3 BBxO = m_ReactingTPs[0].GetBoundingBoxO_XY(m_ReactingTPs[0].AxisOcclusal);
									// Cut the mesh by its extended bounding box and store it in jaw copy
									BBxO = BBxO.GetExtendedAxisLengthOffset(Config.ApplicationSettings.CutBBAxisOffset);

									// change only the meshes local data...
									DentalBaseDotNet.MeshFactoryDotNet.CutMeshByBox(dynamicMorphObject, BBxO, false);
								}

								if (addToViewer)
								{
									dynamicMorphObject.IsAddedToViewer = true;
									dynamicMorphObject.Visible = false;
									dynamicMorphObject.ColorAmbient = Config.ColorParams.GetColor("VirtualJawImprint_Articulator_LowerJaw");
									dynamicMorphObject.ColorDiffuse = Config.ColorParams.GetColor("VirtualJawImprint_Articulator_LowerJaw");
									dynamicMorphObject.SetColorDiffuseAndSpecular(Config.ColorParams.GetColor("VirtualJawImprint_Articulator_LowerJaw"));
									dynamicMorphObject.Opacity = 0.4;
									dynamicMorphObject.RenderMaterial_FreeformingAllowed = null; // hide that
									dynamicMorphObject.NameShort = "VirtualJawImprint_Articulator_LowerJaw";
									string partName = "VirtualJawImprint_Articulator_LowerJaw";
									string group = @"VirtualJawImprints" + @"\";
									string viewerGroup = group + partName + "$";
									dynamicMorphObject.VisibilityGroupName = viewerGroup;
								}

								if (visibleInViewer)
									dynamicMorphObject.Visible = true;

								if (!antagonistInLowerJaw.Init(dynamicMorphObject, OnTheFlyAntagonistInfoType.VirtualImprint, null, scanOffset))
								{
									dummy = antagonistInLowerJaw;
									if (dummy != null)
										dummy.Dispose();

									antagonistInLowerJaw = null;
								}
							}
							else
							{
								if (antagonistInLowerJaw != null)
								{
									antagonistInLowerJaw.Dispose();
									antagonistInLowerJaw = null;
								}
							}
						}
					}
					GC.KeepAlive(this);
					return;
				}
				GC.KeepAlive(this);
			}
		}
		/// <summary>
		/// This overload neither cuts the imprint nor adds it to the viewer. A failed init or a
		/// missing imprint disposes and nulls that side.
		/// </summary>
		void FindAndInitAntagonistData_Dynamic(ref OnTheFlyAntagonistInfo antagonistInUpperJaw, ref OnTheFlyAntagonistInfo antagonistInLowerJaw, double scanOffset)
		{
			if (antagonistInUpperJaw != null && antagonistInLowerJaw != null)
			{
				OnTheFlyAntagonistInfo dummy;
				Jaw refTpJaw = null;

				if (m_ReactingTPs != null && m_ReactingTPs.Count > 0)
				{
					if (m_ReactingTPs[0].Tooth != null)
						refTpJaw = m_ReactingTPs[0].Tooth.Jaw;
					if (refTpJaw == null)
					{
						GC.KeepAlive(this);
						return;
					}

					// Unlike the other overload, this one does not check which jaws hold reacting
					// teeth: both sides are initialised from GetVirtualImprint whenever the two
					// infos exist.
					ViewerObject dynamicMorphObject = GetVirtualImprint(JawType.Upper, refTpJaw, m_ReactingTPs[0].Viewer);
					if (dynamicMorphObject != null)
					{
						if (!antagonistInUpperJaw.Init(dynamicMorphObject, OnTheFlyAntagonistInfoType.VirtualImprint, null, scanOffset))
						{
							antagonistInUpperJaw.Dispose();
							antagonistInUpperJaw = null;
						}
					}
					else
					{
						dummy = antagonistInUpperJaw;
						if (dummy != null)
							dummy.Dispose();

						antagonistInUpperJaw = null;
					}

					dynamicMorphObject = GetVirtualImprint(JawType.Lower, refTpJaw, m_ReactingTPs[0].Viewer);
					if (dynamicMorphObject != null)
					{
						if (!antagonistInLowerJaw.Init(dynamicMorphObject, OnTheFlyAntagonistInfoType.VirtualImprint, null, scanOffset))
						{
							antagonistInLowerJaw.Dispose();
							antagonistInLowerJaw = null;
						}
					}
					else
					{
						dummy = antagonistInLowerJaw;
						if (dummy != null)
							dummy.Dispose();

						antagonistInLowerJaw = null;
					}
				    GC.KeepAlive(this);
					return;
				}
				GC.KeepAlive(this);
			}
		}
		static List<OnTheFlyAntagonistInfo> GetAntagonistToothPartsInfoFor(ToothPart referenceTP, bool useDynamicInsteadOfStatic, List<TPInfoForOnTheFlyFreeforming> TPsInfo, OnTheFlyAntagonistInfo antagonistStaticUJ, OnTheFlyAntagonistInfo antagonistStaticLJ, OnTheFlyAntagonistInfo antagonistDynamicUJ, OnTheFlyAntagonistInfo antagonistDynamicLJ)
		{
			// Simple test, whether all required input information of this module is present
			if (referenceTP == null)
				return null;

			if (referenceTP.Tooth != null && referenceTP.Tooth.Jaw != null)
			{
				// Builds up to four entries: the GivenToothAsAntagonistInfo of the reacting info
				// whose tooth is natHomTooth, then those of its left and right neighbours with the
				// first match each, and finally the jaw-wide antagonist unless it is already
				// listed. The jaw-wide one is the LJ argument for a part ConsiderAsUpperTooth
				// accepts and the UJ argument otherwise, dynamic or static per
				// useDynamicInsteadOfStatic.
				OnTheFlyAntagonistInfo antagonist = useDynamicInsteadOfStatic ? antagonistDynamicLJ : antagonistStaticLJ;
				if (!TPInfoForOnTheFlyFreeforming.ConsiderAsUpperTooth(referenceTP))
					antagonist = useDynamicInsteadOfStatic ? antagonistDynamicUJ : antagonistStaticUJ;

				List<OnTheFlyAntagonistInfo> retval = new List<OnTheFlyAntagonistInfo>();
				if (TPsInfo != null)
				{
					Tooth locTp = referenceTP.Tooth;
					Jaw antagonistJaw            = locTp.Jaw;
					// natHomTooth is looked up in the part's own Jaw by
					// ToothNumberInAntagonistJaw. Without it, only the jaw-wide antagonist can be
					// added.
					Tooth natHomTooth            = antagonistJaw[locTp.ToothNumberInAntagonistJaw];
					if (natHomTooth != null)
					{
						// Find natural upper ? -> Distance 0
						foreach (TPInfoForOnTheFlyFreeforming tpInNatHomToothInfo in TPsInfo)
							if (tpInNatHomToothInfo.ForToothPart.Tooth == natHomTooth && tpInNatHomToothInfo.GivenToothAsAntagonistInfo != null)
							{
								retval.Add(tpInNatHomToothInfo.GivenToothAsAntagonistInfo);
								break;
							}
						// Find natural neighbors ? -> Distance 0
						Tooth neighbor = natHomTooth.LeftNeighbor;
						if (neighbor != null)
						{
							foreach (TPInfoForOnTheFlyFreeforming tpInNatNalLeftNeighbor in TPsInfo)
								if (tpInNatNalLeftNeighbor.ForToothPart.Tooth == neighbor && tpInNatNalLeftNeighbor.GivenToothAsAntagonistInfo != null)
								{
									retval.Add(tpInNatNalLeftNeighbor.GivenToothAsAntagonistInfo);
									break;
								}
						}
						neighbor = natHomTooth.RightNeighbor;
						if (neighbor != null)
						{
							foreach (TPInfoForOnTheFlyFreeforming tpInNatNalRightNeighbor in TPsInfo)
								if (tpInNatNalRightNeighbor.ForToothPart.Tooth == neighbor && tpInNatNalRightNeighbor.GivenToothAsAntagonistInfo != null)
								{
									retval.Add(tpInNatNalRightNeighbor.GivenToothAsAntagonistInfo);
									break;
								}
						}
					}
				}

				if (antagonist != null && !retval.Contains(antagonist))
					retval.Add(antagonist);
				return retval;
			}			
			// null only when the part has no tooth or jaw; an empty list means nothing was found.
			return null;
		}

		// Dispose
		protected virtual void Dispose(bool disposing)
		{
			// disposing true releases everything through _Dispose, and false goes to the empty
			// _DisposeAll.
			if (disposing) 
				_Dispose();
			else
				_DisposeAll();
		}

		public void Dispose()
		{
			// Telling the runtime that finalization is no longer needed follows the explicit
			// release, so the object is not queued for finalization after Dispose.
			Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
	}
	///////////////////////////////////////////////////////////////
}
