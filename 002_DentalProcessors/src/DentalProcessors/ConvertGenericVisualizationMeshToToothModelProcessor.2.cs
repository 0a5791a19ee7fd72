/*
 * Turns dental tooth parts from one kind of mesh into another, in both directions, and tells the
 * user what changed. In the forward direction the base processor turns generic visualisation
 * meshes and tooth model alternatives into tooth models. The derived processor, which inherits all
 * of this, turns tooth models back into visualisation meshes or alternatives. ExecuteAction
 * gathers candidate parts, can ask the user to choose among several, and hands them to the static
 * ConvertParts. ConvertParts changes each part's type in place and keeps its old names and tooth
 * numbers in mesh metadata, so that a later conversion the other way can restore them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using System.Windows.Threading;

using Model = Welnodor.WelnodorGeometry.Model;
using ModelBaseObject = Welnodor.WelnodorGeometry.Modeling.ModelBaseObject;
using GeometricModelPart = Welnodor.WelnodorGeometry.Modeling.GeometricModelPart;
using GeometricModel = Welnodor.WelnodorGeometry.Modeling.GeometricModel;
using Triangle = Welnodor.WelnodorGeometry.Solid3d.Triangle;
using System.Runtime.CompilerServices;
using Welnodor.MathHelperLib.Math.Transformation;

using DentalData;
using DentalConfig;
using DentalBaseDotNet;
using DentalGUIHelper;
using DentalHelperLib;

using DentalFileSystem.IO.Directory;

namespace DentalProcessors
{
    /// <summary>
    /// Converts a generic visualisation file (non-welnodor mesh), e.g. coming from 3Shape, 
    /// into a useable dental tooth model (with all required properties)
    /// </summary>
    public class ConvertGenericVisualizationMeshToToothModelProcessor : IProcessor, IProcessorNonInteractive, IProcessorNonInteractiveAskToDoIt
    {
        #region public class functions

        /// <summary>
        /// Default class constructor
        /// </summary>
        public ConvertGenericVisualizationMeshToToothModelProcessor()
        {
            // Stays true until every property is set, so if any assignment throws, the finally
            // block disposes the half-built instance before the exception propagates.
            bool constructorIncompleteCleanUpRequired = true;
            try
            {
                // Names the control type that hosts this processor in the UI. Together with the
                // flags below, it marks the processor as non-interactive and able to touch several
                // parts, running without multithreading or jaw movement.
                this.ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
                this.ModifiesOnlyOnePart = false;
                this.MultithreadAction = false;
                this.JawMovementAllowed = false;

                constructorIncompleteCleanUpRequired = false;
            }
            finally
            {
                if (constructorIncompleteCleanUpRequired)
                {
                    this.Dispose(true);
                }
            }
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
        }

        /// <summary>
        /// Decides which teeth get the menu entry for the forward conversion, driven by the clicked
        /// part or, failing that, by the alternative model of a single offered tooth.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // A null or empty input is returned as it is, so callers may get null back, and
            // priority is left untouched in that case.
            if (tryTeeth == null || tryTeeth.Count == 0)
            {
                GC.KeepAlive(this);
                // nothing required?
                return tryTeeth;
            }

            priority = 0;

            // Uses the viewer object under the cursor as the reference part. When nothing was
            // clicked, falls back to the ToothModelAlternative of the tooth, but only when exactly
            // one tooth is offered.
            ToothPart tryPart = this.StartLocationInfo?.ViewerObject as ToothPart;
            if (tryPart == null)
            {
                if (tryTeeth.Count == 1 && tryTeeth[0][ToothPartType.ToothModelAlternative] != null)
                {
                    tryPart = tryTeeth[0][ToothPartType.ToothModelAlternative];
                }

                if (tryPart == null)
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
            }
            // Only visualisation meshes and tooth model alternatives can be converted forward. Any
            // other clicked part type yields an empty list, which hides the menu entry.
            if (tryPart.PartType != ToothPartType.ToothModelAlternative && 
                tryPart.PartType != ToothPartType.GenericVisualizationMesh)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            List<Tooth> inputTeethList = new List<Tooth>();
            // Keeps only the teeth that hold the reference part itself. Other parts of the same
            // type on other teeth do not qualify.
            foreach (Tooth tooth in tryTeeth)
            {
                // find any available part to replace
                foreach (ToothPart part in tooth.GetPartsOfTypes(tryPart.PartType))
                {
                    if(tryPart == null || object.ReferenceEquals(part, tryPart))
                    {
                        bool? checkUpper = part.IsUpper;

                        // find teeth which are free of alternates or have alternates for both (upper and lower)
                        if (checkUpper.HasValue || 
                            (!tryTeeth[0].Jaw.HasReconstructionsInLowerJaw || !tryTeeth[0].Jaw.HasReconstructionsInUpperJaw))
                        {
                            if(part.Teeth.Count == 1) //ignore pontics
                            {
                                // Guards against adding the same tooth twice when it holds several
                                // matching parts.
                                if (!inputTeethList.Contains(tooth))
                                {
                                    inputTeethList.Add(tooth);
                                }
                            }
                        }
                    }
                }
            }

            GC.KeepAlive(this);
            return inputTeethList;
        }



        /// <summary>
        /// Runs the real, non-simulated conversion. It uses the injected watchdog when one is set
        /// and otherwise a fresh one, so cancelling in ExecuteAction always has a target. It
        /// discards the list of converted parts.
        /// </summary>
        public override void FinalizeAction()
        {
            
            AsyncOperationWatchDog wd = _watchDog;
            if(wd == null) { wd = new AsyncOperationWatchDog(); }
            // Clears earlier processor errors, so that only the "NoInputPartsFound" error from
            // this run can be reported.
            ProcessorExceptionReset();
            this.ExecuteAction(false, wd);
        }

        /// <summary>
        /// Shared by both directions. When simulationOnlyToAskUser is true, it only returns the
        /// candidate parts, without showing a dialog or converting anything. Otherwise it may ask
        /// the user to choose and then converts. It returns null when nothing is found or the user
        /// cancels.
        /// </summary>
        public List<ToothPart> ExecuteAction(bool simulationOnlyToAskUser, AsyncOperationWatchDog wd)
        {
            List<ToothPart> result = new List<ToothPart>();

            // The clicked part, or the alternative model of a single applicable tooth, takes
            // priority over scanning all applicable teeth.
            ToothPart tryPart = this.StartLocationInfo?.ViewerObject as ToothPart;
            if (tryPart == null)
            {
                // check if we have one preselected my multi-selection
                List<Tooth> checkApplicable = this.ApplicableTeeth;
                if (checkApplicable != null && checkApplicable.Count == 1 && checkApplicable[0][ToothPartType.ToothModelAlternative] != null)
                {
                    tryPart = checkApplicable[0][ToothPartType.ToothModelAlternative];
                }
            }
            // The derived class reuses this method. A type test on this selects the backward
            // direction, in which tooth models are converted into visualisation meshes.
            bool useFallbackToothModels = ((this as ConvertGenericVisualizationMeshFromToothModelProcessor) != null);


            if (tryPart != null)
            {
                // A clicked part is taken only when its type fits the active direction. Otherwise
                // the result stays empty and the scan below runs.
                if ((tryPart.PartType == ToothPartType.GenericVisualizationMesh ||
                     tryPart.PartType == ToothPartType.ToothModelAlternative) && !useFallbackToothModels)
                {
                    result.Add(tryPart);
                }
                else if (GetInputParts().Contains(tryPart.PartType) && useFallbackToothModels)
                {
                    result.Add(tryPart);
                }
                else
                {
                    // no applicable part type
                }
            }


            if (result.Count == 0)
            { 
                // Collects every part of the direction's source types from every applicable tooth.
                // In the backward direction these are the input tooth model types without
                // GenericVisualizationMesh; in the forward direction they are alternatives and
                // visualisation meshes. The Contains check drops parts shared by several teeth,
                // such as bridges.
                foreach (Tooth tooth in this.ApplicableTeeth)
                {
                    ToothPartTypeCollection searchPartTypes;
                    if (useFallbackToothModels)
                    {
                        searchPartTypes = this
                            .GetInputParts()
                            .Minus(ToothPartType.GenericVisualizationMesh);
                    }
                    else
                    {
                        searchPartTypes = new ToothPartTypeCollection(
                            ToothPartType.ToothModelAlternative,
                            ToothPartType.GenericVisualizationMesh
                        );
                    }

                    // find any available part to replace
                    foreach (ToothPart part in tooth.GetPartsOfTypes(searchPartTypes))
                    {
                        if (part != null && !result.Contains(part))
                        {
                            result.Add(part);
                        }                        
                    }
                }
            }


            if (result.Count == 0)
            {
                GC.KeepAlive(this);
                if (!simulationOnlyToAskUser)
                {
                    // The error is recorded only for real runs, so that asking the user beforehand
                    // stays silent.
                    ProcessorException.AddError("NoInputPartsFound");
                }
                return null;
            }
            // Several candidates need a user choice, unless this is only the question phase, in
            // which case the full list is returned for the caller to judge.
            if (result.Count > 1)
            {
                if(simulationOnlyToAskUser)
                {
                    return result;
                }

                List<ToothPart> checkSelectedList;
                // The selection dialog must run on the jaw's UI dispatcher. From a worker thread
                // the call is marshalled with Invoke, and the dialog result is cast back.
                if (!GetJaw().Dispatcher.CheckAccess())
                {
                    // needed for UI wait cursor
                    checkSelectedList = GetJaw().Dispatcher.Invoke(new Func<List<ToothPart>, bool, List<ToothPart>>(ShowMultiMessageBoxSelection), new object[] { result, useFallbackToothModels }) as List<ToothPart>;
                }
                else
                {
                    checkSelectedList = ShowMultiMessageBoxSelection(result, useFallbackToothModels);
                }

                if (checkSelectedList != null && checkSelectedList.Count > 0)
                {
                    result = checkSelectedList;
                }
                else
                {
                    // Closing or cancelling the dialog also cancels the async operation through
                    // the watchdog, when one was given.
                    if(wd != null)
                    {
                        wd.CancelAsync();
                    }

                    GC.KeepAlive(this);
                    return null;
                }
            }
            else
            {
                if (simulationOnlyToAskUser)
                {
                    return result;
                }
            }

            // Converts with a notification shown. ConvertParts keeps the same part objects, so
            // result[0] still refers to a part of the viewer to redraw.
            List<ToothPart> convertedParts = ConvertParts(result, true, null);
            result[0].Viewer.EnforceDrawNow();

            GC.KeepAlive(this);
            return convertedParts;
        }


        /// <summary>
        /// Shows a message box with a list of options for choosing which parts to convert. The
        /// translation keys depend on the direction. It returns the chosen parts, the whole input,
        /// or null on cancel. A null or empty input is returned unchanged without a dialog.
        /// </summary>
        public static List<ToothPart> ShowMultiMessageBoxSelection(List<ToothPart> inputParts, bool convertFromToothModel)
        {
            if (inputParts != null && inputParts.Count > 0)
            {
                // The prefix selects the translation keys per direction, for example
                // "ConvertGenericVisualizationMeshFromToothModelProcessor.Vis2ToothModel.UseAll"
                // for the backward direction.
                String OptionsSettingsKeyPrefix;
                if (convertFromToothModel)
                {
                    OptionsSettingsKeyPrefix = nameof(ConvertGenericVisualizationMeshFromToothModelProcessor);
                }
                else
                {
                    OptionsSettingsKeyPrefix = nameof(ConvertGenericVisualizationMeshToToothModelProcessor);
                }


                // The button order matters: checkRes.Result is the index of the pressed button,
                // which the switch below maps as 0 = use selected, 1 = use all, 2 = cancel.
                String[] messageBoxCustomButtonNames = new String[]
                    {
                        OptionsSettingsKeyPrefix + ".Vis2ToothModel.UseSelected",
                        OptionsSettingsKeyPrefix + ".Vis2ToothModel.UseAll",
                        OptionsSettingsKeyPrefix + ".Vis2ToothModel.Cancel"
                    };

                // Each option is shown as a TextBlock bound to the part's
                // NameOverrideForDisplayOrName property. The template is built from a XAML string
                // and reused from the helper's cache.
                System.Windows.DataTemplate optionsItemTemplate =
                    DataTemplateHelper.CreateOrGetCachedDataTemplate(@"<DataTemplate><TextBlock Margin=""8"" Text=""{Binding Path=" +
                                                            nameof(DentalData.TreatedObject.NameOverrideForDisplayOrName) +
                                                                                          @"}""/></DataTemplate>");

                // Options are sorted by display name and the first one is preselected, so "Use
                // Selected" works at once without a click.
                List<ToothPart> availableOptions = new List<ToothPart>(ToothPart.OrderByNameOverrideForDisplayOrName(inputParts));
                List<int> preSelectedOptionIndices = new List<int>() { 0 };

                MultiMessageBoxOptionsSettings<ToothPart> optionSettings = 
                    new MultiMessageBoxOptionsSettings<ToothPart>(
                        OptionsSettingsKeyPrefix + ".Avail.GenericVisualizationMesh",
                        optionsItemTemplate,
                        availableOptions,
                        preSelectedOptionIndices
                        );
                optionSettings.AllowMultipleSelection = true;
                // Greys out the button that needs a selection while nothing is selected, which
                // keeps case 0 from normally receiving an empty selection.
                optionSettings.DisableButtonRequiringUserSelectionWhenNoSelection = true;               


                MultiMessageBoxWithOptionsResult<ToothPart> checkRes =
                    DentalConfig.MultiMessageBoxWithOptions.Show<ToothPart>(
                        OptionsSettingsKeyPrefix + ".SelectNewToothModel",
                        optionSettings,
                        messageBoxCustomButtonNames
                    );

                switch (checkRes.Result)
                {
                    case 0://"Use Selected":
                        inputParts = checkRes.SelectedOptions;
                        if (inputParts != null && inputParts.Count > 0)
                        {
                            return inputParts;
                        }
                        else
                        {
                            return null;
                        }                        
                    // "Use All" returns the original input list in its original order, not the
                    // sorted option list.
                    case 1://"Use All": 
                        return inputParts;
                    case 2://"Cancel":
                    default:
                        return null;
                }
            }

            return inputParts;
        }

        #endregion
        #region public class properties

        #endregion
        #region protected constructs

        #endregion
        #region internal constructs

        #endregion
        #region protected and internal class functions
        #endregion

        #region public class datamembers

        #endregion
        #region private class datamembers

        /// <summary>
        /// Shared static set of the two tooth model types (ToothModel, ToothModelAvail). It is the
        /// input type set of both processors, and ConvertParts uses it to decide which parts may be
        /// converted backward.
        /// </summary>
        public static ToothPartTypeCollection colToothModels = new ToothPartTypeCollection(ToothPartType.ToothModel, ToothPartType.ToothModelAvail);
        /// <summary>
        /// The watchdog used by FinalizeAction. It is set through the WatchDog property and may
        /// stay null.
        /// </summary>
        public AsyncOperationWatchDog _watchDog;
        #endregion

        #region private class information functions
        #endregion

        /// <summary>
        /// Returns the shared static collection itself, not a copy, so both processors report the
        /// same instance.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            GC.KeepAlive(this);
            return colToothModels;
        }

        /// <summary>
        /// Library data, tooth positions, margin alignment and the decreased-quality flag are
        /// reported as changed, since the parts switch between tooth model and visualisation mesh.
        /// </summary>
        public override ConstructionParamCollection GetModifiedConstructionParameters() // params which are changed by this processor
        {
            GC.KeepAlive(this);
            return new ConstructionParamCollection(ConstructionParam.LibraryData | ConstructionParam.ToothPositions | ConstructionParam.AlignWithMargin | ConstructionParam.HasDecreasedQuality);
        }

        /// <summary>
        /// Null means that no particular reconstruction type is required to run this processor.
        /// </summary>
        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return null; //NoReconstruction
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return null;
        }


        /// <summary>
        /// Lists all four part types involved in either direction, since the same part object ends
        /// up as one of them after conversion.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            GC.KeepAlive(this);
            return new ToothPartTypeCollection(ToothPartType.ToothModelAvail, ToothPartType.ToothModel, ToothPartType.ToothModelAlternative, ToothPartType.GenericVisualizationMesh);
        }

        public virtual AsyncOperationWatchDog WatchDog
        {
            set
            {
                this._watchDog = value;
            }
            get
            {
                return this._watchDog;
            }
        }


        /// <summary>
        /// Builds the yes/no question for a non-interactive run, based on a simulated
        /// ExecuteAction. It returns null when there is no candidate or more than one. The derived
        /// class overrides it and also accepts several candidates.
        /// </summary>
        public virtual string IProcessorNonInteractiveAskToDoItKeyword
        {
            get
            {
                List<ToothPart> checkParts = ExecuteAction(true, null);
                if (checkParts == null)
                {
                    return null;
                }
                if (checkParts.Count > 1)
                {
                    GC.KeepAlive(this);
                    return null;
                }
                // Joins the names of the candidate parts with commas and puts them into the
                // translated "DoQuestion" text.
                String consolidatedTeeth = DentalData.ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(checkParts, ",");
                String messageText = ConfigBase
                    .Translation
                    .StringFormat(nameof(DentalProcessors) + "." + nameof(ConvertGenericVisualizationMeshToToothModelProcessor) + ".DoQuestion", consolidatedTeeth);

                GC.KeepAlive(this);
                return messageText;
            }
        }

        /// <summary>
        /// Runs the usual processor life cycle in its required order, so that FinalizeAction
        /// performs the conversion once preparation and update are done.
        /// </summary>
        public virtual void DoNonInteractivePrepareAndFinalizeAction()
        {
            this.PrepareAction();
            this.UpdateAction();
            this.FinalizeAction();
        }

        public override void UndoActionStoreBackup(bool overWriteExistingBackup)
        {
            // The flag is set after the base call has prepared UndoActionBackup, so it applies to
            // this backup. With false, parts the backup no longer uses are registered rather than
            // force-disposed.
            base.UndoActionStoreBackup(overWriteExistingBackup);
            this.UndoActionBackup.ForceDisposeOfUnusedPartsInsteadOfRegistering = false;
        }

        /// <summary>
        /// Converts a list of teeth in given toothpart and a certain toothpart type list (only for one type of list)
        /// </summary>
        public static List<ToothPart> ConvertParts(List<ToothPart> tpInputOfSameType, bool showNotification, bool? convertBackModeIfRequired = null)
        {
            // Metadata keys for the names a part had before a forward conversion. A later backward
            // conversion reads them to restore those names.
            const string metaDataOriginalName_Short = "ConvertGenericVisualizationMeshToToothModelProcessor.OriginalNameShort";
            const string metaDataOriginalName_OverrideForDisplay = "ConvertGenericVisualizationMeshToToothModelProcessor.OriginalNameOverrideForDisplay";

            // Metadata keys for the names a part had before a backward conversion. A later forward
            // conversion reads them back, so a round trip keeps the user-visible names.
            const string metaDataToothModelFromVisualizationOriginalName_Short = "ConvertGenericVisualizationMeshFromToothModelProcessor.OriginalNameShort";
            const string metaDataToothModelFromVisualizationOriginalName_OverrideForDisplay = "ConvertGenericVisualizationMeshFromToothModelProcessor.OriginalNameOverrideForDisplay";


            // Each part is converted in place: it is removed from its teeth, its type and names
            // are changed, and it is added back. Its direction depends on its current type. The
            // converted parts are returned in input order.
            List<ToothPart> result = new List<ToothPart>();
            if (tpInputOfSameType.Count == 0)
            {
                return result;
            }
            String fromPartConsolidated = DentalData.ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(tpInputOfSameType, ",");
            ToothPartType originalPartType;

            List<ToothPart> potentialReverseParts = new List<ToothPart>();
            // The jaw of the first part is used for all parts, both for the project name and for
            // looking up teeth by number.
            Jaw toothModelSourceJaw = tpInputOfSameType[0].Jaw;
            // Set to true by the first part that goes backward and never reset inside the loop. It
            // chooses the processor type recorded on that part and on every later part, and the
            // notification texts.
            bool fromToothModel = false;
            foreach (ToothPart tp in tpInputOfSameType) //there are usually only small numbers of teeth
            {
                List<Tooth> usedTeethList = tp.Teeth;
                // Tooth numbers are captured before RemovePart, so that a forward conversion can
                // store them in metadata.
                List<int> originalToothNumbers = new List<int>();
                foreach(Tooth thatTooth in tp.Teeth)
                {
                    originalToothNumbers.Add(thatTooth.ToothNumber);
                }

                // A part with no teeth counts as having a known jaw, so the jaw-based narrowing
                // below is skipped for it.
                bool isJawUnknown = usedTeethList.Count > 0 ? !tp.IsUpper.HasValue : false;


                originalPartType = tp.PartType;

                // Backward branch: a tooth model becomes a visualisation mesh or a tooth model
                // alternative.
                if (originalPartType != ToothPartType.GenericVisualizationMesh && 
                    originalPartType != ToothPartType.ToothModelAlternative)
                {
                    ToothPartType newPartType = originalPartType;
                    if (!ConvertGenericVisualizationMeshToToothModelProcessor.colToothModels.Contains(newPartType))
                    {
                        // don't try to convert things like clasps
                        continue;
                    }

                    // Saves the current names under the backward keys, but only if nothing is
                    // stored yet. The names from the first conversion therefore survive repeated
                    // round trips.
                    if (String.IsNullOrWhiteSpace(tp.GetMeshData_String(metaDataToothModelFromVisualizationOriginalName_OverrideForDisplay)))
                    {
                        tp.SetMeshData_String(metaDataToothModelFromVisualizationOriginalName_OverrideForDisplay, tp.NameOverrideForDisplay);
                    }
                    if (String.IsNullOrWhiteSpace(tp.GetMeshData_String(metaDataToothModelFromVisualizationOriginalName_Short)))
                    {
                        tp.SetMeshData_String(metaDataToothModelFromVisualizationOriginalName_Short, tp.NameShort);                        
                    }

                    ErrorReporting.AddSessionEvent($"ConvertGenericVisualizationMeshFromToothModel({tp.Name})");
                    
                    // Detached before its type changes. The loop near the end adds it back to each
                    // tooth in usedTeethList.
                    tp.RemovePart();

                    int? checkIsToothModelAlternative = tp.GetMeshData_Int("IsToothModelAlternative");

                    
                    // Becomes an alternative when the part's metadata flag IsToothModelAlternative
                    // is positive or the application setting allows alternatives. Otherwise it
                    // becomes a plain GenericVisualizationMesh.
                    if((checkIsToothModelAlternative == null || checkIsToothModelAlternative.Value <= 0) &&
                        !DentalData.Config.ApplicationSettings.DentalProjectLoadToothModelsAllowToothModelAlternative)
                    {
                        tp.PartType = ToothPartType.GenericVisualizationMesh;
                    }
                    else
                    {
                        tp.PartType = ToothPartType.ToothModelAlternative;
                    }                    

                    // Restores the names saved by an earlier forward conversion, where such names
                    // exist.
                    if (!String.IsNullOrWhiteSpace(tp.GetMeshData_String(metaDataOriginalName_OverrideForDisplay)))
                    {
                        tp.NameOverrideForDisplay = tp.GetMeshData_String(metaDataOriginalName_OverrideForDisplay);
                    }
                    if (!String.IsNullOrWhiteSpace(tp.GetMeshData_String(metaDataOriginalName_Short)))
                    {
                        tp.NameShort = tp.GetMeshData_String(metaDataOriginalName_Short);
                    }

                    // if no display name is set we try to derive it from the filename
                    if (String.IsNullOrWhiteSpace(tp.NameOverrideForDisplay))
                    {
                        String tryStlFileName = tp.FileName;
                        // The literal "uninitialized_string" is treated like a missing file name.
                        if (!String.IsNullOrWhiteSpace(tryStlFileName) && tryStlFileName != "uninitialized_string")
                        {
                            try
                            {
                                // Example: with project "Case12" and file "case12_crown.stl", the
                                // stem "case12_crown" starts with the project name
                                // case-insensitively. It becomes "_crown" and is trimmed to
                                // "crown". It contains neither "-toothmodel" nor "-visualization",
                                // so the translated "OriginalToothModel" text built from "crown"
                                // is used when non-blank.
                                String shortName = Path.GetFileNameWithoutExtension(tryStlFileName);
                                String projectName = toothModelSourceJaw.ProjectName;

                                String lwInvariantShortName = shortName.ToLowerInvariant();
                                if (lwInvariantShortName.StartsWith(projectName.ToLowerInvariant()))
                                {
                                    shortName = shortName.Substring(projectName.Length);
                                }
                                shortName = shortName.Trim('-', '_');

                                if (!shortName.ToLowerInvariant().Contains("-toothmodel") && 
                                    !shortName.ToLowerInvariant().Contains("-visualization"))
                                {
                                    String prefixedShortName = ConfigBase.Translation.StringFormat("DentalProcessors.ConvertGenericVisualizationMeshFromToothModelProcessor.OriginalToothModel", shortName);
                                    // The formatted text is used only when it is non-blank and not
                                    // already part of the name.
                                    if (!String.IsNullOrWhiteSpace(prefixedShortName) && !shortName.Contains(prefixedShortName))
                                    {
                                        // better when using prefix if available
                                        shortName = prefixedShortName;
                                    }
                                }

                                if (shortName.Length > 0)
                                {
                                    tp.NameOverrideForDisplay = shortName;
                                }                                    
                            }
                            catch(Exception)
                            {

                            }
                        }
                    }

                    // Tooth numbers stored by a forward conversion bring back every tooth the
                    // visualisation mesh originally covered. The matching teeth of the source jaw
                    // are added to usedTeethList, without duplicates.
                    if(tp.GetMeshData_IntArray("ConvertGenericVisualizationMeshToToothModelProcessorOriginalToothNumbers") is List<int> originalTeeth && originalTeeth.Count > 0)
                    {
                        foreach (Tooth toothInJaw in toothModelSourceJaw.Teeth)
                        {
                            if(originalTeeth.Contains(toothInJaw.ToothNumber) && !usedTeethList.Contains(toothInJaw))
                            {
                                usedTeethList.Add(toothInJaw);
                            }
                        }
                    }

                    fromToothModel = true;
                }
                else
                {
                    // Forward branch: a visualisation mesh or alternative becomes a tooth model.
                    // Its current names are stored under the forward keys only if none are stored
                    // yet.
                    if (String.IsNullOrWhiteSpace(tp.GetMeshData_String(metaDataOriginalName_OverrideForDisplay)))
                    {
                        tp.SetMeshData_String(metaDataOriginalName_OverrideForDisplay, tp.NameOverrideForDisplay);                        
                    }
                    if (String.IsNullOrWhiteSpace(tp.GetMeshData_String(metaDataOriginalName_Short)))
                    {
                        tp.SetMeshData_String(metaDataOriginalName_Short, tp.NameShort);
                    }

                    ErrorReporting.AddSessionEvent($"ConvertGenericVisualizationMeshToToothModel({tp.Name})");

                    // The pontic check runs before RemovePart while the part is still linked to
                    // its tooth. A pontic becomes ToothModel, any other part ToothModelAvail.
                    bool hasPonticMetaData = LoadToothmodelProcessor.IsPontic(tp.Tooth, false);
                    tp.RemovePart();

                    if (!hasPonticMetaData)
                    {
                        tp.PartType = ToothPartType.ToothModelAvail;
                    }
                    else
                    {
                        tp.PartType = ToothPartType.ToothModel;
                    }

                    if (!String.IsNullOrWhiteSpace(tp.GetMeshData_String(metaDataToothModelFromVisualizationOriginalName_OverrideForDisplay)))
                    {
                        tp.NameOverrideForDisplay = tp.GetMeshData_String(metaDataToothModelFromVisualizationOriginalName_OverrideForDisplay);
                    }

                    if (!String.IsNullOrWhiteSpace(tp.GetMeshData_String(metaDataToothModelFromVisualizationOriginalName_Short)))
                    {
                        tp.NameShort = tp.GetMeshData_String(metaDataToothModelFromVisualizationOriginalName_Short);
                    }

                    // if this is our main source of teeth we will update our magic metadata                     
                    if (tp.GetMeshData_IntArraySize("ConvertGenericVisualizationMeshToToothModelProcessorOriginalToothNumbers").GetValueOrDefault(0) <= 0)
                    {
                        tp.SetMeshData_IntArray("ConvertGenericVisualizationMeshToToothModelProcessorOriginalToothNumbers", originalToothNumbers);
                    }

                    // Only for parts whose jaw side is unknown: one jaw's teeth are dropped from
                    // usedTeethList, depending on which jaw has reconstructions.
                    if (isJawUnknown)
                    {
                        if (!toothModelSourceJaw.HasReconstructionsInLowerJaw)
                        {
                            foreach (Tooth lowerTooth in toothModelSourceJaw.UpperTeeth)
                            {
                                usedTeethList.Remove(lowerTooth);
                            }
                        }
                        else
                        {
                            if (!toothModelSourceJaw.HasReconstructionsInUpperJaw)
                            {
                                foreach (Tooth upperTooth in toothModelSourceJaw.LowerTeeth)
                                {
                                    usedTeethList.Remove(upperTooth);
                                }
                            }
                        }
                    }

                    // Collects the other tooth model parts on the same teeth that are neither
                    // being converted nor already queued. The notification step may turn them back
                    // into visualisation meshes, so that these teeth keep only the model just
                    // created.
                    foreach (Tooth relatedTooth in usedTeethList)
                    {
                        foreach (ToothPart relatedPart in relatedTooth.GetPartsOfTypes(ConvertGenericVisualizationMeshToToothModelProcessor.colToothModels))
                        {
                            if (!result.Contains(relatedPart) && !ReferenceEquals(relatedPart, tp) && !tpInputOfSameType.Contains(relatedPart) &&
                                !potentialReverseParts.Contains(relatedPart))
                            {
                                potentialReverseParts.Add(relatedPart);
                            }
                        }
                    }
                }

                // Refreshes the short name after the type and name changes, before the part is
                // added back to the teeth.
                tp.UpdateShortName();

                foreach (Tooth relatedTooth in usedTeethList)
                {
                    // Adds the part back to each tooth that does not already hold it. This
                    // restores the links removed by RemovePart and adds any teeth gained from
                    // metadata.
                    if(!relatedTooth.IsPart(tp))
                    {
                        relatedTooth.AddPart(tp);
                    }
                    
                }

                Type processorClassType;
                if (fromToothModel)
                {
                    processorClassType = typeof(ConvertGenericVisualizationMeshFromToothModelProcessor);
                }
                else
                {
                    processorClassType = typeof(ConvertGenericVisualizationMeshToToothModelProcessor);
                }


                // Records the processor type on the part and reapplies colour, opacity and render
                // effect for its new type, followed by a last short-name refresh.
                tp.SetProcessorsUsed(processorClassType);
                tp.SetColorAndOpacityByType();
                tp.ReapplyRenderEffect();
                tp.UpdateShortName();

                result.Add(tp); // changed to another type
            }
 

            // Builds and shows the summary notification. The title key is the full type name plus
            // ".Title", for example
            // "DentalProcessors.ConvertGenericVisualizationMeshToToothModelProcessor.Title".
            if (showNotification)
            {
                String translationTitleReference;

                Type processorClassType;
                if (fromToothModel)
                {
                    processorClassType = typeof(ConvertGenericVisualizationMeshFromToothModelProcessor);
                }
                else
                {
                    processorClassType = typeof(ConvertGenericVisualizationMeshToToothModelProcessor);
                }
                translationTitleReference = processorClassType.ToString() + ".Title";
                String titleText = ConfigBase.Translation[translationTitleReference];

                String appendBackwardsMessage = "";
                // Only after a forward run, and unless the caller passed false, the collected
                // rival tooth models are converted back. The recursive call passes false for both
                // showNotification and the flag, so it shows nothing and cannot recurse further.
                if(!fromToothModel && potentialReverseParts != null && potentialReverseParts.Count > 0 && 
                    (convertBackModeIfRequired == null || convertBackModeIfRequired.Value == true))
                {
                    //convert back ...
                    List<ToothPart> backwardsResult = ConvertParts(potentialReverseParts, false, false);
                    if (backwardsResult != null && backwardsResult.Count > 0)
                    {
                        String consolidatedToothNumbers = "";
                        // Joins the names of the parts converted back with ", ". A name already
                        // found as a substring of the joined text is skipped.
                        foreach (ToothPart tprs in backwardsResult)
                        {
                            String toothNumberString = tprs.Name;
                            if (!consolidatedToothNumbers.Contains(toothNumberString))
                            {
                                if (consolidatedToothNumbers.Length > 0)
                                {
                                    consolidatedToothNumbers += ", ";
                                }

                                consolidatedToothNumbers += toothNumberString;
                            }    
                        }

                        String linefeed = System.Environment.NewLine;
                        appendBackwardsMessage = ConfigBase.Translation.StringFormat(nameof(DentalProcessors) + "." +
                                            nameof(ConvertGenericVisualizationMeshToToothModelProcessor) + ".DoneBackwardsNotification", consolidatedToothNumbers);
                        // The backward summary goes on its own line after the main message.
                        appendBackwardsMessage = linefeed + appendBackwardsMessage;
                    }                    
                }

                

                // Takes the names of all converted parts after conversion, while
                // fromPartConsolidated was taken from the input names before any change.
                String toToothNumbers = DentalData.ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(result, ",");


                String message;

                if (fromToothModel)
                {
                    message = ConfigBase.Translation.StringFormat(nameof(DentalProcessors) + "." +
                    nameof(ConvertGenericVisualizationMeshFromToothModelProcessor) + ".DoneNotification",
                    fromPartConsolidated, toToothNumbers) + appendBackwardsMessage;
                }
                else
                {
                    message = ConfigBase.Translation.StringFormat(nameof(DentalProcessors) + "." +
                    nameof(ConvertGenericVisualizationMeshToToothModelProcessor) + ".DoneNotification",
                    fromPartConsolidated, toToothNumbers) + appendBackwardsMessage;
                }

                // Shows the information notification with the direction-specific
                // "DoneNotification" text and the title.
                ExoNotification.Show(message, titleText, MessageBoxImage.Information, true);
            }

            return result;
        }

        #region Help Static-Functions

        #endregion
        #region Help Functions
        #endregion

        #region internal and private datatypes
        #endregion
        #region protected base class functions
        #endregion
    }

    /// <summary>
    /// Converts a tooth model alternative or tooth model into a 
    /// generic visualization mesh
    /// </summary>
    public class ConvertGenericVisualizationMeshFromToothModelProcessor : ConvertGenericVisualizationMeshToToothModelProcessor
    {
        /// <summary>
        /// Returns the teeth holding the selected tooth model part.
        /// </summary>
        /// <param name="tryTeeth">The teeth to try to create the menu item for. 
        /// May be null if the context menu is opened for no teeth.</param>
        /// <param name="priority">Set to zero for this processor.</param>
        /// <returns>All teeth for which the menu item should be created. 
        /// If the menu item should appear for no teeth, an empty List is returned.</returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Null or empty input is returned unchanged and leaves priority as it is.
            if (tryTeeth == null || tryTeeth.Count == 0)
            {
                GC.KeepAlive(this);
                // nothing required?
                return tryTeeth;
            }

            priority = 0;

            // The backward entry is offered only for a clicked part of a tooth model type. Without
            // a click, or for any other type, the list stays empty.
            ToothPart tryPart = this.StartLocationInfo?.ViewerObject as ToothPart;
            if (tryPart != null) //check teeth only if one part has been selected
            {
                if (ConvertGenericVisualizationMeshToToothModelProcessor.colToothModels.Contains(tryPart.PartType))
                {
                    List<Tooth> result = new List<Tooth>();
                    foreach (Tooth checkTooth in tryTeeth)
                    {
                        // find any available part to replace
                        foreach (ToothPart part in checkTooth.GetPartsOfTypes(
                                                    this.GetInputParts()
                                                    .Minus(ToothPartType.GenericVisualizationMesh)
                                                    ))
                        {
                            // Only teeth that hold the clicked part itself are returned, each
                            // once.
                            if (object.ReferenceEquals(part, tryPart))
                            {
                                if (!result.Contains(checkTooth))
                                {
                                    result.Add(checkTooth);
                                }
                            }                                
                        }
                    }

                    GC.KeepAlive(this);
                    return result;
                }
            }


            GC.KeepAlive(this);
            return new List<Tooth>();
        }

        /// <summary>
        /// Unlike the base version, several candidate parts are not rejected here. The question
        /// lists all of them under the backward "DoQuestion" key.
        /// </summary>
        public override string IProcessorNonInteractiveAskToDoItKeyword
        {
            get
            {
                // Simulation only, so no dialog opens and no error is recorded while the question
                // is being built.
                List<ToothPart> checkParts = ExecuteAction(true, null);
                if (checkParts == null)
                {
                    return null;
                }

                String consolidatedTeeth = DentalData.ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(checkParts, ",");
                String messageText = ConfigBase
                    .Translation
                    .StringFormat(nameof(DentalProcessors) + "." + nameof(ConvertGenericVisualizationMeshFromToothModelProcessor) + ".DoQuestion", consolidatedTeeth);

                GC.KeepAlive(this);
                return messageText;
            }
        }
    }
}
