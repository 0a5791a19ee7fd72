/*
 * Switches the applicable anatomic teeth to their reduced counterparts, after an optional yes/no
 * confirmation. FinalizeAction builds the tooth numbers shown in the question and then defers to
 * the base implementation. FinalizeActionForTooth maps each tooth's current type to its reduced
 * form, records the first replaced type in RemovedReconstructionType, and logs a session event
 * when the type changes.
 */
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System.Collections.Generic;
using System.Windows;

namespace DentalProcessors
{
    public class SwitchToReducedProcessor : IProcessor
    {
        public SwitchToReducedProcessor()
        {
            ControlTypeName = null;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // No tooth parts are reported as modified; only the reconstruction type changes.
            ToothPartTypeCollection result = ToothPartTypeCollection.None;
            return result;
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            // Pressfit is removed from the anatomic set of starting types, and it is also one of
            // the targets FinalizeActionForTooth produces.
            ReconstructionTypeCollection result = new ReconstructionTypeCollection(ReconstructionTypeCollection.Anatomic);
            result.Remove(ReconstructionType.Pressfit);
            return result;
        }

        /// <summary>
        /// When true, FinalizeAction skips the confirmation and goes straight to the base
        /// implementation.
        /// </summary>
        public bool DoNotShowMessagebox { get; set; }

        public override void FinalizeAction()
        {
            string teethNumbers = "";
            foreach (Tooth tooth in ApplicableTeeth)
            {
                // Each number is followed by a space, so the string ends with a space before the
                // second translated part is appended.
                teethNumbers += tooth.ToothNumberForDisplay + " ";
            }
            if (!this.DoNotShowMessagebox)
            {
                string question = ConfigBase.Translation["ReallySwitchToReduced1"] + teethNumbers + ConfigBase.Translation["ReallySwitchToReduced2"];
                string translation = ConfigBase.Translation["SwitchReconstructionType"];
                if (SolverenMessageBox.Show(question, translation, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    // Any answer other than Yes returns here, and the base implementation is not
                    // reached.
                    return;
                }
            }
            base.FinalizeAction();
        }

        public override void FinalizeActionForTooth(Tooth t)
        {
            // This is set before the switch. A tooth with no earlier record therefore gets
            // RemovedReconstructionType equal to its current type, such as Anatomic, and then
            // falls to Reduced below.
            if (!t.RemovedReconstructionType.HasValue)
            {
                t.RemovedReconstructionType = t.ReconstructionType;
            }
            ReconstructionType s = t.ReconstructionType;
            switch (t.ReconstructionType)
            {
                case ReconstructionType.Anatomic:
                    // A tooth whose recorded original type is BondedVeneering or
                    // PartialCoveringCrown is restored to that type instead of becoming Reduced.
                    if (t.RemovedReconstructionType.HasValue && (t.RemovedReconstructionType.Value == ReconstructionType.BondedVeneering || t.RemovedReconstructionType.Value == ReconstructionType.PartialCoveringCrown))
                    {
                        t.ReconstructionType = t.RemovedReconstructionType.Value;
                    }
                    else
                    {
                        t.ReconstructionType = ReconstructionType.Reduced;
                    }
                    break;
                case ReconstructionType.AnatomicPontic:
                    t.ReconstructionType = ReconstructionType.ReducedPontic;
                    break;
                // Inlay, Veneer and OverlayCrown all collapse to Pressfit.
                case ReconstructionType.Inlay:
                    t.ReconstructionType = ReconstructionType.Pressfit;
                    break;
                case ReconstructionType.AnatomicTelescope:
                    t.ReconstructionType = ReconstructionType.ReducedTelescope;
                    break;
                case ReconstructionType.AnatomicAttachment:
                    t.ReconstructionType = ReconstructionType.ReducedAttachment;
                    break;
                case ReconstructionType.Veneer:
                    t.ReconstructionType = ReconstructionType.Pressfit;
                    break;
                case ReconstructionType.OverlayCrown:
                    t.ReconstructionType = ReconstructionType.Pressfit;
                    break;
                // Any other type stays as it is and produces no session event.
                default:
                    break;
            }
            if (s != t.ReconstructionType)
            {
                ErrorReporting.AddSessionEvent("SwitchToReducedReconstructionType(Tooth" + t.ToothNumber.ToString() + ", Old=" + s.ToString() + ", New=" + t.ReconstructionType.ToString() + ")");
            }
        }
    }
}
