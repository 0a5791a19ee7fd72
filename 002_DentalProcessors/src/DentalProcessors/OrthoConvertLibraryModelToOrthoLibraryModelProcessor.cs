using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalNesting;
using System;
using System.Collections.Generic;

using System.Windows;

namespace DentalProcessors
{
    /// <summary>
    /// Converts library models (ToothPartType.LibraryToothModelsBeforeAdaptation) to
    /// ortho library models (ToothPartType.OrthoToothModelsAfterAdaptation).
    /// </summary>
    public class OrthoConvertLibraryModelToOrthoLibraryModelProcessor : IProcessor, IProcessorNonInteractive, IProcessorNonInteractiveAskToDoItWithACustomMessageBox
    {
        public AsyncOperationWatchDog _watchDog;
        public bool? CopyOrthoPlanModels;

        /// <summary>
        /// Constructor.
        /// </summary>
        public OrthoConvertLibraryModelToOrthoLibraryModelProcessor()
        {
            try
            {
                ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";

                // This is false because each tooth gets two modified parts, the models and their
                // info.
                ModifiesOnlyOnePart = false;
                MultithreadAction = false;
                JawMovementAllowed = false;
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// Prepare this Processor when the Processor gets triggered by the user.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();
        }

        /// <summary>
        /// These parts of a tooth are used by this Processor.
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(
                ToothPartType.LibraryToothModelsBeforeAdaptation,
                ToothPartType.Tooth
                );
        }

        /// <summary>
        /// Return the construction parameters which will be modified by this Processor.
        /// </summary>
        /// <returns>The construction parameters which will be modified by this Processor.</returns>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection();
        }

