/*
 * Designs ortho tooth models from full or partial jaw scans in ortho or study model mode. It is
 * offered only when both jaw arches have teeth and some jaw scan was already processed by the
 * processor type from GetProcessorUsedRequired. Subclasses replace that type to require a
 * different alignment step. DrawMode only stores the chosen display option, which starts at
 * ToothModel.
 */
using System;
using System.Collections.Generic;
using DentalHelperLib;
using DentalData;
using static DentalData.Config;
using DentalConfig.Ioc;
using DentalProcessors.Models.Interface.Services;

namespace DentalProcessors
{
    [ProcessorTypeMightNotExistInOlderVersions]
    public class OrthoModelDesignProcessor : IProcessor
    {
        public OrthoModelDesignProcessor()
        {
            try
            {
                ControlTypeName = "DentalProcessorControls.Ortho.OrthoModelDesignProcessorControl";
                JawMovementAllowed = false;
                m_DongleModuleID = 31;
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> choosen = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (ApplicationSettings.OrthoMode || ApplicationSettings.StudyModelMode)
            {

                // Both licence flags must be set here, unlike the alignment processor, which
                // accepts any one of its flags.
                if (choosen.Count > 0 && DentalProcessorDLL.OrthoStudyModelAllowed && DentalProcessorDLL.StudyModelAllowed)
                {
                    Jaw jaw = choosen[0].Jaw;
                    // Needs teeth in both upper and lower arches; one arch alone gives an empty
                    // list.
                    if (jaw.UpperTeeth.Count > 0 && jaw.LowerTeeth.Count > 0)
                    {
                        List<ToothPart> parts = jaw.AllPartsOfType(GetInputParts());
                        if (parts != null)
                        {
                            foreach (ToothPart part in parts)
                            {
                                // One input part processed by the required processor is enough to
                                // return all chosen teeth.
                                if (part.GetProcessorsUsedCount(GetProcessorUsedRequired()) > 0)
                                    return choosen;
                            }
                        }
                        return new List<Tooth>();
                    }
                    return new List<Tooth>();
                }
            }
            return new List<Tooth>();
        }

        public DentalHelperLib.Ortho.DrawOptions DrawMode
        {
            get
            {
                return _drawMode;
            }
            set
            {
                _drawMode = value;
            }
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.FullJawModel, ToothPartType.PartialJawModel);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.OrthoToothModel);
        }

        DentalHelperLib.Ortho.DrawOptions _drawMode = DentalHelperLib.Ortho.DrawOptions.ToothModel;


        /// <summary>
        /// Overridden by StudyModelDesignProcessor to require its own alignment processor.
        /// </summary>
        protected virtual System.Type GetProcessorUsedRequired()
        {
            return typeof(OrthoModelAlignmentProcessor);
        }
    }
}
