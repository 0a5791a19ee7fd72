/*
 * Declares a processor that takes margin, die surface, bubbles, wax and die parts as input and
 * produces a WaxMirroring part. Metal is forbidden as a resulting reconstruction type. Teeth
 * qualify through the state of their opposed-quadrant tooth, and undo removes the parts recorded
 * in AddedParts.
 */
using DentalData;
using DentalHelperLib;
using System.Collections.Generic;

namespace DentalProcessors {
    public class MirrorHealthyToSituProcessor : IProcessor {
        /// <summary>
        /// UndoAction removes each part listed here but does not clear the list itself.
        /// </summary>
        public List<ToothPart> AddedParts;             //List of added ToothParts
        //Constructor
        public MirrorHealthyToSituProcessor() {
            AllowMultiDie = false;
            ControlTypeName = "DentalProcessorControls.CorrectSituProcessorControl";
            AddedParts = new List<ToothPart>();
            JawMovementAllowed = false;
            m_DongleModuleID=0;
        }
        /// <summary>
        /// Returns the reconstructiontypes for the resulting reconstruction
        /// </summary>
        public override ReconstructionTypeCollection GetForbiddenReconstructionType() {
            return new ReconstructionTypeCollection(ReconstructionType.Metal);
        }
        /// <summary>
        /// Returns the types of parts needed as input
        /// </summary>
        public override ToothPartTypeCollection GetInputParts() {
            return new ToothPartTypeCollection(ToothPartType.Margin, ToothPartType.Diesurf, ToothPartType.Bubbles, ToothPartType.Wax, ToothPartType.Die);
        }
        /// <summary>
        /// Returns the ToothPart that will be modified or generated
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts() {
            return ToothPartType.WaxMirroring;
        }

        public override void UndoAction() {
            foreach (ToothPart part in AddedParts)
                part.RemovePart();
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority) {
            var teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            Tooth toothOpposed;
            var result = new List<Tooth>();
            foreach (var tooth in teeth) {
                toothOpposed = tooth.ToothInOpposedQuadrant;
                // A tooth is kept only if its opposed-quadrant tooth exists, carries a
                // reconstruction that is neither natural nor among the missing-or-without types,
                // and has no WaxMirroring part yet. For example, an opposed tooth with a
                // reconstruction and no WaxMirroring keeps the tooth, while a natural opposed
                // tooth drops it.
                if (toothOpposed != null && !ReconstructionTypeCollection.TeethMissingOrWithoutReconstruction.Contains(toothOpposed.ReconstructionType)
                        && toothOpposed.ReconstructionType != ReconstructionType.NaturalTooth && toothOpposed[ToothPartType.WaxMirroring] == null)
                    result.Add(tooth);
            }
            // The priority is left as the base call set it.
            return result;
        }
    }
}
