/*
 * Processor for the next-step selection in surgical-guide implant planning. The constructor sets
 * the control name and the dongle module, and it disposes the base if setup throws.
 * GetApplicableTeeth and GetForbiddenParts each gate on one-shot dongle checks whose state lives
 * in shared Module1 fields. A check runs only while its field is 0, and later calls reuse the
 * result. GenerateSurgicalGuideOutputDataCanStart decides from the jaw's implant bases whether
 * guide output may be generated.
 */
namespace DentalProcessors
{
    #region

    using System;
    using System.Collections.Generic;
    using DentalBaseDotNet;
    using DentalData;
    using DentalHelperLib;

    #endregion

    public class SelectNextStepSurgicalGuideProcessor : DentalHelperLib.ImplantPlanningProcessorBase
    {
        /// <summary>
        /// If any assignment throws, isConstructed stays false and the finally block disposes the
        /// base before the exception propagates.
        /// </summary>
        public SelectNextStepSurgicalGuideProcessor()
        {
            bool isConstructed = false;
            try
            {
                this.ControlTypeName =
                    "DentalProcessorControls.SelectNextStepImplantPlanningProcessorControl";
                // Module ID used by the dongle checks in GetApplicableTeeth and GetForbiddenParts.
                m_DongleModuleID = 34;
                this.MultithreadAction = false;
                isConstructed = true;
            }
            finally
            {
                if (!isConstructed)
                {
                    base.Dispose(true);
                }
            }
        }

        #region IDisposable overloads

        private void IDisposable_Dispose()
        {
        }

        /// <summary>
        ///     Dispose implementation
        /// </summary>
        private void IDisposable_Dispose_BASE()
        {
            IDisposable_Dispose();
        }

        /// <summary>
        ///     Dispose implementation
        /// </summary>
        /// <param name = "disposing" >true to dispose managed resources</param>
        protected override void Dispose(bool disposing)
        {
            // With disposing true, the finally block still runs base.Dispose(true) after the local
            // dispose, even though the try returns. With false, the local dispose runs first and
            // base.Dispose(false) follows. In both paths the base is disposed even if the local
            // step throws.
            if (disposing)
            {
                try
                {
                    this.IDisposable_Dispose_BASE();
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }

            try
            {
                this.IDisposable_Dispose();
            }
            finally
            {
                base.Dispose(false);
            }
        }

        #endregion

        #region ProcessorBase overloads

        /// <summary>
        /// Returns the base's applicable teeth only in implant-planning mode, only when the first
        /// tooth's jaw has both surgical-guide and implant-planning data, and only when both dongle
        /// checks pass. Every other path returns a new empty list.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (Config.ApplicationSettings.ImplantPlanningMode)
            {
                if (applicableTeeth.Count > 0 && applicableTeeth[0].Jaw != null && applicableTeeth[0].Jaw.SurgicalGuideData != null
                    && applicableTeeth[0].Jaw.ImplantPlanningData != null)
                {
                    // Each check field moves from 0 (not run) to 1 (in progress or failed) to 2
                    // (passed). The field is set to 1 before the check, so a failure leaves it at
                    // 1. Example: a first call that fails reports the failure and returns empty; a
                    // second call sees 1 and returns empty without checking again.
                    if (Module1._DongleActivatorCheckSync == 0)
                    {
                        Module1._DongleActivatorCheckSync = 1;
                        if (!!Module1.DongleActivatorCheckSyncT(11, 0))
                        {
                            Module1._DongleActivatorCheckSync = 2;
                        }
                        else
                        {
                            Module1.DongleActivatorCheckFailed();
                            GC.KeepAlive(this);
                            return new List<Tooth>();
                        }
                    }
                    else
                    {
                        if (Module1._DongleActivatorCheckSync == 1)
                        {
                            GC.KeepAlive(this);
                            return new List<Tooth>();
                        }
                    }

                    // The second gate follows the same 0/1/2 states but uses its own field and
                    // this processor's module ID.
                    if (Module1._DongleActivatorCheckSyncG == 0)
                    {
                        Module1._DongleActivatorCheckSyncG = 1;
                        if (!!Module1.DongleActivatorCheckSyncT(m_DongleModuleID, 0))
                        {
                            Module1._DongleActivatorCheckSyncG = 2;
                        }
                        else
                        {
                            Module1.DongleActivatorCheckFailed();
                            GC.KeepAlive(this);
                            return new List<Tooth>();
                        }
                    }
                    else
                    {
                        if (Module1._DongleActivatorCheckSyncG == 1)
                        {
                            GC.KeepAlive(this);
                            return new List<Tooth>();
                        }
                    }

                    // GC.KeepAlive keeps this processor reachable until the return on every path.
                    GC.KeepAlive(this);
                    return applicableTeeth;
                }
            }

            GC.KeepAlive(this);
            return new List<Tooth>();
        }

