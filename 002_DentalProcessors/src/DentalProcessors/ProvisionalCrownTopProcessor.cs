/*
 * Builds the top of a provisional crown or abutment crown on teeth that already hold a cemented
 * abutment or implant screw mesh, on top of the segmentation steps of its base class. The pontic
 * bottom shape values are only stored here, narrowed to float by the virtual setters. A native
 * live adjuster, reached by pointer, is released and nulled in PrepareAction, in FinalizeAction
 * and on disposal. Because every release nulls the field, a later release finds null and skips.
 * OnDirectionEditInterfaceChanged rebuilds the mesh through CreateMeshFromSegmentation, and
 * RemoveDirectionControl detaches and disposes the direction control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalData;
using DentalConstruction.ProvisionalCrown;

namespace DentalProcessors
{
    /// <summary>
    /// The processor for creation a Top of a Crown and/or Pontic
    /// </summary>
    [Serializable]
    public partial class ProvisionalCrownTopProcessor
        : ToothSegmentationProcessor
    {
        /// <summary>
        /// The constructor first sets this public service to null and then to
        /// ProvisionalCrownService.DefaultInstance.
        /// </summary>
        public IProvisionalCrownService _provisionalService;

        /// <summary>
        /// The pontic bottom values are held as float, so the double passed to a setter loses any
        /// precision beyond float. All of them start at 0 except the length, which starts at 1. The
        /// setters apply no range checks.
        /// </summary>
        protected float _pontic_bottom_length;
        protected float _pontic_bottom_fillet_radius;
        protected float _pontic_bottom_tapering_angle;
        protected float _pontic_tangent_at_bottom;
        protected float _pontic_tangent_at_cervical;
        protected float _pontic_bottom_rounding_factor;
        protected float _pontic_bottom_lingual_reduction;
        protected float _pontic_bottom_lingual_cut;
        /// <summary>
        /// Each release path calls the native destructor, then delete, then nulls this field.
        /// </summary>
        protected unsafe CrownBorderLiveAdjuster* m_Adjuster;

        /// <summary>
        /// FinalizeAction disposes this canvas and sets it to null; nothing shown here creates it.
        /// </summary>
        protected ViewerObject m_BadMeshCanvas;
        /// <summary>
        /// Null when no direction control exists. RemoveDirectionControl detaches it from the
        /// viewer, disposes it and sets it to null.
        /// </summary>
        protected DirectionEditInterface _pontic_bottom_direction_control;

        /// <summary>
        /// Constructor for initialization
        /// </summary>
        public ProvisionalCrownTopProcessor()
             : base()
        {
            _provisionalService = null;
            _pontic_bottom_length = 1;
            _pontic_bottom_fillet_radius = 0f;
            _pontic_bottom_tapering_angle = 0f;
            _pontic_tangent_at_bottom = 0f;
            _pontic_tangent_at_cervical = 0f;
            _pontic_bottom_rounding_factor = 0;
            _pontic_bottom_lingual_reduction = 0f;
            _pontic_bottom_lingual_cut = 0f;
            _pontic_bottom_direction_control = null;
            
            ControlTypeName = "DentalProcessorControls.ProvisionalCrownTopProcessorControl";
            m_DongleModuleID = (uint)DongleChecks.Module_ID.PROSTHETIC_PROVISIONAL_CROWN_TOP;

            unsafe
            {
                m_Adjuster = null;

            }
            _provisionalService = ProvisionalCrownService.DefaultInstance;

        }

        // Disposes the directioninterfce control
        unsafe void Dispose_Managed()
        {
            // The pointer is copied to a local before release and the field is nulled afterwards,
            // so a repeated dispose sees null and does nothing.
            var l_Adjuster = m_Adjuster;
            if (l_Adjuster != null)
            {
                ProvisionalCrownTopProcessor.ProvisionalCrownTopProcessor_DestructLiveAdjuster(l_Adjuster); delete(l_Adjuster);
            }
            m_Adjuster = null;
            RemoveDirectionControl();

        }
        /// <summary>
        /// Calls only Dispose_Managed, so both disposing branches do the same cleanup.
        /// </summary>
        void Dispose_Both()
        {
            Dispose_Managed();
        }

        public override unsafe bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t.Jaw is Jaw jaw && jaw.TiltProjectRequired == true)
            {
                return false; // Tilting is not compatible with the provisional crown tool
            }

            // The cemented abutment takes precedence, and the implant screw is used only when no
            // abutment part exists. A part whose mesh is null gives false without asking the base.
            var part = t[ToothPartType.TOOTH_PART_CEMENTED_ABUTMENT] ?? t[ToothPartType.TOOTH_PART_IMPLANT_SCREW];
            if (part != null && part.GetMesh() != null)
            {
                // Priority is raised only for a tooth that lacks its generated top. A cemented
                // abutment without an abutment crown top gets HighPriority - 1, and a crown
                // without a provisional top gets HighPriority. Other teeth keep the priority
                // passed in, and in every case the base class still gives the answer.
                if (t.ReconstructionType == ReconstructionType.RECONSTRUCTION_TYPE_CEMENTED_ABUTMENT && t[ToothPartType.TOOTH_PART_ABUTMENT_CROWN_TOP] == null)
                {
                    toothPriority = HighPriority - 1; // lower than a brand new crown
                }
                else if (t.ReconstructionType == ReconstructionType.RECONSTRUCTION_TYPE_CROWN && t[ToothPartType.TOOTH_PART_PROVISIONAL_CROWN_TOP] == null)
                {
                    toothPriority = HighPriority; // give high priority when this is a brand new crown with a cemented abutment (dental preparation), or an implant
                }
                return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
            }

            return false;
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.RECONSTRUCTION_TYPE_CROWN, ReconstructionType.RECONSTRUCTION_TYPE_CEMENTED_ABUTMENT);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.TOOTH_PART_IMPLANT_SCREW, ToothPartType.TOOTH_PART_CEMENTED_ABUTMENT);
        }
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.TOOTH_PART_IMPLANT_SCREW, ToothPartType.TOOTH_PART_CEMENTED_ABUTMENT, ToothPartType.TOOTH_PART_PROVISIONAL_CROWN_TOP, ToothPartType.TOOTH_PART_ABUTMENT_CROWN_TOP, ToothPartType.TOOTH_PART_MESH_FATLIST, ToothPartType.TOOTH_PART_PONTIC_BOTTOM_MESH );
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Forbidding all parts makes the processor unusable on every tooth. It is usable only
            // if both the global CAD switch and the dongle module check pass.
            if (!DentalProcessorDLL.DentalCADAllowed)
            {
                return ToothPartTypeCollection.All;
            }

            if (!DongleActivatorCheckSyncT((uint)DongleChecks.Module_ID.PROSTHETIC_PROVISIONAL_CROWN_TOP, 0))
            {
                return ToothPartTypeCollection.All;
            }
            // The pontic bottom mesh is forbidden as a part even though GetModifiedParts lists it
            // among the parts this processor writes.
            var result = ToothPartTypeCollection.MergedParts
                .Join(new ToothPartTypeCollection(ToothPartType.TOOTH_PART_PONTIC_BOTTOM_MESH, ToothPartType.TOOTH_PART_PREPARATION_LINE));
            return result;
        }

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
            // Base preparation runs first. Then any adjuster left over from an earlier action is
            // released, so the action starts with none.
            base.PrepareAction();
            var l_Adjuster = m_Adjuster;
            if (l_Adjuster != null)
            {
                ProvisionalCrownTopProcessor.ProvisionalCrownTopProcessor_DestructLiveAdjuster(l_Adjuster); delete(l_Adjuster);
            }
            m_Adjuster = null;
        }

        
        public override unsafe void FinalizeAction()
        {
            var l_Adjuster = m_Adjuster;
            if (l_Adjuster != null)
            {
                ProvisionalCrownTopProcessor.ProvisionalCrownTopProcessor_DestructLiveAdjuster(l_Adjuster); delete(l_Adjuster);
            }

            m_Adjuster = null;
            // The bad-mesh canvas is disposed and cleared before the base finalizes.
            m_BadMeshCanvas?.Dispose();
            m_BadMeshCanvas = null;

            base.FinalizeAction();
        }

        /// <summary>
        /// A cemented abutment tooth yields its abutment crown top and a crown tooth yields its
        /// provisional crown top. A null tooth or any other reconstruction type yields null.
        /// </summary>
        public override ToothPart GetGeneratedToothPart(Tooth tooth)
        {
            if (tooth == null)
                return null;

            switch (tooth.ReconstructionType)
            {
                case ReconstructionType.RECONSTRUCTION_TYPE_CEMENTED_ABUTMENT:
                    {
                        var result = tooth[ToothPartType.TOOTH_PART_ABUTMENT_CROWN_TOP];
                        return result;
                    }

                case ReconstructionType.RECONSTRUCTION_TYPE_CROWN:
                    {
                        var result = tooth[ToothPartType.TOOTH_PART_PROVISIONAL_CROWN_TOP];
                        return result;
                    }

                default:
                    return null;
            }
        }

        public void RemoveDirectionControl()
        {
            // The pattern match skips a null control. IsAddedToViewer is cleared before Dispose,
            // so the control leaves the viewer before it is disposed.
            if (_pontic_bottom_direction_control is DirectionEditInterface control)
            {
                control.IsAddedToViewer = false;
                _pontic_bottom_direction_control?.Dispose();
                _pontic_bottom_direction_control = null;
            }
        }
        /// <summary>
        /// These keys keep this processor's correction and usage metadata under their own names.
        /// </summary>
        protected override string CorrectionMetaDataKey
        {
            get { return "ProvisionalCrownTop_ToothCorrection"; }
        }

        protected override string WasUsedMetaDataKey
        {
            get { return "ProvisionalCrownSegmentated_Tooth"; }
        }

        /// <summary>
        /// Every direction change rebuilds the mesh at once from the current segmentation.
        /// </summary>
        protected void OnDirectionEditInterfaceChanged(BasicEditInterface sender)
        {
            CreateMeshFromSegmentation();
        }
         
 /// <summary>
 /// Both branches run Dispose_Managed, directly or through Dispose_Both, and call the base in a
 /// finally block. The base dispose therefore runs even if releasing the native adjuster throws,
 /// and it receives the same disposing flag.
 /// </summary>
 protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    Dispose_Both();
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
                    Dispose_Managed();
                }
                finally
                {
                 base.Dispose(false);
                }

            }
        }
    }

}
