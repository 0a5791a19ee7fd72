// Stand-in for the CAD host's base of the implant planning processors
// (DentalHelperLib.ImplantPlanningProcessorBase); not the host's code.
// It adds to IProcessor the case's DICOM volume, the jaw's inspection mode and what a planning step
// shows (presets, visible parts and objects: kept, not drawn). A step that needs the DICOM volume
// (DicomObjectRequiredForProcessor) finds no applicable teeth while the case has none.
using System.Collections.Generic;
using System.Linq;
using DentalData;
using static DentalData.ImplantPlanning;

namespace DentalHelperLib
{
    public class ImplantPlanningProcessorBase : IProcessor
    {
        /// <summary>The step waits for the user; false for steps that run on their own.</summary>
        public bool InteractivityRequired = true;

        /// <summary>The DICOM volume the step works on: the jaw's first head scan, or null.</summary>
        public DicomScan DicomObject => GetJaw()?.DicomHeadScans.FirstOrDefault();

        /// <summary>Whether the step's result feeds the output data (so that redoing it deletes that data).</summary>
        public virtual bool IsCriticallyInfluencingOutputData => true;

        /// <summary>Whether the step needs a DICOM volume; without one it finds no applicable teeth.</summary>
        public virtual bool DicomObjectRequiredForProcessor => true;

        /// <summary>Whether this base loads the user's arrangement of the planning views.</summary>
        protected virtual bool LoadImplantPlanningViewUserArrangementsInBaseClass => true;

        protected virtual ImplantPlanningVisualizationPreset DefaultVisualizationPreset => ImplantPlanningVisualizationPreset.StandardCAD;

        protected virtual ToothPartTypeCollection DefaultToothPartVisibilities => ToothPartTypeCollection.All;

        protected virtual ViewerObjectVisibilities DefaultViewerObjectVisibilities => ViewerObjectVisibilities.None;

        /// <summary>The surgical guide parts deleted together with the output data.</summary>
        protected virtual ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted => new ToothPartTypeCollection();

        public override bool IsAvailableInImplantPlanning => true;

        /// <summary>The jaw's inspection mode; None without a jaw or planning data.</summary>
        public InspectionModeState GetCurrentInspectionModeState(Jaw jaw)
        {
            return jaw?.ImplantPlanningData?.InspectionModeState ?? InspectionModeState.None;
        }

        /// <summary>The inspection mode of the step's jaw; setting it needs the jaw's planning data.</summary>
        public InspectionModeState CurrentInspectionModeState
        {
            get => GetCurrentInspectionModeState(GetJaw());
            set
            {
                ImplantPlanningData data = GetJaw()?.ImplantPlanningData;
                if (data != null)
                    data.InspectionModeState = value;
            }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (DicomObjectRequiredForProcessor && (tryTeeth.Count == 0 || tryTeeth[0].Jaw == null || tryTeeth[0].Jaw.DicomHeadScans.Count == 0))
                return new List<Tooth>();
            return base.GetApplicableTeeth(tryTeeth, ref priority);
        }

        /// <summary>The extra planning objects that the last step showed.</summary>
        public static ViewerObjectVisibilities CurrentViewerObjectVisibilities { get; private set; }

        /// <summary>
        /// Shows the jaw's parts whose type is in the collection and hides the others (a null
        /// collection shows every part), and keeps which extra planning objects are shown.
        /// </summary>
        public static void ApplyViewerObjectVisibilityForProcessor(Jaw jaw, ToothPartTypeCollection visibleParts, ViewerObjectVisibilities viewerObjects = ViewerObjectVisibilities.None)
        {
            CurrentViewerObjectVisibilities = viewerObjects;
            if (jaw == null)
                return;
            foreach (ToothPart part in jaw.AllParts)
                part.Visible = visibleParts == null || visibleParts.Contains(part.PartType);
        }

        protected virtual ToothPartTypeCollection DefaultToothPartMouseColliders => ToothPartTypeCollection.All;

        protected virtual ViewerObjectMouseColliders DefaultViewerObjectMouseColliders => ViewerObjectMouseColliders.None;

        /// <summary>The DICOM visualization modes the step disables (a bit mask; DicomVisualizationRestrictions).</summary>
        protected virtual int DisabledDicomVisualizationTypes => DicomVisualizationRestrictions.NoRestrictions;

        /// <summary>The licence question for a module under this name: handed on to DongleChecks, which refuses (and the missing licence is reported).</summary>
        public bool DongleActivatorRestrictionT(int moduleId)
        {
            bool licensed = DongleChecks.DongleActivatorCheckSyncT(moduleId, 0);
            if (!licensed)
                DongleChecks.ReportMissingLicense(moduleId);
            return licensed;
        }

        /// <summary>The arrangements of the planning views that the step's preset buttons offer.</summary>
        public virtual List<ImplantPlanningVisualizationPreset> DefaultArrangementPresets => new List<ImplantPlanningVisualizationPreset> { DefaultVisualizationPreset };

