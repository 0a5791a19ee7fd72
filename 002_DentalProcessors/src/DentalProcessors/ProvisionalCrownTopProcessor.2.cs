/*
 * Builds a provisional crown shell from a tooth's original restoration or merged mesh by
 * segmentation. For Model teeth the result is TempMemShellMesh; for PartsPrepGingiva teeth it is
 * TempMemShellMesh_ModelSpace. IsApplicableTooth raises priority while the matching shell is still
 * missing. GetForbiddenParts gates the action on CAD being allowed and on a one-time module check
 * cached in Module1.suu. The class owns a native CrownBorderLiveAdjuster pointer and a direction
 * edit control, which PrepareAction, FinalizeAction and Dispose release, leaving the fields null.
 */
using System;
using System.Collections.Generic;
using DentalConstruction.ProvisionalCrown;
using DentalData;
using DentalHelperLib;
using DentalBaseDotNet;
using System.Windows;
using System.Windows.Controls;

namespace DentalProcessors
{
    public class ProvisionalCrownTopProcessor : ToothSegmentationProcessor
    {
        /// <summary>
        /// Filled with ProvisionalCrownService.DefaultInstance in the constructor.
        /// </summary>
        public IProvisionalCrownService _provisionalService;

        protected float _pontic_bottom_length;
        protected float _pontic_bottom_fillet_radius;
        protected float _pontic_bottom_tapering_angle;
        protected float _pontic_tangent_at_bottom;
        protected float _pontic_tangent_at_cervical;
        protected float _pontic_bottom_rounding_factor;
        
        protected float _pontic_bottom_lingual_reduction;
        protected float _pontic_bottom_lingual_cut;
        /// <summary>
        /// Raw native pointer owned by this processor. Each release goes through Module1.aost and
        /// then Module1.@delete and sets the field to null, so a second release finds null and does
        /// nothing.
        /// </summary>
        protected unsafe CrownBorderLiveAdjuster* m_Adjuster;
        /// <summary>
        /// Disposed and cleared at the end of FinalizeAction.
        /// </summary>
        protected ViewerObject m_BadMeshCanvas;
        /// <summary>
        /// Taken out of the viewer and disposed by RemoveDirectionControl, which
        /// FreeNativeResources calls.
        /// </summary>
        protected DirectionEditInterface _pontic_bottom_direction_control;

