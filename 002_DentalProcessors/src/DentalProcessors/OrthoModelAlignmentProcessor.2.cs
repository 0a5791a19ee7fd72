/*
 * Runs model alignment for ortho and study-model work on the jaw's scan data. PrepareAction
 * records the jaw's antagonist type once and creates a helper TiltProjectProcessor, keeping it
 * only when it applies with a positive priority. It then calls DisableRenderEffect, captures the
 * input scans and runs the base preparation. FinalizeAction finishes the helper and resets
 * tilt-related antagonist types to NotSet. UndoAction undoes the helper and restores the recorded
 * type before the base undo, and StudyModelAlignmentProcessor reuses all of this unchanged.
 */
using System;
using System.Collections.Generic;

using DentalBase;
using DentalBaseDotNet;
using DentalHelperLib;

using DentalData;
using DentalActions;
using DentalProcessorControls;
using DentalVisual;
using static DentalData.Config;
using DentalHelperLib.Ortho;
using DentalPlugin;
using DentalRenderer;

using static DentalBaseDotNet.Matrix4x4;
using static DentalBaseDotNet.Plane;
using static DentalBaseDotNet.Quaternion;
using static DentalBaseDotNet.Ray;
using static DentalBaseDotNet.ResourceMgr;

using static DentalBaseDotNet.StaticFuncs;
using static DentalBaseDotNet.Vec3;

using static DentalData.Jaw;
using static DentalData.ToothList;
using static DentalData.ToothPart;
using static DentalData.ToothPartType;
using static DentalData.ToothPartTypeCollection;
using static DentalData.Tooth;

using static DentalHelperLib.Statics;
using static DentalHelperLib.ViewerObjectEx;

using static DentalProcessors.ModelAlignmentProcessor;

using static DentalProcessors.ProcessorHelper;

using static DentalProcessorControls.UpperLowerAxisProcStateClass;

using static DentalProcessors.ModelAlignmentHelper;
using static DentalData.ScanOperations;

namespace DentalProcessors {
    [ProcessorTypeMightNotExistInOlderVersions()]
    public class OrthoModelAlignmentProcessor: IProcessor {
        public OrthoModelAlignmentProcessor(): base() {
            try {
                ControlTypeName="DentalProcessorControls.Ortho.OrthoModelAlignmentProcessorControl";

                JawMovementAllowed=false;

                m_DongleModuleID = 31;
            } catch {
                // If setting up throws, the partly built object releases its resources before the
                // exception is rethrown.
                Dispose(true);
                throw;
            } finally {
            }
        }

        public override void PrepareAction() {
            // The type is captured only on the first preparation, so repeated calls keep the value
            // from before this processor first ran, and that is the value UndoAction restores.
            if(!AntagonistTypeOld.HasValue) {
                AntagonistTypeOld=GetJaw().AntagonistType;
            }
            
            // The helper is built once per processor. It is kept only when it has applicable teeth
            // with a priority above zero; it then prepares and triangulates its parts here, and
            // FinalizeAction and UndoAction forward to it.
            if(m_TiltProjectProcessor == null) {
                m_TiltProjectProcessor=new TiltProjectProcessor();
                m_TiltProjectProcessor.AllowTiltProjectWithOrtho=true;
                m_TiltProjectProcessor.Teeth=GetJaw().Teeth;
                int priority=0;
                var teeth=m_TiltProjectProcessor.GetApplicableTeeth(m_TiltProjectProcessor.Teeth, ref priority);
                if(teeth != null && teeth.Count > 0 && priority > 0) {
                    m_TiltProjectProcessor.PrepareAction();
                    m_TiltProjectProcessor.TriangulateRequiredParts();
                } else {
                    m_TiltProjectProcessor?.Dispose();
                    m_TiltProjectProcessor=null;
                }
            }
            
            DisableRenderEffect();

            _jaw_scans=GetAllPartsForInput(false);

            base.PrepareAction();
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority) {
            // A null base result is returned as null. Otherwise the teeth are offered only in
            // ortho or study-model mode with at least one of the three module flags set; every
            // other case gets an empty list.
            var teeth=base.GetApplicableTeeth(tryTeeth, ref priority);
            if(teeth == null) {
                return null;
            }
            if(ApplicationSettings.OrthoMode || ApplicationSettings.StudyModelMode) {
                if(teeth.Count > 0) {
                    if(DentalProcessorDLL.OrthoStudyModelAllowed || DentalProcessorDLL.StudyModelAllowed || DentalProcessorDLL.OrthoVirtualSetupAllowed) {
                        // If any input part was already processed by one of the alignment
                        // processors, or by this exact runtime type, the teeth are still returned
                        // but at priority zero. For example, a jaw aligned earlier by
                        // ModelAlignmentProcessor is offered again at priority zero.
                        foreach(var tooth in teeth) {
                            foreach(var part in tooth.GetAllPartsByType(GetInputParts())) {
                                if(part.GetProcessorsUsed(typeof(ModelAlignmentProcessor)) || part.GetProcessorsUsed(typeof(OrthoModelAlignmentProcessor)) || 
                                    part.GetProcessorsUsed(typeof(StudyModelAlignmentProcessor)) || part.GetProcessorsUsed(this.GetType())) {
                                    priority=0;
                                }
                            }
                        }
                        return teeth;
                    }
                }
            }
            GC.KeepAlive(this);
            return new List<Tooth>();
        }