        /// <summary>Whether the DICOM data is an input of the step; null when the step does not say.</summary>
        public override bool? DicomDataIsInputPart => null;

        /// <summary>The jaw the step works on: that of its first applicable tooth (None without one).</summary>
        public override JawType CurrentWorkingJaw => ApplicableTeeth.Count == 0 ? JawType.None : ApplicableTeeth[0].IsUpper == true ? JawType.Upper : JawType.Lower;

        /// <summary>Whether the step works on one jaw only (the host then offers it per jaw).</summary>
        protected virtual bool ProcessorNeedsToRunOnSingleJaw => false;

        /// <summary>The host calls it when the planning closes while the step is open; nothing is held at this level.</summary>
        public virtual void ShutDownImplantProcessor()
        {
        }

        /// <summary>The jaw whose parts the step shows: both unless a step says otherwise.</summary>
        public virtual JawType DefaultJawTypeForVisibleToothParts => JawType.Both;

        /// <summary>Resets the output data of the planning (its output managers); the base has none.</summary>
        public virtual void CleanupOutputDataManagers()
        {
        }

        /// <summary>Whether the user may keep the output data made after this step when the step is run again.</summary>
        public virtual bool UserMayKeepOutputData => false;

        /// <summary>How the DICOM volume is shown while the step runs.</summary>
        protected virtual DentalBaseDotNet.VoxelationObject.VisualizationMode DefaultVisualizationType => DentalBaseDotNet.VoxelationObject.VisualizationMode.Normal;

        /// <summary>Whether the user's arrangement of the views is saved for the whole step (else per tooth).</summary>
        protected bool SaveUserViewArrangementForWholeStep { get; set; } = true;

        /// <summary>Whether the viewer's freeform buttons let the user move the parts; the viewer shows no buttons here.</summary>
        public bool ViewerFreeformButtonsAllowed { get; private set; }

        protected void SetViewerFreeformButtons(bool allowFreeforming)
        {
            ViewerFreeformButtonsAllowed = allowFreeforming;
        }

        /// <summary>
        /// Where the step influences the output data critically, the output made from the planning (the parts of the types
        /// SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted names, on the jaw's teeth) is deleted and the implants are
        /// marked as without output. True: the step may go on (the stand-in asks no question).
        /// </summary>
        protected bool DeleteImplantPlanningOutputDataIfProcessorInfluencesItCritically()
        {
            Jaw jaw = GetJaw();
            if (!IsCriticallyInfluencingOutputData || jaw == null)
                return true;
            ToothPartTypeCollection outputTypes = SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted;
            foreach (Tooth tooth in jaw.Teeth)
            {
                foreach (ToothPart part in tooth.GetAllPartsByType(outputTypes))
                    tooth.RemovePart(part);
                foreach (ToothPart part in tooth.Parts.ToList())
                {
                    if (part is PlanningImplant implant)
                    {
                        implant.IsOutputDataGeneratedForMe = false;
                        implant.IsSurgicalGuideOutputDataGeneratedForMe = false;
                    }
                }
            }
            return true;
        }

        /// <summary>The step whose arrangement of the planning views was last loaded, and the preset it was loaded with.</summary>
        public static string ImplantPlanningViewUserArrangementsProcessorName { get; private set; }

        public static ImplantPlanningVisualizationPreset ImplantPlanningViewUserArrangementsPreset { get; private set; }

        /// <summary>Loads the user's arrangement of the planning views for the step (no view is arranged here: the step and preset are remembered).</summary>
        public static void SetImplantPlanningViewUserArrangementsFromFile(string processorName, ImplantPlanningVisualizationPreset preset)
        {
            ImplantPlanningViewUserArrangementsProcessorName = processorName;
            ImplantPlanningViewUserArrangementsPreset = preset;
        }

        /// <summary>Keeps the volume's data loaded while the step uses it.</summary>
        public static void DisableUnloadingDicomData(Jaw jaw, DicomScan scan)
        {
            if (scan != null)
                scan.DisableUnloadingThisObject = true;
        }

        /// <summary>
        /// Keeps the volume's visualization mode in the modes the step allows: the mode in use is stored in prior; when the
        /// restrictions (a bit mask, bit n for mode n) disable it, the volume is switched to the fallback mode.
        /// </summary>
        public static void RestrictDicomVisualizationMode(DicomScan scan, int restrictions, DentalBaseDotNet.VoxelationObject.VisualizationMode fallback, ref DentalBaseDotNet.VoxelationObject.VisualizationMode prior)
        {
            if (scan == null)
                return;
            prior = scan.CurrentVisualizationMode;
            int bit = (int)scan.CurrentVisualizationMode;
            if (bit < 32 && (restrictions & (1 << bit)) != 0)
                scan.CurrentVisualizationMode = fallback;
        }
    }
}
