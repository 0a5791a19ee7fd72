/*
 * Moves dental parts between two roles. Tooth-model meshes become restorations (Crown, or
 * CeramicCrown at pontic positions), and restorations of a colToothModels type become tooth models
 * again; the subclass picks that reverse direction. GetApplicableTeeth narrows the teeth to those
 * holding one specific part, and FinalizeAction runs ExecuteAction. ExecuteAction gathers the
 * candidate parts, lets the user choose when there are several, and hands them to ConvertParts.
 * ConvertParts retypes each part in place and keeps its earlier names and tooth numbers in mesh
 * data, so a later conversion the other way can restore them. A simulation pass of ExecuteAction
 * supplies the ask-to-do-it question without changing anything.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using ToothPartType = DentalData.ToothPartType;

namespace DentalProcessors
{
    public class ConvertGenericVisualizationMeshToToothModelProcessor : IProcessor, IProcessorNonInteractive, IProcessorNonInteractiveAskToDoIt
    {
        /// <summary>
        /// Restoration part types returned as this processor's input and used by ConvertParts in
        /// two ways: to recognise parts it turns back into tooth models, and to find restorations
        /// already sitting on target teeth; both directions and the subclass share it.
        /// </summary>
        public static ToothPartTypeCollection colToothModels = new ToothPartTypeCollection(ToothPartType.CeramicCrown, ToothPartType.Crown);

        /// <summary>
        /// Set through WatchDog; FinalizeAction creates a fresh one when none was set, and
        /// ExecuteAction cancels it when the user cancels the selection.
        /// </summary>
        public AsyncOperationWatchDog _watchDog;

        public ConvertGenericVisualizationMeshToToothModelProcessor()
        {
            bool constructed = false;
            // If any assignment throws, constructed stays false and the base is disposed before the
            // exception propagates.
            try
            {
                ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
                ModifiesOnlyOnePart = false;
                MultithreadAction = false;
                JawMovementAllowed = false;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    base.Dispose(true);
                }
            }
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return colToothModels;
        }

        public override DentalData.ConstructionParamCollection GetModifiedConstructionParameters()
        {
            // The flags are combined, so position, scaling and mesh are all reported as modified.
            return new DentalData.ConstructionParamCollection(DentalData.ConstructionParam.Position | DentalData.ConstructionParam.Scaling | DentalData.ConstructionParam.Mesh);
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return null;
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return null;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Both directions' types are listed because one run can turn tooth models into crowns
            // and, for colliding parts, crowns into tooth models.
            return new ToothPartTypeCollection(ToothPartType.Crown, ToothPartType.CeramicCrown, ToothPartType.ToothModelAlternative, ToothPartType.ToothModel);
        }

        /// <summary>
        /// Keeps only the teeth that hold one specific tooth model: the clicked part, or, when
        /// nothing is clicked and a single tooth is offered, that tooth's alternative tooth model.
        /// Any other start part gives an empty list, while a null or empty input is returned
        /// unchanged.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (tryTeeth != null && tryTeeth.Count != 0)
            {
                priority = 0;
                ToothPart toothPart = StartLocationInfo?.ViewerObject as ToothPart;
                // Fallback when nothing was clicked: a single offered tooth that carries an
                // alternative tooth model supplies the start part.
                if (toothPart == null && tryTeeth.Count == 1 && tryTeeth[0][ToothPartType.ToothModelAlternative] != null)
                {
                    toothPart = tryTeeth[0][ToothPartType.ToothModelAlternative];
                }
                if (toothPart != null && ((toothPart.PartType == ToothPartType.ToothModel || toothPart.PartType == ToothPartType.ToothModelAlternative)))
                {
                    List<Tooth> matchingTeeth = new List<Tooth>();
                    foreach (Tooth candidateTooth in tryTeeth)
                    {
                        foreach (ToothPart item in candidateTooth.GetPartsOfTypes(toothPart.PartType))
                        {
                            if (toothPart == null || object.ReferenceEquals(item, toothPart))
                            {
                                bool? isUpper = item.IsUpper;
                                // A tooth is accepted when the part belongs to exactly one tooth
                                // and either knows its jaw side (IsUpper has a value) or the jaw
                                // lacks reconstructions on at least one side; each tooth is added
                                // once.
                                if ((isUpper.HasValue || !tryTeeth[0].Jaw.HasReconstructionsInLowerJaw || !tryTeeth[0].Jaw.HasReconstructionsInUpperJaw) && item.Teeth.Count == 1 && !matchingTeeth.Contains(candidateTooth))
                                {
                                    matchingTeeth.Add(candidateTooth);
                                }
                            }
                        }
                    }
                    return matchingTeeth;
                }
                return new List<Tooth>();
            }
            return tryTeeth;
        }

        public override void FinalizeAction()
        {
            // A watchdog assigned from outside takes precedence over a new one.
            AsyncOperationWatchDog watchDog = _watchDog ?? new AsyncOperationWatchDog();
            // Clears earlier errors so that only this run's AddError calls remain.
            ProcessorExceptionReset();
            ExecuteAction(simulationOnlyToAskUser: false, watchDog);
        }

        /// <summary>
        /// Finds the parts to convert and converts them. With simulationOnlyToAskUser set it only
        /// returns the candidates, never shows a dialog and records no error. Returns null when
        /// nothing is found or the user cancels.
        /// </summary>
        public List<ToothPart> ExecuteAction(bool simulationOnlyToAskUser, AsyncOperationWatchDog wd)
        {
            // Resolves the start part the same way as GetApplicableTeeth, but uses the
            // ApplicableTeeth already computed.
            ToothPart toothPart = StartLocationInfo?.ViewerObject as ToothPart;
            if (toothPart == null)
            {
                List<Tooth> applicableTeeth = ApplicableTeeth;
                if (applicableTeeth != null && applicableTeeth.Count == 1 && applicableTeeth[0][ToothPartType.ToothModelAlternative] != null)
                {
                    toothPart = applicableTeeth[0][ToothPartType.ToothModelAlternative];
                }
            }
            List<ToothPart> candidateParts = new List<ToothPart>();
            // True when running as the subclass, which means restorations are converted back into
            // tooth models.
            bool convertFromToothModel = this is ConvertGenericVisualizationMeshFromToothModelProcessor;
            bool startPartAdded = false;
            // The start part is used directly only when it matches the direction: a tooth model
            // when converting to restorations, or an input restoration type when converting back.
            if (toothPart != null)
            {
                if ((toothPart.PartType == ToothPartType.ToothModel || toothPart.PartType == ToothPartType.ToothModelAlternative) && !convertFromToothModel)
                {
                    candidateParts.Add(toothPart);
                    startPartAdded = true;
                }
                else
                {
                    ToothPartTypeCollection inputParts = GetInputParts();
                    ToothPartType partType = toothPart.PartType;
                    if (((List<ToothPartType>)inputParts).Contains(partType) && convertFromToothModel)
                    {
                        candidateParts.Add(toothPart);
                        startPartAdded = true;
                    }
                }
            }
            // Otherwise every matching part on the applicable teeth is collected, and a part
            // shared by several teeth is added once.
            if (!startPartAdded)
            {
                foreach (Tooth item in ApplicableTeeth)
                {
                    ToothPartTypeCollection inputPartsFromTooth = (!convertFromToothModel) ? new ToothPartTypeCollection(ToothPartType.ToothModelAlternative, ToothPartType.ToothModel) : GetInputParts().Minus(ToothPartType.ToothModel);
                    foreach (ToothPart partsOfType in item.GetPartsOfTypes(inputPartsFromTooth))
                    {
                        if (partsOfType != null && !candidateParts.Contains(partsOfType))
                        {
                            candidateParts.Add(partsOfType);
                        }
                    }
                }
            }
            if (candidateParts.Count == 0)
            {
                if (!simulationOnlyToAskUser)
                {
                    ProcessorException.AddError("NoInputPartsFound");
                }
                return null;
            }
            // With several candidates, a simulation returns them unchanged, while a real run asks
            // the user.
            if (candidateParts.Count > 1)
            {
                if (simulationOnlyToAskUser)
                {
                    return candidateParts;
                }
                // The selection dialog runs on the jaw's dispatcher thread; from any other thread
                // it is invoked synchronously there and its result is cast back.
                List<ToothPart> selectedParts = (GetJaw().Dispatcher.CheckAccess() ? ShowMultiMessageBoxSelection(candidateParts, convertFromToothModel) : (GetJaw().Dispatcher.Invoke((Func<List<ToothPart>, bool, List<ToothPart>>)ShowMultiMessageBoxSelection, new object[2] { candidateParts, convertFromToothModel }) as List<ToothPart>));
                // A null or empty selection counts as a cancel: the watchdog is cancelled and
                // nothing is converted.
                if (selectedParts == null || selectedParts.Count == 0)
                {
                    wd?.CancelAsync();
                    return null;
                }
                candidateParts = selectedParts;
            }
            else if (simulationOnlyToAskUser)
            {
                // A single candidate in a simulation is returned without being converted.
                return candidateParts;
            }
            // Passing null for convertBackModeIfRequired lets ConvertParts also convert colliding
            // restorations back into tooth models.
            List<ToothPart> result = ConvertParts(candidateParts, showNotification: true, null);
            ((ViewerObject)candidateParts[0]).Viewer.EnforceDrawNow();
            return result;
        }

        /// <summary>
        /// Shows a multi-select list of the parts, sorted by display name, with the first entry
        /// preselected. It returns the chosen parts for the first button, the whole unsorted input
        /// for the second, and null for cancel or any other result. A null or empty input is
        /// returned without showing anything.
        /// </summary>
        public static List<ToothPart> ShowMultiMessageBoxSelection(List<ToothPart> inputParts, bool convertFromToothModel)
        {
            if (inputParts == null || inputParts.Count == 0)
            {
                return inputParts;
            }
            List<int> preselectedIndices = new List<int>();
            // This preselected index refers to sortedParts, not to inputParts.
            preselectedIndices.Add(0);
            List<ToothPart> sortedParts = new List<ToothPart>(ToothPart.OrderByNameOverrideForDisplayOrName(inputParts));
            string languageKeyPrefix;
            // Language keys are prefixed with the processor name for the direction, for example
            // "ConvertGenericVisualizationMeshFromToothModelProcessor.Vis2ToothModel.UseAll".
            if (convertFromToothModel)
            {
                languageKeyPrefix = "ConvertGenericVisualizationMeshFromToothModelProcessor";
            }
            else
            {
                languageKeyPrefix = "ConvertGenericVisualizationMeshToToothModelProcessor";
            }
            DataTemplate dataTemplate = DataTemplateHelper.CreateOrGetCachedDataTemplate("<DataTemplate><TextBlock Margin=\"8\" Text=\"{Binding Path=NameOverrideForDisplayOrName}\"/></DataTemplate>");
            MultiMessageBoxOptionsSettings<ToothPart> settings = new MultiMessageBoxOptionsSettings<ToothPart>(languageKeyPrefix + ".Avail.GenericVisualizationMesh", dataTemplate, sortedParts, preselectedIndices, null);
            settings.AllowMultipleSelection = true;
            settings.DisableButtonRequiringUserSelectionWhenNoSelection = true;
            string useSelectedKey = languageKeyPrefix + ".Vis2ToothModel.UseSelected";
            string useAllKey = languageKeyPrefix + ".Vis2ToothModel.UseAll";
            string cancelKey = languageKeyPrefix + ".Vis2ToothModel.Cancel";
            MultiMessageBoxWithOptionsResult<ToothPart> multiMessageBoxWithOptionsResult = MultiMessageBoxWithOptions.Show(languageKeyPrefix + ".SelectNewToothModel", settings, useSelectedKey, useAllKey, cancelKey);
            int result = multiMessageBoxWithOptionsResult.Result;
            // Result indexes the buttons in the order passed to Show: 0 uses the selection, 1 uses
            // all parts, and 2 cancels.
            switch (result)
            {
                case 0:
                    {
                        List<ToothPart> selectedOptions = multiMessageBoxWithOptionsResult.SelectedOptions;
                        if (selectedOptions != null && selectedOptions.Count != 0)
                        {
                            return selectedOptions;
                        }
                        // Choosing "use selected" with nothing selected falls through to null, the
                        // same as a cancel.
                        break;
                    }
                case 1:
                    return inputParts;
            }
            return null;
        }

        public override void UndoActionStoreBackup(bool overWriteExistingBackup)
        {
            base.UndoActionStoreBackup(overWriteExistingBackup);
            // Set after the base call so that the flag applies to the backup that call stored.
            base.UndoActionBackup.ForceDisposeOfUnusedPartsInsteadOfRegistering = false;
        }

        public virtual void DoNonInteractivePrepareAndFinalizeAction()
        {
            // Runs the three steps in the usual order for a non-interactive run, so the conversion
            // happens in FinalizeAction.
            PrepareAction();
            UpdateAction();
            FinalizeAction();
        }

        /// <summary>
        /// Retypes each part in place. Restorations of a colToothModels type become ToothModel or
        /// ToothModelAlternative, tooth models become Crown or CeramicCrown, and any other type is
        /// skipped. The jaw of the first part serves every part, both for the project name and for
        /// tooth lookup. Returns the converted parts in input order; an empty input returns an
        /// empty list without a notification.
        /// </summary>
        public static List<ToothPart> ConvertParts(List<ToothPart> tpInputOfSameType, bool showNotification, bool? convertBackModeIfRequired)
        {
            List<ToothPart> convertedParts = new List<ToothPart>();
            if (tpInputOfSameType.Count == 0)
            {
                return convertedParts;
            }
            // This summary is taken before any conversion, so the notification can show the parts
            // as they were.
            string userConsolidatedReadableStringForListOfToothParts = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(tpInputOfSameType, ",", null, useTransactionNumber: true, placeStandardPartsAtBeginning: false);
            string toOriginalNameOverrideForDisplayKey = "ConvertGenericVisualizationMeshToToothModelProcessor.OriginalNameOverrideForDisplay";
            string toOriginalNameShortKey = "ConvertGenericVisualizationMeshToToothModelProcessor.OriginalNameShort";
            string fromOriginalNameOverrideForDisplayKey = "ConvertGenericVisualizationMeshFromToothModelProcessor.OriginalNameOverrideForDisplay";
            string fromOriginalNameShortKey = "ConvertGenericVisualizationMeshFromToothModelProcessor.OriginalNameShort";
            // Collects restorations already present on the teeth of the tooth models being
            // converted.
            List<ToothPart> collidingRestorations = new List<ToothPart>();
            Jaw jaw = tpInputOfSameType[0].Jaw;
            // Becomes true at the first part converted back to a tooth model and stays true for
            // the rest of the loop. While true, it selects the From processor type and the From
            // notification texts.
            bool convertedBackToToothModel = false;
            foreach (ToothPart item in tpInputOfSameType)
            {
                List<Tooth> teeth = item.Teeth;
                // Tooth numbers are captured before the part is removed and re-added.
                List<int> originalToothNumbers = new List<int>();
                foreach (Tooth partTooth in item.Teeth)
                {
                    originalToothNumbers.Add(partTooth.ToothNumber);
                }
                // Marks a part that is attached to teeth but knows no jaw side.
                bool hasTeethButNoJawSide = teeth.Count > 0 && !item.IsUpper.HasValue;
                if (item.PartType != ToothPartType.ToothModel && item.PartType != ToothPartType.ToothModelAlternative)
                {
                    ToothPartType partType = item.PartType;
                    if (!((List<ToothPartType>)colToothModels).Contains(partType))
                    {
                        continue;
                    }
                    // Current names are saved under the From keys only when nothing is stored
                    // there yet, so the names from the first conversion survive repeated round
                    // trips.
                    if (string.IsNullOrWhiteSpace(((ViewerObject)item).GetMeshData_String(fromOriginalNameOverrideForDisplayKey)))
                    {
                        ((ViewerObject)item).SetMeshData_String(fromOriginalNameOverrideForDisplayKey, item.NameOverrideForDisplay);
                    }
                    if (string.IsNullOrWhiteSpace(((ViewerObject)item).GetMeshData_String(fromOriginalNameShortKey)))
                    {
                        ((ViewerObject)item).SetMeshData_String(fromOriginalNameShortKey, ((ViewerObject)item).NameShort);
                    }
                    ErrorReporting.AddSessionEvent("ConvertGenericVisualizationMeshFromToothModel(" + ((ViewerObject)item).Name + ")");
                    // The part is detached before its PartType changes and is re-added to its
                    // teeth further down in the loop.
                    item.RemovePart();
                    int? toothModelAlternativeMarker = ((ViewerObject)item).GetMeshData_Int("IsToothModelAlternative");
                    // The part becomes an alternative tooth model when the mesh carries a positive
                    // IsToothModelAlternative marker or the application setting allows
                    // alternatives; a missing marker counts as 0.
                    if (toothModelAlternativeMarker.GetValueOrDefault(0) > 0 || Config.ApplicationSettings.DentalProjectLoadToothModelsAllowToothModelAlternative)
                    {
                        item.PartType = ToothPartType.ToothModelAlternative;
                    }
                    else
                    {
                        item.PartType = ToothPartType.ToothModel;
                    }
                    // Restores the names stored when the part was last converted to a restoration.
                    if (!string.IsNullOrWhiteSpace(((ViewerObject)item).GetMeshData_String(toOriginalNameOverrideForDisplayKey)))
                    {
                        item.NameOverrideForDisplay = ((ViewerObject)item).GetMeshData_String(toOriginalNameOverrideForDisplayKey);
                    }
                    if (!string.IsNullOrWhiteSpace(((ViewerObject)item).GetMeshData_String(toOriginalNameShortKey)))
                    {
                        ((ViewerObject)item).NameShort = ((ViewerObject)item).GetMeshData_String(toOriginalNameShortKey);
                    }
                    // Without a saved display name, one is derived from the file name; empty names
                    // and "uninitialized_string" are skipped. Example: file "Case7_crown14.stl" in
                    // project "Case7" gives "Case7_crown14", then "_crown14", and then "crown14"
                    // once the end characters '-' and '_' are trimmed. That name contains neither
                    // "-toothmodel" nor "-visualization", so it is wrapped in the translated
                    // original-tooth-model text. Any exception, such as a null project name,
                    // leaves the display name unset.
                    if (string.IsNullOrWhiteSpace(item.NameOverrideForDisplay))
                    {
                        string derivedName = ((ViewerObject)item).FileName;
                        if (!string.IsNullOrWhiteSpace(derivedName) && !(derivedName == "uninitialized_string"))
                        {
                            try
                            {
                                derivedName = Path.GetFileNameWithoutExtension(derivedName);
                                string projectName = jaw.ProjectName;
                                if (derivedName.ToLowerInvariant().StartsWith(projectName.ToLowerInvariant()))
                                {
                                    derivedName = derivedName.Substring(projectName.Length);
                                }
                                derivedName = derivedName.Trim(new char[2] { '-', '_' });
                                if (!derivedName.ToLowerInvariant().Contains("-toothmodel"))
                                {
                                    if (!derivedName.ToLowerInvariant().Contains("-visualization"))
                                    {
                                        string languageConstant = "DentalProcessors.ConvertGenericVisualizationMeshFromToothModelProcessor.OriginalToothModel";
                                        object[] args = new object[1] { derivedName };
                                        string translatedName = ConfigBase.Translation.StringFormat(languageConstant, args);
                                        // The translation is used only when it is non-blank and
                                        // not already contained in the text.
                                        if (!string.IsNullOrWhiteSpace(translatedName) && !derivedName.Contains(translatedName))
                                        {
                                            derivedName = translatedName;
                                        }
                                    }
                                }
                                // An empty result leaves the display name unset.
                                if (derivedName.Length > 0)
                                {
                                    item.NameOverrideForDisplay = derivedName;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    // Restores the tooth assignment stored at the first conversion to a
                    // restoration: jaw teeth with those numbers are added back, and teeth the part
                    // already has are kept.
                    List<int> storedToothNumbers = ((ViewerObject)item).GetMeshData_IntArray("ConvertGenericVisualizationMeshToToothModelProcessorOriginalToothNumbers");
                    if (storedToothNumbers != null && storedToothNumbers.Count > 0)
                    {
                        foreach (Tooth tooth in jaw.Teeth)
                        {
                            if (storedToothNumbers.Contains(tooth.ToothNumber) && !teeth.Contains(tooth))
                            {
                                teeth.Add(tooth);
                            }
                        }
                    }
                    convertedBackToToothModel = true;
                }
                else
                {
                    // Saves the names under the To keys only when those are still empty, mirroring
                    // the way back.
                    if (string.IsNullOrWhiteSpace(((ViewerObject)item).GetMeshData_String(toOriginalNameOverrideForDisplayKey)))
                    {
                        ((ViewerObject)item).SetMeshData_String(toOriginalNameOverrideForDisplayKey, item.NameOverrideForDisplay);
                    }
                    if (string.IsNullOrWhiteSpace(((ViewerObject)item).GetMeshData_String(toOriginalNameShortKey)))
                    {
                        ((ViewerObject)item).SetMeshData_String(toOriginalNameShortKey, ((ViewerObject)item).NameShort);
                    }
                    ErrorReporting.AddSessionEvent("ConvertGenericVisualizationMeshToToothModel(" + ((ViewerObject)item).Name + ")");
                    // Pontic status is read from the part's tooth before RemovePart; pontic
                    // positions become CeramicCrown and all others become Crown.
                    bool isPontic = LoadToothmodelProcessor.IsPontic(item.Tooth, false);
                    item.RemovePart();
                    if (!isPontic)
                    {
                        item.PartType = ToothPartType.Crown;
                    }
                    else
                    {
                        item.PartType = ToothPartType.CeramicCrown;
                    }
                    // Restores the names that were saved when the part was last turned back into a
                    // tooth model.
                    if (!string.IsNullOrWhiteSpace(((ViewerObject)item).GetMeshData_String(fromOriginalNameOverrideForDisplayKey)))
                    {
                        item.NameOverrideForDisplay = ((ViewerObject)item).GetMeshData_String(fromOriginalNameOverrideForDisplayKey);
                    }
                    if (!string.IsNullOrWhiteSpace(((ViewerObject)item).GetMeshData_String(fromOriginalNameShortKey)))
                    {
                        ((ViewerObject)item).NameShort = ((ViewerObject)item).GetMeshData_String(fromOriginalNameShortKey);
                    }
                    // Tooth numbers are stored only once, so a later conversion back restores the
                    // assignment from the very first conversion.
                    int? storedToothNumberCount = ((ViewerObject)item).GetMeshData_IntArraySize("ConvertGenericVisualizationMeshToToothModelProcessorOriginalToothNumbers");
                    if (storedToothNumberCount.GetValueOrDefault(0) <= 0)
                    {
                        ((ViewerObject)item).SetMeshData_IntArray("ConvertGenericVisualizationMeshToToothModelProcessorOriginalToothNumbers", originalToothNumbers);
                    }
                    // For a part without a jaw side, the teeth of one jaw are dropped. Upper teeth
                    // go when the lower jaw has no reconstructions; otherwise lower teeth go when
                    // the upper jaw has none. With reconstructions in both jaws, all teeth stay.
                    if (hasTeethButNoJawSide)
                    {
                        if (!jaw.HasReconstructionsInLowerJaw)
                        {
                            foreach (Tooth upperTooth in jaw.UpperTeeth)
                            {
                                teeth.Remove(upperTooth);
                            }
                        }
                        else if (!jaw.HasReconstructionsInUpperJaw)
                        {
                            foreach (Tooth lowerTooth in jaw.LowerTeeth)
                            {
                                teeth.Remove(lowerTooth);
                            }
                        }
                    }
                    // Restorations already on these teeth are queued once in collidingRestorations to be converted
                    // back after the loop, unless they are this part, an input part or already
                    // converted.
                    foreach (Tooth targetTooth in teeth)
                    {
                        foreach (ToothPart partsOfType in targetTooth.GetPartsOfTypes(colToothModels))
                        {
                            if (!convertedParts.Contains(partsOfType) && !object.ReferenceEquals(partsOfType, item) && !tpInputOfSameType.Contains(partsOfType) && !collidingRestorations.Contains(partsOfType))
                            {
                                collidingRestorations.Add(partsOfType);
                            }
                        }
                    }
                }
                item.UpdateShortName();
                // Reattaches the retyped part to every tooth it should belong to and skips teeth
                // that already hold it.
                foreach (Tooth targetTooth in teeth)
                {
                    if (!targetTooth.IsPart(item))
                    {
                        targetTooth.AddPart(item);
                    }
                }
                Type processorsUsed;
                if (convertedBackToToothModel)
                {
                    processorsUsed = typeof(ConvertGenericVisualizationMeshFromToothModelProcessor);
                }
                else
                {
                    processorsUsed = typeof(ConvertGenericVisualizationMeshToToothModelProcessor);
                }
                item.SetProcessorsUsed(processorsUsed);
                item.SetColorAndOpacityByType();
                ((ViewerObject)item).ReapplyRenderEffect();
                // The short name is refreshed again after the type-dependent colour and render
                // changes.
                item.UpdateShortName();
                convertedParts.Add(item);
            }
            if (showNotification)
            {
                string processorTypeName;
                if (convertedBackToToothModel)
                {
                    processorTypeName = typeof(ConvertGenericVisualizationMeshFromToothModelProcessor).ToString();
                }
                else
                {
                    processorTypeName = typeof(ConvertGenericVisualizationMeshToToothModelProcessor).ToString();
                }
                string languageConstant2 = processorTypeName + ".Title";
                string translation = ConfigBase.Translation[languageConstant2];
                string backwardsNotification = "";
                // Runs only in the To direction when no part was converted back. The queued
                // restorations are converted back with no notification of their own and with false
                // for convertBackModeIfRequired, and their names are appended to this message.
                // Example: converting the tooth model on tooth 14 while tooth 14 already holds a
                // Crown turns that Crown into a tooth model and names it in the message.
                if (!convertedBackToToothModel && collidingRestorations != null && collidingRestorations.Count > 0 && (!convertBackModeIfRequired.HasValue || convertBackModeIfRequired.Value))
                {
                    List<ToothPart> convertedBackParts = ConvertParts(collidingRestorations, showNotification: false, false);
                    if (convertedBackParts != null && convertedBackParts.Count > 0)
                    {
                        string convertedBackNames = "";
                        foreach (ToothPart convertedBackPart in convertedBackParts)
                        {
                            string convertedBackName = ((ViewerObject)convertedBackPart).Name;
                            // A name already contained anywhere in the joined text is skipped, so
                            // each name appears once.
                            if (convertedBackName != null && convertedBackNames.Contains(convertedBackName))
                            {
                                continue;
                            }
                            if (convertedBackNames.Length > 0)
                            {
                                convertedBackNames += ", ";
                            }
                            convertedBackNames += convertedBackName;
                        }
                        string languageConstant3 = "DentalProcessors.ConvertGenericVisualizationMeshToToothModelProcessor.DoneBackwardsNotification";
                        object[] args2 = new object[1] { convertedBackNames };
                        backwardsNotification = ConfigBase.Translation.StringFormat(languageConstant3, args2);
                        backwardsNotification = Environment.NewLine + backwardsNotification;
                    }
                }
                // This summary of the converted parts is paired with the earlier before-summary in
                // the done message.
                string convertedPartsSummary = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(convertedParts, ",", null, useTransactionNumber: true, placeStandardPartsAtBeginning: false);
                string languageConstant4;
                object[] args3 = new object[2] { userConsolidatedReadableStringForListOfToothParts, convertedPartsSummary };
                if (convertedBackToToothModel)
                {
                    languageConstant4 = "DentalProcessors.ConvertGenericVisualizationMeshFromToothModelProcessor.DoneNotification";
                }
                else
                {
                    languageConstant4 = "DentalProcessors.ConvertGenericVisualizationMeshToToothModelProcessor.DoneNotification";
                }
                SolverenNotification.Show(ConfigBase.Translation.StringFormat(languageConstant4, args3) + backwardsNotification, translation, MessageBoxImage.Asterisk, skipDispatcherInvoke: true);
            }
            return convertedParts;
        }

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

        /// <summary>
        /// Runs ExecuteAction as a simulation and returns a question naming the single candidate;
        /// it returns null when there is no candidate or more than one.
        /// </summary>
        public virtual string IProcessorNonInteractiveAskToDoItKeyword
        {
            get
            {
                List<ToothPart> candidateParts = ExecuteAction(simulationOnlyToAskUser: true, null);
                if (candidateParts == null)
                {
                    return null;
                }
                if (candidateParts.Count > 1)
                {
                    return null;
                }
                string userConsolidatedReadableStringForListOfToothParts = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(candidateParts, ",", null, useTransactionNumber: true, placeStandardPartsAtBeginning: false);
                string languageConstant = "DentalProcessors.ConvertGenericVisualizationMeshToToothModelProcessor.DoQuestion";
                object[] args = new object[1] { userConsolidatedReadableStringForListOfToothParts };
                return ConfigBase.Translation.StringFormat(languageConstant, args);
            }
        }
    }
}
