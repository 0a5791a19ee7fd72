/*
 * Specializes the freeform sculpting processor for the DualscannerFaceScan part, which is both its
 * input and its only modified part. It adds the background mask severity and transparency settings
 * to the construction parameters the base class reports. It disables per-tooth finalization and
 * the freeform finalization update, leaving finalization to the base FinalizeAction.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DentalHelperLib;
using DentalData;
using DentalBaseDotNet;

namespace DentalProcessors
{
    [ProcessorTypeMightNotExistInOlderVersions()]
    public class FaceModelProcessor : FreeformProcessor
    {
        public FaceModelProcessor() : base()
        {
            m_DongleModuleID = 35;
            ControlTypeName = @"DentalProcessorControls.FaceModelProcessorControl";
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.DualscannerFaceScan);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return GetModifiedParts();
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            var coll = base.GetModifiedConstructionParameters();
            var s = new ConstructionParamCollection(ConstructionParam.N_BackgroundMaskSeverity);
            coll.AddRange(s);
            var t = new ConstructionParamCollection(ConstructionParam.TransparencySetting);
            coll.AddRange(t);

            GC.KeepAlive(this);
            return coll;
        }

        /// <summary>
        /// Left empty so that no per-tooth finalization work happens for the face scan.
        /// </summary>
        public override void FinalizeActionForTooth(Tooth t)
        {
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
        }

        public override bool DoesPartRequireFreeformFinalizationUpdate(ToothPart tp)
        {
            return false;
        }

    }
}
