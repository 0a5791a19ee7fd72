/*
 * Builds a provisional crown bottom mesh for each applicable tooth from its crown top part, which
 * is either a library crown top or a diagnostic waxup retyped into one, and keeps that mesh in
 * step with the tooth's insertion direction. IsApplicableTooth and GetApplicableTeeth pick the
 * teeth and set priorities. PrepareActionForTooth then retypes or removes parts and records a
 * per-tooth tooth-library flag in a shared dictionary. UpdateActionForTooth creates or refreshes
 * the ProvisionalCrownBottom part and skips the work when the cached insertion direction still
 * matches. FinalizeAction recomputes bottoms and runs minimum-thickness assurance on the reduced
 * and anatomic parts.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalProcessors.DentalProcessorDLL;
using DentalHelperLib;

namespace DentalProcessors
{
    public partial class ProvisionalCrownBottomProcessor : IProcessor, IProcessorWithWatchDog
    {
        /// <summary>
        /// Starts with an empty per-tooth flag map and no watchdog, marks the processor as
        /// modifying one part, and forbids jaw movement.
        /// </summary>
        public ProvisionalCrownBottomProcessor()
        {
            this.UseToothLibrarySelectedPerTooth = new Dictionary<Tooth, bool>();
            m_WatchDog = null;
            this.ControlTypeName = "DentalProcessorControls.ProvisionalCrownBottomProcessorControl";
            this.ModifiesOnlyOnePart = true;
            // Actions run multithreaded unless the ProvisionalCrownNoThreadsForDebugging setting
            // is true, which is why the per-tooth dictionary is written under a lock.
            this.MultithreadAction = !DentalData.Config.ApplicationSettings.ProvisionalCrownNoThreadsForDebugging;
            this.JawMovementAllowed = false;
            this.m_DongleModuleID = 17;
        }

        /// <summary>
        /// Returns the base selection unchanged and only adjusts the priority. The priority drops
        /// to 0 when the base result and the Hybrid candidates differ in count. For example, with 3
        /// candidates of which 2 are Hybrid, a base result of 3 teeth gives priority 0, while a
        /// base result of 2 keeps it.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> allTeethCorrectType = new List<Tooth>();
            List<Tooth> retList = base.GetApplicableTeeth(tryTeeth, ref priority);
            allTeethCorrectType = new List<Tooth>();
            foreach (Tooth t in tryTeeth)
            {
                if (t.ReconstructionType == ReconstructionType.Hybrid)
                    allTeethCorrectType.Add(t);
            }
            if (retList.Count != allTeethCorrectType.Count)
                priority = 0;
            (allTeethCorrectType as IDisposable)?.Dispose();
            GC.KeepAlive(this);
            return retList;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Without DentalCAD permission, every part type is forbidden, which blocks this
            // processor.
            if (!DentalCADAllowed)
            {
                ToothPartTypeCollection RetParts = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return RetParts;
            }
            // State 0 means the dongle has not been checked yet. The state is set to 1 before the
            // check and to 2 only after it succeeds. A failed check therefore leaves the state at
            // 1, and every later call forbids all parts without checking again.
            if (Module1.DongleCheckState == 0)
            {
                Module1.DongleCheckState = 1;
                if (!Module1.DongleActivatorCheckSyncT(17, 0))
                {
                    Module1.D_Const_Tail();
                    ToothPartTypeCollection RetParts = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return RetParts;
                }
                Module1.DongleCheckState = 2;
            }
            else if (Module1.DongleCheckState == 1)
            {
                ToothPartTypeCollection RetParts = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return RetParts;
            }
            // Once the check has passed (state 2), only merged parts are forbidden.
            ToothPartTypeCollection ReturnParts = ToothPartTypeCollection.MergedParts;
            GC.KeepAlive(this);
            return ReturnParts;
        }

        /// <summary>
        /// Runs after all teeth are processed. It refreshes the bottoms, prepares minimum-thickness
        /// markers, resets thickness bookkeeping on the affected reduced and anatomic parts, and
        /// then reruns thickness assurance on those parts.
        /// </summary>
        public override void FinalizeAction()
        {
            base.FinalizeAction();

            List<Tooth> absentBottoms = new List<Tooth>();
            InsertionDirectionProcessor.UpdateBottomsOfTeeth(this, this.ApplicableTeeth, absentBottoms);

            MinThicknessMarkerMaker.PrepareMarkerForTeethWithMultiThreading(this.ApplicableTeeth, null, null);

            List<ToothPart> toothPartsProcessed = new List<ToothPart>();
            foreach (Tooth CurrentTooth in this.ApplicableTeeth)
            {
                // Teeth that UpdateBottomsOfTeeth reports in absentBottoms are skipped, as are
                // teeth without a diagnostic waxup.
                if (absentBottoms.Contains(CurrentTooth))
                    continue;
                
                if (CurrentTooth[ToothPartType.DiagnosticWaxup] == null)
                    continue;

                // A part can be returned for more than one tooth. toothPartsProcessed makes sure
                // it is reset only once, so its per-tooth error key carries the number of the
                // first tooth seen.
                foreach (ToothPart CurrentPart in CurrentTooth.GetAllPartsByType(ToothPartTypeCollection.ReducedParts.Join(ToothPartTypeCollection.AnatomicParts)))
                {
                    if (CurrentTooth[ToothPartType.CrownIdentation] != null)
                    {
                        if (!toothPartsProcessed.Contains(CurrentPart))
                        {
                            // The remaining error is reset to the float maximum under both the
                            // per-tooth key and the general key, so the part counts as failing
                            // until assurance measures it again.
                            CurrentPart.SetMeshData_Double("MinThicknessLastAssureThicknessRemainingError_" + CurrentTooth.ToothNumber, (double)Single.MaxValue);
                            CurrentPart.SetMeshData_Double("MinThicknessLastAssureThicknessRemainingError", (double)Single.MaxValue);
                            // This flag stays at 1 unless the assurance pass below brings the
                            // part's remaining error under 0.1.
                            CurrentPart.SetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate", 1);
                            if (Config.ApplicationSettings.ProvisionalCrownTriggerFreeformAfterProvisionalCrownBottom)
                                CurrentPart.SetProcessorsUsedCount(typeof(FreeformProcessor), 0);
                            toothPartsProcessed.Add(CurrentPart);
                        }
                    }
                }
            }
            if (toothPartsProcessed.Count > 0)
            {
                MinThicknessMarkerMaker.AssureThicknessForThesePartsUsingGetMarkerForEachToothWithMultiThreading(toothPartsProcessed, null, true);

                foreach (ToothPart CurrentPart in toothPartsProcessed)
                {
                    double lastRemainingError = MinThicknessMarkerMaker.GetLastAssureThicknessRemainingError(CurrentPart);
                    // A NaN error keeps the flag set. For example, an error of 0.05 clears the
                    // flag, while 0.1 or 0.3 leaves it at 1.
                    if ((!Double.IsNaN(lastRemainingError)) && (lastRemainingError < 0.1))
                        CurrentPart.SetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate", 0);
                }
            }
            GC.KeepAlive(this);
        }


        /// <summary>
        /// Prepares a tooth and stores an undo backup first. If the tooth has no crown top, a
        /// diagnostic waxup already used by this processor is retyped into the crown top type. A
        /// CrownBottom used by this processor becomes the ProvisionalCrownBottom with its
        /// orientation inverted. Either case, or the presence of Holes5mm, sets the tooth-library
        /// flag for the tooth.
        /// </summary>
        public override void PrepareActionForTooth(Tooth t)
        {
            UndoActionStoreBackup(t, false);
            bool useToothLibrary = false;
            // if there is no crown top we need to copy the DiagnosticWaxup there first
            if (GetCrownTopPart(t) == null)
            {
                ToothPart DiagnosticWaxup = t[ToothPartType.DiagnosticWaxup];
                if ((DiagnosticWaxup != null) && (DiagnosticWaxup.GetProcessorsUsed(GetType())))
                {
                    DiagnosticWaxup.PartType = this.GetCrownTopPartType(t);
                    useToothLibrary = true;
                }
            }

            if (t[ToothPartType.CrownBottom] != null)
            {
                ToothPart toothLib = t[ToothPartType.CrownBottom];
                if ((toothLib != null) && (toothLib.GetProcessorsUsed(this.GetType())))
                {
                    useToothLibrary = true;
                    toothLib.PartType = ToothPartType.ProvisionalCrownBottom;
                    //invert normals
                    toothLib.InvertMeshOrientation();
                }
            }

            ToothPart ProvisionalBottom = t[ToothPartType.ProvisionalCrownBottom];
            if (ProvisionalBottom != null)
                ProvisionalBottom.SetMeshData_Int("ProvisionalCrownBottomIsUpToDate", null);
            if ((useToothLibrary) || (t.GetPartByType(ToothPartType.Holes5mm) != null))
            {
                useToothLibrary = true;
            }
            // The tooth is always switched to Hybrid, so the Hybrid count in GetApplicableTeeth
            // matches on later passes.
            if (t.ReconstructionType != ReconstructionType.Hybrid)
            {
                t.ReconstructionType = ReconstructionType.Hybrid;
            }

            // This removal runs after the retype above, so a reused library bottom survives as the
            // ProvisionalCrownBottom, while an unused CrownBottom is dropped.
            t.RemovePartByType(ToothPartType.CrownBottom);
            t.RemovePartByType(ToothPartType.Facebow);
            // Every adapted part except the crown top type is removed, which keeps the crown top
            // retyped above.
            t.RemovePartByType(ToothPartTypeCollection.Adapted.Minus(GetCrownTopPartType(t)));
            
            // Only the first preparation of a tooth records its flag. A value already stored, for
            // example by the UseToothLibrarySelected setter, is kept.
            lock (UseToothLibrarySelectedPerTooth)
            {
                if (!UseToothLibrarySelectedPerTooth.ContainsKey(t))
                    UseToothLibrarySelectedPerTooth[t] = useToothLibrary;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Checks only apply when the tooth has no ProvisionalCrownBottom. Such a tooth needs
        /// either no CrownBottom and Hybrid type, or a CrownBottom already used by this processor.
        /// It also needs a crown top, or a diagnostic waxup used by this processor. The base class
        /// makes the final decision.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t[ToothPartType.ProvisionalCrownBottom] == null)
            {
                ToothPart CrownTop = t[ToothPartType.CrownBottom];
                if (CrownTop == null)
                {
                    if (t.ReconstructionType != ReconstructionType.Hybrid)
                    {
                        bool? retValNoCrownTop = false;
                        GC.KeepAlive(this);
                        return retValNoCrownTop;
                    }
                }
                else if (!(CrownTop.GetProcessorsUsed(this.GetType())))
                {
                    bool? retValNoCrownTop = false;
                    GC.KeepAlive(this);
                    return retValNoCrownTop;
                }

                if (GetCrownTopPart(t) == null)
                {
                    ToothPart diagnosticWaxup = t[ToothPartType.DiagnosticWaxup];
                    if ((diagnosticWaxup == null) || !(diagnosticWaxup.GetProcessorsUsed(this.GetType())))
                    {
                        bool? retVal = false;
                        GC.KeepAlive(this);
                        return retVal;
                    }
                }
            }
            
            // Teeth with neither a provisional bottom nor a regular bottom get HighPriority, and
            // every other tooth gets 0.
            if ((t[ToothPartType.ProvisionalCrownBottom] == null) && (t[ToothPartType.CrownBottom] == null))
                toothPriority = HighPriority;
            else
                toothPriority = 0;

            
            return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
        }
        /// <summary>
        /// The getter returns true when every applicable tooth is flagged and null when flagged and
        /// unflagged teeth are mixed. It returns false when no tooth is flagged or there are no
        /// applicable teeth. Teeth without an entry count as unflagged.
        /// </summary>
        public bool? UseToothLibrarySelected
        {
            get
            {
                bool retValue = false;
                bool retValueOpposite = false;
                foreach (Tooth CurrentTooth in this.ApplicableTeeth)
                {
                    bool useToothLibrarySelectedForThisTooth = false;
                    if ((UseToothLibrarySelectedPerTooth.TryGetValue(CurrentTooth, out useToothLibrarySelectedForThisTooth)) && (useToothLibrarySelectedForThisTooth))
                        retValue = true;
                    else
                        retValueOpposite = true;
                }
                if ((retValue) && (retValueOpposite))
                {
                    GC.KeepAlive(this);
                    return null;                 // mixed
                }
                return retValue;
            }
            set
            {
                // A null value, meaning mixed, is ignored. Any other value overwrites the flag of
                // every applicable tooth.
                if (!value.HasValue)
                {
                    GC.KeepAlive(this);
                    return;
                }
                foreach (Tooth CurrentTooth in this.ApplicableTeeth)
                    this.UseToothLibrarySelectedPerTooth[CurrentTooth] = value.Value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Returns the first input part type, which is LibraryCrownTop unless GetInputParts is
        /// overridden. The tooth argument is not used here.
        /// </summary>
        public virtual ToothPartType GetCrownTopPartType(Tooth t)
        {
            ToothPartType retVal = this.GetInputParts()[0];
            GC.KeepAlive(this);
            return retVal;
        }

        public virtual ToothPart GetCrownTopPart(Tooth t)
        {
            ToothPart retVal = t[this.GetCrownTopPartType(t)];
            GC.KeepAlive(this);
            return retVal;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection retList = new ToothPartTypeCollection(ToothPartType.LibraryCrownTop, ToothPartType.DiagnosticWaxup);
            GC.KeepAlive(this);
            return retList;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection retList = new ToothPartTypeCollection(ToothPartType.ProvisionalCrownBottom  /*crown bottom*/, ToothPartType.MergedDataVestibular);
            GC.KeepAlive(this);
            return retList;
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // Lists the parts this class removes, retypes, reads or annotates outside its main
            // output, including the reduced and anatomic parts that FinalizeAction marks.
            ToothPartTypeCollection retVal = new ToothPartTypeCollection(ToothPartType.ImplantBarGeometric,  ToothPartType.CrownIdentation, ToothPartType.DiagnosticWaxup, ToothPartType.CrownBottom, ToothPartType.Facebow, ToothPartType.Holes5mm).Join(ToothPartTypeCollection.ReducedParts.Join(ToothPartTypeCollection.AnatomicParts));
            GC.KeepAlive(this);
            return retVal;
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return null;
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(
                ConstructionParam.MinDistanceToOpposing,
                ConstructionParam.DesiredDistanceToOpposing,
                ConstructionParam.IgnoreOpposingForDistance,
                ConstructionParam.IntPrepThicknessMolars, ConstructionParam.IntPrepThicknessPremolars,
                ConstructionParam.IntPrepThicknessCanines,
                ConstructionParam.IntPrepAngleMolars, ConstructionParam.IntPrepAnglePremolars,
                ConstructionParam.IntPrepAngleCanines);
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection();
        }

        /// <summary>
        /// Builds or refreshes the provisional bottom from the crown top. An existing bottom that
        /// has triangles and a nonzero up-to-date marker is reused unless the insertion direction
        /// has turned.
        /// </summary>
        public override void UpdateActionForTooth(Tooth t)
        {
            ToothPart ProvisionalBottom = t[ToothPartType.ProvisionalCrownBottom];
            Vec3 currentAxis = this.GetCurrentInsertionDirection(t);
            if (ProvisionalBottom != null)
            {
                if ((ProvisionalBottom.TriangleCount > 0) && (ProvisionalBottom.GetMeshData_Int("ProvisionalCrownBottomIsUpToDate").GetValueOrDefault(0) != 0))
                {
                    Vec3 cachedAxis = ProvisionalBottom.GetMeshData_Direction("ProvisionalCrownInsertionDirection", true) ?? Vec3.Zero;
                    // The test compares the dot product of the cached and current axes with
                    // 0.9999, which is cos of about 0.81 degrees. A missing cached axis becomes
                    // zero, gives a dot product of 0, and forces a rebuild. An invalid or zero
                    // current axis never forces one.
                    if ((currentAxis.isNaN_Or_Infinity) || (currentAxis.isZeroVector) || ((float)(cachedAxis.x * currentAxis.x + cachedAxis.y * currentAxis.y + cachedAxis.z * currentAxis.z) >= 0.9999f))
                    {
                        // no need to update - previous insertion direction still good
                        GC.KeepAlive(this);
                        return;
                    }
                }
                // A bottom whose viewer object is disposed cannot take the new mesh, so it is
                // detached and a new part is added instead.
                if (ProvisionalBottom.IsDisposedViewerObject)
                {
                    ProvisionalBottom.IsAddedToViewer = false;
                    t.RemovePart(ProvisionalBottom);
                    ProvisionalBottom = null;
                }
            }

            bool providesActionToothPart = false;
            try
            {
                ToothPart CrownTopPart = GetCrownTopPart(t);
                if ((CrownTopPart != null) && (CrownTopPart.TriangleCount != 0))
                {
                    t.RemovePartByType(ToothPartType.CrownIdentation);

                    //we want to update the illumination on the entire viewer object - as we don't know which
                    //parts will participate in the result
                    using (IDisposable disposeMe = CrownTopPart.AcquireIllumination(IlluminationAcquirationType.AcquireAllVisible))
                    {
                        ToothPart CrownBottom = null;
                        try
                        {
                            // Exceptions from mesh creation are reported and treated as a null
                            // result, so the tooth gets an error entry and the other teeth carry
                            // on.
                            CrownBottom = this.Create_Crown_Bottom(CrownTopPart);
                        }
                        catch (Exception exc)
                        {
                            CrownBottom = null;
                            ErrorReporting.HandleException(new Exception("ProvisionalCrownBottomError", exc), false);
                        }

                        if (CrownBottom != null)
                        {
                            CrownBottom.SetMeshData_Int("ProvisionalCrownBottomIsUpToDate", 1);
                            // A NaN or infinite direction falls back to the new bottom's occlusal
                            // axis, which is stored in the cache and on the tooth. A zero
                            // direction is kept as it is.
                            if (currentAxis.isNaN_Or_Infinity)
                                currentAxis = CrownBottom.AxisOcclusal;
                            CrownBottom.SetMeshData_Direction("ProvisionalCrownInsertionDirection", currentAxis, true, true);
                            t.AxisInsertion = currentAxis;

                            // The existing part takes the new transform, axis and mesh, so the
                            // same object stays on the tooth and in the viewer. The temporary
                            // result is then disposed.
                            if (ProvisionalBottom != null)
                            {
                                ProvisionalBottom.MatrixToWorld = CrownBottom.MatrixToWorld;
                                ProvisionalBottom.AxisOcclusal = CrownBottom.AxisOcclusal;
                                ProvisionalBottom.CopyMeshFrom(CrownBottom);
                                CrownBottom.Dispose();
                            }
                            else
                            {
                                t.AddPart(CrownBottom);
                                CrownTopPart.Viewer.AddObject(CrownBottom);
                            }

                            providesActionToothPart = true;
                        }
                        else
                        {
                            ProcessorException.AddError("DentalProcessors.ProvisionalCrownBottomProcessor.ProvisionalCrownBottomError", t);
                        }
                        GC.KeepAlive(disposeMe);
                    }
                    CrownTopPart.Viewer.EnforceDrawNow();
                }
                else
                {
                    this.ProcessorException.AddError("DentalProcessors.ProvisionalCrownBottomProcessor.ProvisionalCrownTopError", t);
                }
            }
            finally
            {
                // On every failure path (no crown top, a null result, or an exception), the old
                // bottom is removed so no outdated mesh stays on the tooth.
                if ((!providesActionToothPart) && (ProvisionalBottom != null))
                {
                    ProvisionalBottom.IsAddedToViewer = false;
                    t.RemovePart(ProvisionalBottom);
                }
            }
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Looks for the direction in this order: the MergedDataVestibular edit interface, then the
        /// tooth's defined AxisInsertion, then a valid nonzero occlusal axis of the provisional
        /// bottom or crown top. It falls back to AxisInsertion even when that is undefined, and
        /// returns a zero vector for a null tooth.
        /// </summary>
        public virtual Vec3 GetCurrentInsertionDirection(Tooth CurrentTooth)
        {
            if (CurrentTooth != null)
            {
                if (CurrentTooth[ToothPartType.MergedDataVestibular] is InsertionDirectionEditInterface controlEditPart)
                {
                    Vec3 RetVal = controlEditPart.GetCurrentInsertionDirectionForTooth(CurrentTooth);
                    GC.KeepAlive(this);
                    return RetVal;
                }
                else if (CurrentTooth.AxisInsertionDefined)
                {
                    Vec3 RetVal = CurrentTooth.AxisInsertion;
                    GC.KeepAlive(this);
                    return RetVal;
                }
                else
                {
                    ToothPart CrownTop = CurrentTooth[ToothPartType.ProvisionalCrownBottom];
                    if (CrownTop == null)
                        CrownTop = GetCrownTopPart(CurrentTooth);
                    if(CrownTop != null)
                    {
                        if ((!CrownTop.AxisOcclusal.isNaN_Or_Infinity) && (!CrownTop.AxisOcclusal.isZeroVector))
                        {
                            Vec3 RetVal = CrownTop.AxisOcclusal;
                            GC.KeepAlive(this);
                            return RetVal;
                        }
                    }
                    
                    Vec3 RetVal1 = CurrentTooth.AxisInsertion;
                    GC.KeepAlive(this);
                    return RetVal1;
                }
            }

            Vec3 RetVal2 = new Vec3(0, 0, 0);
            GC.KeepAlive(this);
            return RetVal2;
        }

        public virtual bool? KeepRestorativeToothModelUntouched(Tooth t)
        {
            return null;
        }

        public virtual AsyncOperationWatchDog WatchDog 
        {
            get { return m_WatchDog; }
            set { m_WatchDog = value; }
        }
        /// <summary>
        /// Holds the tooth-library flag per tooth. PrepareActionForTooth writes it under a lock,
        /// and UseToothLibrarySelected reads and writes it without one.
        /// </summary>
        readonly Dictionary<Tooth, bool> UseToothLibrarySelectedPerTooth;
        AsyncOperationWatchDog m_WatchDog;
    }
}