        public unsafe ProvisionalCrownTopProcessor()
            : base()
        {
            _provisionalService = null;
            // The bottom length starts at 1; every other pontic parameter starts at 0.
            _pontic_bottom_length = 1.0f;
            _pontic_bottom_fillet_radius = 0;
            _pontic_bottom_tapering_angle = 0;
            _pontic_tangent_at_bottom = 0;
            _pontic_tangent_at_cervical = 0;
            _pontic_bottom_rounding_factor = 0;

            _pontic_bottom_lingual_reduction = 0;
            _pontic_bottom_lingual_cut = 0;
            _pontic_bottom_direction_control = null;

            // If anything before releaseAll = true throws, the finally block disposes the base
            // before the exception escapes.
            bool releaseAll = false;
            try
            {
                ControlTypeName = "DentalProcessorControls.ProvisionalCrownTopProcessorControl";
                m_DongleModuleID = 17;
                m_Adjuster = null;

                _provisionalService = ProvisionalCrownService.DefaultInstance;

                GC.KeepAlive(this);
                releaseAll = true;
            }
            finally
            {
                if (!releaseAll)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Both Dispose paths reach this method, so the adjuster and the direction control are
        /// released whether disposal is explicit or not.
        /// </summary>
        private unsafe void FreeNativeResources()
        {
            CrownBorderLiveAdjuster* adjuster = m_Adjuster;
            if (adjuster != null)
            {
                Module1.aost(adjuster);
                Module1.@delete((void*)adjuster, 216UL);
            }
            m_Adjuster = null;
            RemoveDirectionControl();
        }

        private void FreeResources()
        {
            FreeNativeResources();
        }

        public override unsafe bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // Comparing with true.Equals makes a null TiltProjectRequired count as not required;
            // only an explicit true rejects the tooth.
            if (t.Jaw != null && true.Equals(t.Jaw.TiltProjectRequired))
            {
                GC.KeepAlive(this);
                return false;
            }

            // RestorationOriginal is preferred and MergedParts is the fallback. A tooth with
            // neither part, or with a part that has no mesh, is rejected.
            ToothPart part = t[ToothPartType.RestorationOriginal];
            if (part == null)
                part = t[ToothPartType.MergedParts];

            if (part != null && part.GetMesh() != null)
            {
                // Model teeth without TempMemShellMesh get HighPriority - 1. PartsPrepGingiva
                // teeth without TempMemShellMesh_ModelSpace get HighPriority. Otherwise the
                // incoming priority is passed on unchanged, and the base class gives the final
                // answer.
                if (t.ReconstructionType == ReconstructionType.Model)
                {
                    if (t[ToothPartType.TempMemShellMesh] == null)
                    {
                        toothPriority = HighPriority - 1;
                    }
                }
                else if (t.ReconstructionType == ReconstructionType.PartsPrepGingiva)
                {
                    if (t[ToothPartType.TempMemShellMesh_ModelSpace] == null)
                    {
                        toothPriority = HighPriority;
                    }
                }
                return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
            }
            GC.KeepAlive(this);
            return false;
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.PartsPrepGingiva, ReconstructionType.Model);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection parts = new ToothPartTypeCollection(ToothPartType.MergedParts, ToothPartType.RestorationOriginal);
            GC.KeepAlive(this);
            return parts;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(
                                               ToothPartType.MergedParts,
                                               ToothPartType.RestorationOriginal,
                                               ToothPartType.TempMemShellMesh_ModelSpace,
                                               ToothPartType.TempMemShellMesh,
                                               ToothPartType.PonticDirection,
                                               ToothPartType.PonticDirectionRaw);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // With CAD disallowed every part is forbidden and the module check is never reached,
            // so Module1.suu is left as it was.
            if (!DentalProcessorDLL.DentalCADAllowed)
            {
                ToothPartTypeCollection result = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return result;
            }

            // Module1.suu is 0 before any check, set to 1 before checking and left at 1 on
            // failure, and set to 2 after success. A failed first check calls Module1.anit and
            // returns All, and every later call then returns All without checking again.
            if (Module1.suu == 0)
            {
                Module1.suu = 1;
                if (!Module1.DongleActivatorCheckSyncT(17, 0))
                {
                    Module1.anit();
                    ToothPartTypeCollection result = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return result;
                }
                else
                {
                    Module1.suu = 2;
                }
            }
            else if (Module1.suu == 1)
            {
                ToothPartTypeCollection result = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return result;
            }

            // After a passing check, the MergedParts collection joined with PonticDirectionRaw and
            // PonticVolume_ModelSpace is forbidden.
            ToothPartTypeCollection r = ToothPartTypeCollection.MergedParts;
            ToothPartTypeCollection result2 = new ToothPartTypeCollection(ToothPartType.PonticDirectionRaw, ToothPartType.PonticVolume_ModelSpace);
            ToothPartTypeCollection result3 = r.Join(result2);
            GC.KeepAlive(this);
            return result3;
        }

        /// <summary>
        /// Each setter narrows its double to float and stores it with no range check.
        /// </summary>
        public virtual void SetPonticBottomLength(double length)
        {
            _pontic_bottom_length = (float)length;
        }

        public virtual void SetPonticBottomFilletRadius(double rounding)
        {
            _pontic_bottom_fillet_radius = (float)rounding;
        }

        public virtual void SetPonticBottomTaperingAngle(double tapering)
        {
            _pontic_bottom_tapering_angle = (float)tapering;
        }

        public virtual void SetPonticBottomRoundingFactor(double smoothing)
        {
            _pontic_bottom_rounding_factor = (float)smoothing;
        }

