/*
 * Restricts the die-with-bore model processor to pre-op model builds and takes every original
 * tooth part as input.
 */
using System;
using System.Runtime.InteropServices;
using DentalData;
using static DentalData.Config;

namespace DentalProcessors
{
    public class ModelDieWithBorePreopProcessor : ModelDieWithBoreProcessor
    {
        [return: MarshalAs(UnmanagedType.U1)]
        protected override bool IsApplicable(ModelBuilderSettings mbs)
        {
            // Applies only with settings present, outside study-model mode, with alignment not
            // flagged invalid, for a non-plated model whose class is PreOp.
            if (mbs != null && !ApplicationSettings.StudyModelMode && mbs.alignment_is_invalid != true && !mbs.IsPlatedType && mbs.ModelType.Class == ModelType.ClassType.PreOp)
            {
                byte v = 1;
                GC.KeepAlive(this);
                return v != 0;
            }
            byte u = 0;
            GC.KeepAlive(this);
            return u != 0;
        }

        /// <summary>
        /// If construction throws before finishing, the finally block disposes the base.
        /// </summary>
        public ModelDieWithBorePreopProcessor()
        {
            ModelDieWithBoreProcessor preopProcessor;
            bool okFlag0001 = false;
            try
            {
                preopProcessor = new ModelDieWithBoreProcessor();
                ((IDisposable) preopProcessor).Dispose();
                // Reuses the user interface control of the base die-with-bore processor.
                this.ControlTypeName = "DentalProcessorControls.ModelDieWithBoreProcessorControl";
                okFlag0001 = true;
            }
            finally
            {
                if (!okFlag0001)
                {
                    base.Dispose(true);
                }
            }
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.AllOriginalToothParts);
        }
    }
}
