/*
 * Declares a processor that builds inlay parts on premolar teeth from their extremity and cervical
 * input parts, and reports which parts and reconstruction types it modifies, needs or forbids.
 * GetApplicableTeeth returns nothing when either coping setting is on; IsApplicableTooth then adds
 * premolar and copy checks for a cervical input. FinalizeAction reinitializes a mesial axis
 * estimator from the current jaw before handing off to the base.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
    public class OffsetInlayProcessor : IProcessor, IProcessorWithWatchDog
    {
        MesialAxisEstimator estimator;
        /// <summary>
        /// Backing field for WatchDog; it stays null until a watchdog is assigned.
        /// </summary>
        private AsyncOperationWatchDog bbis;

        public OffsetInlayProcessor()
        {
            try
            {
                // Only when this setting is on is a control type named; otherwise ControlTypeName
                // is null.
                if (DentalData.Config.ApplicationSettings.OffsetCopingProcessorShowControl)
                {
                    this.ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
                }
                else
                { ControlTypeName = null; }

                this.MultithreadAction = true;
                // Same module number that GetForbiddenReconstructionType checks with the dongle.
                this.m_DongleModuleID = 10;
            }
            catch (Exception)
            {
                Dispose(true);
                throw;
            }
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Inlay);
        }
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return new ToothPartTypeCollection(ToothPartType.Core);
        }
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            // A failed dongle check for module 10 forbids every reconstruction type; a passing
            // check returns null and adds no restriction.
            return (Module1.DongleActivatorCheckSyncT(10, 0)) ? null : ReconstructionTypeCollection.All;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Forbids every merged part except Primary.
            return new ToothPartTypeCollection(ToothPartTypeCollection.MergedParts).Minus(ToothPartType.Primary);
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection();
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.Premolar);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Extremities, ToothPartType.Cervical);
        }

        public override void FinalizeAction()
        {
            if (estimator == null)
            {
                // Created once and reused; init still runs on every call so it reflects the jaw at
                // finalize time.
                estimator = new MesialAxisEstimator();
            }

            estimator.init(GetJaw());
            base.FinalizeAction();
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {

            bool? ba = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
            // A definite false from the base ends the check; true or null go on to the cervical
            // rules.
            if (ba.HasValue && !ba.Value)
                return ba;

            ToothPart p = GetPartForInput(t);
            // Only a cervical input part adds rules; otherwise the base answer stands.
            if (p != null && p.PartType == ToothPartType.Cervical)
            {
                if (t.ReconstructionType != ReconstructionType.Premolar)
                {
                    return false;
                }
                // The cervical part must belong to this same tooth object, and the tooth must be a
                // copy implant.
                if (t.ImplantType != ImplantType.Copy || !object.ReferenceEquals(p.Tooth, t))
                {
                    return false;
                }
            }
            return ba;

        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Either setting switches the processor off, returning an empty list rather than null.
            if (Config.ApplicationSettings.NoOffsetCopings || Config.ApplicationSettings.NoCopings)
            { return new List<Tooth>(); }
            List<Tooth> b = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (b != null && b.Count > 0)
            {
                return b;
            }

            return b;
        }

        public virtual AsyncOperationWatchDog WatchDog
        {
            get
            {
                return this.bbis;
            }
            set
            {
                this.bbis = value;
            }
        }
    }
}
