/*
 * Implements a tooth processor that converts each applicable tooth to a hybrid reconstruction and
 * builds its ProvisionalCrownBottomOrCrownCap part from the crown top part. IsApplicableTooth and
 * GetApplicableTeeth choose the teeth and their priority. PrepareActionForTooth then retypes or
 * removes existing parts and records a per-tooth flag. UpdateActionForTooth rebuilds a bottom only
 * when it is missing, not marked up to date, or stored under an insertion direction that no longer
 * matches. FinalizeAction updates bottoms and reruns minimum-thickness checks on the affected
 * parts. The per-tooth flag dictionary is written under a lock, because MultithreadAction can be
 * on, and is read and written in bulk by UseToothLibrarySelected.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;

namespace DentalProcessors
{
    public partial class ProvisionalCrownBottomProcessor : IProcessor, IProcessorWithWatchDog
    {
        /// <summary>
        /// The try/finally disposes the half-built processor through the base class if any setup
        /// step throws, since constructed is set true only after the last assignment.
        /// </summary>
        public ProvisionalCrownBottomProcessor()
        {
            this.UseToothLibrarySelectedPerTooth = new Dictionary<Tooth, bool>();
            this.m_WatchDog = null;
            bool constructed = false;
            try
            {
                base.ControlTypeName = "DentalProcessorControls.ProvisionalCrownBottomProcessorControl";
                base.ModifiesOnlyOnePart = true;
                bool multithreadAction;
                // ProvisionalCrownNoThreadsForDebugging turns multithreaded actions off; otherwise
                // they are always on.
                if (ApplicationSettings.ProvisionalCrownNoThreadsForDebugging)
                {
                    multithreadAction = false;
                }
                else
                {
                    multithreadAction = true;
                }
                base.MultithreadAction = multithreadAction;
                base.JawMovementAllowed = false;
                // The GetForbiddenParts check passes the same literal 17.
                this.m_DongleModuleID = 17;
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

        public virtual AsyncOperationWatchDog WatchDog
        {
            get
            {
                return this.m_WatchDog;
            }
            set
            {
                this.m_WatchDog = value;
            }
        }

        /// <summary>
        /// Returns the base class's applicable teeth unchanged and only adjusts priority. If the
        /// number of teeth the base accepts differs from the number of hybrid teeth in tryTeeth,
        /// priority drops to 0. For example, 3 accepted teeth against 2 hybrid teeth gives 0, while
        /// 2 against 2 keeps the base priority.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            new List<Tooth>();
            List<Tooth> list = base.GetApplicableTeeth(tryTeeth, ref priority);
            List<Tooth> list2 = new List<Tooth>();
            List<Tooth>.Enumerator enumerator = tryTeeth.GetEnumerator();
            while (enumerator.MoveNext())
            {
                Tooth tooth = enumerator.Current;
                if (tooth.ReconstructionType == ReconstructionType.Hybrid)
                {
                    list2.Add(tooth);
                }
            }
            if (list.Count != list2.Count)
            {
                priority = 0;
            }
            IDisposable disposable = list2 as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
            GC.KeepAlive(this);
            return list;
        }

        /// <summary>
        /// All part types are forbidden unless DentalCAD is allowed and the Module1.suc state
        /// allows it. On the first call, suc goes from 0 to 1 and DongleActivatorCheckSyncT runs
        /// once. Success moves suc to 2, and later calls return MergedParts. Failure calls anit,
        /// leaves suc at 1, and returns All, so every later call also returns All without checking
        /// again.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (!DentalProcessorDLL.DentalCADAllowed)
            {
                ToothPartTypeCollection all = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return all;
            }
            if (Module1.suc == 0)
            {
                Module1.suc = 1;
                if (!Module1.DongleActivatorCheckSyncT(17, 0))
                {
                    Module1.anit();
                    ToothPartTypeCollection all2 = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return all2;
                }
                Module1.suc = 2;
            }
            else if (Module1.suc == 1)
            {
                ToothPartTypeCollection all3 = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return all3;
            }
            ToothPartTypeCollection mergedParts = ToothPartTypeCollection.MergedParts;
            GC.KeepAlive(this);
            return mergedParts;
        }

        /// <summary>
        /// Runs after all teeth are processed. Bottoms are refreshed through
        /// InsertionDirectionProcessor, which collects teeth into list, and markers are prepared.
        /// Then reduced and anatomic parts of teeth that have a bottom and a working model are
        /// flagged for a thickness update. Teeth that UpdateBottomsOfTeeth put into list are
        /// skipped.
        /// </summary>
        public override void FinalizeAction()
        {
            base.FinalizeAction();
            List<Tooth> list = new List<Tooth>();
            InsertionDirectionProcessor.UpdateBottomsOfTeeth(this, this.ApplicableTeeth, list);
            MinThicknessMarkerMaker.PrepareMarkerForTeethWithMultiThreading(this.ApplicableTeeth, null);
            List<ToothPart> list2 = new List<ToothPart>();
            List<Tooth>.Enumerator enumerator = this.ApplicableTeeth.GetEnumerator();
            if (enumerator.MoveNext())
            {
                do
                {
                    Tooth tooth = enumerator.Current;
                    // A tooth qualifies only if UpdateBottomsOfTeeth did not add it to list and it
                    // now has a bottom part.
                    if (!list.Contains(tooth) && tooth[ToothPartType.ProvisionalCrownBottomOrCrownCap] != null)
                    {
                        ToothPartTypeCollection toothPartTypeCollection = ToothPartTypeCollection.ReducedParts;
                        toothPartTypeCollection = toothPartTypeCollection.Join(ToothPartTypeCollection.AnatomicParts);
                        List<ToothPart>.Enumerator enumerator2 = tooth.GetAllPartsByType(toothPartTypeCollection).GetEnumerator();
                        if (enumerator2.MoveNext())
                        {
                            do
                            {
                                ToothPart toothPart = enumerator2.Current;
                                // list2 also acts as a seen-set, so a part reached through more
                                // than one tooth is reset and queued only once.
                                if (tooth[ToothPartType.Model_Working] != null && !list2.Contains(toothPart))
                                {
                                    // 3.4028234663852886E+38 is float.MaxValue. It marks the last
                                    // remaining thickness error as unknown or worst, both under a
                                    // tooth-numbered key and under the plain key.
                                    double? num = new double?(3.4028234663852886E+38);
                                    object obj = tooth.ToothNumber;
                                    string name = "MinThicknessLastAssureThicknessRemainingError_";
                                    toothPart.SetMeshData_Double(name + obj, num);
                                    double? num2 = new double?(3.4028234663852886E+38);
                                    toothPart.SetMeshData_Double("MinThicknessLastAssureThicknessRemainingError", num2);
                                    int? num4 = new int?(1);
                                    // This flag is set to 1 here and cleared later only if the
                                    // thickness pass below gets the error small enough.
                                    toothPart.SetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate", num4);
                                    if (ApplicationSettings.ProvisionalCrownTriggerFreeformAfterProvisionalCrownBottom)
                                    {
                                        // Resetting the FreeformProcessor use count to 0 is gated
                                        // by
                                        // ProvisionalCrownTriggerFreeformAfterProvisionalCrownBottom.
                                        toothPart.SetProcessorsUsedCount(typeof(FreeformProcessor), 0);
                                    }
                                    list2.Add(toothPart);
                                }
                            }
                            while (enumerator2.MoveNext());
                        }
                    }
                }
                while (enumerator.MoveNext());
            }
            if (list2.Count > 0)
            {
                // The remaining error of each queued part is checked after the multithreaded
                // assure-thickness pass. A part whose error is not NaN and is below 0.1 gets its
                // update flag cleared. For example, 0.05 clears it, while 0.1, 0.2 or NaN leave it
                // at 1.
                MinThicknessMarkerMaker.AssureThicknessForThesePartsUsingGetMarkerForEachToothWithMultiThreading(list2, null, true);
                List<ToothPart>.Enumerator enumerator3 = list2.GetEnumerator();
                if (enumerator3.MoveNext())
                {
                    do
                    {
                        ToothPart toothPart2 = enumerator3.Current;
                        double lastAssureThicknessRemainingError = MinThicknessMarkerMaker.GetLastAssureThicknessRemainingError(toothPart2);
                        if (!double.IsNaN(lastAssureThicknessRemainingError) && lastAssureThicknessRemainingError < 0.1)
                        {
                            int? num3 = new int?(0);
                            toothPart2.SetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate", num3);
                        }
                    }
                    while (enumerator3.MoveNext());
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Stores an undo backup first, then prepares the tooth's parts for UpdateActionForTooth.
        /// flag becomes true in three cases: a Dentin part earlier used by this processor is
        /// retyped to the crown top type, a Tooth part used by this processor is retyped to the
        /// bottom type with its mesh inverted, or an InplantText part exists.
        /// </summary>
        public override void PrepareActionForTooth(Tooth t)
        {
            base.UndoActionStoreBackup(t, false);
            bool flag = false;
            ToothPart toothPart = this.GetCrownTopPart(t);
            if (toothPart == null)
            {
                toothPart = t[ToothPartType.Dentin];
                if (toothPart != null && toothPart.GetProcessorsUsed(base.GetType()))
                {
                    toothPart.PartType = this.GetCrownTopPartType(t);
                    flag = true;
                }
            }
            // The Tooth part is retyped before RemovePartByType(ToothPartType.Tooth) runs below,
            // so a part reused as the bottom is not removed.
            ToothPart toothPart2 = t[ToothPartType.Tooth];
            if (toothPart2 != null && toothPart2.GetProcessorsUsed(base.GetType()))
            {
                flag = true;
                toothPart2.PartType = ToothPartType.ProvisionalCrownBottomOrCrownCap;
                toothPart2.InvertMeshOrientation();
            }
            ToothPart toothPart3 = t[ToothPartType.ProvisionalCrownBottomOrCrownCap];
            if (toothPart3 != null)
            {
                // Clearing the up-to-date marker to null forces UpdateActionForTooth to rebuild
                // this bottom, because that method treats null as 0.
                int? num = null;
                toothPart3.SetMeshData_Int("ProvisionalCrownBottomIsUpToDate", num);
            }
            if (t.GetPartByType(ToothPartType.InplantText) != null)
            {
                flag = true;
            }
            if (t.ReconstructionType != ReconstructionType.Hybrid)
            {
                t.ReconstructionType = ReconstructionType.Hybrid;
            }
            t.RemovePartByType(ToothPartType.Tooth);
            t.RemovePartByType(ToothPartType.Enamel);
            ToothPartTypeCollection toothPartTypeCollection = ToothPartTypeCollection.Adapted;
            ToothPartType crownTopPartType = this.GetCrownTopPartType(t);
            // Removes every Adapted part type except the crown top type, so the crown top survives
            // as the input for the rebuild.
            t.RemovePartByType(toothPartTypeCollection.Minus(crownTopPartType));
            Dictionary<Tooth, bool> useToothLibrarySelectedPerTooth = this.UseToothLibrarySelectedPerTooth;
            // Locks the dictionary because this can run for several teeth at once. Only the first
            // recorded value per tooth is kept, so a later prepare of the same tooth does not
            // overwrite it.
            lock (useToothLibrarySelectedPerTooth)
            {
                if (!this.UseToothLibrarySelectedPerTooth.ContainsKey(t))
                {
                    this.UseToothLibrarySelectedPerTooth[t] = flag;
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Until a bottom exists, a tooth qualifies in one of two ways. It has a Tooth part already
        /// used by this processor, or it has no Tooth part and is hybrid. It also needs either a
        /// crown top part or a Dentin part used by this processor. A tooth that already has a
        /// bottom skips these checks. The final answer comes from the base class.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t[ToothPartType.ProvisionalCrownBottomOrCrownCap] == null)
            {
                ToothPart toothPart = t[ToothPartType.Tooth];
                if (toothPart != null)
                {
                    if (!toothPart.GetProcessorsUsed(base.GetType()))
                    {
                        return new bool?(false);
                    }
                }
                else if (t.ReconstructionType != ReconstructionType.Hybrid)
                {
                    return new bool?(false);
                }
                if (this.GetCrownTopPart(t) == null)
                {
                    ToothPart toothPart2 = t[ToothPartType.Dentin];
                    if (toothPart2 == null || !toothPart2.GetProcessorsUsed(base.GetType()))
                    {
                        return new bool?(false);
                    }
                }
            }
            // High priority applies only to a tooth with neither a bottom nor a Tooth part,
            // meaning nothing has been built yet. Otherwise priority is 0.
            if (t[ToothPartType.ProvisionalCrownBottomOrCrownCap] == null && t[ToothPartType.Tooth] == null)
            {
                toothPriority = base.HighPriority;
            }
            else
            {
                toothPriority = 0;
            }
            return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
        }

        /// <summary>
        /// The tooth argument is ignored. The result is the first input part type,
        /// ProvisionalCrownTop, unless GetInputParts is overridden.
        /// </summary>
        public virtual ToothPartType GetCrownTopPartType(Tooth t)
        {
            ToothPartType result = this.GetInputParts()[0];
            GC.KeepAlive(this);
            return result;
        }

        public virtual ToothPart GetCrownTopPart(Tooth t)
        {
            ToothPart result = t[this.GetCrownTopPartType(t)];
            GC.KeepAlive(this);
            return result;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartType[] partTypes = new ToothPartType[]
            {
                ToothPartType.ProvisionalCrownTop,
                ToothPartType.Dentin
            };
            ToothPartTypeCollection result = new ToothPartTypeCollection(partTypes);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Reads true when every applicable tooth has a stored true value, and false when none has
        /// (teeth with no entry count as false). It reads null when the teeth are mixed. For
        /// example, {true, true} gives true, {true, missing} gives null, and an empty
        /// ApplicableTeeth gives false.
        /// </summary>
        public bool? UseToothLibrarySelected
        {
            get
            {
                bool flag = false;
                bool flag2 = false;
                List<Tooth>.Enumerator enumerator = this.ApplicableTeeth.GetEnumerator();
                if (enumerator.MoveNext())
                {
                    do
                    {
                        Tooth key = enumerator.Current;
                        bool flag3 = false;
                        if (this.UseToothLibrarySelectedPerTooth.TryGetValue(key, out flag3) && flag3)
                        {
                            flag = true;
                        }
                        else
                        {
                            flag2 = true;
                        }
                    }
                    while (enumerator.MoveNext());
                    if (flag && flag2)
                    {
                        GC.KeepAlive(this);
                        return null;
                    }
                }
                return new bool?(flag);
            }
            // A null value changes nothing. Any other value overwrites the entry for every
            // applicable tooth, including entries PrepareActionForTooth would otherwise have kept.
            set
            {
                bool? flag = value;
                if (flag != null)
                {
                    List<Tooth>.Enumerator enumerator = this.ApplicableTeeth.GetEnumerator();
                    if (enumerator.MoveNext())
                    {
                        do
                        {
                            Tooth key = enumerator.Current;
                            Dictionary<Tooth, bool> useToothLibrarySelectedPerTooth = this.UseToothLibrarySelectedPerTooth;
                            bool flag2 = value.Value;
                            useToothLibrarySelectedPerTooth[key] = flag2;
                        }
                        while (enumerator.MoveNext());
                    }
                }
                GC.KeepAlive(this);
            }
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection result = new ToothPartTypeCollection(new ToothPartType[]
            {
                ToothPartType.ProvisionalCrownBottomOrCrownCap,
                ToothPartType.ProvisionalCrownJawSegment
            });
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// The fixed list of core, model, dentin, tooth, enamel and InplantText types is joined
        /// with all reduced and anatomic parts, matching the parts that PrepareActionForTooth and
        /// FinalizeAction remove or mark.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            ToothPartType[] partTypes = new ToothPartType[]
            {
                ToothPartType.Core,
                ToothPartType.Model_Working,
                ToothPartType.Dentin,
                ToothPartType.Tooth,
                ToothPartType.Enamel,
                ToothPartType.InplantText
            };
            ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(partTypes);
            ToothPartTypeCollection toothPartTypeCollection2 = ToothPartTypeCollection.ReducedParts;
            toothPartTypeCollection2 = toothPartTypeCollection2.Join(ToothPartTypeCollection.AnatomicParts);
            ToothPartTypeCollection result = toothPartTypeCollection.Join(toothPartTypeCollection2);
            GC.KeepAlive(this);
            return result;
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return null;
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            ConstructionParam[] strings = new ConstructionParam[]
            {
                ConstructionParam.ProvisionalCrownPivotPointX,
                ConstructionParam.ProvisionalCrownPivotPointY,
                ConstructionParam.ProvisionalCrownPivotPointZ,
                ConstructionParam.ConstructionNodeID,
                ConstructionParam.InsertionPath,
                ConstructionParam.MinThickness,
                ConstructionParam.ExcessCementLinesThickness,
                ConstructionParam.GingivaMargin,
                ConstructionParam.VisualizationDistance
            };
            return new ConstructionParamCollection(strings);
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Rebuilds the bottom from the crown top unless the existing bottom has triangles, an
        /// up-to-date marker other than 0, and a stored insertion direction that still agrees with
        /// the current one. If the rebuild fails, the finally block removes any old bottom, so a
        /// stale bottom is never left behind.
        /// </summary>
        public override void UpdateActionForTooth(Tooth t)
        {
            ToothPart provisionalCrownBottomPart = t[ToothPartType.ProvisionalCrownBottomOrCrownCap];
            ToothPart toothPart = null;
            Vec3 currentInsertionDirection = this.GetCurrentInsertionDirection(t);
            if (provisionalCrownBottomPart != null)
            {
                if (provisionalCrownBottomPart.TriangleCount > 0)
                {
                    int? meshData_Int = provisionalCrownBottomPart.GetMeshData_Int("ProvisionalCrownBottomIsUpToDate");
                    if (meshData_Int.GetValueOrDefault(0) != 0)
                    {
                        // A missing stored direction becomes the zero vector. Its dot product with
                        // a valid current direction is 0, which forces a rebuild.
                        Vec3? meshData_Direction = provisionalCrownBottomPart.GetMeshData_Direction("ProvisionalCrownInsertionDirection", true);
                        Vec3 vec = Vec3.Zero;
                        Vec3 value = meshData_Direction ?? vec;
                        float num = (float)value.x;
                        float num2 = (float)value.y;
                        float num3 = (float)value.z;
                        bool isUpToDate = true;
                        // When the current direction is NaN, infinite or zero, there is nothing to
                        // compare against, and the existing bottom counts as up to date.
                        if (!currentInsertionDirection.isNaN_Or_Infinity && !currentInsertionDirection.isZeroVector)
                        {
                            Vec3 vec2 = currentInsertionDirection;
                            float num4 = (float)vec2.x;
                            float num5 = (float)vec2.y;
                            float num6 = (float)vec2.z;
                            // The dot product is computed in float and must be at least 0.9999.
                            // For unit vectors this allows an angle of about 0.81 degrees; a
                            // larger tilt triggers a rebuild.
                            if (!((float)((double)num * num4 + (double)num2 * num5 + (double)num3 * num6) >= 0.9999f))
                            {
                                isUpToDate = false;
                            }
                        }
                        if (isUpToDate)
                        {
                            GC.KeepAlive(this);
                            return;
                        }
                    }
                }
                // A bottom whose viewer object is already disposed is detached and dropped, so the
                // code below creates and adds a fresh part instead of copying mesh into it.
                if (provisionalCrownBottomPart.IsDisposedViewerObject)
                {
                    provisionalCrownBottomPart.IsAddedToViewer = false;
                    t.RemovePart(provisionalCrownBottomPart);
                    provisionalCrownBottomPart = null;
                }
            }
            bool flag = false;
            try
            {
                ToothPart crownTopPart = this.GetCrownTopPart(t);
                if (crownTopPart != null && crownTopPart.TriangleCount != 0)
                {
                    // Model_Working is removed before the new bottom is built.
                    t.RemovePartByType(ToothPartType.Model_Working);
                    // Weak illumination is held on the crown top for the duration of the build and
                    // is disposed after the result is handled.
                    IDisposable disposable = crownTopPart.AcquireIllumination(ViewerObject.IlluminationAcquirationType.Weak);
                    toothPart = null;
                    Exception ex = null;
                    try
                    {
                        toothPart = this.Create_Crown_Bottom(crownTopPart);
                    }
                    catch (Exception ex2)
                    {
                        ex = ex2;
                        toothPart = null;
                        // Exceptions from Create_Crown_Bottom are reported without rethrowing.
                        // toothPart stays null, which adds a ProvisionalCrownBottomError entry
                        // below and removes the old bottom in the finally block.
                        ErrorReporting.HandleException(new Exception("ProvisionalCrownBottomError", ex), false);
                    }
                    if (toothPart != null)
                    {
                        int? num7 = new int?(1);
                        toothPart.SetMeshData_Int("ProvisionalCrownBottomIsUpToDate", num7);
                        // If no usable insertion direction was found, the new part's occlusal axis
                        // becomes the stored direction and the tooth's AxisInsertion.
                        if (currentInsertionDirection.isNaN_Or_Infinity)
                        {
                            currentInsertionDirection = toothPart.AxisOcclusal;
                        }
                        toothPart.SetMeshData_Direction("ProvisionalCrownInsertionDirection", currentInsertionDirection, true, true);
                        t.AxisInsertion = currentInsertionDirection;
                        // When an old bottom object exists, it keeps its place in the tooth and
                        // viewer. Matrix, axis and mesh are copied into it, and the freshly built
                        // part is disposed. Only when no old bottom exists is the new part added
                        // to the tooth and the viewer.
                        if (provisionalCrownBottomPart != null)
                        {
                            Matrix4 matrixToWorld = toothPart.MatrixToWorld;
                            provisionalCrownBottomPart.MatrixToWorld = matrixToWorld;
                            Vec3 axisOcclusal = toothPart.AxisOcclusal;
                            provisionalCrownBottomPart.AxisOcclusal = axisOcclusal;
                            provisionalCrownBottomPart.SetMeshContentFrom(toothPart);
                            ToothPart toothPart2 = toothPart;
                            toothPart2.Dispose();
                        }
                        else
                        {
                            t.AddPart(toothPart);
                            crownTopPart.Viewer.AddObject(toothPart);
                        }
                        flag = true;
                    }
                    else
                    {
                        this.ProcessorException.AddError("DentalProcessors.ProvisionalCrownBottomProcessor.ProvisionalCrownBottomError", t);
                    }
                    IDisposable disposable2 = disposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                    crownTopPart.Viewer.EnforceDrawNow();
                }
                else
                {
                    // No crown top, or a crown top with zero triangles, records a
                    // ProvisionalCrownTopError. The finally block then removes any old bottom.
                    this.ProcessorException.AddError("DentalProcessors.ProvisionalCrownBottomProcessor.ProvisionalCrownTopError", t);
                }
            }
            finally
            {
                if (!flag)
                {
                    if (provisionalCrownBottomPart != null)
                    {
                        provisionalCrownBottomPart.IsAddedToViewer = false;
                        t.RemovePart(provisionalCrownBottomPart);
                    }
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Picks the first usable source in order. The first is the jaw segment's edit interface.
        /// The second is the tooth's AxisInsertion when defined. The third is the occlusal axis of
        /// the bottom part, or of the crown top if there is no bottom, when that axis is finite and
        /// non-zero. Otherwise it falls back to AxisInsertion even if undefined. A null tooth
        /// yields the zero vector, which UpdateActionForTooth treats as having no direction to
        /// compare.
        /// </summary>
        public virtual Vec3 GetCurrentInsertionDirection(Tooth CurrentTooth)
        {
            if (CurrentTooth != null)
            {
                InsertionDirectionEditInterface insertionDirectionEditInterface = CurrentTooth[ToothPartType.ProvisionalCrownJawSegment] as InsertionDirectionEditInterface;
                if (insertionDirectionEditInterface != null)
                {
                    Vec3 currentInsertionDirectionForTooth = insertionDirectionEditInterface.GetCurrentInsertionDirectionForTooth(CurrentTooth);
                    GC.KeepAlive(this);
                    return currentInsertionDirectionForTooth;
                }
                if (CurrentTooth.AxisInsertionDefined)
                {
                    Vec3 axisInsertion = CurrentTooth.AxisInsertion;
                    GC.KeepAlive(this);
                    return axisInsertion;
                }
                ToothPart crownTopPart = CurrentTooth[ToothPartType.ProvisionalCrownBottomOrCrownCap];
                if (crownTopPart == null)
                {
                    crownTopPart = this.GetCrownTopPart(CurrentTooth);
                }
                if (crownTopPart != null)
                {
                    Vec3 axisOcclusal = crownTopPart.AxisOcclusal;
                    if (!axisOcclusal.isNaN_Or_Infinity)
                    {
                        axisOcclusal = crownTopPart.AxisOcclusal;
                        if (!axisOcclusal.isZeroVector)
                        {
                            Vec3 axisOcclusal2 = crownTopPart.AxisOcclusal;
                            GC.KeepAlive(this);
                            return axisOcclusal2;
                        }
                    }
                }
                Vec3 axisInsertion2 = CurrentTooth.AxisInsertion;
                GC.KeepAlive(this);
                return axisInsertion2;
            }
            Vec3 result = new Vec3(0.0, 0.0, 0.0);
            GC.KeepAlive(this);
            return result;
        }

        public virtual bool? KeepRestorativeToothModelUntouched(Tooth t)
        {
            return null;
        }

        /// <summary>
        /// Keyed by tooth. Entries are added in PrepareActionForTooth under a lock and read or
        /// overwritten by UseToothLibrarySelected.
        /// </summary>
        private readonly Dictionary<Tooth, bool> UseToothLibrarySelectedPerTooth;

        private AsyncOperationWatchDog m_WatchDog;
    }
}
