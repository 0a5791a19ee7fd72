/*
 * Declares a processor that offers the prosthetic occlusal rim reconstruction. It reports which
 * rim shells it modifies, which parts it needs or reads, and which construction parameters it
 * changes. Teeth are offered only when the occlusal rim license and the bite template check pass
 * and every tooth has jaw scan data already processed by ProstheticModelAnalysisProcessor.
 * PrepareAction must run before the action so that the exception state is reset and an undo backup
 * exists. Setting RunOnLowerJaw invalidates the cached applicable teeth.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using DentalData;
using DentalHelperLib;
using DentalBaseDotNet;

namespace DentalProcessors
{
    public class ProstheticOcclusalRimProcessor : IProcessor
    {
        #region Constructors

        /// <summary>
        /// Creates a processor with no jaw chosen yet (RunOnLowerJaw is null), with cancelable
        /// async runs and with RenderCopiesForModifiedParts turned off.
        /// </summary>
        public ProstheticOcclusalRimProcessor()
            : base()
        {
            ControlTypeName = "DentalProcessorControls.ProstheticOcclusalRimProcessorControl";

            m_RunOnLowerJaw = null;

            AsyncSettings.RenderCopiesForModifiedParts = false;

            AsyncSettings.EnableCancel = true;

            m_UndoRedoControlInfo = new UndoRedoControlInformation();

            m_DongleModuleID = 9;
        }

        #endregion Constructors


        #region IProcessor implementation

        public override void PrepareAction()
        {
            // Clears any exception left from an earlier run, then stores an undo backup; passing
            // false keeps a backup that already exists instead of overwriting it.
            ProcessorExceptionReset();

            UndoActionStoreBackup(false);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Only an explicit true passes these two checks; a failed license or bite template
            // check offers no teeth at all.
            if (true != License.IsOcclusalRimAllowed())
            {
                return new List<Tooth>();
            }

            if (true != ProstheticBiteTemplateChecks.IsProstheticBiteTemplateAndAllowed(tryTeeth, true))
            {
                return new List<Tooth>();
            }

            List<Tooth>? teeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            // Each returned tooth needs at least one jaw scan data part marked as used by
            // ProstheticModelAnalysisProcessor. A single tooth without one empties the whole
            // result, rather than dropping only that tooth.
            foreach (Tooth t in teeth)
            {
                bool modelAnalysisDone = false;
                foreach (ToothPart tp in t.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartTypeCollection.ScanDataOfJaw)))
                {
                    if (true == tp.GetProcessorsUsed(typeof(ProstheticModelAnalysisProcessor)))
                    {
                        modelAnalysisDone = true;
                        break;
                    }
                }
                if (!modelAnalysisDone)
                {
                    return new List<Tooth>();
                }
            }

            // Priority is raised unless every tooth is both grip and palatinal; for example, one
            // grip tooth that is not palatinal gives HighPriority. An empty list passes both All
            // checks, so priority stays as the base set it.
            if (    (false == teeth.All(t => t.IsGrip))
                 || (false == teeth.All(t => t.IsPalatinal))
               )
            {
                priority = HighPriority;
            }
            return teeth;
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.ProstheticOcclusalRim);
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(ConstructionParam.ConstructionParam_ProstheticOcclusalRim_GripDistance,
                                                   ConstructionParam.ConstructionParam_ProstheticOcclusalRim_HeightWalls,
                                                   ConstructionParam.ConstructionParam_ProstheticOcclusalRim_PalatinalDistance,
                                                   ConstructionParam.ConstructionParam_ProstheticOcclusalRim_BackWallHeight,
                                                   ConstructionParam.ConstructionParam_ProstheticOcclusalRim_LabialDistance
                                                  );
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(   ToothPartType.ProstheticOcclusalRim_OuterShell
                                               , ToothPartType.ProstheticOcclusalRim_InnerShell
                                               , ToothPartType.ProstheticOcclusalRim_OuterShell_Lower
                                               , ToothPartType.ProstheticOcclusalRim_InnerShell_Lower
                                              );
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            ToothPartTypeCollection modifiedIndirectly = new ToothPartTypeCollection(   ToothPartType.ProstheticOcclusalRim_ParameterCalculation
                                                                                      , ToothPartType.ProstheticOcclusalRim_ConstructionElements
                                                                                     );
            return modifiedIndirectly;
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ProstheticOcclusalRim_DermalSkin);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // The indirectly modified calculation and construction-element parts also count as
            // inputs, so the result is the dermal skin and fixing element combined with
            // GetModifiedPartsIndirectly.
            ToothPartTypeCollection inputs = new ToothPartTypeCollection(ToothPartType.ProstheticOcclusalRim_DermalSkin, ToothPartType.ProstheticOcclusalRim_FixingElement);
            ToothPartTypeCollection modIndirectly = GetModifiedPartsIndirectly();
            ToothPartTypeCollection ret = inputs.Join(modIndirectly);
            return ret;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Without the license every part type is forbidden; with it, only the occlusal rim
            // scan data part is forbidden.
            if (License.IsOcclusalRimAllowed() != true)
            {
                return ToothPartTypeCollection.All;
            }

            ToothPartTypeCollection forbidden = new ToothPartTypeCollection();
            forbidden.Add(ToothPartType.ProstheticOcclusalRim_ScanData);

            return forbidden;
        }

        public bool? RunOnLowerJaw
        {
            get
            {
                return m_RunOnLowerJaw;
            }
            set
            {
                m_RunOnLowerJaw = value;
                // The cached applicable teeth are flushed whenever the jaw choice is set, so the
                // next query recomputes them; with caching disabled there is nothing to flush.
                if (false == DisableApplicableTeethCaching)
                {
                    ApplicableTeethFlushCache();
                }
            }
        }

        #endregion IProcessor implementation

        #region member

        protected bool? m_RunOnLowerJaw;

        private UndoRedoControlInformation m_UndoRedoControlInfo;

        public class MergeException : Exception
        {
            public MergeException(string msg)
                : base(msg)
            {

            }
        }

        #endregion member
    }
}
