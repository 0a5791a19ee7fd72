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
            bool flag = false;
            // If any assignment throws, flag stays false and the base is disposed before the
            // exception propagates.
            try
            {
                ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
                ModifiesOnlyOnePart = false;
                MultithreadAction = false;
                JawMovementAllowed = false;
                flag = true;
            }
            finally
            {
                if (!flag)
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
                    List<Tooth> list = new List<Tooth>();
                    foreach (Tooth tryTeeth2 in tryTeeth)
                    {
                        foreach (ToothPart item in tryTeeth2.GetPartsOfTypes(toothPart.PartType))
                        {
                            if (toothPart == null || object.ReferenceEquals(item, toothPart))
                            {
                                bool? isUpper = item.IsUpper;
                                // A tooth is accepted when the part belongs to exactly one tooth
                                // and either knows its jaw side (IsUpper has a value) or the jaw
                                // lacks reconstructions on at least one side; each tooth is added
                                // once.
                                if ((isUpper.HasValue || !tryTeeth[0].Jaw.HasReconstructionsInLowerJaw || !tryTeeth[0].Jaw.HasReconstructionsInUpperJaw) && item.Teeth.Count == 1 && !list.Contains(tryTeeth2))
                                {
                                    list.Add(tryTeeth2);
                                }
                            }
                        }
                    }
                    return list;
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
            List<ToothPart> list = new List<ToothPart>();
            // True when running as the subclass, which means restorations are converted back into
            // tooth models.
            bool flag = this is ConvertGenericVisualizationMeshFromToothModelProcessor;
            bool startPartAdded = false;
            // The start part is used directly only when it matches the direction: a tooth model
            // when converting to restorations, or an input restoration type when converting back.
            if (toothPart != null)
            {
                if ((toothPart.PartType == ToothPartType.ToothModel || toothPart.PartType == ToothPartType.ToothModelAlternative) && !flag)
                {
                    list.Add(toothPart);
                    startPartAdded = true;
                }
                else
                {
                    ToothPartTypeCollection inputParts = GetInputParts();
                    ToothPartType partType = toothPart.PartType;
                    if (((List<ToothPartType>)inputParts).Contains(partType) && flag)
                    {
                        list.Add(toothPart);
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
                    ToothPartTypeCollection inputPartsFromTooth = (!flag) ? new ToothPartTypeCollection(ToothPartType.ToothModelAlternative, ToothPartType.ToothModel) : GetInputParts().Minus(ToothPartType.ToothModel);
                    foreach (ToothPart partsOfType in item.GetPartsOfTypes(inputPartsFromTooth))
                    {
                        if (partsOfType != null && !list.Contains(partsOfType))
                        {
                            list.Add(partsOfType);
                        }
                    }
                }
            }
            if (list.Count == 0)
            {
                if (!simulationOnlyToAskUser)
                {
                    ProcessorException.AddError("NoInputPartsFound");
                }
                return null;
            }
            // With several candidates, a simulation returns them unchanged, while a real run asks
            // the user.
            if (list.Count > 1)
            {
                if (simulationOnlyToAskUser)
                {
                    return list;
                }
                // The selection dialog runs on the jaw's dispatcher thread; from any other thread
                // it is invoked synchronously there and its result is cast back.
                List<ToothPart> list2 = (GetJaw().Dispatcher.CheckAccess() ? ShowMultiMessageBoxSelection(list, flag) : (GetJaw().Dispatcher.Invoke((Func<List<ToothPart>, bool, List<ToothPart>>)ShowMultiMessageBoxSelection, new object[2] { list, flag }) as List<ToothPart>));
                // A null or empty selection counts as a cancel: the watchdog is cancelled and
                // nothing is converted.
                if (list2 == null || list2.Count == 0)
                {
                    wd?.CancelAsync();
                    return null;
                }
                list = list2;
            }
            else if (simulationOnlyToAskUser)
            {
                // A single candidate in a simulation is returned without being converted.
                return list;
            }
            // Passing null for convertBackModeIfRequired lets ConvertParts also convert colliding
            // restorations back into tooth models.
            List<ToothPart> result = ConvertParts(list, showNotification: true, null);
            ((ViewerObject)list[0]).Viewer.EnforceDrawNow();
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
            List<int> list = new List<int>();
            // This preselected index refers to the sorted list2, not to inputParts.
            list.Add(0);
            List<ToothPart> list2 = new List<ToothPart>(ToothPart.OrderByNameOverrideForDisplayOrName(inputParts));
            string text;
            // Language keys are prefixed with the processor name for the direction, for example
            // "ConvertGenericVisualizationMeshFromToothModelProcessor.Vis2ToothModel.UseAll".
            if (convertFromToothModel)
            {
                text = "ConvertGenericVisualizationMeshFromToothModelProcessor";
            }
            else
            {
                text = "ConvertGenericVisualizationMeshToToothModelProcessor";
            }
            DataTemplate dataTemplate = DataTemplateHelper.CreateOrGetCachedDataTemplate("<DataTemplate><TextBlock Margin=\"8\" Text=\"{Binding Path=NameOverrideForDisplayOrName}\"/></DataTemplate>");
            MultiMessageBoxOptionsSettings<ToothPart> settings = new MultiMessageBoxOptionsSettings<ToothPart>(text + ".Avail.GenericVisualizationMesh", dataTemplate, list2, list, null);
            settings.AllowMultipleSelection = true;
            settings.DisableButtonRequiringUserSelectionWhenNoSelection = true;
            string text2 = text + ".Vis2ToothModel.UseSelected";
            string text3 = text + ".Vis2ToothModel.UseAll";
            string text4 = text + ".Vis2ToothModel.Cancel";
            MultiMessageBoxWithOptionsResult<ToothPart> multiMessageBoxWithOptionsResult = MultiMessageBoxWithOptions.Show(text + ".SelectNewToothModel", settings, text2, text3, text4);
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
            List<ToothPart> list = new List<ToothPart>();
            if (tpInputOfSameType.Count == 0)
            {
                return list;
            }
            // This summary is taken before any conversion, so the notification can show the parts
            // as they were.
            string userConsolidatedReadableStringForListOfToothParts = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(tpInputOfSameType, ",", null, useTransactionNumber: true, placeStandardPartsAtBeginning: false);
            string text = "ConvertGenericVisualizationMeshToToothModelProcessor.OriginalNameOverrideForDisplay";
            string text2 = "ConvertGenericVisualizationMeshToToothModelProcessor.OriginalNameShort";
            string text3 = "ConvertGenericVisualizationMeshFromToothModelProcessor.OriginalNameOverrideForDisplay";
            string text4 = "ConvertGenericVisualizationMeshFromToothModelProcessor.OriginalNameShort";
            // Collects restorations already present on the teeth of the tooth models being
            // converted.
            List<ToothPart> list2 = new List<ToothPart>();
            Jaw jaw = tpInputOfSameType[0].Jaw;
            // Becomes true at the first part converted back to a tooth model and stays true for
            // the rest of the loop. While true, it selects the From processor type and the From
            // notification texts.
            bool flag = false;
            foreach (ToothPart item in tpInputOfSameType)
            {
                List<Tooth> teeth = item.Teeth;
                // Tooth numbers are captured before the part is removed and re-added.
                List<int> list3 = new List<int>();
                foreach (Tooth item2 in item.Teeth)
                {
                    list3.Add(item2.ToothNumber);
                }
                // Marks a part that is attached to teeth but knows no jaw side.
                bool flag2 = teeth.Count > 0 && !item.IsUpper.HasValue;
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
                    if (string.IsNullOrWhiteSpace(((ViewerObject)item).GetMeshData_String(text3)))
                    {
                        ((ViewerObject)item).SetMeshData_String(text3, item.NameOverrideForDisplay);
                    }
                    if (string.IsNullOrWhiteSpace(((ViewerObject)item).GetMeshData_String(text4)))
                    {
                        ((ViewerObject)item).SetMeshData_String(text4, ((ViewerObject)item).NameShort);
                    }
                    string name = ((ViewerObject)item).Name;
                    ErrorReporting.AddSessionEvent("ConvertGenericVisualizationMeshFromToothModel(" + name + ")");
                    // The part is detached before its PartType changes and is re-added to its
                    // teeth further down in the loop.
                    item.RemovePart();
                    int? meshData_Int = ((ViewerObject)item).GetMeshData_Int("IsToothModelAlternative");
                    // The part becomes an alternative tooth model when the mesh carries a positive
                    // IsToothModelAlternative marker or the application setting allows
                    // alternatives; a missing marker counts as 0.
                    if (meshData_Int.GetValueOrDefault(0) > 0 || Config.ApplicationSettings.DentalProjectLoadToothModelsAllowToothModelAlternative)
                    {
                        item.PartType = ToothPartType.ToothModelAlternative;
                    }
                    else
                    {
                        item.PartType = ToothPartType.ToothModel;
                    }
                    // Restores the names stored when the part was last converted to a restoration.
                    if (!string.IsNullOrWhiteSpace(((ViewerObject)item).GetMeshData_String(text)))
                    {
                        item.NameOverrideForDisplay = ((ViewerObject)item).GetMeshData_String(text);
                    }
                    if (!string.IsNullOrWhiteSpace(((ViewerObject)item).GetMeshData_String(text2)))
                    {
                        ((ViewerObject)item).NameShort = ((ViewerObject)item).GetMeshData_String(text2);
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
                        string text5 = ((ViewerObject)item).FileName;
                        if (!string.IsNullOrWhiteSpace(text5) && !(text5 == "uninitialized_string"))
                        {
                            try
                            {
                                text5 = Path.GetFileNameWithoutExtension(text5);
                                string projectName = jaw.ProjectName;
                                string text6 = text5.ToLowerInvariant();
                                string value = projectName.ToLowerInvariant();
                                if (text6.StartsWith(value))
                                {
                                    text5 = text5.Substring(projectName.Length);
                                }
                                text5 = text5.Trim(new char[2] { '-', '_' });
                                string text7 = text5.ToLowerInvariant();
                                string value2 = "-toothmodel";
                                if (!text7.Contains(value2))
                                {
                                    string text8 = text5.ToLowerInvariant();
                                    string value3 = "-visualization";
                                    if (!text8.Contains(value3))
                                    {
                                        string languageConstant = "DentalProcessors.ConvertGenericVisualizationMeshFromToothModelProcessor.OriginalToothModel";
                                        object[] args = new object[1] { text5 };
                                        string text9 = ConfigBase.Translation.StringFormat(languageConstant, args);
                                        // The translation is used only when it is non-blank and
                                        // not already contained in the text.
                                        if (!string.IsNullOrWhiteSpace(text9) && !text5.Contains(text9))
                                        {
                                            text5 = text9;
                                        }
                                    }
                                }
                                // An empty result leaves the display name unset.
                                if (text5.Length > 0)
                                {
                                    item.NameOverrideForDisplay = text5;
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
                    List<int> meshData_IntArray = ((ViewerObject)item).GetMeshData_IntArray("ConvertGenericVisualizationMeshToToothModelProcessorOriginalToothNumbers");
                    if (meshData_IntArray != null && meshData_IntArray.Count > 0)
                    {
                        foreach (Tooth tooth in jaw.Teeth)
                        {
                            if (meshData_IntArray.Contains(tooth.ToothNumber) && !teeth.Contains(tooth))
                            {
                                teeth.Add(tooth);
                            }
                        }
                    }
                    flag = true;
                }
                else
                {
                    // Saves the names under the To keys only when those are still empty, mirroring
                    // the way back.
                    if (string.IsNullOrWhiteSpace(((ViewerObject)item).GetMeshData_String(text)))
                    {
                        ((ViewerObject)item).SetMeshData_String(text, item.NameOverrideForDisplay);
                    }
                    if (string.IsNullOrWhiteSpace(((ViewerObject)item).GetMeshData_String(text2)))
                    {
                        ((ViewerObject)item).SetMeshData_String(text2, ((ViewerObject)item).NameShort);
                    }
                    string name2 = ((ViewerObject)item).Name;
                    ErrorReporting.AddSessionEvent("ConvertGenericVisualizationMeshToToothModel(" + name2 + ")");
                    // Pontic status is read from the part's tooth before RemovePart; pontic
                    // positions become CeramicCrown and all others become Crown.
                    bool flag3 = LoadToothmodelProcessor.IsPontic(item.Tooth, false);
                    item.RemovePart();
                    if (!flag3)
                    {
                        item.PartType = ToothPartType.Crown;
                    }
                    else
                    {
                        item.PartType = ToothPartType.CeramicCrown;
                    }
                    // Restores the names that were saved when the part was last turned back into a
                    // tooth model.
                    if (!string.IsNullOrWhiteSpace(((ViewerObject)item).GetMeshData_String(text3)))
                    {
                        item.NameOverrideForDisplay = ((ViewerObject)item).GetMeshData_String(text3);
                    }
                    if (!string.IsNullOrWhiteSpace(((ViewerObject)item).GetMeshData_String(text4)))
                    {
                        ((ViewerObject)item).NameShort = ((ViewerObject)item).GetMeshData_String(text4);
                    }
                    // Tooth numbers are stored only once, so a later conversion back restores the
                    // assignment from the very first conversion.
                    int? num2 = ((ViewerObject)item).GetMeshData_IntArraySize("ConvertGenericVisualizationMeshToToothModelProcessorOriginalToothNumbers");
                    if (num2.GetValueOrDefault(0) <= 0)
                    {
                        ((ViewerObject)item).SetMeshData_IntArray("ConvertGenericVisualizationMeshToToothModelProcessorOriginalToothNumbers", list3);
                    }
                    // For a part without a jaw side, the teeth of one jaw are dropped. Upper teeth
                    // go when the lower jaw has no reconstructions; otherwise lower teeth go when
                    // the upper jaw has none. With reconstructions in both jaws, all teeth stay.
                    if (flag2)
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
                    // Restorations already on these teeth are queued once in list2 to be converted
                    // back after the loop, unless they are this part, an input part or already
                    // converted.
                    foreach (Tooth item3 in teeth)
                    {
                        foreach (ToothPart partsOfType in item3.GetPartsOfTypes(colToothModels))
                        {
                            if (!list.Contains(partsOfType) && !object.ReferenceEquals(partsOfType, item) && !tpInputOfSameType.Contains(partsOfType) && !list2.Contains(partsOfType))
                            {
                                list2.Add(partsOfType);
                            }
                        }
                    }
                }
                item.UpdateShortName();
                // Reattaches the retyped part to every tooth it should belong to and skips teeth
                // that already hold it.
                foreach (Tooth item4 in teeth)
                {
                    if (!item4.IsPart(item))
                    {
                        item4.AddPart(item);
                    }
                }
                Type processorsUsed;
                if (flag)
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
                list.Add(item);
            }
            if (showNotification)
            {
                string text10 = ".Title";
                string value4;
                if (flag)
                {
                    value4 = typeof(ConvertGenericVisualizationMeshFromToothModelProcessor).ToString();
                }
                else
                {
                    value4 = typeof(ConvertGenericVisualizationMeshToToothModelProcessor).ToString();
                }
                string languageConstant2 = value4 + text10;
                string translation = ConfigBase.Translation[languageConstant2];
                string text11 = "";
                // Runs only in the To direction when no part was converted back. The queued
                // restorations are converted back with no notification of their own and with false
                // for convertBackModeIfRequired, and their names are appended to this message.
                // Example: converting the tooth model on tooth 14 while tooth 14 already holds a
                // Crown turns that Crown into a tooth model and names it in the message.
                if (!flag && list2 != null && list2.Count > 0 && (!convertBackModeIfRequired.HasValue || convertBackModeIfRequired.Value))
                {
                    List<ToothPart> list4 = ConvertParts(list2, showNotification: false, false);
                    if (list4 != null && list4.Count > 0)
                    {
                        string text12 = "";
                        foreach (ToothPart item5 in list4)
                        {
                            string name3 = ((ViewerObject)item5).Name;
                            // A name already contained anywhere in the joined text is skipped, so
                            // each name appears once.
                            if (name3 != null && text12.Contains(name3))
                            {
                                continue;
                            }
                            if (text12.Length > 0)
                            {
                                text12 += ", ";
                            }
                            text12 += name3;
                        }
                        string languageConstant3 = "DentalProcessors.ConvertGenericVisualizationMeshToToothModelProcessor.DoneBackwardsNotification";
                        object[] args2 = new object[1] { text12 };
                        text11 = ConfigBase.Translation.StringFormat(languageConstant3, args2);
                        text11 = Environment.NewLine + text11;
                    }
                }
                // This summary of the converted parts is paired with the earlier before-summary in
                // the done message.
                string text13 = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(list, ",", null, useTransactionNumber: true, placeStandardPartsAtBeginning: false);
                string languageConstant4;
                object[] args3 = new object[2] { userConsolidatedReadableStringForListOfToothParts, text13 };
                if (flag)
                {
                    languageConstant4 = "DentalProcessors.ConvertGenericVisualizationMeshFromToothModelProcessor.DoneNotification";
                }
                else
                {
                    languageConstant4 = "DentalProcessors.ConvertGenericVisualizationMeshToToothModelProcessor.DoneNotification";
                }
                SolverenNotification.Show(ConfigBase.Translation.StringFormat(languageConstant4, args3) + text11, translation, MessageBoxImage.Asterisk, skipDispatcherInvoke: true);
            }
            return list;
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
                List<ToothPart> list = ExecuteAction(simulationOnlyToAskUser: true, null);
                if (list == null)
                {
                    return null;
                }
                if (list.Count > 1)
                {
                    return null;
                }
                string userConsolidatedReadableStringForListOfToothParts = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(list, ",", null, useTransactionNumber: true, placeStandardPartsAtBeginning: false);
                string languageConstant = "DentalProcessors.ConvertGenericVisualizationMeshToToothModelProcessor.DoQuestion";
                object[] args = new object[1] { userConsolidatedReadableStringForListOfToothParts };
                return ConfigBase.Translation.StringFormat(languageConstant, args);
            }
        }
    }
}
