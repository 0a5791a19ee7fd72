/*
 * Builds an overpress part for each tooth from its anatomic part and its reduced (or telescope)
 * input part, along an insertion axis that is read from and written back to either the tooth's
 * insertion-direction part or the overpress part itself. PrepareAction resets the shared warning
 * dictionary and stores an undo backup before UpdateAction runs. UpdateActionForTooth either
 * reuses an existing overpress part or adds the new mesh to the tooth, and records warning texts
 * per tooth under a lock. FinalizeAction updates merge data and shows the collected warnings.
 * Static helpers use stored geometry hashes to decide whether existing overpress parts are stale,
 * then rerun a fresh processor over the affected teeth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalGUIHelper;

namespace DentalProcessors

//----------------------------------------------------------------------------------------------------------
//
// Overpress Prozessor
//
//----------------------------------------------------------------------------------------------------------
{
    public partial class OverPressProcessor:IProcessor
    {
        /// <summary>
        /// Passed to UpdateAnatomicVisualization on every UpdateAction call; the constructor sets
        /// it to true.
        /// </summary>
        public bool AnatomicVisualization;
        /// <summary>
        /// The constructor defaults this to 0.3.
        /// </summary>
        public double AnatomicVisualizationMaxDistance;
        /// <summary>
        /// Maps each warning text to the teeth that produced it. It is null until PrepareAction
        /// creates it, so warnings raised before then are dropped. It is read and cleared by
        /// ShowPendingWarningMessages.
        /// </summary>
        Dictionary<string, ToothList> warningMessages;
        /// <summary>
        /// Set to true after the warnings are shown. It is set back to false whenever a new message
        /// or a new tooth for a message is recorded, so only new content triggers another display.
        /// </summary>
        bool allWarningMessageShown = false;

        public OverPressProcessor()
        {
            // If any initialization step throws, the partly built processor is disposed and the
            // exception is rethrown unchanged.
            try
            {
                ControlTypeName = "DentalProcessorControls.OverPressProcessorControl";
                // The same number 10 is passed to DongleActivatorCheckSyncT in
                // GetForbiddenReconstructionType.
                m_DongleModuleID = 10;
                this.AnatomicVisualization = true;
                this.AnatomicVisualizationMaxDistance = 0.3;
            }
            catch (Exception)
            {
                Dispose(true);
                throw;
            }
        }



        /// <summary>
        /// Stores the axis where GetOverpressAxisForNextCalculation will read it: in the
        /// insertion-direction part if it implements InsertionDirectionEditInterface, otherwise in
        /// the overpress part's AxisOcclusal. Nothing is stored when the tooth is null or has no
        /// overpress part.
        /// </summary>
        public void SetOverpressAxisForNextCalculation(Tooth t, Vec3 v)
        {

            if (t == null) return;

            var tp = t[ToothPartType.OverPressed];
            if (tp == null) return;


            // A NaN or infinite axis is replaced with the computed initial axis, so no invalid
            // vector is ever stored.
            if (v.isNaN_Or_Infinity)
                v = CalculateInitialAxisOverpress(t);

            if (t[ToothPartType.InsertionDirection] is InsertionDirectionEditInterface idi)
            {
                idi.SetCurrentInsertionDirectionForTooth(t, v);
            }
            else
            {
                tp.AxisOcclusal = v;
            }

        }

        /// <summary>
        /// Fallback order: a null tooth gives NaN, and a tooth without an overpress part gives the
        /// initial axis. Otherwise the stored axis is used, from the interface or from
        /// AxisOcclusal, and an invalid stored axis falls back to the initial axis.
        /// </summary>
        public Vec3 GetOverpressAxisForNextCalculation(Tooth t)
        {
            if (t == null) return Vec3.NaN;
            Vec3 result = Vec3.NaN;

            var tp = t[ToothPartType.OverPressed];
            if (tp == null) return CalculateInitialAxisOverpress(t);

            if (t[ToothPartType.InsertionDirection] is InsertionDirectionEditInterface idi)
            {
                result = idi.GetCurrentInsertionDirectionForTooth(t);
            }
            else
            {
                result = tp.AxisOcclusal;
            }

            if (result.isNaN_Or_Infinity)
            {
                result = CalculateInitialAxisOverpress(t);
            }

            return result;
        }


        /// <summary>
        /// Lists the construction parameters this processor reports as modified.
        /// </summary>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(
            ConstructionParam.OverpressPaintMaxDistance,
            ConstructionParam.OverpressBuccalAxisMaxAngleDegrees,
            ConstructionParam.MaxGapReductionInHybridBlockingArea,
            ConstructionParam.InsertionDirectionMethod,
            ConstructionParam.OverpressBucalByOcclusalFraction,
            ConstructionParam.NoOverPressDistalCappingBecauseOff);
        }



        /// <summary>
        /// The warning store and flag are reset before the backup and update run, so each pass
        /// starts with an empty warning list. The undo backup is stored before any mesh is changed.
        /// </summary>
        public override void PrepareAction()
        {
            LogPrepareActionCall();

            this.warningMessages = new Dictionary<string, ToothList>();
            allWarningMessageShown = false;

            UndoActionStoreBackup(false);

            UpdateAction();
        }




        public override void UpdateAction()
        {
            // The anatomic visualization is refreshed after the base update.
            base.UpdateAction();// update threads

            UpdateAnatomicVisualization(AnatomicVisualization);

        }




        /// <summary>
        /// Starts from the reduced part types and adds the telescope secondary type only when the
        /// application setting allows overpress on telescopes.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            var result = ToothPartTypeCollection.ReducedParts;
            if (Config.ApplicationSettings.TelescopesAllowOverpress)
            {
                result.Add(ToothPartType.TelescopeSecondary);
            }
            return result;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.OverPressed, ToothPartType.ReducedMesh, ToothPartType.RingReduced, ToothPartType.RingFull);
        }

        /// <summary>
        /// When the dongle check fails, every reconstruction type is forbidden; null means no
        /// restriction.
        /// </summary>
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            if (!Module1.DongleActivatorCheckSyncT(10, 0)) return ReconstructionTypeCollection.All;
            else
                return null;
        }

        /// <summary>
        /// Keeps the base result. When priority is at least HighPriority and some tooth sits inside
        /// a bridge without disturbing geometry, priority drops to 0. Example: for a bridge
        /// [A,B,C], B has index 1 and qualifies, while A (index 0) and C (index 2 = Count-1) do
        /// not. Teeth outside the bridge give -1.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var result = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (result == null || result.Count == 0) return result;
            var bridges = ToothSorter.FindBridges(result, false);

            // nun alle Zähne die mitten in der Reihe stehen, priority zu 0 setzen,
            // damit diese normal zur Rekonstruktion dazugezählt werden
            if (bridges != null && bridges.Count > 0)
            {
                // Only a high priority is lowered; the first qualifying tooth ends the search.
                if (priority >= HighPriority)
                {
                    for (int i = 0; i < result.Count; i++)
                    {
                        for (int j = 0; j < bridges.Count; j++)
                        {
                            int index = bridges[j].IndexOf(result[i]);
                            if (index >= 1 && index < bridges[j].Count - 1) // not at the ends of the bridge
                                if (result[i][ToothPartType.DisturbingGeometry] == null)
                                {
                                    priority = 0;
                                    return result;
                                }
                        }
                    }
                }
            }

            return result;
        }






        /// <summary>
        /// False if the tooth cannot be processed, null if it can; sets the priority of the tooth.
        /// </summary>
        override public bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // Rejects the tooth when its anatomic part or its input part is missing or shared by
            // more than one tooth. Hybrid, overpress, and (if the setting allows) telescope teeth
            // pass. Priority is high only for an overpress tooth that has no overpress part yet.
            ToothPart ta;

            var reduced = t.GetPartByType(ToothPartTypeCollection.AnatomicParts);
            if (reduced == null) return false;

            if (reduced.Teeth.Count > 1) return false;

            ta = GetPartForInput(t);
            if (ta == null) return false;

            if (ta.Teeth.Count > 1) return false;

            if (t[ToothPartType.GIKTHybrid_2_PieceIds] != null
                || ReconstructionTypeCollection.Hybrid.Contains(t.ReconstructionType)
                || ReconstructionTypeCollection.Overpress.Contains(t.ReconstructionType)
                || (Config.ApplicationSettings.TelescopesAllowOverpress && ReconstructionTypeCollection.Telescopes.Contains(t.ReconstructionType))
                )
            {
                // Note: Normal telescopes keep a setting as telescopes but finally will also obtain an OverPress part in this situation.
            }
            else
            {
                return false;
            }
            if (t[ToothPartType.OverPressed] == null && ReconstructionTypeCollection.Overpress.Contains(t.ReconstructionType))
            {
                toothPriority = HighPriority;
            }
            else
            {
                toothPriority = 0;
            }

            // Null rather than true signals that the tooth can be processed.
            return null;
        }



        /// <summary>
        /// Recomputes the overpress part of one tooth. Input and anatomic parts must both have
        /// triangles, or an error is recorded against the tooth.
        /// </summary>
        public override void UpdateActionForTooth(Tooth t)
        {
            ToothList affectedByMoreWarnings = null;

            unsafe
            {
                // calculate Overpress Part for this particular tooth

                var ta = GetPartForInput(t); // das können REDUCED-Teile als auch Originaldaten sein
                if (ta == null) return;

                var oldOverpress = t[ToothPartType.OverPressed];

                // The axis is fetched before any mesh change, and the components are kept as
                // floats for the rest of the method.
                var AX = GetOverpressAxisForNextCalculation(t);

                float normalXinput = (float)AX.x;
                float normalYinput = (float)AX.y;
                float normalZinput = (float)AX.z;



                var tp = t.GetPartByType(ToothPartTypeCollection.AnatomicParts);
                if (tp == null)
                {
                    return; // there is no anatomic for comparison. no Overpress possible
                }

                if (ta.TriangleCount != 0)
                {
                    var axTa = ta.AxisOcclusal;
                    // The input part's own axis replaces the stored one only if it is valid and
                    // non-zero and the input is a telescope secondary part.
                    if (!axTa.isNaN_Or_Infinity && !axTa.isZeroVector)
                    {
                        // a telescope input part brings its own axis

                        if (ta.PartType == ToothPartType.TelescopeSecondary)
                        {
                            normalXinput = (float)ta.AxisOcclusal.x;
                            normalYinput = (float)ta.AxisOcclusal.y;
                            normalZinput = (float)ta.AxisOcclusal.z;
                        }
                    }


                    if (tp.TriangleCount != 0)
                    {
                        // The input part is restored from the undo backup before the jaw
                        // transformation is applied, so repeated updates do not stack
                        // transformations. Both parts get the same jaw matrix.
                        UndoAction(ta);
                        ta.ApplyTransformationToMeshUsingJawMatrix(t.CurrentJawTransformation);
                        tp.ApplyTransformationToMeshUsingJawMatrix(t.CurrentJawTransformation); // need overall matrix
                        using (var ic1 = new ViewerObject.IlluminationAcquiration(ta))
                        using (var ic3 = new ViewerObject.IlluminationAcquiration(tp))
                        using (var ic2 = new ViewerObject.IlluminationAcquiration(oldOverpress))
                        {
                            Module1.anrt((DentalBase.IMesh*)ta.GetMesh(), 0);

                            List<string> warningMessage = new List<string>();
                            Vec3 overpressInsertionDirection = new Vec3(normalXinput, normalYinput, normalZinput);
                            // A null result removes any existing overpress part. A result without
                            // triangles is disposed and leaves the old part unchanged.
                            var overpress = CreateOverPress(tp, ta, overpressInsertionDirection, warningMessage);

                            if (overpress != null)
                            {
                                var result = overpress;

                                if (result.TriangleCount > 0)
                                {
                                    // if all is ok, then apply changes:

                                    if (this.warningMessages != null && warningMessage.Count > 0)
                                    {
                                        lock(this.warningMessages) {
                                         foreach(var s in warningMessage)
                                            {
                                                if (String.IsNullOrWhiteSpace(s)) continue;

                                                affectedByMoreWarnings = null;
                                                // A missing or null entry gets a fresh tooth list,
                                                // and the flag is reset so the new message is shown
                                                // later.
                                                if (!warningMessages.TryGetValue(s, out affectedByMoreWarnings) || affectedByMoreWarnings == null)
                                                {
                                                    affectedByMoreWarnings = new ToothList();
                                                    this.warningMessages[s] = affectedByMoreWarnings;
                                                    allWarningMessageShown = false;
                                                    }

                                                    // A tooth is listed at most once per message; adding
                                                    // one also re-arms the display.
                                                    if (!affectedByMoreWarnings.Contains(t))
                                                    {
                                                        affectedByMoreWarnings.Add(t);
                                                        allWarningMessageShown = false;
                                                    }

                                            }
                                        }

                                        
                                    }





                                    String backupName = null;

                                    // The existing part object is kept: its mesh and merge sources
                                    // are overwritten with the new result, and the new object is
                                    // disposed. Its file name is saved first so it can be restored
                                    // after the processor list is reset.
                                    if (oldOverpress != null)
                                    {
                                        backupName = oldOverpress.FileName;

                                        // replace result with old overpress part
                                        oldOverpress.CopyMeshFrom(result);
                                        oldOverpress.MergedPartSourceToothPartClear();
                                        oldOverpress.MergedPartSourceToothPartsAddList(result.MergedPartSourceToothParts);

                                        result.Dispose();
                                        result = oldOverpress; // maintain compatibility
                                    }
                                    else
                                    {
                                        // add new one
                                        t.AddPart(result);
                                    }



                                    // Records the axis actually used, which may be the telescope
                                    // axis rather than the stored one.
                                    result.AxisOcclusal = new Vec3(normalXinput, normalYinput, normalZinput);


                                    var idi = t[ToothPartType.InsertionDirection] as InsertionDirectionEditInterface;

                                    // The old and the current insertion direction are both set to
                                    // the used axis, so the next
                                    // GetOverpressAxisForNextCalculation returns it.
                                    if (idi != null)
                                    {
                                        Vec3 ax_to = new Vec3(normalXinput, normalYinput, normalZinput);
                                        idi.SetOldInsertionDirectionForTooth(t, ax_to);
                                        Vec3 ax_id = new Vec3(normalXinput, normalYinput, normalZinput);
                                        idi.SetCurrentInsertionDirectionForTooth(t, ax_id);
                                    }

                                    // Only this processor type stays recorded as used on the part.
                                    result.SetProcessorsUsed(GetType());  // set valid processor. do not copy other ones
                                    result.FileName = backupName; // maintain FileName

                                    // A newly added part has no backup name, so it always takes
                                    // the else branch. That branch drops MergePartsProcessor from
                                    // the used list and leaves FileName null.
                                    if (!String.IsNullOrEmpty(backupName) && backupName != "uninitialized_string")
                                    {

                                    }
                                    else
                                    {
                                        result.ClearProcessorsUsed(typeof(MergePartsProcessor));
                                        result.FileName = null; // need updating
                                    }
                                }
                                else
                                {
                                    result.Dispose();
                                }
                            }
                            else
                            {
                                t.RemovePartByType(ToothPartType.OverPressed);
                            }
                        }

                        // Called again on the input mesh after the illumination scopes end.
                        Module1.anrt((DentalBase.IMesh*)ta.GetMesh(), 0);

                        // Forces a redraw when a scene is available.
                        Scene scene;
                        scene = this.GetScene();
                        if (scene != null)
                            scene.EnforceDrawNow();
                    }
                    else
                    {
                        ProcessorException.AddError("NoAnatomicPart", t);
                    }
                }
                else
                {
                    ProcessorException.AddError("NoReducedPart", t);
                }
            }
        }

        /// <summary>
        /// While jaw movement is locked, every overpress part of each applicable tooth gets its
        /// merge data updated. Pending warnings are then shown without clearing or forcing them.
        /// </summary>
        public override void FinalizeAction()
        {

            using (new DentalData.JawMovementLock())
            {
                foreach (Tooth t in ApplicableTeeth)
                {
                    foreach (var op in t.GetAllPartsByType(ToothPartTypeCollection.OverPressed))
                    {
                        UpdateOverpressMergeData(t, op);
                    }
                }

                ShowPendingWarningMessages(false, false);


            }
        }

        /// <summary>
        /// When onlyIfUnderlyingPartsChanged is set, parts whose check returns false are removed
        /// from the caller's list itself. Parts that return true or null (unknown) are kept. The
        /// owning teeth are then deduplicated and filtered to those still holding an overpress
        /// part.
        /// </summary>
        public static void UpdateExistingOverpressParts(List<ToothPart> teeth, bool onlyIfUnderlyingPartsChanged)
        {
            if (teeth == null || teeth.Count == 0) return;

            if (onlyIfUnderlyingPartsChanged)
            {
                for (int i = 0; i < teeth.Count; i++)
                {
                    bool? update = DoesOverpressPartRequireUpdate(teeth[i]);
                    if (update == false)
                    {
                        // The index is decremented after RemoveAt so the element shifted into this
                        // slot is not skipped.
                        teeth.RemoveAt(i--);
                    }
                }
                if (teeth.Count == 0) return;
            }


            var tothsToRecalc = new List<Tooth>();

            foreach (var op in teeth)
            {
                foreach (var t in op.Teeth)
                {
                    if (!tothsToRecalc.Contains(t)) tothsToRecalc.Add(t);

                }

            }

            if (tothsToRecalc == null || tothsToRecalc.Count == 0) return;

            var tothsToRecalc2 = new List<Tooth>();

            foreach (var t in tothsToRecalc)
            {
                if (t[ToothPartType.OverPressed] != null)
                {
                    tothsToRecalc2.Add(t);
                }
            }

            if (tothsToRecalc2.Count == 0) return;


            // A fresh processor gets the teeth before PrepareAction, because PrepareAction runs
            // the update over them; FinalizeAction then completes the pass. Both are disposed
            // afterwards.
            using (var hh = new HourGlassHolder())
            using (var opp = new OverPressProcessor())
            {
                opp.Teeth = tothsToRecalc2; // set list
                opp.PrepareAction();
                opp.FinalizeAction();
            }


        }

        /// <summary>
        /// Collects each tooth's overpress part and delegates to the part-list overload.
        /// </summary>
        public static void UpdateExistingOverpressParts(List<Tooth> teeth, bool onlyIfUnderlyingPartsChanged)
        {
            if (teeth == null || teeth.Count == 0) return;

            var positivePrintsParts = new List<ToothPart>();
            foreach (var t in teeth)
            {
                var pos = t[ToothPartType.OverPressed];

                if (pos != null)
                {
                    positivePrintsParts.Add(pos);
                }
            }

            if (positivePrintsParts.Count == 0) return;

            UpdateExistingOverpressParts(positivePrintsParts, onlyIfUnderlyingPartsChanged);


        }


        /// <summary>
        /// True means stale and false means current. Null means there is no merge-source data to
        /// judge. Checks run in order: disposed part, disposed source, source count mismatch with
        /// disposed elements included, then a freeform-merged partner when no merged source was
        /// recorded, then hashes.
        /// </summary>
        public static bool? DoesOverpressPartRequireUpdate(ToothPart overpressPart)
        {
            if (overpressPart == null) return false;

            if (overpressPart.IsDisposedViewerObject) return true;

            if (overpressPart.MergedPartSourceToothParts == null || overpressPart.MergedPartSourceToothParts.Count == 0)
            {
                // no data
                return null;
            }

            { // check if something in the merged source parts is disposed
                bool containsReductionMeshes = false;

                int ii = 0;
                foreach (var p in overpressPart.MergedPartSourceToothParts)
                {
                    if (p.IsDisposedViewerObject)
                    {
                        return true; // nothing can be tested here
                    }
                    else
                    {
                        containsReductionMeshes = ToothPartTypeCollection.MergedParts.Contains(p.PartType) || containsReductionMeshes;
                    }
                    ii += 1;

                }

                // A count that differs from the count including disposed elements means sources
                // were removed from the list.
                if (ii != overpressPart.MergedPartSourceToothPartCountIncludingDisposedElements) return true;

                // If no recorded source is a merged part but the tooth now has one produced by
                // FreeformMergedProcessor, the part is treated as stale.
                if (containsReductionMeshes == false)
                {
                    var pp = overpressPart.Tooth;

                    if (pp != null)
                    {
                        // find qualified
                        var ffdAntagonists = pp.GetPartsOfTypes(ToothPartTypeCollection.MergedParts);
                        if (ffdAntagonists.Count > 0)
                        {
                            foreach (var ffdAP in ffdAntagonists)
                            {
                                if (ffdAP.GetProcessorsUsedCount(typeof(FreeformMergedProcessor)) > 0)
                                {
                                    return true; // merged form partner with new anatomics
                                }
                            }
                        }
                    }
                }


            }

            // comparing merged source part geometries and indices
            {

                // Each source's position selects its stored key. For example, source 0 is compared
                // with the value under the key ending in "_0". A missing key or any hash mismatch
                // means the part is stale.
                var ix = 0;
                // now test this.
                foreach (var x in overpressPart.MergedPartSourceToothParts)
                {
                    int actualIndex = ix;
                    ix += 1;

                    // compare the stored hash string of each source part with its current geometry hash

                    var keytest = overpressPart.GetMeshData_String("Overpress_MergedSourcePartMatrixGeometryHashString_" + actualIndex);

                    if (String.IsNullOrEmpty(keytest)) { return true; }

                    var hash = x.GetMeshGeometryHashWithMatrix();

                    if (keytest == hash.GenerateNormalizedStringForSimplifiedHashComparision()) { }
                    else return true;
                    // test next
                }


            }

            return false;
        }


        /// <summary>
        /// Returns early when there are no warnings, or when all were already shown and
        /// forceShowAgain is false. Each message is formatted with the affected tooth numbers,
        /// shown as a notification, and written to the session log.
        /// </summary>
        public void ShowPendingWarningMessages(bool clearAfterShow, bool forceShowAgain)
        {
            if(this.warningMessages == null || this.warningMessages.Count == 0) return;
            if (!forceShowAgain && this.allWarningMessageShown) 
                return;

            foreach (string s in warningMessages.Keys)
            {
                ToothList affectedByMoreWarnings = warningMessages[s];
                // Because of the early return above, this evaluates to true in every case that
                // reaches the loop.
                bool showNotification = forceShowAgain || !allWarningMessageShown;
                DentalGUIHelper.SolverenNotification.Show(
                    Config.Translation.StringFormat(s, affectedByMoreWarnings.ToothNumbersForDisplay(true)),
                    "DentalProcessors.OverPressProcessor.Title", System.Windows.MessageBoxImage.Warning, showNotification);

                // log warning message to log file of current session
                ErrorReporting.AddSessionEvent(s +"(" + affectedByMoreWarnings.ToothNumbersForFileNames(true) + ")");
            }

            this.allWarningMessageShown = true;
            // Without clearing, the same messages are shown again only when forced or when new
            // content resets the flag.
            if (clearAfterShow) this.warningMessages.Clear();


        }

    }
}
