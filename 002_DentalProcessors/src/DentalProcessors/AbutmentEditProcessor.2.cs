/*
 * Defines an abutment-editing processor built on AbutmentBottomProcessor that decides which teeth
 * it can act on, which tooth parts it requires or forbids, and which implant types it accepts.
 * IsApplicableTooth filters candidate teeth and ranks them through its ref priority argument,
 * handing part of the decision to the base class. GetForbiddenParts runs a one-time dongle check,
 * caches the outcome in Module1.kjd, and forbids every part type if the check fails. The processor
 * owns an undo/redo information object that is created in the constructor and disposed on both
 * Dispose paths.
 */
using DentalBase;
using DentalBaseDotNet;
using DentalServices;
using DentalData;
using DentalHelperLib;
using System.Collections.Generic;
using DentalConfig;
using DentalProcessors.Service;
using System;

namespace DentalProcessors
{
    public class AbutmentEditProcessor : AbutmentBottomProcessor
    {
        /// <summary>
        /// Created in the constructor and released by ReleaseUndoInformation, which disposes it and
        /// sets the field to null.
        /// </summary>
        public UndoRedoControlInformation m_UndoRedoControlInformationTops;
        public AbutmentEditProcessor()
        {
            // If any step below throws, constructed stays false and the finally block runs the
            // base Dispose(true) on the partly built object before the exception leaves the
            // constructor.
            bool constructed = false;
            try
            {
                unsafe
                {
                    m_UndoRedoControlInformationTops = new();
                    // This is the same module number, 2, that GetForbiddenParts passes to the
                    // dongle check.
                    m_DongleModuleID = 2;
                    JawMovementAllowed = false;
                    constructed = true;
                }
            }
            finally
            {
                if (!constructed)
                {
                    base.Dispose(true);
                }
            }
        }
        private void DisposeManaged()
        {
            unsafe
            {
                ReleaseUndoInformation();
            }
        }
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Module1.kjd holds the check result across calls: 0 means not yet checked, 1 means
            // failed and 2 means passed. It is set to 1 before the check runs, so a call made
            // while the check is running, or after it has failed, takes the restricted branch.
            if (Module1.kjd == 0)
            {
                Module1.kjd = 1;
                if (!Module1.DongleActivatorCheckSyncT(2, 0))
                {
                    Module1.anit();
                    // On failure every part type is returned as forbidden, and later calls return
                    // the same set through the kjd == 1 branch.
                    ToothPartTypeCollection that = ToothPartTypeCollection.All;
                    // GC.KeepAlive(this), here and in the other methods, keeps the instance
                    // reachable until the method returns.
                    GC.KeepAlive(this);
                    return that;
                }
                Module1.kjd = 2;
            }
            else if (Module1.kjd == 1)
            {
                ToothPartTypeCollection that = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return that;
            }
            // Once the check has passed, only merged parts are forbidden.
            ToothPartTypeCollection result = ToothPartTypeCollection.MergedParts;
            GC.KeepAlive(this);
            return result;
        }
        public override ToothPartTypeCollection GetRequiredParts()
        {
            unsafe
            {
                ToothPartTypeCollection result = new(ToothPartType.FromJaw, ToothPartType.SupportStructureFromJaw);
                GC.KeepAlive(this);
                return result;
            }
        }
        public override ImplantTypeCollection GetRequiredImplantTypes()
        {
            return new ImplantTypeCollection(new ImplantType[] { ImplantType.ScrewedImplant, ImplantType.ImplantMultiple });
        }
        /// <summary>
        /// Returns false, true or the base result (which may be null), and writes toothPriority
        /// along the way. For example, a screwed-implant tooth with an implant config, no
        /// ImplantedTooth part, a Crown but no Extracrown, a Pontic and a non-waxup type ends with
        /// HighPriority and the base result.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            unsafe
            {
                if (t.ImplantConfig == null)
                {
                    bool? result = false;
                    GC.KeepAlive(this);
                    return result;
                }

                // A tooth that already has an implanted-tooth part is accepted at once with the
                // fixed priority 99997, before the base check runs.
                var pImplantedTooth = t[ToothPartType.ImplantedTooth];
                if (pImplantedTooth != null)
                {
                    toothPriority = 99997;
                    bool? result = true;
                    GC.KeepAlive(this);
                    return result;
                }

                // A definite false from the base class ends the check. A null or true result
                // continues, and it is the value returned if the remaining checks pass.
                bool? flag = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
                if (flag.HasValue && !flag.Value)
                {
                    GC.KeepAlive(this);
                    return flag;
                }

                var pCrown = t[ToothPartType.Crown];
                var pExtraCrown = t[ToothPartType.Extracrown];
                // With no crown of either kind the priority is 0, and a Crown without an
                // Extracrown gives HighPriority. With an Extracrown, the priority set by the base
                // call is kept.
                if (pCrown == null && pExtraCrown == null)
                {
                    toothPriority = 0;
                }
                else if (pExtraCrown == null)
                {
                    toothPriority = HighPriority;
                }

                ReconstructionType reconstructionType = t.ReconstructionType;
                bool keepPriority = false;
                // The block runs for non-waxup reconstruction types, except when the
                // separate-waxup setting is on and the tooth has a WaxupScan part.
                if (!ReconstructionTypeCollection.Waxups.Contains(reconstructionType)
                    && (!DentalData.Config.ApplicationSettings.DentalProjectSeparateWaxupScanConsiderForAllReconstructionTypes || t[ToothPartType.WaxupScan] == null))
                {
                    // Here the tooth needs a UserAssignedMesh or ABO_Basement type, or one of the
                    // listed parts. A Crown alone does not qualify.
                    if (t.ReconstructionType != ReconstructionType.UserAssignedMesh
                        && t.ReconstructionType != ReconstructionType.ABO_Basement
                        && t[ToothPartType.Pontic] == null && t[ToothPartType.AnatomicalCrown] == null
                        && t[ToothPartType.Extracrown] == null && t[ToothPartType.ImplantedTooth] == null)
                    {
                        bool? result = false;
                        GC.KeepAlive(this);
                        return result;
                    }
                    keepPriority = true;
                }
                // In the waxup case a tooth without a Crown gets priority 0, which overrides the
                // base priority kept for an Extracrown-only tooth.
                if (!keepPriority && t[ToothPartType.Crown] == null)
                {
                    toothPriority = 0;
                }
                // Only ABO_Basement reconstructions or screwed implants get past this point.
                if (t.ReconstructionType != ReconstructionType.ABO_Basement && t.ImplantType != ImplantType.ScrewedImplant)
                {
                    bool? result = false;
                    GC.KeepAlive(this);
                    return result;
                }
                GC.KeepAlive(this);
                return flag;
            }
        }
        public override void PrepareAction()
        {
            base.PrepareAction();
        }
        /// <summary>
        /// Disposes the object if it is present and clears the field, so a second call does
        /// nothing.
        /// </summary>
        private void ReleaseUndoInformation()
        {
            UndoRedoControlInformation undoRedoControlInformation = m_UndoRedoControlInformationTops;
            undoRedoControlInformation?.Dispose();
            m_UndoRedoControlInformationTops = null;
        }
        public override void FinalizeActionForTooth(Tooth t)
        {
            base.FinalizeActionForTooth(t);
        }
        /// <summary>
        /// Both branches release the undo information and then call the base Dispose from their
        /// finally block. The return inside try does not skip that finally.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    unsafe
                    {
                        DisposeManaged();
                        return;
                    }
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
            try
            {
                unsafe
                {
                    ReleaseUndoInformation();
                    return;
                }
            }

            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
