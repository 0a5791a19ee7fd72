/*
 * Runs the density reference step without a control, taking values from the recent-values file and
 * then from the default suggestion settings. GetApplicableTeeth accepts teeth only when the base
 * priority is non-zero and either prompting is off or the jaw is in interactive mode. Outside
 * interactive mode it also needs all four values to be specified in the file. FinalizeAction does
 * not call the base, so it never saves the file or updates head scan use counts.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic; using Alphaleonis.Win32.Filesystem;
using File = Alphaleonis.Win32.Filesystem.File;

using DentalHelperLib;
using DentalData;
using DentalBaseDotNet;
using DentalConfig;
using ImplantPlanningInfoFile;
using static DentalData.ImplantPlanning;

namespace DentalProcessors
{
	public class BoneDensityReferenceDefinitionProcessorAutomatic : BoneDensityReferenceDefinitionProcessor, IDisposable
	{
		public BoneDensityReferenceDefinitionProcessorAutomatic() : base()
		{
            // Don't set a control type name for automatic ,so no automatic control is displayed by batch processing. It 
            // uses recently used density references instead and runs in automatic mode
            this.ControlTypeName = null;
            m_DongleModuleID = 11;
            this.InteractivityRequired = false;
            this.MultithreadAction = false;
        }

		/// <summary>
		/// The base can return teeth with priority 0, which means references are already set or
		/// skipped. In that case this override returns an empty list instead.
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
            List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (teeth.Count > 0 && priority != 0)
            {
                if (ApplicationSettingsProviderImplantPlanning.Instance.AlwaysPromptForDensityReferenceDefinition == false || this.GetCurrentInspectionModeState(teeth[0].Jaw) == InspectionModeState.InteractiveMode)
                {
                    ImplantPlanningInfoFile.ImplantPlanningDensityReferences recentlyUsedDensityReferenceForm = null;

                    // A locked or unreadable file makes the step inapplicable rather than failing.
                    try
                    {
                        if (ApplicationSettingsProviderImplantPlanning.Instance.LoadRecentlyUsedDensityValuesAsSuggestedValues == true)
                        {
                            recentlyUsedDensityReferenceForm = this.GetRecentlyUsedDensityValuesFromFile();
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        return new List<Tooth>();
                    }
                    catch (IOException)
                    {
                        return new List<Tooth>();
                    }

                    // Missing or incomplete file values are accepted only in interactive mode.
                    if (recentlyUsedDensityReferenceForm == null || 
                        recentlyUsedDensityReferenceForm.TissueReferenceValueSpecified == false || 
                        recentlyUsedDensityReferenceForm.BoneReferenceValueSpecified == false || 
                        recentlyUsedDensityReferenceForm.ToothReferenceValueSpecified == false || 
                        recentlyUsedDensityReferenceForm.ThresholdReferenceValueSpecified == false)
                    {
                        if (this.GetCurrentInspectionModeState(teeth[0].Jaw) != InspectionModeState.InteractiveMode)
                        {
                            return new List<Tooth>();
                        }
                    }
                    return teeth;
                }
            }
            return new List<Tooth>();
		}

        /// <summary>
        /// Applies the values the file specifies through the property setters, so each one passes
        /// through SetReferenceValue. Any reference that still reads null then takes its default
        /// suggestion; the tooth reference uses the enamel default. File read errors are not caught
        /// here.
        /// </summary>
        public override void FinalizeAction()
        {
            ImplantPlanningInfoFile.ImplantPlanningDensityReferences implantPlanningDensityReferences = GetRecentlyUsedDensityValuesFromFile();
            if (implantPlanningDensityReferences != null)
            {
                if (implantPlanningDensityReferences.TissueReferenceValueSpecified) this.TissueReferenceValue = implantPlanningDensityReferences.TissueReferenceValue;
                if (implantPlanningDensityReferences.BoneReferenceValueSpecified) this.BoneReferenceValue = implantPlanningDensityReferences.BoneReferenceValue;
                if (implantPlanningDensityReferences.ToothReferenceValueSpecified) this.ToothReferenceValue = implantPlanningDensityReferences.ToothReferenceValue;
                if (implantPlanningDensityReferences.ThresholdReferenceValueSpecified) this.ThresholdReferenceValue = implantPlanningDensityReferences.ThresholdReferenceValue;
            }

            if (this.TissueReferenceValue == null)
            {
                this.TissueReferenceValue = (float)ApplicationSettingsProviderImplantPlanning.Instance.DefaultSuggestionDensityTissue;
            }

            if (this.BoneReferenceValue == null)
            {
                this.BoneReferenceValue = (float)ApplicationSettingsProviderImplantPlanning.Instance.DefaultSuggestionDensityBone;
            }

            if (this.ToothReferenceValue == null)
            {
                this.ToothReferenceValue = (float)ApplicationSettingsProviderImplantPlanning.Instance.DefaultSuggestionDensityEnamel;
            }

            if (this.ThresholdReferenceValue == null)
            {
                this.ThresholdReferenceValue = (float)ApplicationSettingsProviderImplantPlanning.Instance.DefaultSuggestionDensityThreshold;
            }

            // In interactive mode the jaw's iso surface threshold follows the bone reference,
            // falling back to 300 when that reads null.
            if (this.GetJaw() != null &&
                this.GetJaw().DicomDataSettings != null &&
                this.CurrentInspectionModeState == InspectionModeState.InteractiveMode)
            {
                this.GetJaw().DicomDataSettings.CurrentIsoSurfaceThresholdValue = this.BoneReferenceValue ?? 300;
            }
        }

        #region Cleanup
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        #endregion
    }
}
