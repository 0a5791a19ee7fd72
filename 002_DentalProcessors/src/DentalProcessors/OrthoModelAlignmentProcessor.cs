/*
 * Aligns full and partial jaw scans in ortho and study model modes. PrepareAction saves the jaw's
 * antagonist type the first time it runs, tries to add a tilt-project helper processor, clears
 * render effects on the jaw scans and then runs the base preparation. The helper is kept only if
 * it reports applicable teeth with a positive priority; FinalizeAction and UndoAction forward to
 * it when it is present. Finalizing turns some antagonist types into Unknown, and undoing puts
 * back the saved type. Cleanup disposes the helper and drops the scan list.
 */
using System;
using System.Collections.Generic;
using DentalHelperLib;
using DentalData;
using DentalProcessors.Models.Interface;
using DentalConfig.Ioc;
using DentalProcessors.Models.Interface.Services;
using static DentalData.Config;

namespace DentalProcessors
{
    [ProcessorTypeMightNotExistInOlderVersions]
    public class OrthoModelAlignmentProcessor : IProcessor
    {
        /// <summary>
        /// Input parts captured in PrepareAction for DisableRenderEffect; null before the first
        /// preparation and after cleanup.
        /// </summary>
        private List<ToothPart> _jaw_scans;
        /// <summary>
        /// Optional helper owned by this processor: null when not applicable, disposed in
        /// DoCleanup.
        /// </summary>
        private ITiltProjectProcessor m_TiltProjectProcessor;

