/*
 * Decides which teeth of a non-plated model jaw with dies receive model segmentation, declares the
 * jaw scan data it reads and the model-with-dies part it writes, and forbids every part when
 * licensing checks fail. GetApplicableTeeth screens the whole jaw before handing the teeth to the
 * base class, while IsApplicableTooth judges single teeth and sets their priority. OutputPartType
 * switches on OrthoMode and feeds GetModifiedParts, GetGeneratedToothPart and the AutoRun priority
 * rule, so all three follow the same mode setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using DentalConfig;

namespace DentalProcessors
{
    public partial class ModelToothSegmentationProcessor : ToothSegmentationProcessor
    {
        /// <summary>
        /// If setting the control type name or module ID throws, the half-built instance is
        /// disposed before the exception is rethrown.
        /// </summary>
        public ModelToothSegmentationProcessor()
        {
          try
          {
            ControlTypeName = "DentalProcessorControls.ModelToothSegmentationProcessorControl";
            m_DongleModuleID = 18;
          }
          catch 
          {
            Dispose(true);
            throw;
          }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Null or empty input is returned as is, so a null list stays null rather than
            // becoming empty.
            if (tryTeeth == null || tryTeeth.Count == 0)
            {
                GC.KeepAlive(this);
                return tryTeeth;
            }

            // In ortho mode every offered tooth is returned without any jaw or die checks.
            if (Config.ApplicationSettings.OrthoMode)
            {
                GC.KeepAlive(this);
                return tryTeeth;
            }

            // All offered teeth are judged by the first tooth's jaw.
            var jaw = tryTeeth[0].Jaw;
            if (jaw != null && jaw.ModelBuilderSettings != null && !jaw.ModelBuilderSettings.IsPlatedType)
            {
                if (jaw.ModelBuilderSettings.TeethWithDies != null ||
                    jaw.ModelBuilderSettings.TeethWithDiesExt != null)
                {
                    // The base result is kept, but priority is forced to 0 unless
                    // ModelBuildingRequired is true; a null value counts as false through ??
                    // false.
                    var result = base.GetApplicableTeeth(tryTeeth, ref priority);
                    if (!(jaw.ModelBuildingRequired ?? false))
                        priority = 0;

                    GC.KeepAlive(this);
                    return result;
                }
            }

            // No jaw, no settings, a plated model or neither die collection present all end here
            // with an empty list, not null.
            GC.KeepAlive(this);
            return new List<Tooth>();
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (!t.HasValidToothNumber)
            {
                var result = new bool?(false);
                GC.KeepAlive(this);
                return result;
            }

            if (t.Jaw == null)
            {
                GC.KeepAlive(this);
                return false;
            }

            var msc = t.Jaw.ModelBuilderSettings;

            if (msc != null && !msc.IsPlatedType)
            {
                // A tooth qualifies if its number is in TeethWithDies or is a key of
                // TeethWithDiesExt; either collection may be null.
                if ((msc.TeethWithDies != null && msc.TeethWithDies.Contains(t.ToothNumber)) ||
                    (msc.TeethWithDiesExt != null && msc.TeethWithDiesExt.ContainsKey(t.ToothNumber)))
                {
                    // Provisional bridges fall through to the final false even when they have
                    // dies.
                    if (t.ReconstructionType != ReconstructionType.ProvisionalBridge)
                    {
                        // In manual mode priority drops to 0 once the processor was used on the
                        // tooth; under AutoRun it drops once the output part type is already among
                        // the tooth's parts.
                        if (!Config.ApplicationSettings.AutoRun)
                        {
                            if (ProcessorWasUsed(t))
                                toothPriority = 0;
                            else
                                toothPriority = HighPriority;
                        }
                        else
                        {
                            if (t.ToothPartTypes.Contains(OutputPartType))
                                toothPriority = 0;
                            else
                                toothPriority = HighPriority;
                        }

                        // Applicable teeth return null rather than true or false, after the
                        // priority has been set.
                        return null;
                    }
                }
            }

            GC.KeepAlive(this);
            return false;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            var result = ToothPartTypeCollection.ScanDataOfJaw;
            GC.KeepAlive(this);
            return result;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            var result = ToothPartTypeCollection.ScanDataOfJaw.Join(OutputPartType);
            GC.KeepAlive(this);
            return result;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Without DentalCAD permission, work goes on only in model creator mode with model
            // creator permission; otherwise every part is forbidden.
            if (!DentalProcessorDLL.DentalCADAllowed)
            {
                if ((!Config.ApplicationSettings.ModelCreatorMode) || (!DentalProcessorDLL.ModelCreatorAllowed))
                {
                    var result = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return result;
                }
            }

            // State 0 means unchecked and is set to 1 before the dongle call. Success moves it to
            // 2, which skips the check later. On failure it stays 1, so every later call forbids
            // all parts without checking again.
            if (Module1.DongleCheckState == 0)
            {
                Module1.DongleCheckState = 1;
                if (!Module1.DongleActivatorCheckSyncT(18, 0))
                {
                    Module1.OnDongleCheckFailed();
                    var result = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return result;
                }
                else
                    Module1.DongleCheckState = 2;
            }
            else if (Module1.DongleCheckState == 1)
            {
                var result = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return result;
            }

            // After the checks pass, only model builder results and the plain model are off
            // limits.
            var forbidden = ToothPartTypeCollection.ModelBuilderResults.Join(ToothPartType.Model);
            GC.KeepAlive(this);
            return forbidden;
        }

        public override ToothPart GetGeneratedToothPart(Tooth tooth)
        {
            var result = tooth[OutputPartType];
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// The base class appends a tooth number, so tooth 21 gives the key
        /// "ModelSegmented_ToothCorrection21".
        /// </summary>
        protected override string CorrectionMetaDataKey
        {
            get { return "ModelSegmentated_ToothCorrection"; }
        }

        protected override string WasUsedMetaDataKey
        {
            get { return "ModelSegmentedToothUsed_Tooth"; }
        }

        protected ToothPartType OutputPartType
        {
            get
            {
                // Ortho mode writes scanned teeth with dies, and normal mode writes the model with
                // dies.
                var type = Config.ApplicationSettings.OrthoMode
                    ? ToothPartType.ScannedToothWithModelDies
                    : ToothPartType.ModelWithModelDies;
                GC.KeepAlive(this);
                return type;
            }
        }
    }
}
