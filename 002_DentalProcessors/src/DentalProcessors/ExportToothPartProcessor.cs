using System.Collections.Generic;
using DentalHelperLib;
using DentalConfig;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// This Processor exports a ToothPart.
    /// </summary>
    public class ExportToothPartProcessor: IProcessor
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ExportToothPartProcessor()
        {
            // On failure the half-built instance is disposed before the exception goes on to the
            // caller.
            try
            {
                ControlTypeName = "DentalProcessorControls.ExportToothPartProcessorControl";
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }

        public void SaveMesh(ViewerObject mesh, string path)
        {

        }

        /// <summary>
        /// Prepare this Processor when the Processor gets triggered by the user.
        /// </summary>
        public override void PrepareAction()
        {
            // Clears any exception state left over from an earlier run before this run starts.
            ProcessorExceptionReset();

            UndoActionStoreBackup(false);
        }

        /// <summary>
        /// Return the teeth this Processor can be applied to.
        /// </summary>
        /// <param name="tryTeeth">The target teeth to check.</param>
        /// <param name="priority">Variable is set by Processor if highlighted</param>
        /// <returns>The target teeth this Processor can be applied to.</returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Every target tooth is accepted unchanged and priority is left as passed in. A null
            // or empty list comes back as it was given.
            return tryTeeth;
        }

        /// <summary>
        /// Finalize this Processor.
        /// </summary>
        public override void FinalizeAction()
        {
        }
    }
}
