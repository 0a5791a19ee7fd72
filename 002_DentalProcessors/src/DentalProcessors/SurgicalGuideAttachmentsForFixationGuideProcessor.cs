/*
 * Adds the step that places attachments for a fixation guide in implant planning, and reports
 * which parts it needs, reads, forbids and how highly it ranks for a set of teeth. Its guide data
 * lives on the current jaw's SurgicalGuideData, so most members return defaults or do nothing when
 * there is no jaw or no such data. Two static license states are shared by all instances: each
 * dongle check runs on the first call only, and its result holds for the rest of the process.
 * PrepareAction and UndoAction work as a pair: the fixation-guide request flags saved by the first
 * are written back by the second.
 */
using DentalData;
using static DentalData.Config;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DentalProcessors
{
    public partial class SurgicalGuideAttachmentsForFixationGuideProcessor : SurgicalGuideAddRemoveStructuresProcessor
    {
        /// <summary>
        /// Values for the two static license states below; Pending means the dongle has not been
        /// queried yet.
        /// </summary>
        private const int LicenseCheckPending = 0;
        private const int LicenseCheckFailed = 1;
        private const int LicenseCheckPassed = 2;
        /// <summary>
        /// Module id that GetApplicableTeeth checks; GetForbiddenParts checks m_DongleModuleID
        /// instead.
        /// </summary>
        private const short SurgicalGuideDongleModuleId = 34;
        /// <summary>
        /// Upper bound, exclusive: any id of 99 or more counts as a failed check without querying
        /// the dongle.
        /// </summary>
        private const short MaximumDongleModuleId = 99;

        private static int s_forbiddenPartsLicenseState = LicenseCheckPending;
        private static int s_applicableTeethLicenseState = LicenseCheckPending;

        /// <summary>
        /// Values saved in PrepareAction and written back in UndoAction; null is a real saved
        /// value, since the request flags themselves are nullable.
        /// </summary>
        private bool? m_fixationGuideCreationForStaticJawIsRequestedBackup = null;
        private bool? m_fixationGuideCreationForMovingJawIsRequestedBackup = null;

        public SurgicalGuideAttachmentsForFixationGuideProcessor()
        {
        }

        private void DisposeManagedResources()
        {
            DisposeUnmanagedResources();
        }

        private void DisposeUnmanagedResources()
        {
            CleanUp();
        }

        /// <summary>
        /// Both branches end in CleanUp, since DisposeManagedResources only forwards to
        /// DisposeUnmanagedResources; the finally blocks make sure the base class is disposed even
        /// if CleanUp throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManagedResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    DisposeUnmanagedResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// The flag is stored in the jaw's guide data rather than in this processor, so it follows
        /// the jaw; with no jaw or guide data it reads false and writes are ignored.
        /// </summary>
        public override bool IsProcessorSkipped
        {
            get
            {
                Jaw currentJaw = GetJaw();
                if (currentJaw != null && currentJaw.SurgicalGuideData != null)
                {
                    return currentJaw.SurgicalGuideData.AddingOfAttachmentsForFixationGuideWasSkipped;
                }
                return false;
            }
            set
            {
                Jaw currentJaw = GetJaw();
                if (currentJaw != null && currentJaw.SurgicalGuideData != null)
                {
                    currentJaw.SurgicalGuideData.AddingOfAttachmentsForFixationGuideWasSkipped = value;
                }
            }
        }

        public override ToothPartTypeCollection CurrentToothPartTypeCollectionForCollisionDetection => ToothPartTypeCollection.SurgicalGuideAttachmentsForFixationGuideProcessorToothPartsForCollisionDetection;

        /// <summary>
        /// Gives the part type the static-jaw guide design was made from, or the default type when
        /// jaw, planning data, guide data or design information is missing.
        /// </summary>
        public override ToothPartType ApplicablePartTypeForStaticJaw
        {
            get
            {
                if (GetJaw() != null && GetJaw().ImplantPlanningData != null && GetJaw().SurgicalGuideData != null)
                {
                    SurgicalGuideDesignInformation surgicalGuideDesignInformation = GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.GetForStaticJaw();
                    ToothPartType result = default(ToothPartType);
                    if (surgicalGuideDesignInformation != null)
                    {
                        result = surgicalGuideDesignInformation.PartUsedForGuideDesign.PartType;
                    }
                    return result;
                }

                return default(ToothPartType);
            }
        }

        /// <summary>
        /// Same as the static-jaw version, but it also needs dual-jaw planning; on single-jaw
        /// planning it always returns the default type.
        /// </summary>
        public override ToothPartType ApplicablePartTypeForMovingJaw
        {
            get
            {
                if (GetJaw() != null && GetJaw().ImplantPlanningData != null && GetJaw().ImplantPlanningData.IsDualJawPlanning && GetJaw().SurgicalGuideData != null)
                {
                    SurgicalGuideDesignInformation surgicalGuideDesignInformation = GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.GetForMovingJaw();
                    ToothPartType result = default(ToothPartType);
                    if (surgicalGuideDesignInformation != null)
                    {
                        result = surgicalGuideDesignInformation.PartUsedForGuideDesign.PartType;
                    }
                    return result;
                }
                return default(ToothPartType);
            }
        }

        /// <summary>
        /// The flags are saved before base.PrepareAction runs, so they hold the values as they were
        /// before this step acted.
        /// </summary>
        public override void PrepareAction()
        {
            if (GetJaw() != null && GetJaw().SurgicalGuideData != null)
            {
                bool? fixationGuideCreationForStaticJawIsRequestedBackup = GetJaw().SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw;
                m_fixationGuideCreationForStaticJawIsRequestedBackup = fixationGuideCreationForStaticJawIsRequestedBackup;
                bool? fixationGuideCreationForMovingJawIsRequestedBackup = GetJaw().SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw;
                m_fixationGuideCreationForMovingJawIsRequestedBackup = fixationGuideCreationForMovingJawIsRequestedBackup;
            }
            base.PrepareAction();
        }

        /// <summary>
        /// The saved flags are restored before the base undo runs; if PrepareAction found no guide
        /// data, whatever the fields held from before is written back.
        /// </summary>
        public override void UndoAction()
        {
            if (GetJaw() != null && GetJaw().SurgicalGuideData != null)
            {
                GetJaw().SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw = m_fixationGuideCreationForStaticJawIsRequestedBackup;
                GetJaw().SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw = m_fixationGuideCreationForMovingJawIsRequestedBackup;
            }
            base.UndoAction();
        }

        /// <summary>
        /// On the first call the state is set to Failed before the check, so an early return leaves
        /// it Failed. An id of zero or less skips the dongle and passes. For example, an id of 34
        /// is checked once, while an id of 120 fails at once. On failure every part type is
        /// forbidden; on success only ConstructionBasePreview is.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (s_forbiddenPartsLicenseState == LicenseCheckPending)
            {
                s_forbiddenPartsLicenseState = LicenseCheckFailed;
                short dongleModuleId = (short)m_DongleModuleID;
                // The id is cast to short first, so an id outside the short range wraps before
                // these comparisons.
                if (dongleModuleId > 0)
                {
                    if (dongleModuleId >= MaximumDongleModuleId || !DongleModule.DongleActivatorCheckSyncT(dongleModuleId, 0))
                    {
                        DongleModule.OnDongleCheckFailed();
                        return ToothPartTypeCollection.All;
                    }
                }
                s_forbiddenPartsLicenseState = LicenseCheckPassed;
            }
            else if (s_forbiddenPartsLicenseState == LicenseCheckFailed)
            {
                return ToothPartTypeCollection.All;
            }

            return new ToothPartTypeCollection(ToothPartType.ConstructionBasePreview);
        }

        /// <summary>
        /// Returns an empty list unless implant planning mode is on and the first tooth's jaw has
        /// both guide and planning data; all teeth are taken to share that jaw.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (ApplicationSettings.ImplantPlanningMode && tryTeeth.Count != 0 && tryTeeth[0].Jaw != null && tryTeeth[0].Jaw.SurgicalGuideData != null && tryTeeth[0].Jaw.ImplantPlanningData != null)
            {
                if (s_applicableTeethLicenseState == LicenseCheckPending)
                {
                    // The state is set to Failed before the dongle query, so the query runs only
                    // once and a failure sticks for every later call.
                    s_applicableTeethLicenseState = LicenseCheckFailed;
                    if (!DongleModule.DongleActivatorCheckSyncT(SurgicalGuideDongleModuleId, 0))
                    {
                        DongleModule.OnDongleCheckFailed();
                        return new List<Tooth>();
                    }
                    s_applicableTeethLicenseState = LicenseCheckPassed;
                }
                else if (s_applicableTeethLicenseState == LicenseCheckFailed)
                {
                    return new List<Tooth>();
                }

                if (ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled)
                {
                    return new List<Tooth>();
                }

                Jaw jaw = tryTeeth[0].Jaw;
                List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
                if (applicableTeeth.Count == 0)
                {
                    return new List<Tooth>();
                }
                // Priority is HighPriority only when at least one fixation request is true and the
                // step was not skipped. A null request counts as false, so static=null with
                // moving=true still gives HighPriority. The teeth are returned even when priority
                // drops to 0.
                priority = HighPriority;
                if (!(jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw.GetValueOrDefault() || jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw.GetValueOrDefault()))
                {
                    priority = 0;
                }
                if (jaw.SurgicalGuideData.AddingOfAttachmentsForFixationGuideWasSkipped)
                {
                    priority = 0;
                }
                return applicableTeeth;
            }
            return new List<Tooth>();
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.SurgicalGuideDesignBasePart, ToothPartType.Implant);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // A new collection is built on each call, so AddRange never changes the shared
            // SurgicalGuideBasePartTypes.
            ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.ConstructionArea);
            toothPartTypeCollection.AddRange(ToothPartTypeCollection.SurgicalGuideBasePartTypes);
            return toothPartTypeCollection;
        }

        /// <summary>
        /// Returns null when there is no jaw or no planning data, but an empty list when no base
        /// part is found, so callers must handle both.
        /// </summary>
        public override List<ToothPart> GetSurgicalGuideTopsForBothJaws()
        {
            if (GetJaw() != null && GetJaw().ImplantPlanningData != null)
            {
                List<ToothPart> guideTops = new List<ToothPart>();
                using (IEnumerator<ToothPart> enumerator = (from x in GetAllPartsForInput(false) where ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(x.PartType) select x).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        guideTops.Add(enumerator.Current);
                    }
                }

                // An empty result breaks into the debugger only when one is attached; otherwise
                // the empty list is returned as normal.
                if (guideTops.Count == 0 && System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
                return guideTops;
            }

            return null;
        }

        /// <summary>
        /// Returns the first input part of a guide base type on the given jaw type, or null if
        /// there is none; unlike the both-jaws version, it does not check for jaw or planning data.
        /// </summary>
        public override ToothPart GetSurgicalGuideTopForJaw(JawType jawType)
        {
            using IEnumerator<ToothPart> enumerator = (from x in GetAllPartsForInput(false)
                where ToothPartTypeCollection.SurgicalGuideBasePartTypes.Contains(x.PartType) && x.JawType == jawType
                select x).GetEnumerator();
            if (enumerator.MoveNext())
            {
                ToothPart toothPart = enumerator.Current;
                return toothPart;
            }

            return null;
        }
    }
}
