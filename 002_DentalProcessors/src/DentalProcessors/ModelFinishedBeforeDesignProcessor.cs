/*
 * Marks model builder result parts as handled by this processor and answers whether any tooth
 * carries that mark. MarkProcessorUsed writes the processor type onto every part it would modify,
 * and the static ModelBuilderFinishedBeforeDesignWasUsed overloads scan teeth parts for that
 * record.
 */
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using System;
using System.Collections.Generic;

using DentalBaseDotNet;

namespace DentalProcessors
{
    public class ModelFinishedBeforeDesignProcessor : IProcessor
    {
        /// <summary>
        /// Only sets the control type name. If that throws, the finally block disposes the base.
        /// </summary>
        public ModelFinishedBeforeDesignProcessor()
        {
            bool initSuccessful = false;
            try
            {
                ControlTypeName = "DentalProcessorControls.ModelFinishedBeforeDesignProcessorControl";
                initSuccessful = true;
            }
            finally
            {
                if (initSuccessful == false) base.Dispose(true);
            }
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Input parts and modified parts are the same model builder result set.
            ToothPartTypeCollection ret = ToothPartTypeCollection.ModelBuilderResults;
            GC.KeepAlive(this);
            return ret;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection ret = ToothPartTypeCollection.ModelBuilderResults;
            GC.KeepAlive(this);
            return ret;
        }

        public override void MarkProcessorUsed()
        {
            // GetAllPartsToModify(false) selects the parts. GetType() is the runtime type, so a
            // subclass instance records its own type.
            List<ToothPart> lst = GetAllPartsToModify(false);

            foreach (ToothPart tp in lst)
            {
                tp.SetProcessorsUsed(this.GetType());
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// True as soon as any part of any tooth records this processor type at least once. An
        /// empty sequence gives false.
        /// </summary>
        public static bool ModelBuilderFinishedBeforeDesignWasUsed(IEnumerable<Tooth> teeth)
        {
            foreach (Tooth t in teeth)
            {
                foreach (ToothPart tp in t.Parts)
                {
                    if (tp.GetProcessorsUsedCount(typeof(ModelFinishedBeforeDesignProcessor)) > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static bool ModelBuilderFinishedBeforeDesignWasUsed(Jaw jaw)
        {
            // The jaw overload checks all teeth of the jaw.
            return ModelBuilderFinishedBeforeDesignWasUsed(jaw.Teeth);
        }
    }
}
