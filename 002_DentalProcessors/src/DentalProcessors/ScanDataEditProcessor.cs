/*
 * Edits scan data parts and decides how strongly to offer itself for a jaw.
 * GetBestScanDataEditProcessorTypeForCurrentProject picks the duplicate-denture subclass when that
 * workflow applies, and the plain class then returns no teeth. GetApplicableTeeth starts from the
 * mesh-edit result. It can lower the priority for implant castings that were already mesh-edited
 * and for teeth still waiting on abutment marking. It also lowers the priority according to wizard
 * settings, or when the jaw needs tilting. PrepareAction carries the jaw's auto-articulator rerun
 * flag over from one preparation to the next.
 */
namespace DentalProcessors
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DentalBaseDotNet;
    using DentalConfig;
    using DentalData;
    using static DentalData.Config;
    using DentalProcessors.Models.Interface.Services;

    public class ScanDataEditProcessor : MeshEditProcessor
    {
        /// <summary>
        /// Once it becomes true it stays true, and every later PrepareAction sets the flag on the
        /// jaw again.
        /// </summary>
        private bool AutoArticulatorRerunWasRequired;
        private IDentalProcessorFactoryService _processorFactory = DentalConfig.Ioc.DependencyLocator.GetDependency<IDentalProcessorFactoryService>();
        /// <summary>
        /// Static, so every instance shares it. It is created on first use, and the setting read at
        /// that moment fixes which implementation all later calls use.
        /// </summary>
        private static DentalHelperLib.IProcessor AbutmentMarkerProcessorInstance = null;

        /// <summary>
        /// Example: if the jaw flag is true on the first call, the field becomes true. On the next
        /// call the jaw flag is forced back to true even if something cleared it in between.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();
            if (this.AutoArticulatorRerunWasRequired) 
                this.GetJaw().AutoArticulatorRerunRequired = true;
            else
                this.AutoArticulatorRerunWasRequired = this.GetJaw().AutoArticulatorRerunRequired;
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            return null;
        }
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return ToothPartTypeCollection.ScanData;
        }

        public static Type GetBestScanDataEditProcessorTypeForCurrentProject(Jaw jaw)
        {
            if (jaw != null && ProstheticToothSet.UseDuplicateDentureToothWorkflow(jaw.Teeth) == true)
            {
                return typeof(DuplicateDentureMeshEditProcessor);
            }
            return typeof(ScanDataEditProcessor);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (applicableTeeth == null || applicableTeeth.Count == 0)
                return applicableTeeth;

            // The subclass also reaches this check through base.GetApplicableTeeth, and it passes
            // because its type matches.
            if (ProstheticToothSet.UseDuplicateDentureToothWorkflow(tryTeeth) == true)
            {
                if (this.GetType() != typeof(DuplicateDentureMeshEditProcessor))
                {
                    return new List<Tooth>();
                }
            }

            Jaw jaw = applicableTeeth[0].Jaw;
            ModelBuilderSettings modelbuilderSettings = jaw.ModelBuilderSettings;
            if (modelbuilderSettings != null && modelbuilderSettings.ModelType.Class == ModelType.ClassType.ImplantCasting)
            {
                foreach (ToothPart part in jaw.AllPartsOfType(this.GetModifiedParts()))
                {
                    if (part.GetProcessorsUsed(typeof(MeshEditProcessor)))
                    {
                        priority = 0;
                    }
                }
            }
            // Priorities below HighPriority return here, so the abutment-marker, wizard and
            // tilting checks run only for high-priority results.
            if (priority < DentalHelperLib.IProcessor.HighPriority)
                return applicableTeeth;

            if (AbutmentMarkerProcessorInstance == null)
                AbutmentMarkerProcessorInstance = (DentalHelperLib.IProcessor)_processorFactory.CreateProcessor<DentalProcessors.Models.Interface.IAbutmentMarkerProcessor>(DentalData.Config.ApplicationSettings.AbutmentMarkerProcessorUseNewProcessor);

            DentalHelperLib.IProcessor processor = AbutmentMarkerProcessorInstance;

            // The abutment marker processor writes its priority into this local; the caller's
            // priority is not touched by that call.
            int abutmentMarkerProcessorPriority = DentalHelperLib.IProcessor.NotApplicablePriority;
            List<Tooth> abutmentMarkerTeeth = processor.GetApplicableTeeth(tryTeeth, ref abutmentMarkerProcessorPriority);
            bool milledAbutmentPresent = false;
            foreach (Tooth t in applicableTeeth)
            {
                // A milled abutment ends the loop before the marker check for that tooth. It also
                // keeps the wizard rule below from setting priority to 0.
                if (t.ImplantType == ImplantType.MilledAbutmentToDesign)
                {
                    milledAbutmentPresent = true;
                    break;
                }

                if (abutmentMarkerProcessorPriority > DentalHelperLib.IProcessor.NotApplicablePriority)
                {
                    // A tooth that the marker processor applies to, but which has no part marked
                    // as used by AbutmentMarkerProcessor, sets priority to NotApplicablePriority.
                    if (abutmentMarkerTeeth.Contains(t))
                    {
                        var pens = from ToothPart tp in processor.GetAllPartsToModify(t, false) where tp.GetProcessorsUsed(typeof(AbutmentMarkerProcessor)) select tp;


                        if (pens.Any() == false)
                        {
                            priority = DentalHelperLib.IProcessor.NotApplicablePriority;
                        }
                    }
                }
            }

            // If the user is more likely to want to modify the scans then the wizard should emphasize them

            bool showInWizard = jaw.DigitalImpressionScan ? ApplicationSettings.ScanDataEditorShowInWizardForDigitalImpressionScan : ApplicationSettings.ScanDataEditorAlwaysShowInWizard;

            // Priority becomes 0 unless a show-in-wizard setting applies, the ortho-mode setting
            // is on in ortho, study-model or ExoOrtho mode, a milled abutment is present, or the
            // jaw has no ModelBuilderSettings.
            if (!showInWizard &&
                !(ApplicationSettings.ScanDataEditorAlwaysShowInWizardInOrthoMode &&
                (ApplicationSettings.OrthoMode || ApplicationSettings.StudyModelMode || ApplicationSettings.ExoOrthoMode)) &&
                !milledAbutmentPresent &&
                (jaw.ModelBuilderSettings != null))
            {
                priority = 0;
            }
            else if (!jaw.HasArticulatorDataAlignmentAssumed)
            {
                // A null TiltProjectRequired is handled like false: the teeth are scanned to
                // decide.
                bool? needsTilting = jaw.TiltProjectRequired;
                if (needsTilting != true)
                {
                    foreach (Tooth t in jaw.Teeth)
                    {
                        // A tooth counts as needing tilt when it is not a stump, has scan data but
                        // no reconstruction, and has an occlusal axis that is NaN, infinite or
                        // zero; one such tooth is enough.
                        if (t.ReconstructionType != ReconstructionType.Stump
                            && t.GetPartByType(ToothPartTypeCollection.ScanData) != null
                            && t.GetPartByType(ToothPartTypeCollection.Reconstructions) == null
                            && (t.AxisOcclusal.isNaN_Or_Infinity || t.AxisOcclusal.isZeroVector))
                        {
                            needsTilting = true;
                            break; 
                        }
                    }
                }
                if (needsTilting == true)
                    priority = 0;
            }

            return applicableTeeth;
        }
    }
}
