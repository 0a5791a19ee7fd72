/*
 * Decides which teeth the abutment editing step applies to and at what priority. It requires an
 * implant configuration, scanbody and implant position parts, and a custom abutment type. It
 * forbids parts according to a one-time activation check. It owns an undo/redo information object
 * for tops, which is released on either dispose path. IsApplicableTooth keeps the base result
 * unless its own rules reject the tooth, but it rewrites the priority based on which abutment, top
 * and waxup parts exist.
 */
using System;
using System.Collections.Generic;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public class AbutmentEditProcessor : AbutmentBottomProcessor
    {
        /// <summary>
        /// Undo/redo state for tops. It is created in the constructor and disposed and set to null
        /// by ReleaseUndoRedoInformation.
        /// </summary>
        public UndoRedoControlInformation m_UndoRedoControlInformationTops;

        public AbutmentEditProcessor()
        {
            m_UndoRedoControlInformationTops = new UndoRedoControlInformation();
            m_DongleModuleID = 2;
            JawMovementAllowed = false;
        }

        private void DisposeManaged()
        {
            ReleaseUndoRedoInformation();
        }

        /// <summary>
        /// Module1.rkv works as a three-state latch. At 0 the check runs once, and rkv is set to 1
        /// before it, so a failed check leaves it at 1; success moves it to 2. While it stays at 1,
        /// every later call forbids all parts without checking again; otherwise only merged parts
        /// are forbidden.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (Module1.rkv == 0)
            {
                Module1.rkv = 1;
                if (!Module1.DongleActivatorCheckSyncT(2, 0))
                {
                    Module1.auog();
                    return ToothPartTypeCollection.All;
                }
                Module1.rkv = 2;
            }
            else if (Module1.rkv == 1)
            {
                return ToothPartTypeCollection.All;
            }
            return ToothPartTypeCollection.MergedParts;
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ImplantScanbody, ToothPartType.ImplantPosition);
        }

        public override ImplantTypeCollection GetRequiredImplantTypes()
        {
            ImplantType[] array = new ImplantType[2]
            {
                ImplantType.CustomAbutment,
                ImplantType.CustomAbutmentWithCrown
            };
            return new ImplantTypeCollection(array);
        }

        /// <summary>
        /// A tooth with a merged abutment returns before the base call, with priority 99997.
        /// Otherwise a base false is returned as is.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t.ImplantConfig == null)
            {
                return false;
            }
            if (t[ToothPartType.AbutmentMerged] != null)
            {
                toothPriority = 99997;
                return true;
            }
            bool? result = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
            if (result.HasValue && !result.Value)
            {
                return result;
            }
            // Priority 0 when neither abutment bottom nor top exists; HighPriority when a bottom
            // exists but no top.
            if (t[ToothPartType.AbutmentBottom] == null && t[ToothPartType.AbutmentTop] == null)
            {
                toothPriority = 0;
            }
            else if (t[ToothPartType.AbutmentTop] == null)
            {
                toothPriority = HighPriority;
            }
            bool isWaxup = ReconstructionTypeCollection.Waxups.Contains(t.ReconstructionType);
            // The separate waxup scan counts only when the application setting is on.
            bool hasSeparateWaxupScan = Config.ApplicationSettings.DentalProjectSeparateWaxupScanConsiderForAllReconstructionTypes && t[ToothPartType.WaxupScan] != null;
            if (isWaxup || hasSeparateWaxupScan)
            {
                if (t[ToothPartType.AbutmentBottom] == null)
                {
                    toothPriority = 0;
                }
            }
            else if (t.ReconstructionType != ReconstructionType.Telescope
                && t.ReconstructionType != ReconstructionType.Abutment
                && t[ToothPartType.RestoreTop] == null
                && t[ToothPartType.WaxupTop] == null
                && t[ToothPartType.AbutmentTop] == null
                && t[ToothPartType.AbutmentMerged] == null)
            {
                return false;
            }
            // Final gate: only abutment reconstructions or the CustomAbutment implant type pass.
            // The result may still be null when the base returned null.
            if (t.ReconstructionType != ReconstructionType.Abutment && t.ImplantType != ImplantType.CustomAbutment)
            {
                return false;
            }
            return result;
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
        }

        /// <summary>
        /// Setting the field to null makes a second call a no-op, so the two dispose paths cannot
        /// dispose the object twice.
        /// </summary>
        private void ReleaseUndoRedoInformation()
        {
            UndoRedoControlInformation undoRedoInformation = m_UndoRedoControlInformationTops;
            if (undoRedoInformation != null)
            {
                ((IDisposable)undoRedoInformation).Dispose();
            }
            m_UndoRedoControlInformationTops = null;
        }

        public override void FinalizeActionForTooth(Tooth t)
        {
            base.FinalizeActionForTooth(t);
        }

        /// <summary>
        /// In both branches the undo/redo information is released first, and base.Dispose runs in
        /// finally, so the base is disposed even if the release throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManaged();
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
                    ReleaseUndoRedoInformation();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
