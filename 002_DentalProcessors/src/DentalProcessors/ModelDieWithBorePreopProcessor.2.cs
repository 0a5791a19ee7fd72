/*
 * Runs the die-with-bore step for partial-implant models that are not plated, whose alignment is
 * not marked invalid, outside study model mode. It reads ModelDieWithBoreModification parts and
 * uses the die-with-bore processor control.
 */
using System.Collections.Generic;
using DentalData;

namespace DentalProcessors
{
    public class ModelDieWithBorePreopProcessor : ModelDieWithBoreProcessor
    {
        protected override bool IsApplicable(ModelBuilderSettings mbs)
        {
            // Null settings make the processor not applicable, and a null alignment_is_invalid
            // counts as false.
            return !Config.ApplicationSettings.StudyModelMode && mbs != null && !mbs.alignment_is_invalid.GetValueOrDefault(false) && mbs.IsPlatedType == false && mbs.ModelType.Class == ModelType.ClassType.PartialImplant;
        }

        public ModelDieWithBorePreopProcessor()
        {
            // The flag becomes true only when the try block completes; if anything before that
            // throws, the finally block disposes the partly built object.
            bool deallocationAndReleaseFailed = false;
            try
            {
                using (var processor = new ModelDieWithBoreProcessor())
                {
                    this.ControlTypeName = "DentalProcessorControls.ModelDieWithBoreProcessorControl";
                }
                deallocationAndReleaseFailed = true;
            }
            finally
            {
                if (!deallocationAndReleaseFailed)
                {
                    this.Dispose(true);
                }
            }
        }

        public override DentalData.ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ModelDieWithBoreModification);
        }
    }
}