        internal IDentalProcessorFactoryService _processorFactoryService;
        public OrthoModelAlignmentProcessor()
        {
            // Resolved before the try block, so a failure here is thrown without the Dispose call
            // in the catch.
            _processorFactoryService = DependencyLocator.GetDependency<IDentalProcessorFactoryService>();
            try
            {
                ControlTypeName = "DentalProcessorControls.Ortho.OrthoModelAlignmentProcessorControl";
                JawMovementAllowed = false;
                m_DongleModuleID = 31;
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }

        #region Cleanup Helper Methods
        /// <summary>
        /// Dispose all managed resources / release circular references
        /// </summary>
        private void CleanupManagedResources()
        {
            DoCleanup();
        }

        /// <summary>
        /// Dispose all unmanaged resources / release unmanaged references
        /// </summary>
        private void CleanupUnManagedResources()
        {
            DoCleanup();
        }

        /// <summary>
        /// Shared by both dispose paths. The helper is disposed only if it implements IDisposable,
        /// and both fields are set to null either way.
        /// </summary>
        private void DoCleanup()
        {
            if (m_TiltProjectProcessor != null)
            {
                IDisposable dispose = m_TiltProjectProcessor as IDisposable;
                if (dispose != null)
                {
                    dispose.Dispose();
                }
                m_TiltProjectProcessor = null;
            }

            _jaw_scans = null;


        }
        #endregion

        #region Cleanup Core Methods
        /// <summary>
        /// This is our basic cleanup method, it will call ManagedResources if
        /// disposing is true to get rid of all managed resources
        /// (which will be done deterministically) and 
        /// UnManagedResources otherwise, when being called from the finalizer
        /// </summary>
        /// <param name="disposing">true if called manually and resources should 
        /// be released deterministically, false if being called from the 
        /// finalize method</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing == true)
            {
                try
                {
                    CleanupManagedResources();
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
                    CleanupUnManagedResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
        #endregion

        /// <summary>
        /// Set on the first PrepareAction only, so later preparations keep the first value seen;
        /// UndoAction restores it.
        /// </summary>
        private AntagonistType? AntagonistTypeOld = null;

        public override void PrepareAction()
        {
            if (AntagonistTypeOld == null)
            {
                AntagonistTypeOld = GetJaw().AntagonistType;
            }

            if (m_TiltProjectProcessor == null)
            {
                // The helper is given every tooth of the jaw and is allowed to run in ortho mode;
                // it is then asked for applicability like a normal processor.
                m_TiltProjectProcessor = _processorFactoryService.CreateProcessor<ITiltProjectProcessor>(true);
                m_TiltProjectProcessor.AllowTiltProjectWithOrtho = true;
                m_TiltProjectProcessor.Teeth = GetJaw().Teeth;
                int priority = 0;
                var processor = m_TiltProjectProcessor;
                List<Tooth> applicable = processor.GetApplicableTeeth(processor.Teeth, ref priority);
                // A null or empty result, or a priority of 0 or below, means the helper has
                // nothing to do, so it is disposed and dropped at once.
                if (applicable == null || applicable.Count <= 0 || priority <= 0)
                {
                    var dispose = m_TiltProjectProcessor as System.IDisposable;
                    if (dispose != null)
                    {
                        dispose.Dispose();
                    }
                    m_TiltProjectProcessor = null;
                }
                else
                {
                    // The helper is prepared before its required parts are triangulated.
                    m_TiltProjectProcessor.PrepareAction();
                    m_TiltProjectProcessor.TriangulateRequiredParts();
                }
            }

            DisableRenderEffect();
            // Replaces any earlier list; later DisableRenderEffect calls work on this one.
            _jaw_scans = GetAllPartsForInput(false);
            base.PrepareAction();
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // A null base result is passed on as null; an empty list means not applicable.
            List<Tooth> choosen = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (choosen == null)
                return null;

            if (ApplicationSettings.OrthoMode || ApplicationSettings.StudyModelMode)
            {
                // Any one of the three licence flags is enough, and at least one tooth must have
                // been chosen.
                if (choosen.Count > 0 && (DentalProcessorDLL.OrthoStudyModelAllowed || DentalProcessorDLL.StudyModelAllowed || DentalProcessorDLL.OrthoVirtualSetupAllowed))
                {
                    foreach (Tooth tooth in choosen)
                    {
                        // Teeth whose input parts were already processed by any alignment
                        // processor, including this runtime type, stay applicable but get priority
                        // 0. The step is still offered but is not pushed.
                        foreach (var part in tooth.GetAllPartsByType(GetInputParts()))
                            if (part.GetProcessorsUsed(typeof(ModelAlignmentProcessor)) ||
                                part.GetProcessorsUsed(typeof(OrthoModelAlignmentProcessor)) ||
                                part.GetProcessorsUsed(typeof(StudyModelAlignmentProcessor)) ||
                                part.GetProcessorsUsed(GetType()))
                                priority = 0;
                    }
                    return choosen;
                }
            }
            return new List<Tooth>();
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return ToothPartTypeCollection.ScanDataOfJaw;
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // Aligning moves the jaw scan, so every part type may change indirectly.
            return ToothPartTypeCollection.All;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.FullJawModel, ToothPartType.PartialJawModel);
        }

        public override void FinalizeAction()
        {
            // The helper is finalized before the antagonist type is changed.
            if (m_TiltProjectProcessor != null)
            {
                m_TiltProjectProcessor.FinalizeAction();
            }

            // None, Welnodor and BabyDangeroske become Unknown and listeners are notified. All
            // other antagonist types are kept.
            switch (GetJaw().AntagonistType)
            {
                case AntagonistType.None:
                case AntagonistType.Welnodor:
                case AntagonistType.BabyDangeroske:
                    GetJaw().AntagonistType = AntagonistType.Unknown;
                    GetJaw().RaiseOnAntagonistTypeChanged();
                    break;
            }
        }

        public override void UndoAction()
        {
            // A local copy, so the null check and the call use the same reference.
            var route = m_TiltProjectProcessor;
            if (route != null)
            {
                route.UndoAction();
            }
            // Only a value captured by PrepareAction is restored, and listeners are told before
            // the base undo runs.
            if (AntagonistTypeOld.HasValue)
            {
                AntagonistType oldValue = AntagonistTypeOld.Value;
                GetJaw().AntagonistType = oldValue;
                GetJaw().RaiseOnAntagonistTypeChanged();
            }
            base.UndoAction();
        }

        /// <summary>
        /// Removes the render effect from each stored jaw scan by setting it to null; does nothing
        /// while no scans are stored.
        /// </summary>
        public virtual void DisableRenderEffect()
        {
            var jawScans = _jaw_scans;
            if (jawScans != null)
            {
                foreach (ToothPart part in jawScans)
                {
                    part.SetRenderEffect(null);

                }
            }
        }
    }
}
