/*
 * Converts scan parts between the visualization-mesh type and the soft opposing-jaw (antagonist)
 * type in place, and a subclass does the reverse. GetApplicableTeeth decides whether the step is
 * offered, based on the clicked start part and the loaded parts. ExecuteAction collects candidate
 * parts and asks the user to choose when there are several. It then calls the static ConvertParts,
 * which changes each part's type, swaps saved display names and tooth assignments through mesh
 * data keys, and shows a notification. Both directions share those mesh data keys, so a part can
 * go back and forth and keep what it had before its first conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalGUIHelper;
using DentalHelperLib;

namespace DentalProcessors {
    public class ConvertGenericVisualizationMeshToAntagonistProcessor : IProcessor, IProcessorNonInteractive, IProcessorNonInteractiveAskToDoIt {
        public AsyncOperationWatchDog _watchDog;
        public ConvertGenericVisualizationMeshToAntagonistProcessor() {
            // If any setup step throws, the finally block disposes the half-built processor; excep
            // is cleared only after every assignment succeeded.
            bool excep = true;
            try {
                ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
                ModifiesOnlyOnePart = false;
                MultithreadAction = false;
                JawMovementAllowed = false;
                excep = false;
            } finally  {
                if(excep)
                    Dispose(true);
            }
        }
        public override void PrepareAction() {
            base.PrepareAction();
        }
        public override ToothPartTypeCollection GetInputParts() {
            return new ToothPartTypeCollection((ToothPartType)11);
        }
        public override ConstructionParamCollection GetModifiedConstructionParameters() {
            return new ConstructionParamCollection(ConstructionParam.ReconstructSoft | ConstructionParam.DigitalOcclusion);
        }
        public override ReconstructionTypeCollection GetRequiredReconstructionType() {
            return null;
        }
        public override ReconstructionTypeCollection GetForbiddenReconstructionType() {
            return null;
        }
        /// <summary>
        /// Both part types are listed because ConvertParts moves parts from one type to the other,
        /// whichever way the step runs.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts() {
            ToothPartTypeCollection ret = new ToothPartTypeCollection(ToothPartType.AntagonistReconstructionSoft, ToothPartType.GenericVisualizationMesh);
            GC.KeepAlive(this);
            return ret;
        }
        /// <summary>
        /// Returns teeth that carry a visualization mesh this step may convert, with priority set
        /// to 0. Null or empty input is returned unchanged. When a start part was clicked, only
        /// that exact part counts.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority) {
            if(tryTeeth != null && tryTeeth.Count > 0) {
                priority = 0;
                ToothPart start = StartLocationInfo != null ? StartLocationInfo.ViewerObject as ToothPart : null;
                List<Tooth> ret = new List<Tooth>();
                // With this setting on, nothing is offered unless the user started from a
                // visualization mesh, so an empty list is returned.
                if(ApplicationSettings.ConvertGenericVisualizationMeshToAntagonistOnlyWhenStartInfoLocationIsKnown) {
                    if(start == null || start.PartType != ToothPartType.GenericVisualizationMesh) {
                        GC.KeepAlive(this);
                        return ret;
                    }
                }
                foreach(Tooth t in tryTeeth) {
                    foreach(ToothPart tp in t.GetPartsOfTypes(ToothPartType.GenericVisualizationMesh)) {
                        if(start == null || ReferenceEquals(tp, start)) {
                            bool? isUpper = tp.IsUpper;
                            // A mesh with unknown jaw side only qualifies if at most one jaw holds
                            // reconstructions; ConvertParts then uses that to pick which teeth
                            // keep the part. For example, a side-less mesh with reconstructions in
                            // both jaws makes the tooth not applicable.
                            if(isUpper.HasValue || !tryTeeth[0].Jaw.HasReconstructionsInLowerJaw || !tryTeeth[0].Jaw.HasReconstructionsInUpperJaw) {
                                if(!ret.Contains(t)) {
                                    ret.Add(t);
                                }
                            }
                        }
                    }
                }
                GC.KeepAlive(this);
                return ret;
            } else {
                GC.KeepAlive(this);
                return tryTeeth;
            }
        }
        /// <summary>
        /// The stored watchdog is used when one was set through WatchDog; otherwise a fresh one is
        /// created so ExecuteAction can still cancel.
        /// </summary>
        public override void FinalizeAction() {
            ProcessorExceptionReset();
            ExecuteAction(false, _watchDog ?? new AsyncOperationWatchDog());
        }
        /// <summary>
        /// Finds the parts to convert and, unless simulationOnlyToAskUser is true, converts them. A
        /// clicked start part of the matching type is used alone. Otherwise every matching part on
        /// ApplicableTeeth is collected once. Simulation mode never prompts, records no error and
        /// only returns the candidate list. It returns null when nothing is found or the user
        /// cancels.
        /// </summary>
        public List<ToothPart> ExecuteAction(bool simulationOnlyToAskUser, AsyncOperationWatchDog wd) {
            ToothPart start = StartLocationInfo != null ? StartLocationInfo.ViewerObject as ToothPart : null;
            List<ToothPart> tpInputOfSameType = new List<ToothPart>();
            // The subclass reuses this method, so the direction is chosen by the runtime type:
            // antagonist parts are the input for the subclass, visualization meshes for this
            // class.
            bool convertFromAntagonist = this is ConvertGenericVisualizationMeshFromAntagonistProcessor;
            if(start != null && start.PartType == ToothPartType.AntagonistReconstructionSoft && convertFromAntagonist) {
                tpInputOfSameType.Add(start);
            } else if(start != null && start.PartType == ToothPartType.GenericVisualizationMesh && !convertFromAntagonist) {
                tpInputOfSameType.Add(start);
            } else {
                foreach(Tooth tooth in ApplicableTeeth) {
                    ToothPartType ttype = !convertFromAntagonist ? ToothPartType.GenericVisualizationMesh : ToothPartType.AntagonistReconstructionSoft;
                    foreach(ToothPart tp in tooth.GetPartsOfTypes(ttype)) {
                        if(tp != null && !tpInputOfSameType.Contains(tp)) {
                            tpInputOfSameType.Add(tp);
                        }
                    }
                }
            }
            if(tpInputOfSameType.Count == 0) {
                if(!simulationOnlyToAskUser) {
                    ProcessorException.AddError("NoInputPartsFound");
                }
                GC.KeepAlive(this);
                return null;
            }
            // A choice is needed only for a real run with several candidates. The dialog must open
            // on the jaw's UI thread, so a call from another thread goes through
            // Dispatcher.Invoke.
            if(tpInputOfSameType.Count >1 && !simulationOnlyToAskUser) {
                List<ToothPart> parts;
                if(!GetJaw().Dispatcher.CheckAccess()) {
                    parts = GetJaw().Dispatcher.Invoke(new Func<List<ToothPart>, bool, List<ToothPart>>(ConvertGenericVisualizationMeshToAntagonistProcessor.ShowMultiMessageBoxSelection),
                        new object [] { tpInputOfSameType, convertFromAntagonist }) as List<ToothPart>;
                } else {
                    parts = ConvertGenericVisualizationMeshToAntagonistProcessor.ShowMultiMessageBoxSelection(tpInputOfSameType,convertFromAntagonist);
                }
                // An empty or null selection means the user cancelled or chose nothing. The
                // watchdog is cancelled so the caller can tell this apart from success.
                if(parts != null && parts.Count > 0) {
                    tpInputOfSameType = parts;
                } else {
                    if(wd != null)
                        wd.CancelAsync();
                    GC.KeepAlive(this);
                    return null;
                }
            }
            if(simulationOnlyToAskUser) {
                return tpInputOfSameType;
            }
            // The direction is not passed in: ConvertParts reads each part's current type. Passing
            // null lets the setting decide whether older antagonists are reverted. The return
            // value is the list of converted parts.
            var unresetAnts = ConvertGenericVisualizationMeshToAntagonistProcessor.ConvertParts(tpInputOfSameType, true, null);
            // Forces a redraw so the changed type, color and render effect show at once.
            tpInputOfSameType[0].Viewer.EnforceDrawNow();
            GC.KeepAlive(this);
            return unresetAnts;
        }
        /// <summary>
        /// Shows a multi-select dialog of the candidates, sorted for display, with the first entry
        /// pre-selected. Button 0 returns the checked parts, button 1 returns all inputs, and any
        /// other result (cancel) returns null. Null or empty input is returned as it is, without a
        /// dialog.
        /// </summary>
        public static List<ToothPart> ShowMultiMessageBoxSelection(List<ToothPart> inputParts, bool convertFromAntagonist) {
            if(inputParts != null && inputParts.Count > 0) {
                List<int> optionPreSelected = new List<int>() {0};
                List<ToothPart> clone = new List<ToothPart>(ToothPart.OrderByNameOverrideForDisplayOrName(inputParts));
                string keySpace;
                if(convertFromAntagonist) {
                    keySpace = "ConvertGenericVisualizationMeshFromAntagonistProcessor";
                } else {
                    keySpace = "ConvertGenericVisualizationMeshToAntagonistProcessor";
                }
                DataTemplate  templateTextBlock = DataTemplateHelper.CreateOrGetCachedDataTemplate("<DataTemplate><TextBlock Margin=\"8\" Text=\"{Binding Path=NameOverrideForDisplayOrName}\"/></DataTemplate>");
                // The option list is the sorted copy, so index 0 in optionPreSelected is the first
                // part by display order, not the first input.
                MultiMessageBoxOptionsSettings<ToothPart> setts = new MultiMessageBoxOptionsSettings<ToothPart>(keySpace + ".Avail.GenericVisualizationMesh", templateTextBlock, clone, optionPreSelected, null);
                setts.AllowMultipleSelection = true;
                setts.DisableButtonRequiringUserSelectionWhenNoSelection = true;
                string [] buttons = new string [] { keySpace + ".Vis2Anta.UseSelected" 
                                                    ,keySpace + ".Vis2Anta.UseAll"
                                                    ,keySpace + ".Vis2Anta.Cancel"};
                MultiMessageBoxWithOptionsResult<ToothPart> res = MultiMessageBoxWithOptions.Show<ToothPart>(keySpace + ".SelectNewAntagonist", setts, buttons);
                switch(res.Result) {
                    case 0:
                    List<ToothPart> rettuta = res.SelectedOptions;
                    if(rettuta != null && rettuta.Count > 0)
                        return rettuta;
                    return null;
                    case 1:
                    // "Use all" returns the original list in its input order, not the sorted copy.
                    return inputParts;
                    default:
                    return null;
                }
            } else {
                return inputParts;
            }
        }
        /// <summary>
        /// After the base class stores the undo backup, forced disposal of unused parts is turned
        /// off for that backup. Parts are converted in place, so the backup registers them instead
        /// of disposing them.
        /// </summary>
        public override void UndoActionStoreBackup(bool overWriteExistingBackup) {
            base.UndoActionStoreBackup(overWriteExistingBackup);
            UndoActionBackup.ForceDisposeOfUnusedPartsInsteadOfRegistering = false;
        }
        /// <summary>
        /// Runs prepare, update and finalize in that order without user interaction. The conversion
        /// itself happens in FinalizeAction.
        /// </summary>
        public virtual void DoNonInteractivePrepareAndFinalizeAction() {
            PrepareAction();
            UpdateAction();
            FinalizeAction();
        }
        /// <summary>
        /// Converts each part according to its current type: visualization mesh becomes antagonist
        /// and antagonist becomes visualization mesh; other types are skipped and left out of the
        /// result. convertBackModeIfRequired overrides the "always convert existing back" setting
        /// for the notification step, and null means use the setting. Returns the converted parts;
        /// an empty input returns an empty list.
        /// </summary>
        public static List<ToothPart> ConvertParts(List<ToothPart> tpInputOfSameType, bool showNotification, bool? convertBackModeIfRequired) {
            List<ToothPart> ret = new List<ToothPart>();
            if(tpInputOfSameType.Count == 0) {
                return ret;
            }
            // The header is built before any part changes type or name, so the notification shows
            // the parts as they were.
            string strBaseHeader = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(tpInputOfSameType, ",");
            string originalOverrideKey = "ConvertGenericVisualizationMeshToAntagonistProcessor.OriginalNameOverrideForDisplay";
            string originalShortKey = "ConvertGenericVisualizationMeshToAntagonistProcessor.OriginalNameShort";
            string convertBackOverrideKey = "ConvertGenericVisualizationMeshFromAntagonistProcessor.OriginalNameOverrideForDisplay";
            string convertBackShortKey = "ConvertGenericVisualizationMeshFromAntagonistProcessor.OriginalNameShort";
            bool convertBackToVisualizationMesh = false;
            List<ToothPart> unresetParts = new List<ToothPart>();
            // All parts are assumed to share the jaw of the first part; j is used for side checks,
            // tooth lookup and the project name.
            Jaw j = tpInputOfSameType[0].Jaw;
            foreach(ToothPart p in tpInputOfSameType) {
                List<Tooth> teeth = p.Teeth;
                List<int> t = new List<int>();
                foreach(Tooth tt in p.Teeth) {
                    t.Add(tt.ToothNumber);
                }
                // Side is "unknown" only for a part that is on some teeth yet has no IsUpper
                // value. Parts with no teeth are never trimmed.
                bool jawUnknown = teeth.Count > 0 && !p.IsUpper.HasValue;
                if(p.PartType == ToothPartType.GenericVisualizationMesh) {
                    // The original names are saved only when no value exists yet. After repeated
                    // round trips the names from before the very first conversion are kept, not
                    // the latest ones.
                    if(String.IsNullOrWhiteSpace(p.GetMeshData_String(originalOverrideKey))) {
                        p.SetMeshData_String(originalOverrideKey, p.NameOverrideForDisplay);
                    }
                    if(String.IsNullOrWhiteSpace(p.GetMeshData_String(originalShortKey))) {
                        p.SetMeshData_String(originalShortKey, p.NameShort);
                    }
                    ErrorReporting.AddSessionEvent("ConvertGenericVisualizationMeshToAntagonist("+p.Name+")");
                    // The part is detached before its type changes; the teeth in the local list
                    // get it back under the new type near the end of the loop.
                    p.RemovePart();
                    p.PartType = ToothPartType.AntagonistReconstructionSoft;
                    // When the part was converted back earlier, the antagonist names it had then
                    // are restored.
                    if(!String.IsNullOrWhiteSpace(p.GetMeshData_String(convertBackOverrideKey))) {
                        p.NameOverrideForDisplay = p.GetMeshData_String(convertBackOverrideKey);
                    }
                    if(!String.IsNullOrWhiteSpace(p.GetMeshData_String(convertBackShortKey))) {
                        p.NameShort = p.GetMeshData_String(convertBackShortKey);
                    }
                    // Tooth numbers are stored only if no array exists yet. A later back
                    // conversion can re-attach the part to its first teeth even after the side
                    // trimming below. The null-safe check treats a missing array (null size) as
                    // empty.
                    int? intsize = p.GetMeshData_IntArraySize("ConvertGenericVisualizationMeshToAntagonistProcessorOriginalToothNumbers");
                    if(!(intsize > 0)) {
                        p.SetMeshData_IntArray("ConvertGenericVisualizationMeshToAntagonistProcessorOriginalToothNumbers", t);
                    }
                    // For a side-less part, teeth of one jaw are dropped from the local list. For
                    // example, with no lower-jaw reconstructions the upper teeth are removed, so
                    // the new antagonist stays only on lower teeth. With reconstructions in both
                    // jaws nothing is removed.
                    if(jawUnknown) {
                        if(!j.HasReconstructionsInLowerJaw) {
                            foreach(Tooth tt in j.UpperTeeth) {
                                teeth.Remove(tt);
                            }
                        } else if(!j.HasReconstructionsInUpperJaw) {
                            foreach(Tooth tt in j.LowerTeeth) {
                                teeth.Remove(tt);
                            }
                        }
                    }
                    // With this setting on, existing antagonists on the same teeth are gathered
                    // for reverting. The part itself, other inputs, parts already converted in
                    // this call and duplicates are excluded.
                    if(ApplicationSettings.ConvertGenericVisualizationMeshToAntagonistAlwaysConvertExistingBack == true) {
                        foreach(Tooth tm in teeth) {
                            foreach(ToothPart tp in tm.GetPartsOfTypes(ToothPartType.AntagonistReconstructionSoft)) {
                                if(!ret.Contains(tp) && !object.ReferenceEquals(tp,p) && !tpInputOfSameType.Contains(tp) && !unresetParts.Contains(tp)) {
                                    unresetParts.Add(tp);
                                }
                            }
                        }
                    }
                } else if(p.PartType == ToothPartType.AntagonistReconstructionSoft) {
                    // Mirror of the forward branch: the antagonist names are saved once so a later
                    // forward conversion can restore them.
                    if(String.IsNullOrWhiteSpace(p.GetMeshData_String(convertBackOverrideKey))) {
                        p.SetMeshData_String(convertBackOverrideKey, p.NameOverrideForDisplay);
                    }
                    if(String.IsNullOrWhiteSpace(p.GetMeshData_String(convertBackShortKey))) {
                        p.SetMeshData_String(convertBackShortKey, p.NameShort);
                    }
                    ErrorReporting.AddSessionEvent("ConvertGenericVisualizationMeshFromAntagonist("+p.Name+")");
                    p.RemovePart();
                    p.PartType = ToothPartType.GenericVisualizationMesh;
                    if(!String.IsNullOrWhiteSpace(p.GetMeshData_String(originalOverrideKey))) {
                        p.NameOverrideForDisplay = p.GetMeshData_String(originalOverrideKey);
                    }
                    if(!String.IsNullOrWhiteSpace(p.GetMeshData_String(originalShortKey))) {
                        p.NameShort = p.GetMeshData_String(originalShortKey);
                    }
                    // With no display name after restoring, one can be built from the file name.
                    // For example, "Case12_Lower.stl" in project "Case12" gives "_Lower", which is
                    // trimmed to "Lower" and then passed through the translated template. Any
                    // exception, such as a null project name, is swallowed, and the name stays
                    // empty.
                    if(DentalData.Config.ApplicationSettings.ConvertGenericVisualizationMeshFromAntagonistUseFileName && String.IsNullOrWhiteSpace(p.NameOverrideForDisplay)) {
                        string fn = p.FileName;
                        if(!String.IsNullOrWhiteSpace(fn) && fn != "uninitialized_string") {
                            try {
                                fn = System.IO.Path.GetFileNameWithoutExtension(fn);
                                string pn = j.ProjectName;
                                if(fn.ToLowerInvariant().StartsWith(pn.ToLowerInvariant())) {
                                    fn = fn.Substring(pn.Length);
                                }
                                fn = fn.Trim(new char [] { '-','_'});
                                string s;
                                // The template is skipped when the name already has one of these
                                // markers. Its output is also ignored when it is blank or already
                                // contained in the name.
                                if(!fn.ToLowerInvariant().Contains("-antagonist") && !fn.ToLowerInvariant().Contains("-visualization")) {
                                    s = ConfigBase.Translation.StringFormat("DentalProcessors.ConvertGenericVisualizationMeshFromAntagonistProcessor.OriginalAntagonist", new object [] { fn });
                                    if(!String.IsNullOrWhiteSpace(s) && !fn.Contains(s)) {
                                        fn = s;
                                    }
                                }
                                if(fn.Length > 0) {
                                    p.NameOverrideForDisplay = fn;
                                }
                            } catch(Exception) {
                            }
                        }
                    }
                    // Teeth from the stored original numbers are added to the local list,
                    // restoring tooth assignments the forward trim removed. Teeth still attached
                    // are not added twice.
                    List<int> originalToothNumbers = p.GetMeshData_IntArray("ConvertGenericVisualizationMeshToAntagonistProcessorOriginalToothNumbers");
                    if(originalToothNumbers != null && originalToothNumbers.Count > 0) {
                        foreach(Tooth tt in j.Teeth) {
                            if(originalToothNumbers.Contains(tt.ToothNumber) && !teeth.Contains(tt)) {
                                teeth.Add(tt);
                            }
                        }
                    }
                    // This flag is never reset inside the loop. After one part is converted back,
                    // later parts and the notification use the back-conversion processor type and
                    // texts.
                    convertBackToVisualizationMesh = true;
                } else {
                    continue;
                }
                // Only parts that were really converted reach this point. They are attached to
                // every tooth in the adjusted list that does not hold them yet.
                p.UpdateShortName();
                foreach(Tooth tt in teeth) {
                    if(!tt.IsPart(p)) {
                        tt.AddPart(p);
                    }
                }
                Type processorsUsed = convertBackToVisualizationMesh ? typeof(ConvertGenericVisualizationMeshFromAntagonistProcessor) : typeof(ConvertGenericVisualizationMeshToAntagonistProcessor);
                // The processor mark set here is what the subclass's GetApplicableTeeth checks to
                // allow converting a part back.
                p.SetProcessorsUsed(processorsUsed);
                p.SetColorAndOpacityByType();
                p.ReapplyRenderEffect();
                p.UpdateShortName();
                ret.Add(p);
            }
            if(showNotification) {
                string titleKey = ".Title";
                var cat = convertBackToVisualizationMesh ? typeof(ConvertGenericVisualizationMeshFromAntagonistProcessor) : typeof(ConvertGenericVisualizationMeshToAntagonistProcessor);
                // The title key is the full type name plus ".Title", e.g.
                // "DentalProcessors.ConvertGenericVisualizationMeshToAntagonistProcessor.Title".
                string title = ConfigBase.Translation[cat.ToString() + titleKey];
                string message = "";
                // Gathered antagonists are reverted only on a forward run, and only when the
                // parameter allows it or, if the parameter is null, when the setting does. Because
                // this sits inside the notification block, a call without notification never
                // reverts them.
                if(!convertBackToVisualizationMesh && unresetParts != null && unresetParts.Count >0 && convertBackModeIfRequired.GetValueOrDefault(ApplicationSettings.ConvertGenericVisualizationMeshToAntagonistAlwaysConvertExistingBack)) {
                    List<ToothPart> backConverted = null;
                    bool? backpa = false;
                    // The recursive call shows no notification and passes false, so it cannot
                    // start another revert round.
                    backConverted = ConvertParts(unresetParts ,false, backpa);
                    if(backConverted != null && backConverted.Count > 0) {
                        string names = "";
                        foreach(ToothPart tp in backConverted) {
                            string tname = tp.Name;
                            // A name is skipped if it already appears as a substring of the joined
                            // text, which also drops a name contained in an earlier one.
                            if(!names.Contains(tname)) {
                                if(names.Length > 0)
                                    names = names + ", " ;
                                names = names + tname;
                            }
                        }
                        message = ConfigBase.Translation.StringFormat("DentalProcessors.ConvertGenericVisualizationMeshToAntagonistProcessor.DoneBackwardsNotification", new object [] { names } );
                        message = Environment.NewLine + message;
                    }
                }
                string logMessage = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(ret, ",");
                SolverenNotification.Show(ConfigBase.Translation.StringFormat(convertBackToVisualizationMesh ? "DentalProcessors.ConvertGenericVisualizationMeshFromAntagonistProcessor.DoneNotification" : "DentalProcessors.ConvertGenericVisualizationMeshToAntagonistProcessor.DoneNotification", new object [] { strBaseHeader, logMessage } ) + message, title, MessageBoxImage.Information, true);
            }
            return ret;
        }
        /// <summary>
        /// Lets a caller supply the watchdog that FinalizeAction hands to ExecuteAction, so a user
        /// cancel in the selection dialog reaches that caller.
        /// </summary>
        public virtual AsyncOperationWatchDog WatchDog {
            get {
                return _watchDog;
            }
            set {
                _watchDog = value;
            }
        }
        /// <summary>
        /// Builds the yes/no question for a non-interactive run from a simulated ExecuteAction. It
        /// returns null when there are no candidates or more than one, so a question is only asked
        /// for a single part.
        /// </summary>
        public virtual string IProcessorNonInteractiveAskToDoItKeyword{
            get {
                List<ToothPart> cleaned = ExecuteAction(true,null);
                if(cleaned == null) {
                    return null;
                }
                if(cleaned .Count > 1) {
                    GC.KeepAlive(this);
                    return null;
                }
                var datah = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(cleaned, ",");
                string h = ConfigBase.Translation.StringFormat("DentalProcessors.ConvertGenericVisualizationMeshToAntagonistProcessor.DoQuestion", new object [] { datah } );
                GC.KeepAlive(this);
                return h;
            }
        }
    }
    /// <summary>
    /// Runs the conversion backwards: ExecuteAction picks antagonist parts as input because of the
    /// runtime type check, and ConvertParts turns them into visualization meshes. Only tooth
    /// applicability and the question text are overridden.
    /// </summary>
    public class ConvertGenericVisualizationMeshFromAntagonistProcessor : ConvertGenericVisualizationMeshToAntagonistProcessor {
        /// <summary>
        /// Same selection rules as the base, but for antagonist parts. A part qualifies only if the
        /// setting allows every antagonist or ConvertParts has already marked it with either
        /// processor type. Unlike the forward step, there is no jaw-side condition.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority) {
            if(tryTeeth != null && tryTeeth.Count > 0) {
                priority = 0;
                ToothPart start = StartLocationInfo != null ? StartLocationInfo.ViewerObject as ToothPart : null;
                List<Tooth> ret = new List<Tooth>();
                // With this setting on, the step is offered only when the user started from an
                // antagonist part.
                if(ApplicationSettings.ConvertGenericVisualizationMeshFromAntagonistOnlyWhenStartInfoLocationIsKnown) {
                    if(start == null || start.PartType != ToothPartType.AntagonistReconstructionSoft) {
                        GC.KeepAlive(this);
                        return ret;
                    }
                }
                foreach(Tooth t in tryTeeth) {
                    foreach(ToothPart tp in t.GetPartsOfTypes(ToothPartType.AntagonistReconstructionSoft)) {
                        if(start == null || ReferenceEquals(tp, start)) {
                            if(ApplicationSettings.ConvertGenericVisualizationMeshFromAntagonistAlwaysAllowed ||
                               tp.GetProcessorsUsed(typeof(ConvertGenericVisualizationMeshToAntagonistProcessor)) ||
                               tp.GetProcessorsUsed(typeof(ConvertGenericVisualizationMeshFromAntagonistProcessor))) {
                                if(!ret.Contains(t)) {
                                    ret.Add(t);
                                }
                            }
                        }
                    }
                }
                GC.KeepAlive(this);
                return ret;
            } else {
                GC.KeepAlive(this);
                return tryTeeth;
            }
        }
        /// <summary>
        /// Unlike the base, the question is also built when several candidates exist and lists all
        /// of them; null still means nothing qualifies.
        /// </summary>
        public override string IProcessorNonInteractiveAskToDoItKeyword{
            get {
                List<ToothPart> cleaned = ExecuteAction(true,null);
                if(cleaned == null) {
                    return null;
                }
                var datah = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(cleaned, ",");
                string h = ConfigBase.Translation.StringFormat("DentalProcessors.ConvertGenericVisualizationMeshFromAntagonistProcessor.DoQuestion", new object [] { datah } );
                GC.KeepAlive(this);
                return h;
            }
        }
    }
}