        /// <summary>
        /// Return the parts of the tooth which will be modified by this Processor.
        /// </summary>
        /// <returns>The parts of the tooth which will be modified by this Processor.</returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(
                ToothPartType.OrthoToothModelsAfterAdaptation,
                ToothPartType.OrthoToothModelsAfterAdaptationInfo);
        }

        /// <summary>
        /// Return the reconstrution type which this Processor forces.
        /// </summary>
        /// <returns>The reconstrution type which this Processor forces.</returns>
        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return null;
        }

        /// <summary>
        /// Return the reconstrution type which this Processor does not allow.
        /// </summary>
        /// <returns>The reconstrution type which this Processor does not allow.</returns>
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return null;
        }

        /// <summary>
        /// Check whether a tooth can be treated by this Processor.
        /// </summary>
        /// <param name="t">Tooth we want to check.</param>
        /// <param name="tryTeeth">Target teeth we want to check.</param>
        /// <param name="toothPriority"></param>
        /// <returns>true if t can be treated by this Processor.</returns>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t == null)
            {
                return null;
            }

            // A tooth needs at least one of the two input parts. Missing both rules it out.
            if (t[ToothPartType.LibraryToothModelsBeforeAdaptation] == null
                && t[ToothPartType.Tooth] == null)
            {
                return false;
            }

            // Teeth that already carry ortho models or their info get HighPriority. Teeth with
            // neither get 0.
            if (t[ToothPartType.OrthoToothModelsAfterAdaptation] == null &&
                t[ToothPartType.OrthoToothModelsAfterAdaptationInfo] == null)
            {
                toothPriority = 0;
            }
            else
            {
                toothPriority = HighPriority;
            }

            // Teeth that pass the checks get null, not true, so this method does not settle
            // applicability on its own.
            return null;
        }

        /// <summary>
        /// Check which of the target teeth this Processor can be applied to.
        /// </summary>
        /// <param name="tryTeeth">The target teeth to check whether this Processor can be applied to them.</param>
        /// <param name="priority">Variable is set by Processor if highlighted.</param>
        /// <returns></returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // A null or empty list is returned as it is, so the Jaw lookup below never sees an
            // empty list.
            if (tryTeeth == null || tryTeeth.Count == 0)
            {
                return tryTeeth;
            }

            List<Tooth> retLst = new List<Tooth>();
            // The jaw of the first tooth decides for the whole list.
            var Jaw = tryTeeth[0].Jaw;

            List<Tooth> matchingTeeth;

            // When the setting is on and the user started the workflow, all teeth go on without
            // the description checks.
            if (Config.ApplicationSettings.OrthoRestorativeCreateOrthoModelsInWizardNext && Jaw.OrthoWorkflowTriggeredByUser == true)
            {
                matchingTeeth = tryTeeth;
            }
            else
            {
                bool bolUpperLibraryDescriptionAvailable = Jaw.AllPartsOfType(ToothPartType.LibraryToothDescription, true).Count > 0;
                bool bolUpperLibraryDescriptionAcceptableAvailable = Jaw.AllPartsOfType(ToothPartType.LibraryToothDescription, false).Count > 0;

                // The two counts differ only in the flag passed. If only the first is non-zero,
                // upper teeth are used. If only the second is, lower teeth are used. If both are
                // zero, nothing applies. If both are non-zero, all teeth are used.
                if (bolUpperLibraryDescriptionAvailable && !bolUpperLibraryDescriptionAcceptableAvailable)
                {
                    matchingTeeth = ToothList.GetUpperTeeth(tryTeeth);
                }
                else if (!bolUpperLibraryDescriptionAvailable && bolUpperLibraryDescriptionAcceptableAvailable)
                {
                    matchingTeeth = ToothList.GetLowerTeeth(tryTeeth);
                }
                else if (!bolUpperLibraryDescriptionAvailable)
                {
                    return retLst;
                }
                else
                {
                    matchingTeeth = tryTeeth;
                }
            }

            // The chosen teeth still pass through the base filtering.
            return base.GetApplicableTeeth(matchingTeeth, ref priority);
        }

        /// <summary>
        /// Finalize this Processor.
        /// </summary>
        public override void FinalizeAction()
        {
            // Falls back to a fresh watchdog when none was assigned through WatchDog.
            var watchDog = _watchDog ?? new AsyncOperationWatchDog();

            ProcessorExceptionReset();

            // CopyOrthoPlanModels stays null unless the three-option dialog set it.
            OrthoVirtualSetupProcessor.CreateOrthoPlanRestorativeToothModels(ApplicableTeeth, true, CopyOrthoPlanModels, false, true, watchDog);
            // Keeps this instance reachable until the call above has returned.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Runs prepare, update and finalize back to back without user input.
        /// </summary>
        public virtual void DoNonInteractivePrepareAndFinalizeAction()
        {
            PrepareAction();
            UpdateAction();
            FinalizeAction();
        }

        /// <summary>
        /// A null value here makes FinalizeAction create its own watchdog.
        /// </summary>
        public virtual AsyncOperationWatchDog WatchDog
        {
            get
            {
                return _watchDog;
            }
            set
            {
                _watchDog = value;
            }
        }

        public virtual string IProcessorNonInteractiveAskToDoItKeyword
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Returns false when the user cancels or the dialog result is out of range. It returns
        /// null in every other case, including when no dialog is shown.
        /// </summary>
        public virtual bool? IProcessorNonInteractiveAskToDoItWithCustomMessageBoxNow(
            Window owningWindow)
        {
            var lstReplaceModels = new List<Tooth>();
            var lstExistingRestorativeModels = new List<Tooth>();

            var bolDisplayOrthoModelExistanceQuestion = false;
            // Each tooth lands in exactly one list. Teeth with neither ortho part go to
            // lstReplaceModels, and all others go to lstExistingRestorativeModels.
            foreach (var tooth in ApplicableTeeth)
            {
                // The extended dialog is offered if any tooth has both a library description and a
                // restorative model.
                if (tooth[ToothPartType.LibraryToothDescription] != null)
                {
                    if (tooth.GetPartByType(ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation) != null)
                    {
                        bolDisplayOrthoModelExistanceQuestion = true;
                    }
                }

                if (tooth[ToothPartType.OrthoToothModelsAfterAdaptation] == null &&
                    tooth[ToothPartType.OrthoToothModelsAfterAdaptationInfo] == null)
                {
                    lstReplaceModels.Add(tooth);
                }
                else
                {
                    lstExistingRestorativeModels.Add(tooth);
                }
            }

            var title = DentalConfig.ConfigBase.Translation[GetType() + ".Title"];

            var strExistingRestorativeModels = ToothList.ToothNumbersForDisplay(lstExistingRestorativeModels, true);

            string question = DentalConfig.ConfigBase.Translation.StringFormat("DentalProcessors.OrthoConvertLibraryModelToOrthoLibraryModelProcessor.OverwriteQuestion",
                strExistingRestorativeModels);

            // The three-option dialog needs both the flag above and the setting. Otherwise only
            // teeth with existing models lead to a plain OK/Cancel prompt.
            if (bolDisplayOrthoModelExistanceQuestion && Config.ApplicationSettings.OrthoRestorativeCreateOrthoModelsAllowAskToCopyOrthoPlan)
            {
                var lstOptions = new List<string>();

                var strQuestion = "";

                if (lstReplaceModels.Count > 0)
                {
                    string strOrthoDescriptions = ToothList.ToothNumbersForDisplay(lstReplaceModels, true);
                    strQuestion = DentalConfig.ConfigBase.Translation.StringFormat("OrthoCreateOrthoPlanRestorativeToothModels.Description", strOrthoDescriptions);
                }

                // With new teeth 11 and 12 and existing tooth 21, the text is the description for
                // 11 and 12, then a line break, then the overwrite question for 21.
                if (lstExistingRestorativeModels.Count > 0)
                {
                    if (strQuestion != "")
                    {
                        strQuestion = strQuestion + Environment.NewLine + question;
                    }
                    else
                    {
                        strQuestion = question;
                    }
                }

                if (strQuestion == "")
                { // No restorative model descriptions existing in selected teeth ...
                    return null;
                }

                lstOptions.Add("OrthoCreateOrthoPlanRestorativeToothModels.Yes");
                lstOptions.Add("OrthoCreateOrthoPlanRestorativeToothModels.YesCopyAlignmentTeeth");
                lstOptions.Add("OrthoCreateOrthoPlanRestorativeToothModels.Cancel");

                var strOptions = lstOptions.ToArray();

                var intResult = MultiMessageBox.Show(DentalConfig.ConfigBase.Translation["OrthoCreateOrthoPlanRestorativeToothModels.Title"], strQuestion, owningWindow, MessageBoxImage.Question, strOptions);

                // option 0 is YES, option 1 is YES with copying the alignment teeth, option 2 is Cancel
                if (intResult < 0 || intResult >= 2)
                {
                    return false;
                }

                // Index 1 turns copying of aligned teeth on. Index 0 turns it off.
                CopyOrthoPlanModels = intResult == 1;
            }
            else if (lstExistingRestorativeModels.Count > 0)
            {
                // Here Cancel stops the run. OK carries on without changing CopyOrthoPlanModels.
                if (SolverenMessageBox.Show(question, title, System.Windows.MessageBoxButton.OKCancel) == System.Windows.MessageBoxResult.Cancel)
                {
                    return false;
                }
            }

            return null;
        }
    }
}
