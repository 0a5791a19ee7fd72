/*
 * Processor that builds primary telescopes on teeth with a preparation margin, working through a
 * TelescopeEditInterface held on each tooth as its InnerTelescope part. PrepareActionForTooth
 * stores an undo backup, creates or reuses that interface and removes the tooth's Telescope part.
 * UpdateActionForTooth then writes the tooth's telescope parameters into the interface and
 * refreshes its axis and colours. Use is gated by the activator check for module 10:
 * GetForbiddenReconstructionType and GetForbiddenParts forbid everything when it fails, the latter
 * caching the outcome in Module1.ywp. IsApplicableTooth adds its own tooth checks and a priority
 * rule on top of the base result.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows.Forms;
using DentalConfig;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalNesting;

using DentalData;

namespace DentalProcessors
{
    public class PrimaryTelescopeProcessor
        : IProcessor
    {
        /// <summary>
        /// Created in the constructor, then disposed and set to null on disposal, so it can be null
        /// afterwards.
        /// </summary>
        public UndoRedoControlInformation m_UndoRedoControlInformation;

        public PrimaryTelescopeProcessor()
        {
            try
            {
                this.ControlTypeName = "DentalProcessorControls.PrimaryTelescopeProcessorControl";
                this.ModifiesOnlyOnePart = false;
                this.JawMovementAllowed = false;
                // Modul-id des Dongle-Moduls, das für diesen Prozessor eingetragen sein muss
                this.m_DongleModuleID = 10;
                m_UndoRedoControlInformation = new UndoRedoControlInformation();
            }
            catch
            {
                base.Dispose(true);
                throw;
            }
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.PreparationMargin);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.Telescope, ToothPartType.InnerTelescope, ToothPartType.MinimumThicknessMarker);
            GC.KeepAlive(this);
            return result;
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            // Generic outer telescope parameters plus their upper- and lower-jaw variants;
            // WriteTelescopeParamsFromTooth in TelescopeEditInterface writes all of these and some
            // more by default.
            return new ConstructionParamCollection
            (
                ConstructionParam.TelescopeOuterBottomOffset,
                ConstructionParam.TelescopeOuterLength,
                ConstructionParam.TelescopeOuterThickness,
                ConstructionParam.TelescopeOuterOcclusalThickness,

                ConstructionParam.TelescopeOuterBottomOffset_UpperJaw,
                ConstructionParam.TelescopeOuterLength_UpperJaw,
                ConstructionParam.TelescopeOuterThickness_UpperJaw,
                ConstructionParam.TelescopeOuterOcclusalThickness_UpperJaw,

                ConstructionParam.TelescopeOuterBottomOffset_LowerJaw,
                ConstructionParam.TelescopeOuterLength_LowerJaw,
                ConstructionParam.TelescopeOuterThickness_LowerJaw,
                ConstructionParam.TelescopeOuterOcclusalThickness_LowerJaw,

                ConstructionParam.TelescopeHolderBoringDiameter,
                ConstructionParam.TelescopeToothAngleOffset
            );
        }

        public override Nullable<bool> IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // The base result is kept and returned at the end, but the checks below can override
            // it with false.
            Nullable<bool> baseResult = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);

            // Hybrid implant teeth need an Implant part; every other tooth needs a Preparation
            // part. A tooth missing its part is rejected whatever the base said.
            if (t.ImplantType == ImplantType.Hybrid)
            {
                if (t[ToothPartType.Implant] == null)
                {
                    return false;
                }
            }
            else if (t[ToothPartType.Preparation] == null)
            {
                return false;
            }

            // Teeth with no Telescope part, or with an InnerTelescope part already present, get
            // HighPriority; this is set even when baseResult is false or null.
            if (t[ToothPartType.Telescope] == null || t[ToothPartType.InnerTelescope] != null)
            {
                toothPriority = HighPriority;
            }
            return baseResult;
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return ReconstructionType.PrimaryTelescope;
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            // Null means no reconstruction type is forbidden, which only happens when the module
            // 10 check passes and the telescope feature is not disabled in settings; otherwise all
            // types are forbidden.
            if (Module1.DongleActivatorCheckSyncT(10, 0) && !Config.ApplicationSettings.TelescopeFeatureDisabled)
            {
                return null;
            }
            else
            {
                ReconstructionTypeCollection result = ReconstructionTypeCollection.All;
                GC.KeepAlive(this);
                return result;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Both paths release the undo/redo information, then run base.Dispose with the
            // matching flag in finally.
            if (disposing)
            {
                try
                {
                    DisposeManagedResources();
                }
                finally { base.Dispose(true); }
                return;
            }
            try
            {
                ReleaseUndoRedoInformation();
            }
            finally { base.Dispose(false); }
        }
        private void DisposeManagedResources()
        {
            ReleaseUndoRedoInformation();
        }
        private void ReleaseUndoRedoInformation()
        {
            // The field is read into a local and set to null after disposing, so a second call
            // finds null and does nothing.
            UndoRedoControlInformation info = m_UndoRedoControlInformation;
            if (info != null)
            {
                info.Dispose();
                m_UndoRedoControlInformation = null;
            }
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Module1.ywp works as a three-state cache: 0 not checked yet, 1 failed, 2 passed. It
            // is set to 1 before checking, so a failed check stays at 1 and every later call
            // returns All without checking again; a passed check moves it to 2 and falls through.
            if (Module1.ywp == 0)
            {
                Module1.ywp = 1;
                if (!Module1.DongleActivatorCheckSyncT(10, 0))
                {
                    Module1.auog();
                    ToothPartTypeCollection result = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return result;
                }
                else
                {
                    Module1.ywp = 2;
                }
            }
            else if (Module1.ywp == 1)
            {
                ToothPartTypeCollection result = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return result;
            }
            // When allowed, all merged parts are forbidden except InnerTelescopeProcessed.
            ToothPartTypeCollection result1 = ToothPartTypeCollection.MergedParts.Minus(ToothPartType.InnerTelescopeProcessed);
            GC.KeepAlive(this);
            return result1;
        }

        public override void PrepareActionForTooth(Tooth t)
        {
            // The undo backup is stored before any part is removed, created or reinitialized
            // below.
            UndoActionStoreBackup(t, false);

            TelescopeEditInterface editInterface = t[ToothPartType.InnerTelescope] as TelescopeEditInterface;
            if (editInterface != null)
            {
                // An interface whose viewer object is already disposed is taken off the tooth and
                // disposed, so a fresh one is built below.
                if (editInterface.IsDisposedViewerObject)
                {
                    t.RemovePart(editInterface);
                    editInterface.Dispose();
                    editInterface = null;
                }
            }
            if (editInterface == null)
            {
                // The TelescopeEditInterface constructor itself removes the tooth's Telescope part
                // as well.
                editInterface = new TelescopeEditInterface(this.GetScene(), t);
            }
            else
            {
                // A reused interface is reinitialized and its backup data refreshed instead of
                // being rebuilt.
                editInterface.ReInitialize(null);
                editInterface.Backup_StoreData(false);
            }

            editInterface.IsEditEnabled = true;
            editInterface.SetColorAndOpacityByType();

            // The Telescope part is removed in both branches, so no old outer telescope stays on
            // the tooth.
            t.RemovePartByType(ToothPartType.Telescope);
            GC.KeepAlive(this);
        }

        public override void UpdateActionForTooth(Tooth t)
        {
            // Only teeth that already hold a TelescopeEditInterface as InnerTelescope are updated;
            // others are skipped. Passing null makes the interface write its default full
            // parameter set.
            TelescopeEditInterface editInterface = t[ToothPartType.InnerTelescope] as TelescopeEditInterface;
            if (editInterface != null)
            {
                editInterface.WriteTelescopeParamsFromTooth(false, null);
                editInterface.UpdateAbutmentTopAxis();
                // Colour by type is reapplied only when vertex colouring is off, so per-vertex
                // colours are left alone.
                if (!editInterface.UseVertexColoring)
                {
                    editInterface.SetColorAndOpacityByType();
                }
            }
            GC.KeepAlive(this);
        }

        public static void BlockOutTelescope(ToothPart tele, [MarshalAs(UnmanagedType.U1)] bool assureMinThickness)
        {
            if (tele != null)
            {
                int triangleCount = tele.TriangleCount;
            }
        }

        public List<TelescopeEditInterface> TelescopeEditInterfaces
        {
            get
            {
                // A new list is built on each read, holding only those applicable teeth whose
                // InnerTelescope part is a TelescopeEditInterface.
                List<TelescopeEditInterface> result = new List<TelescopeEditInterface>();
                foreach (Tooth t in this.ApplicableTeeth)
                {
                    TelescopeEditInterface editInterface = t[ToothPartType.InnerTelescope] as TelescopeEditInterface;
                    if (editInterface != null)
                    {
                        result.Add(editInterface);
                    }
                }
                GC.KeepAlive(this);
                return result;
            }
        }
    }
}