        public virtual void SetPonticBottomLingualReduction(double reduction)
        {
            _pontic_bottom_lingual_reduction = (float)reduction;
        }

        public virtual void SetPonticBottomLingualCut(double cut)
        {
            _pontic_bottom_lingual_cut = (float)cut;
        }

        public virtual void SetPonticTangentDeviationAtBottom(double curving)
        {
            _pontic_tangent_at_bottom = (float)curving;
        }

        public virtual void SetPonticTangentDeviationAtCervical(double curving)
        {
            _pontic_tangent_at_cervical = (float)curving;
        }

        public override unsafe void PrepareAction()
        {
            // Base preparation runs first. Then any adjuster left over from an earlier run is
            // released, so the action starts without one.
            base.PrepareAction();
            CrownBorderLiveAdjuster* adjuster = m_Adjuster;
            if (adjuster != null)
            {
                Module1.aost(adjuster);
                Module1.@delete((void*)adjuster, 216UL);
            }
            m_Adjuster = null;
        }

        public override unsafe void FinalizeAction()
        {
            // Releases the adjuster and the bad-mesh canvas before base.FinalizeAction. The
            // direction control is not touched here.
            CrownBorderLiveAdjuster* adjuster = m_Adjuster;
            if (adjuster != null)
            {
                Module1.aost(adjuster);
                Module1.@delete((void*)adjuster, 216UL);
            }
            m_Adjuster = null;
            ViewerObject badMeshCanvas = m_BadMeshCanvas;
            if (badMeshCanvas != null)
                badMeshCanvas.Dispose();
            m_BadMeshCanvas = null;
            base.FinalizeAction();
        }

        public override ToothPart GetGeneratedToothPart(Tooth tooth)
        {
            // A null tooth gives null, and so does any reconstruction type other than Model or
            // PartsPrepGingiva.
            if (tooth == null)
                return null;

            switch (tooth.ReconstructionType)
            {
                case (ReconstructionType.Model):
                    {
                        ToothPart resultantPart = tooth[ToothPartType.TempMemShellMesh];
                        GC.KeepAlive(this);
                        return resultantPart;
                    }
                case (ReconstructionType.PartsPrepGingiva):
                    {
                        ToothPart resultantPart = tooth[ToothPartType.TempMemShellMesh_ModelSpace];
                        GC.KeepAlive(this);
                        return resultantPart;
                    }
            }
            return null;
        }

        public void RemoveDirectionControl()
        {
            // IsAddedToViewer is set false before the control is disposed and the field is
            // cleared. A second call finds null and does nothing.
            var control = this._pontic_bottom_direction_control;
            if (control != null)
            {
                control.IsAddedToViewer = false;
                var current = this._pontic_bottom_direction_control;
                if (current != null)
                {
                    current.Dispose();
                }
                this._pontic_bottom_direction_control = null;
            }
        }

        protected override string CorrectionMetaDataKey
        {
            get
            {
                return "ProvisionalCrownTop_ToothCorrection";
            }
        }

        protected override string WasUsedMetaDataKey
        {
            get
            {
                return "ProvisionalCrownSegmentated_Tooth";
            }
        }

        /// <summary>
        /// Any change reported by the direction edit interface rebuilds the mesh through
        /// CreateMeshFromSegmentation.
        /// </summary>
        protected void OnDirectionEditInterfaceChanged(BasicEditInterface sender)
        {
            CreateMeshFromSegmentation();
        }

        /// <summary>
        /// A_0 true means explicit disposal (FreeResources), and false means the finalizer path
        /// (FreeNativeResources); FreeResources only calls FreeNativeResources, so both free the
        /// same things. The base Dispose sits in finally, so it runs even if freeing throws.
        /// </summary>
        protected override void Dispose(bool A_0)
        {
            if (A_0)
            {
                try
                {
                    FreeResources();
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
                    FreeNativeResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
