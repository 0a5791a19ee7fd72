/*
 * Sets up an editor that changes only the Biomodel part of teeth built from a library
 * reconstruction, and declares which tooth parts it reads, changes and must not touch. Whether it
 * applies is narrowed in two ways. A list of teeth passes only when the first tooth's jaw project
 * directory lies under the configured library directory. A single tooth marked Library is always
 * accepted, with priority 0.
 */
using DentalData;
using DentalNesting;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace DentalProcessors
{
    public class ToothLibraryModelEditorProcessor: ProstheticToothModelEditor
    {
        public ToothLibraryModelEditorProcessor()
        {
            this.ControlTypeName = "DentalProcessorControls.ToothLibraryModelEditorProcessorControl";
            this.MultithreadAction = false;
            this.JawMovementAllowed = false;
            this.m_DongleModuleID = ModuleID.IntegratedToothRange;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Crown, ToothPartType.Root);
        }
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection( ToothPartType.Biomodel);
        }
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection( ToothPartType.Biomodel);
        }
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return new ToothPartTypeCollection(ToothPartType.Biomodel, ToothPartType.Crown, ToothPartType.Root);
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.Library);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (applicableTeeth != null && applicableTeeth.Count > 0)
            {
                // A null or empty project directory rejects the whole list and returns an empty
                // list, not null.
                if (!string.IsNullOrEmpty(applicableTeeth[0].Jaw.ProjectDir))
                {
                    string dir1 = applicableTeeth[0].Jaw.ProjectDir.ToLowerInvariant();
                    string dir2 = Config.ApplicationSettings.LibDir.ToLowerInvariant();
                    // Only the first tooth's jaw is checked, and the prefix match ignores case.
                    // For example, "C:\Lib\Molars" becomes "c:\lib\molars", which starts with
                    // "c:\lib", so the base result is kept.
                    if (dir1.StartsWith(dir2))
                    {
                        return applicableTeeth;
                    }
                }
                return new List<Tooth>();
            }
            // A null or empty base result is passed through unchanged.
            return applicableTeeth;
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // The base check always runs first. For a Library tooth, its result and any priority
            // it set are then overridden.
            var isApplicableTooth = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);

            if (t.ReconstructionType == ReconstructionType.Library)
            {
                toothPriority =  0;
                return true;
            }
            return isApplicableTooth;
        }
    }
}
