using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// The model attachment step: its control places the attachments (text labels, ...) on the parts
    /// this step modifies; once a tooth is done, the part it modified is post-processed.
    /// </summary>
    public class ModelAttachmentProcessor : IProcessor
    {
        public override void FinalizeActionForTooth(Tooth t)
        {
            base.FinalizeActionForTooth(t);
            PostProcessBase(GetPartToModify(t));
        }

        /// <summary>
        /// Called after the action on one tooth has been completed, with the one part it modified
        /// (null when the tooth has none). Nothing to do here; subclasses add their own.
        /// </summary>
        protected virtual void PostProcessBase(ToothPart part)
        {
        }
    }
}
