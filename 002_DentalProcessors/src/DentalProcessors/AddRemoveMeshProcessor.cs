/*
 * Decides which tooth part types can be loaded or removed as meshes, based on application settings
 * and, in implant planning mode, on the jaw's registration state. GetModifiedParts builds that
 * set. GetApplicableTeeth accepts either a whole jaw or a lone multi-die tooth. FinalizeAction
 * applies the jaw matrix to each modified mesh. A static cache holds the production blank license
 * result, so the license is queried at most once per process.
 */
using System;
using System.Collections.Generic;
using DentalHelperLib;
using DentalData;
using static DentalData.Config;
using static DentalData.ProstheticToothPreset;

namespace DentalProcessors
{
    public class AddRemoveMeshProcessor : IProcessor
    {
        /// <summary>
        /// Cached result of the production blank license checks; null means not yet evaluated, and
        /// being static it is shared by all instances.
        /// </summary>
        private static bool? slb;

        /// <summary>
        /// When false, only a selection covering every tooth of the jaw passes and multi-die teeth
        /// are rejected; when true, partial selections and a lone multi-die tooth pass.
        /// </summary>
        public bool AllowExecuteOnLessThenAllTeethOrMultiDieTeeth;

        public override void PrepareAction()
        {
            ProcessorExceptionReset();
            UndoActionStoreBackup(false);
        }

        public AddRemoveMeshProcessor()
            : base()
        {
            AllowExecuteOnLessThenAllTeethOrMultiDieTeeth = false;
            JawMovementAllowed = false;
            ControlTypeName = "DentalProcessorControls.AddRemoveMeshProcessorControl";
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Implant planning mode returns a fixed collection and skips all the per-setting
            // additions below; a null registration flag counts as false.
            if (Config.ApplicationSettings.ImplantPlanningMode)
            {
                if (GetJaw() != null && (GetJaw().HasImportedImplantPlanningInformationWithPreciseRegistration ?? false))
                {
                    return ToothPartTypeCollection.LoadableInAddRemoveMeshProcessorForImportedImplantPlanningDataInSurgicalGuideMode;
                }
                return ToothPartTypeCollection.LoadableInAddRemoveMeshProcessorForImplantPlanning;
            }
            ToothPartTypeCollection ret = new ToothPartTypeCollection(new ToothPartType[] { ToothPartType.scan_gyp, ToothPartType.scan_set_up, ToothPartType.scan_set_up_jaw, ToothPartType.scan_set_up_bite, ToothPartType.scan_planning_movement_pathway, ToothPartType.surgical_guide_build_template, ToothPartType.surgical_guide_build_drill_sleeve, ToothPartType.surgical_guide_and_denture_build_template, ToothPartType.scan_all_individual_teeth, ToothPartType.scan_stent_splint, ToothPartType.scan_denture_and_stent_splint, ToothPartType.scan_antagonist_set_up,
                ToothPartType.scan_cast_registration_object, ToothPartType.scan_cast_base, ToothPartType.scan_conjoint_model_holding_plate});
            // A null setting counts as true, so denture scans are loadable unless explicitly
            // disabled.
            if (Config.ApplicationSettings.AddRemoveMeshAllowLoadDentureScan.GetValueOrDefault(true))
                ret.Add(ToothPartType.scan_denture);
            if (Config.ApplicationSettings.AddRemoveMeshAllowLoadScanAbutmentScan)
                ret.Add(ToothPartType.scan_abutment);
            if (Config.ApplicationSettings.AddRemoveMeshAllowLoadScanOfSubstructureDesign)
                ret.Add(ToothPartType.scan_model_removable_dental_prosthetic_design);
            if (Config.ApplicationSettings.AbutmentRescanWorkflowSupported)
                ret.Add(ToothPartType.scan_scanagent);
            if (Config.ApplicationSettings.AddRemoveMeshAllowLoadProstheticProductionBlankAlignmentObject)
            {
                // The checks run only on the first call that reaches this point; later calls reuse
                // slb.
                if (!slb.HasValue)
                {
                    bool isLockedToLibrary = false;
                    // Passes only if the license allows alignment (null counts as no) and the DRM
                    // need not be locked to a library; the out value is ignored.
                    slb = ProductionBlankAlignment.IsProductionBlankAlignmentAllowedByLicense(false).GetValueOrDefault(false) && 
                        !ProductionBlankAlignment.IsProductionBlankDRMRequiredToBeLockedToLibrary(out isLockedToLibrary);
                }
                if (slb.GetValueOrDefault())
                    ret.Add(ToothPartType.scan_production_blank_alignment_object);
                else
                    Config.ApplicationSettings.AddRemoveMeshAllowLoadProstheticProductionBlankAlignmentObject = false;
            }
            return ret;
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return ToothPartTypeCollection.All;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return ToothPartTypeCollection.All.Minus(ModelAlignmentProcessor.NotMovableInCorrectJawRelationAndCorrectAntagonistProcessor());
        }

        public override void FinalizeAction()
        {
            // Every part gets the jaw matrix applied to its mesh; only parts whose record lists
            // this processor type then re-read scan plugin data from metadata.
            foreach (ToothPart tp in GetAllPartsToModify(false))
            {
                tp.ApplyTransformationToMeshUsingJawMatrix();
                if (tp.GetProcessorsUsed(this.GetType()))
                {
                    tp.ScanPluginsParseFromMetaData(false);
                }
            }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Rejection is signalled by an empty list; priority is never changed.
            if (!Config.ApplicationSettings.AddRemoveMeshAllowedAtAll)
                return new List<Tooth>();
            if (tryTeeth.Count == 0)
                return tryTeeth;
            // Example: with 14 teeth in the jaw and 3 selected, the selection is rejected while
            // the flag is false.
            if (!AllowExecuteOnLessThenAllTeethOrMultiDieTeeth &&
                tryTeeth.Count < tryTeeth[0].Jaw.Teeth.Count)
                return new List<Tooth>();
            for (int i = 0; i < tryTeeth.Count; i++)
            {
                // A single failing tooth rejects the whole list; a non-multi-die tooth needs a
                // valid tooth number.
                if (tryTeeth[i].IsMultidie)
                {
                    if (tryTeeth.Count > 1 || !AllowExecuteOnLessThenAllTeethOrMultiDieTeeth)
                        return new List<Tooth>();
                }
                else
                {
                    if (!tryTeeth[i].HasValidToothNumber)
                        return new List<Tooth>();
                }
            }
            // The caller's own list is returned, not a copy.
            return tryTeeth;
        }
    }
}
