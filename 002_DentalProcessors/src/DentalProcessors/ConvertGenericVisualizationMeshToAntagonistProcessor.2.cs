/*
 * Converts dental tooth parts in place between a visualization-only mesh type and a generic
 * antagonist type, in either direction, as a non-interactive processor. The base class handles
 * mesh-to-antagonist and the derived class reverses it. ExecuteAction tells the two apart by
 * runtime type, while GetApplicableTeeth and the ask-to-do-it keyword are specialised per
 * direction. A run goes PrepareAction, UpdateAction, FinalizeAction, then ExecuteAction, which
 * gathers candidates from the start location or the applicable teeth, lets the user choose when
 * several exist, and hands them to the static ConvertParts. ConvertParts flips each part's type,
 * swaps saved names through per-direction mesh data keys, reassigns teeth and records which
 * processor touched the part, a marker the reverse direction checks before it offers itself.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using DentalHelperLib;
using System;
using System.Windows;

namespace DentalProcessors
{
    /// <summary>
    /// Processor definition for converting a part within a tooth
    /// </summary>
    public class ConvertGenericVisualizationMeshToAntagonistProcessor : IProcessor, IProcessorNonInteractive, IProcessorNonInteractiveAskToDoIt
    {
        #region ctors

        /// <summary>
        /// Basic ctor
        /// </summary>
        public ConvertGenericVisualizationMeshToAntagonistProcessor()
            : base()
        {
            // ok becomes true only after every property assignment completes, so a throw from any
            // setter reaches the finally block and calls Dispose(true) before the exception leaves
            // the constructor.
            bool ok = false;

            try
            {
                // The control is given as a full type name string and resolved elsewhere; a
                // non-interactive control matches the IProcessorNonInteractive interface this
                // class implements.
                this.ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
                // Several parts may change in one run, because the selection can hold many meshes
                // and ConvertParts may also convert existing antagonists back.
                this.ModifiesOnlyOnePart = false;
                this.MultithreadAction = false; // don't use multi thread processing
                this.JawMovementAllowed = false; // Do not allow moving of the jaws while this process has been started

                ok = true;
            }
            finally
            {
                if (!ok) Dispose(true);
            }

            // success
            return;
        }

        #endregion

        #region base class overrides

        /// <summary>
        /// Is called whenever the user process the first mouse-down event
        /// within the Viewer control
        /// </summary>
        public override void PrepareAction()
        {
            // Nothing extra is prepared here; the whole conversion happens in FinalizeAction
            // through ExecuteAction.
            base.PrepareAction();
            return;
        }

        /// <summary>
        /// Issues a list of ToothPartTypes that this processor needs to be defined.
        /// One (!) of the returned ToothPartTypes must be present
        /// to make this processor visible and selectable by the user.
        /// </summary>
        /// <returns>Returns a list of needed ToothPartTypes, NULL if no part is mandatory</returns>
        public override ToothPartTypeCollection GetInputParts()
        {
            // An antagonist part must be present for the processor to be offered, even in the
            // mesh-to-antagonist direction; GetApplicableTeeth then narrows the teeth further.
            return new ToothPartTypeCollection(DentalData.ToothPartType.Antagonist);
        }

        /// <summary>
        /// Returns a list of ConstructionParams that may be
        /// changed by this action.
        /// This is used to check if a processor must
        /// be reprocessed after changing a ConstructionParam.
        /// </summary>
        /// <returns>Construction param list or NULL</returns>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new DentalData.ConstructionParamCollection(ConstructionParam.PostFinalizingChange);
        }

        /// <summary>
        /// Returns the currently required reconstruction type
        /// of the used jaw.
        /// To be overridden by derived classes
        /// </summary>
        /// <returns>Required type of reconstruction</returns>
        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            // Null means no reconstruction type is required, so the jaw's reconstruction type does
            // not restrict this processor.
            return null;
        }

        /// <summary>
        /// Returns the currently forbidden reconstruction type
        /// of the used jaw.
        /// To be overridden by derived classes
        /// </summary>
        /// <returns>Forbidden type of reconstruction</returns>
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return null;
        }

        /// <summary>
        /// Returns the type of the tooth part
        /// that has been modified or created
        /// by this process
        /// </summary>
        /// <returns>List of tooth part type</returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Both types are listed because ConvertParts can produce either one, and back
            // conversion in the mesh-to-antagonist direction also turns existing antagonists into
            // visualization meshes.
            var ret = new ToothPartTypeCollection(DentalData.ToothPartType.GenericMaterialAntagonist, DentalData.ToothPartType.GenericVisualizationMesh);

            // GC.KeepAlive keeps this instance reachable up to this point; the same call precedes
            // returns throughout the class.
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Picks the candidate teeth that carry a visualization mesh this processor could convert.
        /// Null or empty input comes back unchanged; otherwise priority is set to 0 and a new,
        /// possibly empty, list is returned.
        /// </summary>
        public override System.Collections.Generic.List<Tooth> GetApplicableTeeth(System.Collections.Generic.List<Tooth> tryTeeth, ref int priority)
        {
            if (tryTeeth != null && tryTeeth.Count > 0)
            {
                priority = 0;

                var ret = new System.Collections.Generic.List<Tooth>();
                ToothPart targetPart = null;
                if (this.StartLocationInfo != null)
                    targetPart = this.StartLocationInfo.ViewerObject as ToothPart;
                // With this setting on, the processor applies only when the user started on a
                // visualization mesh; a missing start part or any other part type yields an empty
                // list.
                if (DentalData.Config.ApplicationSettings.ConvertGenericVisualizationMeshToAntagonistOnlyWhenStartInfoLocationIsKnown)
                    if (targetPart == null || targetPart.PartType != DentalData.ToothPartType.GenericVisualizationMesh)
                    {
                        GC.KeepAlive(this);
                        return ret;
                    }
                // Without a start part, every visualization mesh on every candidate tooth counts;
                // with one, only that exact instance does, compared by reference.
                foreach (var tooth in tryTeeth)
                    foreach (var toothPart in tooth.GetPartsOfTypes(DentalData.ToothPartType.GenericVisualizationMesh))
                        if (targetPart == null || object.ReferenceEquals(toothPart, targetPart))
                        {
                            var isUpper = toothPart.IsUpper;
                            // A mesh qualifies when it already belongs to one jaw half, or when at
                            // most one jaw half has reconstructions, so ConvertParts can keep it
                            // on the opposite half. Example: IsUpper null with reconstructions in
                            // both halves skips the tooth. The first candidate's jaw is used for
                            // all, and Contains keeps each tooth once even with several meshes.
                            if (isUpper != null || !tryTeeth[0].Jaw.HasReconstructionsInLowerJaw || !tryTeeth[0].Jaw.HasReconstructionsInUpperJaw)
                                if (!ret.Contains(tooth))
                                    ret.Add(tooth);
                        }

                GC.KeepAlive(this);
                return ret;
            }
            GC.KeepAlive(this);
            return tryTeeth;
        }

        /// <summary>
        /// called after TransformationMatrix is set and before CheckCutPathsHasNecessaryParts
        /// if viewer object version is 0
        /// </summary>
        public override void FinalizeAction()
        {
            // A watchdog set from outside is preferred, so its owner sees a cancel from the
            // selection dialog; otherwise a local one receives the cancel.
            AsyncOperationWatchDog wdToUse;

            if (this._watchDog != null)
                wdToUse = this._watchDog;
            else
                wdToUse = new AsyncOperationWatchDog();

            // Earlier errors are cleared so an error added by this run is not mixed with older
            // ones.
            ProcessorExceptionReset();

            // The returned list of converted parts is not used here; the result lives in the
            // converted parts themselves and the notification.
            ExecuteAction(false, wdToUse);

            return;
        }

        #endregion

        #region attributes

        /// <summary>
        /// Backing field of WatchDog; FinalizeAction passes it to ExecuteAction, which cancels it
        /// when the user cancels the selection.
        /// </summary>
        public AsyncOperationWatchDog _watchDog;

        #endregion

        #region action for ToothPart

        /// <summary>
        /// Executes the processor action.
        /// May also used to simulate the result when user
        /// moves the mouse around but did not choose the position yet
        /// and to check if a tooth part is useable.
        /// </summary>
        /// <param name="simulationOnlyToAskUser">If set to TRUE, output parts aren't created. Only a list of input parts shall be returned which may be used to ask the user</param>
        /// <returns>enumeration of processed parts or NULL, if the action is not actually
        /// processable with respect to the input part.
        /// </returns>
        public System.Collections.Generic.List<ToothPart> ExecuteAction([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool simulationOnlyToAskUser, AsyncOperationWatchDog wd)
        {
            System.Collections.Generic.List<ToothPart> ret;

            ToothPart targetPart = null;
            if (this.StartLocationInfo != null) targetPart = this.StartLocationInfo.ViewerObject as ToothPart;

            ret = new System.Collections.Generic.List<ToothPart>();
            // The direction comes from the runtime type: the derived From processor reuses this
            // method, so isVis2Ant is false only for it, and it then looks for antagonist parts
            // instead of meshes.
            var isVis2Ant = !(this is ConvertGenericVisualizationMeshFromAntagonistProcessor);
            var targetPartTaken = false;
            // A start part of the source type for this direction is used alone and skips the tooth
            // search; a start part of any other type is ignored.
            if (targetPart != null)
                if (targetPart.PartType == DentalData.ToothPartType.GenericVisualizationMesh && isVis2Ant)
                {
                    ret.Add(targetPart);
                    targetPartTaken = true;
                }
                else if (targetPart.PartType == DentalData.ToothPartType.GenericMaterialAntagonist && !isVis2Ant)
                {
                    ret.Add(targetPart);
                    targetPartTaken = true;
                }
            // Otherwise every source-type part on the applicable teeth is collected; Contains
            // drops parts shared by several teeth, so each is converted once.
            if (!targetPartTaken)
                foreach (var tooth in this.ApplicableTeeth)
                {
                    foreach (var toothPart in tooth.GetPartsOfTypes(isVis2Ant ? DentalData.ToothPartType.GenericVisualizationMesh : DentalData.ToothPartType.GenericMaterialAntagonist))
                        if (toothPart != null)
                            if (!ret.Contains(toothPart))
                                ret.Add(toothPart);
                }

            // No candidates gives null; the error is recorded only on a real run, so simulation
            // queries such as the ask-to-do-it keyword add no error.
            if (ret.Count == 0)
            {
                if (!simulationOnlyToAskUser)
                    this.ProcessorException.AddError("NoInputPartsFound");

                GC.KeepAlive(this); return null; // no processing possible
            }

            // Simulation returns the candidates unconverted and never opens the selection dialog,
            // even when there are several.
            if (simulationOnlyToAskUser) // simulation only mode
                return ret;

            // With several candidates the user picks which to convert. The dialog has to run on
            // the jaw dispatcher's thread, so a call from another thread is marshalled there with
            // Invoke and the result cast back to a list.
            if (ret.Count > 1)
            {
                if (!this.GetJaw().Dispatcher.CheckAccess())
                {
                    ret = this.GetJaw().Dispatcher.Invoke(new Func<System.Collections.Generic.List<ToothPart>, bool, System.Collections.Generic.List<ToothPart>>(ConvertGenericVisualizationMeshToAntagonistProcessor.ShowMultiMessageBoxSelection), ret, !isVis2Ant) as System.Collections.Generic.List<ToothPart>;
                }
                else
                {
                    ret = ConvertGenericVisualizationMeshToAntagonistProcessor.ShowMultiMessageBoxSelection(ret, !isVis2Ant);
                }
                // Cancel, or use-selected with nothing selected, gives null; the watchdog, if any,
                // is cancelled and nothing is converted.
                if (ret == null || ret.Count == 0)
                {
                    if (wd != null)
                        wd.CancelAsync();
                    GC.KeepAlive(this); return null; // no processing possible
                }
            }

            // Null leaves the back-conversion choice to the
            // ConvertGenericVisualizationMeshToAntagonistAlwaysConvertExistingBack setting inside
            // ConvertParts.
            bool? setFlipTriangles = null;
            var retNew = ConvertParts(ret, true, setFlipTriangles);

            // ret still holds the chosen source parts and is non-empty here, so its first part
            // supplies the viewer that is redrawn at once.
            ret[0].Viewer.EnforceDrawNow();

            GC.KeepAlive(this);
            return retNew;
        }

        /// <summary>
        /// Shows a multi-select dialog and returns the chosen parts, all input parts, or null on
        /// cancel. Null or empty input is returned as is without a dialog.
        /// </summary>
        public static System.Collections.Generic.List<ToothPart> ShowMultiMessageBoxSelection(System.Collections.Generic.List<ToothPart> inputParts, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool convertFromAntagonist)
        {
            if (inputParts != null && inputParts.Count > 0)
            {
                var selectedItems = new System.Collections.Generic.List<int>();
                // Index 0 refers to the sorted list il, so the preselected entry is the first part
                // by display name, not the first input part.
                selectedItems.Add(0); // Per default the first item will be selected, cast it to the index of the item in the list

                string buttonIDStringPrefix;
                // The prefix selects the translation keys per direction, e.g.
                // ConvertGenericVisualizationMeshFromAntagonistProcessor.SelectNewAntagonist when
                // converting antagonists back.
                if (convertFromAntagonist)
                    buttonIDStringPrefix = $"{nameof(ConvertGenericVisualizationMeshFromAntagonistProcessor)}";
                else
                    buttonIDStringPrefix = $"{nameof(ConvertGenericVisualizationMeshToAntagonistProcessor)}";

                var il = new System.Collections.Generic.List<ToothPart>(ToothPart.OrderByNameOverrideForDisplayOrName(inputParts));
                var ditemTemplate = DataTemplateHelper.CreateOrGetCachedDataTemplate("<DataTemplate><TextBlock Margin=\"8\" Text=\"{Binding Path=NameOverrideForDisplayOrName}\"/></DataTemplate>");
                var ms = new MultiMessageBoxOptionsSettings<ToothPart>(buttonIDStringPrefix + ".Avail.GenericVisualizationMesh", ditemTemplate, il, selectedItems, null);
                // Several parts may be ticked, and the button that needs a selection is disabled
                // while none is selected.
                ms.AllowMultipleSelection = true;
                ms.DisableButtonRequiringUserSelectionWhenNoSelection = true;
                // The button order defines Result: 0 use selected, 1 use all, 2 cancel.
                var res = MultiMessageBoxWithOptions.Show($"{buttonIDStringPrefix}.SelectNewAntagonist", ms, new string[] { buttonIDStringPrefix + ".Vis2Anta.UseSelected", buttonIDStringPrefix + ".Vis2Anta.UseAll", buttonIDStringPrefix + ".Vis2Anta.Cancel" });
                var retType = res.Result;
                switch (retType)
                {
                    // Use-selected returns the ticked parts; an empty or null selection falls
                    // through to the cancel result.
                    case 0:
                        inputParts = res.SelectedOptions;
                        if (inputParts != null && inputParts.Count > 0)
                            return inputParts;
                        break;

                    // Use-all returns the input list in its original order, not the sorted order
                    // shown in the dialog.
                    case 1:
                        return inputParts;
                }

                // Any other result, including the cancel button, yields null.
                return null;  // CANCEL
            }

            return inputParts;
        }

        #endregion

        #region IProcessorNonInteractive

        /// <summary>
        /// When set, the corresponding undo action will force disposal of unused geometry objects instead of registering them for further reuse.
        /// </summary>
        /// <param name="overWriteExistingBackup">overwrite existing backup</param>
        public override void UndoActionStoreBackup([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool overWriteExistingBackup)
        {
            // After the base class stores the backup, forced disposal is switched off, so the undo
            // step registers unused geometry objects for reuse instead of disposing them.
            base.UndoActionStoreBackup(overWriteExistingBackup);

            UndoActionBackup.ForceDisposeOfUnusedPartsInsteadOfRegistering = false;

            return;
        }

        /// <summary>
        /// Just execute the processor task
        /// </summary>
        public virtual void DoNonInteractivePrepareAndFinalizeAction()
        {
            // Runs the full processor cycle synchronously in this order; the conversion itself
            // happens in FinalizeAction.
            PrepareAction();
            UpdateAction();
            FinalizeAction();
            return;
        }

        #endregion

        #region IProcessorNonInteractiveAskToDoIt

        /// <summary>
        /// Lets a caller supply the watchdog FinalizeAction uses; it reads and writes _watchDog
        /// directly.
        /// </summary>
        public virtual AsyncOperationWatchDog WatchDog { get => this._watchDog; set => this._watchDog = value; }

        public virtual string IProcessorNonInteractiveAskToDoItKeyword
        {
            get
            {
                // Runs in simulation mode with no watchdog, so nothing is converted and no error
                // is recorded.
                var parts = this.ExecuteAction(true, null);
                if (parts == null)
                    return null;
                // Several candidates give null just like none, so no yes/no question is built for
                // them; the derived class drops this check.
                if (parts.Count > 1)
                {
                    GC.KeepAlive(this); return null;
                }
                // The candidate names are joined with commas and inserted into the translated
                // question.
                var tmp = DentalData.ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(parts, ",", null, true, false);
                var ret = DentalConfig.ConfigBase.Translation.StringFormat("DentalProcessors.ConvertGenericVisualizationMeshToAntagonistProcessor.DoQuestion", tmp);
                GC.KeepAlive(this);
                return ret;
            }
        }
        #endregion

        #region conv helpers

        /// <summary>
        /// Converts each given part in place to the opposite type and returns the converted parts
        /// in input order; parts of neither type are skipped and left out. Input is taken to share
        /// one type: antagonistToMesh is set by the first antagonist and never reset.
        /// showNotification controls both the message and any back conversion; a non-null
        /// convertBackModeIfRequired overrides the setting.
        /// </summary>
        public static System.Collections.Generic.List<ToothPart> ConvertParts(System.Collections.Generic.List<ToothPart> tpInputOfSameType, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool showNotification, bool? convertBackModeIfRequired)
        {
            ToothPart tp;
            string answerPart2 = null;
            string s;
            System.Collections.Generic.List<Tooth> tooth;
            Jaw jaw;
            bool antagonistToMesh;

            string buttonIDStringPrefix_Vis2Ant;
            string buttonIDStringPrefix_Ant2Vis;
            string strOriginalRenderNameHint_Vis2Ant;
            string strOriginalRenderShortNameHint_Vis2Ant;
            string strOriginalRenderNameHint_Ant2Vis;
            string strOriginalRenderShortNameHint_Ant2Vis;

            var processedParts = new System.Collections.Generic.List<ToothPart>();

            // Empty input returns an empty list, which also guards the tpInputOfSameType[0] access
            // below.
            if (tpInputOfSameType.Count == 0)
                return processedParts;

            // Built before any renaming, so the notification names the parts as they were before
            // conversion.
            var constructionIdChain = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(tpInputOfSameType, ",", null, true, false);

            buttonIDStringPrefix_Vis2Ant = $"{nameof(ConvertGenericVisualizationMeshToAntagonistProcessor)}";
            buttonIDStringPrefix_Ant2Vis = $"{nameof(ConvertGenericVisualizationMeshFromAntagonistProcessor)}";

            // Each direction saves the names a part had before conversion under its own keys, and
            // converting the other way restores them from those keys. Example: a mesh shown as A
            // becomes an antagonist with A saved under the Vis2Ant key; converting it back sets
            // its display name to A again.
            strOriginalRenderNameHint_Vis2Ant = buttonIDStringPrefix_Vis2Ant + ".OriginalNameOverrideForDisplay";
            strOriginalRenderShortNameHint_Vis2Ant = buttonIDStringPrefix_Vis2Ant + ".OriginalNameShort";

            strOriginalRenderNameHint_Ant2Vis = buttonIDStringPrefix_Ant2Vis + ".OriginalNameOverrideForDisplay";
            strOriginalRenderShortNameHint_Ant2Vis = buttonIDStringPrefix_Ant2Vis + ".OriginalNameShort";

            var backwards = new System.Collections.Generic.List<ToothPart>();

            // The first part's jaw serves every part, for the jaw-half checks, the project name in
            // file naming and the tooth lookup.
            jaw = tpInputOfSameType[0].Jaw;  // allow switching jaws with this processor not in the current quadrant selection, so thew whole antagonist have the target quads

            antagonistToMesh = false;

            foreach (var p in tpInputOfSameType)
            {
                tp = p;

                tooth = tp.Teeth;

                var assignedToothNumbers = new System.Collections.Generic.List<int>();
                // Tooth numbers are taken before the tooth list is trimmed, so they reflect the
                // mesh's full assignment.
                foreach (var tn in tp.Teeth)
                    assignedToothNumbers.Add(tn.ToothNumber);

                // True for a part attached to teeth but to neither jaw half; only such parts are
                // trimmed to one half below.
                var notAssignedToJawHalf = tooth.Count > 0 && tp.IsUpper == null;

                if (tp.PartType == DentalData.ToothPartType.GenericVisualizationMesh)
                {
                    // Names are saved only if none were saved earlier, so the first original name
                    // survives repeated round trips.
                    if (string.IsNullOrWhiteSpace(tp.GetMeshData_String(strOriginalRenderNameHint_Vis2Ant)))
                        tp.SetMeshData_String(strOriginalRenderNameHint_Vis2Ant, tp.NameOverrideForDisplay);
                    if (string.IsNullOrWhiteSpace(tp.GetMeshData_String(strOriginalRenderShortNameHint_Vis2Ant)))
                        tp.SetMeshData_String(strOriginalRenderShortNameHint_Vis2Ant, tp.NameShort);

                    DentalConfig.ErrorReporting.AddSessionEvent("ConvertGenericVisualizationMeshToAntagonist(" + tp.Name + ")");

                    // RemovePart is called before the type changes; the part is added to its teeth
                    // again further down.
                    tp.RemovePart();
                    tp.PartType = DentalData.ToothPartType.GenericMaterialAntagonist;

                    // try undo naming
                    if (!string.IsNullOrWhiteSpace(tp.GetMeshData_String(strOriginalRenderNameHint_Ant2Vis)))
                        tp.NameOverrideForDisplay = tp.GetMeshData_String(strOriginalRenderNameHint_Ant2Vis);
                    if (!string.IsNullOrWhiteSpace(tp.GetMeshData_String(strOriginalRenderShortNameHint_Ant2Vis)))
                        tp.NameShort = tp.GetMeshData_String(strOriginalRenderShortNameHint_Ant2Vis);

                    // Original tooth numbers are written once; an absent or empty array counts as
                    // none. The reverse conversion uses them to reattach the part to all these
                    // teeth.
                    if ((tp.GetMeshData_IntArraySize("ConvertGenericVisualizationMeshToAntagonistProcessorOriginalToothNumbers") ?? 0) <= 0)
                        tp.SetMeshData_IntArray("ConvertGenericVisualizationMeshToAntagonistProcessorOriginalToothNumbers", assignedToothNumbers);

                    // keep it only on the jaw half opposite to the reconstructions
                    if (notAssignedToJawHalf)
                    {
                        // No reconstructions in the lower jaw drops the upper teeth, leaving the
                        // part on the lower half, and the reverse for the upper jaw; with
                        // reconstructions in both halves nothing is dropped.
                        if (!jaw.HasReconstructionsInLowerJaw)
                        {
                            foreach (var t1 in jaw.UpperTeeth)
                                tooth.Remove(t1);
                        }
                        else if (!jaw.HasReconstructionsInUpperJaw)
                        {
                            foreach (var t1 in jaw.LowerTeeth)
                                tooth.Remove(t1);
                        }
                    }

                    // look if there are any existing antagonists that shall be converted back (when current antag is now visualization mesh)
                    if (DentalData.Config.ApplicationSettings.ConvertGenericVisualizationMeshToAntagonistAlwaysConvertExistingBack)
                    {
                        // Collects antagonists on the same teeth that are not this part, not in
                        // this batch, not already converted and not already queued; they are
                        // converted back to meshes after the loop, when notification is on.
                        foreach (var t1 in tooth)
                            foreach (var t2 in t1.GetPartsOfTypes(DentalData.ToothPartType.GenericMaterialAntagonist))
                                if (!processedParts.Contains(t2))
                                    if (!object.ReferenceEquals(t2, tp))
                                        if (!tpInputOfSameType.Contains(t2))
                                            if (!backwards.Contains(t2))
                                                backwards.Add(t2);
                    }
                }
                else if (tp.PartType == DentalData.ToothPartType.GenericMaterialAntagonist)
                {
                    if (string.IsNullOrWhiteSpace(tp.GetMeshData_String(strOriginalRenderNameHint_Ant2Vis)))
                        tp.SetMeshData_String(strOriginalRenderNameHint_Ant2Vis, tp.NameOverrideForDisplay);
                    if (string.IsNullOrWhiteSpace(tp.GetMeshData_String(strOriginalRenderShortNameHint_Ant2Vis)))
                        tp.SetMeshData_String(strOriginalRenderShortNameHint_Ant2Vis, tp.NameShort);

                    DentalConfig.ErrorReporting.AddSessionEvent("ConvertGenericVisualizationMeshFromAntagonist(" + tp.Name + ")");

                    tp.RemovePart();
                    tp.PartType = DentalData.ToothPartType.GenericVisualizationMesh;

                    // try undo naming
                    if (!string.IsNullOrWhiteSpace(tp.GetMeshData_String(strOriginalRenderNameHint_Vis2Ant)))
                        tp.NameOverrideForDisplay = tp.GetMeshData_String(strOriginalRenderNameHint_Vis2Ant);
                    if (!string.IsNullOrWhiteSpace(tp.GetMeshData_String(strOriginalRenderShortNameHint_Vis2Ant)))
                        tp.NameShort = tp.GetMeshData_String(strOriginalRenderShortNameHint_Vis2Ant);

                    // With this setting and no display name, a name is built from the file name.
                    // Example: Case12_lowerscan.stl in project Case12 loses its extension, then
                    // the project prefix, then the surrounding dashes and underscores, giving
                    // lowerscan, which is then wrapped in the translated OriginalAntagonist text.
                    if (DentalData.Config.ApplicationSettings.ConvertGenericVisualizationMeshFromAntagonistUseFileName)
                        if (string.IsNullOrWhiteSpace(tp.NameOverrideForDisplay))
                        {
                            s = tp.FileName;
                            if (!string.IsNullOrWhiteSpace(s))
                                if (s != "uninitialized_string")
                                {
                                    // Any exception while building the name is swallowed; the
                                    // display name is assigned only at the end, so it then stays
                                    // unchanged.
                                    try
                                    {
                                        s = System.IO.Path.GetFileNameWithoutExtension(s);

                                        string jawName;
                                        jawName = jaw.ProjectName;

                                        // The prefix is matched case-insensitively and removed by
                                        // the project name's length.
                                        if (s.ToLowerInvariant().StartsWith(jawName.ToLowerInvariant()))
                                            s = s.Substring(jawName.Length);
                                        s = s.Trim('-', '_');

                                        // Names containing -antagonist or -visualization, compared
                                        // in lower case, skip the translated wrapper, as do names
                                        // that already contain the formatted text.
                                        if (!s.ToLowerInvariant().Contains("-antagonist"))
                                            if (!s.ToLowerInvariant().Contains("-visualization"))
                                            {
                                                answerPart2 = DentalConfig.ConfigBase.Translation.StringFormat("DentalProcessors.ConvertGenericVisualizationMeshFromAntagonistProcessor.OriginalAntagonist", s);
                                                if (!string.IsNullOrWhiteSpace(answerPart2))
                                                    if (!s.Contains(answerPart2))
                                                        s = answerPart2;
                                            }

                                        // Only a non-empty result replaces the display name.
                                        if (s.Length > 0) tp.NameOverrideForDisplay = s;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                        }

                    // Make it available for all tooth numbers it was used for (the part may be applicable for multiple tooth numbers - not just one specific)
                    {
                        // Jaw teeth whose numbers were stored at the mesh-to-antagonist conversion
                        // are added back, undoing the jaw-half trimming done then.
                        var originalToothNumbers = tp.GetMeshData_IntArray("ConvertGenericVisualizationMeshToAntagonistProcessorOriginalToothNumbers");
                        if (originalToothNumbers != null && originalToothNumbers.Count > 0)
                            // update the teeth
                            foreach (var tn in jaw.Teeth)
                                if (originalToothNumbers.Contains(tn.ToothNumber))
                                {  // either if it was assigned in the beginning or was reapplied
                                    if (!tooth.Contains(tn))
                                        tooth.Add(tn);
                                }
                    }
                    // Marks the batch direction for the processor marker and the notification
                    // below.
                    antagonistToMesh = true;
                }
                else continue;

                tp.UpdateShortName();

                // connect the affected teeth
                foreach (var t in tooth)
                    if (!t.IsPart(tp))
                        t.AddPart(tp);

                // The processor type is recorded on the part; a part marked with
                // ConvertGenericVisualizationMeshToAntagonistProcessor passes the check in the
                // derived GetApplicableTeeth.
                System.Type processorToUse;
                if (antagonistToMesh)
                    processorToUse = typeof(ConvertGenericVisualizationMeshFromAntagonistProcessor);
                else
                    processorToUse = typeof(ConvertGenericVisualizationMeshToAntagonistProcessor);
                tp.SetProcessorsUsed(processorToUse);

                // Color, opacity and render effect are reapplied after the type change, since the
                // color is set by type.
                tp.SetColorAndOpacityByType();
                tp.ReapplyRenderEffect();
                tp.UpdateShortName();
                processedParts.Add(tp);
            }

            if (showNotification)
            {
                // The caption key is the full type name plus .Title, e.g.
                // DentalProcessors.ConvertGenericVisualizationMeshToAntagonistProcessor.Title.
                string caption = ".Title";
                string capId;
                if (antagonistToMesh)
                    capId = typeof(ConvertGenericVisualizationMeshFromAntagonistProcessor).ToString() + caption;
                else
                    capId = typeof(ConvertGenericVisualizationMeshToAntagonistProcessor).ToString() + caption;

                var toolCaption = DentalConfig.ConfigBase.Translation[capId];

                string tok;

                tok = "";
                // Back conversion happens only in the mesh-to-antagonist direction and only inside
                // this notification branch, so a call with showNotification false never converts
                // the queued antagonists.
                if (!antagonistToMesh)
                {
                    if (backwards != null && backwards.Count > 0)
                    {
                        // An explicit mode wins and null falls back to the setting. The recursive
                        // call turns the antagonists into meshes without notifying and with back
                        // conversion off, so it goes no deeper.
                        if (convertBackModeIfRequired ?? DentalData.Config.ApplicationSettings.ConvertGenericVisualizationMeshToAntagonistAlwaysConvertExistingBack)
                        {
                            var backPartsConverted = ConvertParts(backwards, false, false);
                            if (backPartsConverted != null && backPartsConverted.Count > 0)
                            {
                                s = "";
                                // Names are joined with commas; a name already contained in the
                                // text, even as a substring, is skipped.
                                foreach (var t in backPartsConverted)
                                {
                                    var strn = t.Name;
                                    if (!s.Contains(strn))
                                    {
                                        if (s.Length > 0) s += ", ";
                                        s += strn;
                                    }
                                }

                                // The back-conversion note is put on its own line after the main
                                // message.
                                tok = Environment.NewLine + DentalConfig.ConfigBase.Translation.StringFormat("DentalProcessors.ConvertGenericVisualizationMeshToAntagonistProcessor.DoneBackwardsNotification", s);
                            }
                        }
                    }
                }

                // plus for each processed part
                {
                    // The message shows the names from before conversion next to the names after
                    // it.
                    var convertedConstructionIdChain = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(processedParts, ",", null, true, false);

                    string ke;
                    if (antagonistToMesh)
                        ke = "DentalProcessors.ConvertGenericVisualizationMeshFromAntagonistProcessor.DoneNotification";
                    else
                        ke = "DentalProcessors.ConvertGenericVisualizationMeshToAntagonistProcessor.DoneNotification";
                    SolverenNotification.Show(DentalConfig.ConfigBase.Translation.StringFormat(ke, constructionIdChain, convertedConstructionIdChain) + tok, toolCaption, MessageBoxImage.Information, true);
                }
            }

            return processedParts;
        }
        #endregion
    }

    /// <summary>
    /// Will convert a visualization only mesh back to an antagonist, so that it supports again all render options.
    /// </summary>
    public class ConvertGenericVisualizationMeshFromAntagonistProcessor : ConvertGenericVisualizationMeshToAntagonistProcessor
    {
        /// <summary>
        /// called after TransformationMatrix is set and
        /// before calling the action itself
        /// </summary>
        /// <param name="tryTeeth">list of teeth to process</param>
        /// <param name="priority">Value of the default priority the processor gets (< 0 : not selective at all)</param>
        /// <returns>List of applicable teeth</returns>
        public override System.Collections.Generic.List<Tooth> GetApplicableTeeth(System.Collections.Generic.List<Tooth> tryTeeth, ref int priority)
        {
            // Mirror of the base selection for antagonists: null or empty input comes back
            // unchanged, otherwise priority is 0 and a new list is returned.
            if (tryTeeth != null && tryTeeth.Count > 0)
            {
                priority = 0;

                var ret = new System.Collections.Generic.List<Tooth>();
                ToothPart targetPart = null;
                if (this.StartLocationInfo != null) targetPart = this.StartLocationInfo.ViewerObject as ToothPart;
                // With this setting on, only a start location on an antagonist part makes the
                // processor applicable.
                if (DentalData.Config.ApplicationSettings.ConvertGenericVisualizationMeshFromAntagonistOnlyWhenStartInfoLocationIsKnown)
                    if (targetPart == null || targetPart.PartType != DentalData.ToothPartType.GenericMaterialAntagonist)
                    {
                        GC.KeepAlive(this);
                        return ret;
                    }
                // Without a start part, every antagonist on every candidate tooth is checked; with
                // one, only that instance.
                foreach (var tooth in tryTeeth)
                    foreach (var toothPart in tooth.GetPartsOfTypes(DentalData.ToothPartType.GenericMaterialAntagonist))
                        if (targetPart == null || object.ReferenceEquals(toothPart, targetPart))
                        {
                            // don't assume it is a MaterialXXX part here...
                            // Check if it actually has been a representable mesh by checking if it was set by ConvertGenericVisualizationMeshToAntagonistProcessor at any time
                            // this prevents applying it also to all antagonist stumps and others passive parts
                            if (DentalData.Config.ApplicationSettings.ConvertGenericVisualizationMeshFromAntagonistAlwaysAllowed ||
                                toothPart.GetProcessorsUsed(typeof(ConvertGenericVisualizationMeshToAntagonistProcessor)))
                                if (!ret.Contains(tooth))
                                    ret.Add(tooth);
                        }

                GC.KeepAlive(this);
                return ret;
            }
            GC.KeepAlive(this);
            return tryTeeth;
        }

        #region IProcessorNonInteractiveAskToDoIt

        public override string IProcessorNonInteractiveAskToDoItKeyword
        {
            get
            {
                // Unlike the base keyword, several candidates still produce a question listing
                // them all; only a missing candidate gives null.
                var parts = this.ExecuteAction(true, null);
                if (parts == null) return null;
                var tmp = ToothPart.GenerateUserConsolidatedReadableStringForListOfToothParts(parts, ",", null, true, false);
                var ret = DentalConfig.ConfigBase.Translation.StringFormat("DentalProcessors.ConvertGenericVisualizationMeshFromAntagonistProcessor.DoQuestion", tmp);
                GC.KeepAlive(this);
                return ret;
            }
        }
        #endregion
    }
}