        public override ToothPartTypeCollection GetModifiedParts() {
            // Only the jaw scan data is changed directly, while GetModifiedPartsIndirectly reports
            // every part type.
            ToothPartTypeCollection ret=ToothPartTypeCollection.ScanDataOfJaw;
            GC.KeepAlive(this);
            return ret;
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly() {
            ToothPartTypeCollection ret=ToothPartTypeCollection.All;
            GC.KeepAlive(this);
            return ret;
        }

        public override ToothPartTypeCollection GetInputParts() {
            ToothPartTypeCollection ret=new ToothPartTypeCollection(ToothPartType.AntagonistScan, ToothPartType.ScanDataOfJaw);
            GC.KeepAlive(this);
            return ret;
        }

        public override void FinalizeAction() {
            if(m_TiltProjectProcessor != null) {
                m_TiltProjectProcessor.FinalizeAction();
            }

            // Only these three antagonist types are reset to NotSet, with the change event raised;
            // any other type is left as it is.
            switch(GetJaw().AntagonistType) {
                case AntagonistType.Tilt:
                case AntagonistType.ZAxisTilt:
                case AntagonistType.AlignDefined: {
                    GetJaw().AntagonistType=AntagonistType.NotSet;
                    GetJaw().RaiseOnAntagonistTypeChanged();
                    break;
                }
            }
        }

        public override void UndoAction() {
            if(m_TiltProjectProcessor != null) {
                m_TiltProjectProcessor.UndoAction();
            }

            // Restoring happens only when PrepareAction recorded a type. The change event is
            // raised so listeners see the old type again.
            if(AntagonistTypeOld.HasValue) {
                GetJaw().AntagonistType=AntagonistTypeOld.Value;
                GetJaw().RaiseOnAntagonistTypeChanged();
            }

            base.UndoAction();
        }

        public virtual void DisableRenderEffect() {
            if(_jaw_scans!=null) {
                foreach(var scan in _jaw_scans) {
                    scan.SetRenderEffect(null);
                }
            }
        }

        /// <summary>
        /// These are the input scans captured in PrepareAction, the parts DisableRenderEffect acts
        /// on.
        /// </summary>
        private List<ToothPart> _jaw_scans;

        private TiltProjectProcessor m_TiltProjectProcessor;

        /// <summary>
        /// This is the antagonist type seen at the first PrepareAction, and it stays null until
        /// then.
        /// </summary>
        private AntagonistType? AntagonistTypeOld;

        
        /// <summary>
        /// Both the disposing and the finalizer path release the helper processor and the scan
        /// list, then call the base Dispose with the same flag even if releasing throws.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing) {
                try{
                    DisposeManagedResources();
                } finally {
                    base.Dispose(true);
                }
            } else {
                try {
                    ReleaseResources();
                } finally {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeManagedResources() {
            ReleaseResources();
        }

        private void ReleaseResources() {
            m_TiltProjectProcessor?.Dispose();
            m_TiltProjectProcessor=null;

            _jaw_scans=null;
        }
    }

    [ProcessorTypeMightNotExistInOlderVersions()]
    public class StudyModelAlignmentProcessor: OrthoModelAlignmentProcessor {
        public StudyModelAlignmentProcessor() {
        }
    }
}