        /// <summary>
        /// While the parts check has failed or is still in progress, every part type is forbidden;
        /// once it has passed, none is. This check uses a third field, separate from the two teeth
        /// gates.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (Module1._DongleActivatorCheckSyncParts == 0)
            {
                Module1._DongleActivatorCheckSyncParts = 1;
                if (!!Module1.DongleActivatorCheckSyncT(m_DongleModuleID, 0))
                {
                    Module1._DongleActivatorCheckSyncParts = 2;
                }
                else
                {
                    Module1.DongleActivatorCheckFailed();
                    ToothPartTypeCollection _obsolete__result = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return _obsolete__result;
                }
            }
            else
            {
                if (Module1._DongleActivatorCheckSyncParts == 1)
                {
                    ToothPartTypeCollection _obsolete__result = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return _obsolete__result;
                }
            }

            ToothPartTypeCollection _obsolete_result = ToothPartTypeCollection.None;
            GC.KeepAlive(this);
            return _obsolete_result;
        }

        /// <summary>
        /// Only surgical-axis edit parts are taken as input.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.SurgicalAxisEditToothPart);
        }

        public override bool? GetAutoAcceptOnWizardClose()
        {
            return false;
        }

        public override void UndoAction()
        {
            base.UndoAction();
        }

        public override bool SetJawNeedSaveSceneFlagAfterAccept => false;

        /// <summary>
        /// Returns true only when drill guides are supported, the jaw has implant-planning data and
        /// at least one tooth-related implant base, and no report has been created yet. The base
        /// count must then be exactly 2 when both jaws are planned, and exactly 1 otherwise.
        /// Example: both jaws selected with one base gives false, while a single jaw with one base
        /// gives true.
        /// </summary>
        public bool GenerateSurgicalGuideOutputDataCanStart(Jaw jaw)
        {
            if (jaw != null && jaw.ImplantPlanningData != null)
            {
                if (DentalProcessorDLL.DrillGuideSupported)
                {
                    if (jaw.AllPartsOfType(ToothPartType.ToothRelatedImplantBase).Count != 0
                        && !SurgicalGuideInfoGenerationProcessor.HasReportBeenCreated())
                    {
                        var nrOfRequiredImplantTemplates = jaw.AllPartsOfType(ToothPartType.ToothRelatedImplantBase).Count;
                        bool _obsolete_result;
                        if (jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.BothJaws)
                        {
                            _obsolete_result = nrOfRequiredImplantTemplates == 2;
                        }
                        else
                        {
                            _obsolete_result = nrOfRequiredImplantTemplates == 1;
                        }

                        GC.KeepAlive(this);
                        return _obsolete_result;
                    }
                    else
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                }
                else
                {
                    GC.KeepAlive(this);
                    return false;
                }
            }
            else
            {
                GC.KeepAlive(this);
                return false;
            }
        }

        public override bool IsCriticallyInfluencingOutputData => false;

        public override bool DicomObjectRequiredForProcessor => false;

        public override bool IsAvailableInSurgicalGuideStandaloneMode => true;

        #endregion
    }
}
