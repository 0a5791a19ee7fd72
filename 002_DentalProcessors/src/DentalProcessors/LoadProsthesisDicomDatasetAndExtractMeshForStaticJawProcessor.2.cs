using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalBaseDotNet.ColorHelper;
using DentalBaseDotNet.IO;
using DentalConfig;
using DentalData;
using DentalData.DataExchange;
using DentalData.ExtractionCore;
using DentalData.ExtractorCore;
using DentalData.ImplantPlanning;
using DentalHelperLib;
using DentalHelperLib.Threading;

namespace DentalProcessors
{
    /// <summary>
    /// Loads the Dicom dataset for the artificial prosthesis as a mesh (second source format) and extracts a prosthesis mesh.
    /// Simple class task: Loads the prosthesis and provides it in the scene (so that it can get with ICP aligned to the patient mesh
    /// or other types of alignment of the patient data parts.
    /// </summary>
    public class LoadProsthesisDicomDatasetAndExtractMeshForStaticJawProcessor : LoadSecondDicomDatasetAndExtractMeshProcessor
    {

        #region Access methods
        /// <summary>
        /// Gets all teeth where this processor is applicable. Return empty list if no teeth are applicable.
        /// </summary>
        /// <param name="tryTeeth">The teeth for which the popup menu, ribbon bar or control was opened and which will be modified on command execution.</param>
        /// <param name="priority">Priority for this properties node.</param>
        /// <returns>A sub set of teeth where this processor is applicable.</returns>
        public override System.Collections.Generic.List<Tooth> GetApplicableTeeth(System.Collections.Generic.List<Tooth> tryTeeth, ref int priority)
        {
            // The base result is only narrowed below.
            System.Collections.Generic.List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            // The same one-shot check pattern as the other processors, with its own shared state:
            // 0 runs the check, 2 means passed, and a stuck 1 always returns an empty list.
            if (DentExtraWatermarks.wnj == 0)
            {
                DentExtraWatermarks.wnj = 1;
                if (!DentExtraWatermarks.DongleActivatorCheckSyncT(11, 0))
                {
                    DentExtraWatermarks.anit();
                    GC.KeepAlive(this);
                    return new System.Collections.Generic.List<Tooth>();
                }
                DentExtraWatermarks.wnj = 2;
            }

            else if (DentExtraWatermarks.wnj == 1)
            {
                return new System.Collections.Generic.List<Tooth>();
            }

            // Needs planning registration data and at least one head scan on the first tooth's
            // jaw.
            if (teeth.Count > 0 && teeth[0].Jaw != null && teeth[0].Jaw.ImplantPlanningData != null && 
                teeth[0].Jaw.ImplantPlanningData.RegistrationInformation != null &&
                teeth[0].Jaw.DicomHeadScans.Count > 0)
            {
                Jaw jaw = teeth[0].Jaw;
                // Applies only when the static jaw is selected for planning and the workflow is
                // not partial-manual-only.
                if (jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.Static && 
                    jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser != DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.PartialManualOnly)
                {
                    // High priority by default. The checks below can lower it to 0 but still
                    // return the teeth.
                    priority = base.HighPriority;
                    foreach (DicomScan ds in jaw.DicomHeadScans)
                    {
                        // Once any head scan has used the static-jaw dicom-to-dicom registration,
                        // this load step is withheld entirely.
                        if (ds.GetProcessorUsed(typeof(RegisterDicomToDicomForStaticJawProcessor)))
                        {
                            GC.KeepAlive(this);
                            return new System.Collections.Generic.List<Tooth>();
                        }
                    }

                    //Skip this processor step if the prosthesis was already extracted by the static jaw processor.
                    foreach (ToothPart extractedMesh in jaw.AllPartsOfType(ToothPartType.ArtificialProsthesis))
                    {
                        // An earlier run of this same processor type on a prosthesis drops its
                        // priority to 0 rather than hiding the step.
                        if (extractedMesh.GetProcessorsUsed(GetType()))
                        {
                            priority = 0;
                        }
                    }

                    //Skip this processor step if the Dicom alignment should be performed by the user and is not done yet. In that case an extracted prosthesis for the static jaw is not required.
                    if (jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser == DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.AllManually)
                    {
                        priority = 0;
                    }

                    GC.KeepAlive(this);
                    return teeth;
                }

                GC.KeepAlive(this);
                return new System.Collections.Generic.List<Tooth>();
            }

            GC.KeepAlive(this);
            return new System.Collections.Generic.List<Tooth>();
        }

        /// <summary>
        /// True: If the tooth is in the applicable teeth list (called by GetApplicableTeeth); False: In all other cases.
        /// </summary>
        /// <param name="t">The tooth.</param>
        /// <param name="tryTeeth">The teeth for which the popup menu, ribbon bar or control was opened and which will be modified on command execution.</param>
        /// <param name="toothPriority">Priority for this tooth.</param>
        /// <returns>True: If the tooth is in the applicable teeth list (called by GetApplicableTeeth); False: In all other cases.</returns>
        public override bool? IsApplicableTooth(Tooth t, System.Collections.Generic.List<Tooth> tryTeeth, ref int toothPriority)
        {
            // Only lower-jaw teeth are reported as applicable, unlike the upper-only moving-jaw
            // processors.
            bool? retVal = t.IsLower;

            GC.KeepAlive(this);
            return retVal;
        }
        #endregion
        #region Construction
        /// <summary>
        /// Constructor initializes the processor as part of the menu tree.
        /// </summary>
        public LoadProsthesisDicomDatasetAndExtractMeshForStaticJawProcessor()
            : base()
        {
        }
        #endregion

    }
}
