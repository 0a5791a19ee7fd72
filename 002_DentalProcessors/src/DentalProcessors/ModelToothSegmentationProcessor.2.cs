/*
 * Decides which teeth of a non-plated model with dies this model segmentation step applies to,
 * ranks those teeth, and declares which tooth parts it reads, modifies and must leave alone.
 * GetApplicableTeeth screens the whole jaw, taken from the first tooth, before delegating to the
 * base implementation. IsApplicableTooth judges one tooth and sets its priority. GetForbiddenParts
 * also runs a one-time dongle check, and its outcome is kept in Module1.sag and shared by later
 * calls.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalConfig;

namespace DentalProcessors
{
    public class ModelToothSegmentationProcessor : ToothSegmentationProcessor
    {
        public ModelToothSegmentationProcessor()
        {
            // flag turns true only after every setting succeeds; if an exception escapes first,
            // the finally block disposes the base object.
            bool flag = false;
            try
            {
                base.ControlTypeName = "DentalProcessorControls.ModelToothSegmentationProcessorControl";
                m_DongleModuleID = 18;
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    base.Dispose(true);
                }
            }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // A null or empty list is handed back as is, so the caller gets null or empty rather
            // than a new list.
            if (tryTeeth == null || tryTeeth.Count == 0)
            {
                return tryTeeth;
            }
            // Ortho mode skips the jaw screening and returns every tried tooth, with priority
            // untouched.
            if (Config.ApplicationSettings.OrthoMode)
                return tryTeeth;
            // Only the first tooth's jaw is inspected; the rest of the list is assumed to share
            // it.
            Jaw jaw = tryTeeth[0].Jaw;
            // The jaw passes only with settings present, not plated, and at least one die
            // collection non-null; a failing jaw yields an empty list, not null.
            if (jaw != null && jaw.ModelBuilderSettings != null && !jaw.ModelBuilderSettings.IsPlatedType && (jaw.ModelBuilderSettings.TeethWithDies != null || jaw.ModelBuilderSettings.TeethWithDiesExt != null))
            {
                List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
                // A null or false ModelBuildingRequired forces priority to 0 after the base
                // computed it, but the teeth are still returned.
                if (!jaw.ModelBuildingRequired.GetValueOrDefault(false))
                {
                    priority = 0;
                }
                return applicableTeeth;
            }
            return new List<Tooth>();
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (!t.HasValidToothNumber || t.Jaw == null)
            {
                return false;
            }
            ModelBuilderSettings modelBuilderSettings = t.Jaw.ModelBuilderSettings;
            // The tooth must appear in TeethWithDies or as a key of TeethWithDiesExt, the settings
            // must not be plated, and the tooth must not be Replacing.
            if (modelBuilderSettings != null && !modelBuilderSettings.IsPlatedType && ((modelBuilderSettings.TeethWithDies != null && modelBuilderSettings.TeethWithDies.Contains(t.ToothNumber)) || (modelBuilderSettings.TeethWithDiesExt != null && modelBuilderSettings.TeethWithDiesExt.ContainsKey(t.ToothNumber))) && t.ReconstructionType != ReconstructionType.Replacing)
            {
                // A finished tooth gets priority 0 and an unfinished one HighPriority; manual runs
                // judge this by ProcessorWasUsed, AutoRun by whether the output part already
                // exists.
                if (!Config.ApplicationSettings.AutoRun)
                {
                    if (base.ProcessorWasUsed(t))
                    {
                        toothPriority = 0;
                    }
                    else
                    {
                        toothPriority = base.HighPriority;
                    }
                }
                else
                {
                    if (t.ToothPartTypes.Contains(this.OutputPartType))
                    {
                        toothPriority = 0;
                    }
                    else
                    {
                        toothPriority = base.HighPriority;
                    }
                }
                // Accepted teeth return null, not true; rejected ones return false.
                return null;
            }
            return false;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return ToothPartTypeCollection.ScanDataOfJaw;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return ToothPartTypeCollection.ScanDataOfJaw.Join(this.OutputPartType);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (!DentalProcessorDLL.DentalCADAllowed && (!Config.ApplicationSettings.ModelCreatorMode || !DentalProcessorDLL.ModelCreatorAllowed))
            {
                return ToothPartTypeCollection.All;
            }
            // Trace: sag 0 becomes 1 and the dongle is checked with 18, the same value as
            // m_DongleModuleID; on failure anit runs and sag stays 1, so later calls return All;
            // on success sag becomes 2 and later calls skip the check.
            if (Module1.sag == 0)
            {
                Module1.sag = 1;
                if (!Module1.DongleActivatorCheckSyncT(18, 0))
                {
                    Module1.anit();
                    return ToothPartTypeCollection.All;
                }
                Module1.sag = 2;
            }
            else if (Module1.sag == 1)
            {
                return ToothPartTypeCollection.All;
            }
            return ToothPartTypeCollection.ModelBuilderResults.Join(ToothPartType.Drilling);
        }

        public override ToothPart GetGeneratedToothPart(Tooth tooth)
        {
            return tooth[this.OutputPartType];
        }

        /// <summary>
        /// ToothSegmentationProcessor appends a tooth number, so tooth 14 gives
        /// "ModelSegmentated_ToothCorrection14".
        /// </summary>
        protected override string CorrectionMetaDataKey => "ModelSegmentated_ToothCorrection";

        protected override string WasUsedMetaDataKey => "ModelSegmentedToothUsed_Tooth";

        /// <summary>
        /// Read on every call, so changing OrthoMode changes which part GetGeneratedToothPart and
        /// GetModifiedParts use.
        /// </summary>
        protected ToothPartType OutputPartType => (ToothPartType)(Config.ApplicationSettings.OrthoMode ? 155 : 138);
    }
}
