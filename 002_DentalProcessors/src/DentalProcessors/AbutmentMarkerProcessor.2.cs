/*
 * Runs the abutment-marker matching step for one tooth. The constructor sets the control, the
 * single-part and jaw-movement flags and the dongle module; IsApplicableTooth filters teeth by
 * implant type, existing parts and settings; GetInputParts, GetModifiedParts and GetForbiddenParts
 * describe what the step reads, writes and refuses. PrepareAction undoes an earlier marker
 * extraction before base preparation. FinalizeAction rebuilds or removes the AdaptationCorpus
 * shared by the scan-abutment teeth of one jaw, resets an angulated screw channel and flags the
 * AbutmentBottom for a design update. CurrentTooth is the state both actions share, and disposal
 * clears it.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalNesting;
using DentalServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalProcessors
{
    public partial class AbutmentMarkerProcessor : IProcessor
    {
        public String MatchExactGeometryHintString = null;

        public Predicate<IImplantLibraryEntry> AdditionalImplantLibraryEntryFilter = null;

        /// <summary>
        /// The tooth both actions work on. FinalizeAction checks it for null and skips all tooth
        /// work when it is unset; Dispose sets it back to null.
        /// </summary>
        private DentalData.Tooth _CurrentTooth = null;

        /// <summary>
        /// These protected flags keep their defaults (false, 0) in this class, so the matching
        /// options below stay off unless a derived class assigns them.
        /// </summary>
        protected bool _invertGeometryDiscardFactor = false;

        /// <summary>
        /// Zero turns refinement off; RefineGeometryBeforeMatching treats any value above float
        /// epsilon as on.
        /// </summary>
        protected float _refineMaxEdgeLength = 0f;

        protected bool _canChangeClickpoint = false;

        protected bool _targetIsCADData = false;

        protected bool _matchExactGeometry = false;

        public AbutmentMarkerProcessor()
            : base()
        {
            // The UI control is named by its type name as a string, not by a type reference.
            base.ControlTypeName = "DentalProcessorControls.AbutmentMarkerProcessorControl";

            base.ModifiesOnlyOnePart = true;

            base.JawMovementAllowed = false;

            // This is the same module number, 2, that GetForbiddenParts passes to the dongle
            // check.
            m_DongleModuleID = 2;

            // The processor is offered only for a high-priority tooth or a single applicable
            // tooth; IsApplicableTooth decides which teeth get HighPriority.
            this.ShowOnlyIfHighPriorityOrExactlyOneToothIsApplicable = true;

            // Keeps the instance reachable up to this point; the same call ends most methods
            // below.
            GC.KeepAlive(this);
        }



        public static void UpdateScanAbutmentScanUsedMarkers(List<Tooth> onlyUpdateTheseTeeth)
        {

            // Shorter overload: uses AdaptationSupport as the support type and passes false for
            // both trailing flags.
            UpdateScanAbutmentScanUsedMarkers(onlyUpdateTheseTeeth, ToothPartType.AdaptationSupport, false, false);


        }


        public static void UpdateScanAbutmentScanUsedMarkers(List<Tooth> onlyUpdateTheseTeeth, ToothPartType supportType, bool replaceScanAbutment)
        {

            // Passes false for the last flag and keeps the caller's support type and replacement
            // choice.
            UpdateScanAbutmentScanUsedMarkers(onlyUpdateTheseTeeth, supportType, replaceScanAbutment, false);







        }

        private void DisposeManagedResources()
        {
            // Managed clean-up only delegates to the unmanaged path, so both dispose branches end
            // by dropping the tooth reference.
            DisposeUnmanagedResources();
        }

        private void DisposeUnmanagedResources()
        {
            _CurrentTooth = null;
        }

        /// <summary>
        /// The disposeManagedRes flag indicates whether the managed resources should be
        /// disposed; otherwise, only the unmanaged resources are disposed.
        /// </summary>
        /// <param name="disposeManagedRes"></param>
        protected override void Dispose(bool disposeManagedRes)
        {

            // Both branches call the base Dispose in a finally block, so an exception in the local
            // clean-up still reaches the base. The return keeps the unmanaged branch from running
            // after the managed one.
            if (disposeManagedRes)
            {
                try
                {
                    DisposeManagedResources();
                }
                finally
                {
                    base.Dispose(true);
                }
                return;
            }

            try
            {
                DisposeUnmanagedResources();
            }
            finally
            {
                base.Dispose(false);
            }
        }

        public Tooth CurrentTooth
        {
            get
            {
                return _CurrentTooth;
            }
            set
            {
                _CurrentTooth = value;
            }
        }

        public bool InvertGeometryDiscardFactor
        {
            get
            {
                return _invertGeometryDiscardFactor;
            }
        }

        public bool RefineGeometryBeforeMatching
        {
            get
            {
                // Compares against single-precision machine epsilon rather than 0. For example,
                // 0.5 turns refinement on, while 0 or a leftover like 1e-8 does not.
                return _refineMaxEdgeLength > 1.1920929e-07f;
                // Set to a value >0 if geometry should be refined
            }
        }

        public float RefineMaxEdgeLength
        {
            get
            {
                return _refineMaxEdgeLength;
            }
        }

        public bool CanChangeClickpoint
        {
            // Set to false to disable choosing a new clickposition using geometry 
            get
            {
                return _canChangeClickpoint;
            }
        }

        public bool TargetIsCADData
        {
            // Set to false if the scandata is the primary target of the matching algorithm
            get
            {
                return _targetIsCADData;
            }
        }

        public bool MatchExactGeometry
        {//  Set _matchExactGeometry to true if the option to match exactly to the original geometry is required
            get
            {
                return _matchExactGeometry;
            }
        }




        // Overwrite the following method to provide shifting and rotating of the exactgeometry matching target
        public virtual Matrix4? GetMatchExactGeometryFallbackMatrix(Tooth t, DentalData.ToothPart abutmentSupportLoaded, DentalData.ImplantConfig implantConfigIfAvailable)
        {
            // The default supplies no matrix. The nullable return lets a caller tell "no fallback"
            // apart from an identity transform.
            return null;

        }


        public bool MatchExactGeometryIgnoresClickPosition
        {//  Set _matchExactGeometry to true if the option to match exactly to the original geometry is required
            get
            {
                // Mirrors MatchExactGeometry, so exact matching ignores the click position
                // whenever it is on, and the two cannot be set apart.
                return MatchExactGeometry;
            }
        }

        public override void PrepareAction()
        {
            // Clears any marker extraction on CurrentTooth (keeping no extracted parts) before
            // base preparation runs, so the action starts from the unextracted state.
            UndoMarkerExtraction();
            base.PrepareAction();
            // Resets the unsigned-entry warnings so they can show again during this action.
            ImplantLibrary.ResetUnsignedWarningMessages();
            GC.KeepAlive(this);
        }



        public override void FinalizeAction()
        {
            if (CurrentTooth != null)
            {
                if (CurrentTooth[ToothPartType.ScanAbutment] != null)
                {
                    // Corpus handling needs a scan abutment whose IsUnregistered flag has been set
                    // to either value, or the setting that always allows manual post-registration.
                    if (CurrentTooth[ToothPartType.ScanAbutment].IsUnregistered.HasValue || DentalData.Config.ApplicationSettings.SupportImplantReferenceAlwaysAllowManualPostRegistration == true)
                    {
                        ToothPart adaptationCorpus = CurrentTooth[ToothPartType.AdaptationCorpus];


                        // An existing corpus is only touched if this processor type created it,
                        // shown by its processor record together with a creation marker above 0. A
                        // corpus made elsewhere is left alone.
                        if ((adaptationCorpus == null) || (adaptationCorpus.GetProcessorsUsed(GetType()) && adaptationCorpus.GetMeshData_Int("ImplantReferenceObjectForRegistration_CreatedByAbutmentMarkerProcessor") > 0))
                        {


                            // With no matching part on this tooth there is nothing to build the
                            // corpus from, so a corpus created here earlier is emptied and
                            // removed.
                            if (CurrentTooth[this.GetMatchingPartType()] == null)
                            {
                                if (adaptationCorpus != null)
                                {


                                    adaptationCorpus.ClearMesh();


                                    adaptationCorpus.RemovePart();

                                }


                            }

                            else
                            {
                                // remove corpus if any of the neighbors contains no abutment of this type

                                bool neighborWithoutMatchingPart = false;

                                IEnumerator<Tooth> enumerator;

                                // Walks the teeth of the current tooth's own jaw, upper or lower,
                                // and stops at the first tooth that has a scan abutment but no
                                // matching part.
                                enumerator = (CurrentTooth.IsUpper == true ? CurrentTooth.Jaw.UpperTeeth : CurrentTooth.Jaw.LowerTeeth).GetEnumerator();

                                if (enumerator.MoveNext() == true)
                                {
                                    do
                                    {
                                        Tooth conjugateTooth = enumerator.Current;

                                        if (conjugateTooth[ToothPartType.ScanAbutment] != null &&
                                            conjugateTooth[GetMatchingPartType()] == null)
                                        {
                                            neighborWithoutMatchingPart = true;
                                        }
                                    } while (neighborWithoutMatchingPart == false && enumerator.MoveNext() == true);

                                }

                                // The corpus must cover every scan-abutment tooth in the jaw. One
                                // missing match drops it instead of leaving a partial reference
                                // object.
                                if (neighborWithoutMatchingPart)
                                {
                                    if (adaptationCorpus != null)
                                    {
                                        adaptationCorpus.ClearMesh();


                                        adaptationCorpus.RemovePart();
                                    }
                                }
                                else
                                {
                                    if (adaptationCorpus == null)
                                    {

                                        // A new corpus goes into the scene of this tooth's
                                        // matching part. The else branch empties an existing one,
                                        // so in both cases the copies below start from an empty
                                        // mesh.
                                        adaptationCorpus = new ToothPart(ToothPartType.AdaptationCorpus, CurrentTooth[this.GetMatchingPartType()].Scene);

                                    }
                                    else { adaptationCorpus.ClearMesh(); }

                                    // The value 1 is what the creation check above reads back (>
                                    // 0) to recognise a corpus made by this processor.
                                    int? makeMeAdaptationCorpus = 1;


                                    adaptationCorpus.SetMeshData_Int("ImplantReferenceObjectForRegistration_CreatedByAbutmentMarkerProcessor", makeMeAdaptationCorpus);

                                    adaptationCorpus.SetProcessorsUsed(GetType());




                                    adaptationCorpus.ApplyTransformationToMeshUsingJawMatrix();

                                    {
                                        // Merges the matching part of every scan-abutment tooth in
                                        // the jaw, the current tooth included, into the single
                                        // corpus. That same corpus object is attached to each of
                                        // these teeth; IsPart keeps it from being added twice to
                                        // one tooth.
                                        IEnumerator<Tooth> teethEnumerator = (CurrentTooth.IsUpper == true ? CurrentTooth.Jaw.UpperTeeth : CurrentTooth.Jaw.LowerTeeth).GetEnumerator();
                                        if (teethEnumerator.MoveNext() == true)
                                        {
                                            do
                                            {
                                                Tooth conjugateTooth = teethEnumerator.Current;


                                                ToothPart conjugateTop = conjugateTooth[this.GetMatchingPartType()];
                                                if ((conjugateTop != null) && (conjugateTooth[ToothPartType.ScanAbutment] != null))
                                                {

                                                    adaptationCorpus.CopyIntoMesh(conjugateTop, true, 0, 0);

                                                    if (!conjugateTooth.IsPart(adaptationCorpus))
                                                    {
                                                        conjugateTooth.AddPart(adaptationCorpus);
                                                    }
                                                }


                                            } while (teethEnumerator.MoveNext() == true);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }


                // Runs for any current tooth, whether or not the corpus branch was taken.
                DisplayDefaultScrewChannelIfAngulated();
            }


            base.FinalizeAction();

            // Warnings are reset again after base finalisation so they do not carry into the next
            // action.
            ImplantLibrary.ResetUnsignedWarningMessages();


            if (CurrentTooth != null && CurrentTooth[ToothPartType.AbutmentBottom] != null)
            {
                // Marks the bottom so that its design is updated after this step.
                CurrentTooth[ToothPartType.AbutmentBottom].SetMeshData_Int("AbutmentBottomNeedsDesignUpdate", 1);
            }
            GC.KeepAlive(this);
        }





        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {

            // An empty collection: this processor reports no changed construction parameters.
            return new ConstructionParamCollection();







        }

        public ToothPartTypeCollection AdditionalPartsToLoadOnAccept
        {
            get
            {
                ToothPartTypeCollection loadableImplantParts = ToothPartTypeCollection.ImplantPartsToLoadFromLibrary;
                ToothPartTypeCollection supportParts = GetSupportPartTypes();
                // Every library-loadable implant part except the support types. With the default
                // support types, AdaptationSupport and BridgeAbutment are left out.
                ToothPartTypeCollection result = loadableImplantParts.Minus(supportParts);
                GC.KeepAlive(this);
                return result;
            }
        }

        public override ImplantTypeCollection GetForbiddenImplantTypes()
        {
            // Twin and Fiber implants are refused by this processor.
            return new ImplantTypeCollection(ImplantType.Twin, ImplantType.Fiber);
        }


        public override ToothPartTypeCollection GetModifiedParts()
        {

            // The union also adds the corpus, the extra library parts and the support types, so
            // the declared set includes the parts that FinalizeAction can create, fill or remove.
            ToothPartTypeCollection retVal = new ToothPartTypeCollection(this.GetMatchingPartType(),
                                                                          ToothPartType.AdaptationCorpus,
                                                                          this.GetMatchingPartType()).Join(AdditionalPartsToLoadOnAccept).Join(GetSupportPartTypes());
            GC.KeepAlive(this);

            return retVal;




        }

        public override void FinalizeActionForTooth(Tooth t)
        {
            // Per-tooth finishing only segments the borders of an existing AdaptationSupport;
            // teeth without one are skipped.
            ToothPart supportObject = t[ToothPartType.AdaptationSupport];
            if (supportObject != null)
            {
                DentalProcessors.AbutmentBottomProcessor.AbutmentSupportSegmentBorders(supportObject);
            }
            GC.KeepAlive(this);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // DongleGuard shares one check state. At 0, the module-2 check runs once and the state
            // is set to 1 while it runs, then to 2 after a pass. On a failure the state stays 1,
            // so this call and later ones return All and forbid every part.
            if (DongleGuard.CheckState == 0)
            {
                DongleGuard.CheckState = 1;
                if (DongleGuard.DongleActivatorCheckSyncT(2, 0) == false)
                {
                    DongleGuard.HandleCheckFailure();
                    ToothPartTypeCollection result = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return result;
                }
                DongleGuard.CheckState = 2;
            }
            else if (DongleGuard.CheckState == 1)
            {

                ToothPartTypeCollection result2 = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return result2;
            }

            // When an existing bottom is allowed, only merged parts block the step; otherwise any
            // AbutmentBottom does.
            if (DentalData.Config.ApplicationSettings.AbutmentMatchingAllowWithExistingBottom == true)
            {
                ToothPartTypeCollection result3 = ToothPartTypeCollection.MergedParts;
                GC.KeepAlive(this);
                return result3;
            }
            GC.KeepAlive(this);
            return new ToothPartTypeCollection(ToothPartType.AbutmentBottom);
        }


        public static ToothPartTypeCollection GetInputPartsStatic()
        {

            // Static so that callers can get the input parts without an instance; GetInputParts
            // returns the same set.
            return new ToothPartTypeCollection(
                ToothPartType.ScanAbutment,
                ToothPartType.Preparation,
                ToothPartType.Mylar,
                ToothPartType.Pindex
                );
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection result = GetInputPartsStatic();
            GC.KeepAlive(this);
            return result;
        }

        public static double Register(Tooth t, ToothPart scan, ToothPart geom, double geomDiscardHeightFactor, Vec3 clickPos, ref Matrix4 out_matrix)
        {

            // Forwards to the full overload with false, 0.0f and false as the three trailing
            // arguments.
            return Register(t, scan, geom, geomDiscardHeightFactor, clickPos, ref out_matrix, false, 0.0f, false);

        }



        public static double VisualizeDistances(ToothPart pVisualize, ToothPart pDistanceTo, int textureID, double maxDist)
        {

            // Passes straight through to the viewer's false-colour texture routine and returns its
            // result unchanged.
            return ViewerObject.VisualizeDistancesWithFalseColorsInTexture(pVisualize, pDistanceTo, textureID, maxDist);



        }


        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {



            // Returns false to exclude a tooth and null to keep it as a candidate; no branch
            // returns true. An empty implant library rules out every tooth, while a null entry
            // list skips this test.
            if (ImplantLibrary.Entries != null)
                if (ImplantLibrary.Entries.Count <= 0)
                {
                    bool? notApplicable = false;
                    GC.KeepAlive(this);
                    return notApplicable;
                }

            if (t.HasValidToothNumber == false)
            {
                bool? notApplicable = false;
                GC.KeepAlive(this);
                return notApplicable;
            }

            // Only a tooth with none of the listed implant types and no manual screw channel
            // definition goes on. All other teeth fall through to false at the end.
            if ((t.ImplantType != ImplantType.Ankylosing) && (t.ImplantType != ImplantType.Unknown) && (t.ImplantType != ImplantType.Zirconic) && (t.ImplantType != ImplantType.Titanium) && (t.ImplantType != ImplantType.Ceramic) && (t.ImplantType != ImplantType.Mini) && (t.ImplantTypeForManualScrewChannelDefinition == false))
            {


                ToothPart abutmentSupport = t[ToothPartType.AdaptationSupport];

                // A tooth with neither an AdaptationSupport nor a BridgeAbutment gets
                // HighPriority; once either one exists its priority drops to 0.
                if ((abutmentSupport == null) && (t[ToothPartType.BridgeAbutment] == null))
                {

                    toothPriority = this.HighPriority;
                }
                else
                {
                    toothPriority = 0;
                }



                ToothPart abutmentBottom = t[this.GetMatchingPartType()];

                if (abutmentBottom != null)
                {
                    // GetValueOrDefault(0) treats a missing flag as "not loaded from the implant
                    // position XML".
                    if (abutmentBottom.GetMeshData_Int("ImplantPartLoadedByImplantPositionXml").GetValueOrDefault(0) != 0)
                    {

                        // we dont look at implantPartLoadedByXml


                        bool? notApplicable = false;
                        GC.KeepAlive(this);
                        return notApplicable;
                    }
                }



                if (abutmentSupport != null)
                {
                    // Once the screw channel processor has run on the support, the tooth is
                    // refused.
                    if (abutmentSupport.GetProcessorsUsed(typeof(DentalProcessors.SetScrewChannelProcessor)))
                    {

                        // actively remove marker if channel determination have been run

                        bool? notApplicable = false;
                        GC.KeepAlive(this);
                        return notApplicable;
                    }
                }

                if (t[ToothPartType.BridgeImplant] != null)
                {
                    // With a planning implant present, the tooth is refused in planning mode, when
                    // the setting forbids matching with such an implant, or when it has no
                    // Preparation.
                    if (DentalData.Config.ApplicationSettings.ImplantPlanningMode)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                    else if (!DentalData.Config.ApplicationSettings.AbutmentMatchingAllowedWithExistingPlanningImplant)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }

                    else if (t[ToothPartType.Preparation] == null)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }

                }

                return null;
            }

            bool? result = false;
            GC.KeepAlive(this);
            return result;



        }

        public virtual ToothPartType GetMatchingPartType()
        {
            // Virtual so that a subclass can retarget the whole processor to another part type.
            // FinalizeAction, GetModifiedParts, AdditionalPartsToLoadOnAccept and
            // IsApplicableTooth all go through this method.
            return ToothPartType.AbutmentMarker;
        }



        public virtual ToothPartTypeCollection GetSupportPartTypes()
        {
            ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.AdaptationSupport, ToothPartType.BridgeAbutment);
            GC.KeepAlive(this);
            return result;
        }

        public static void UndoMarkerExtractions(List<Tooth> teeth, bool keepExtractedParts)
        {


            // Null entries are skipped, and each tooth is undone on its own with the same
            // keepExtractedParts choice.
            foreach (Tooth tUndone in teeth)
            {
                if (tUndone != null)
                {
                    UndoMarkerExtraction(tUndone, keepExtractedParts);
                }
            }


        }


        private void UndoMarkerExtraction()
        {
            // The instance form works on CurrentTooth and passes false, so extracted parts are not
            // kept.
            UndoMarkerExtraction(CurrentTooth, false);
            GC.KeepAlive(this);
        }

        private void DisplayDefaultScrewChannelIfAngulated()
        {


            // Acts only when the setting allows angled screw channels and the tooth has an
            // AdaptationSupport.
            if ((DentalData.Config.ApplicationSettings.ImplantLibraryAllowScrewChannelAngles == true) &&
                (CurrentTooth[ToothPartType.AdaptationSupport] != null))
            {


                // The old direction part is removed first, so afterwards one exists only if
                // SetScrewChannelDirectionToDefault creates it.
                CurrentTooth.RemovePartByType(ToothPartType.ScrewChannelDirection);

                double? minAngle = CurrentTooth.ImplantConfig.SelectedAxisScrewChannelMinUserAngle;

                // A minimum user angle that is null or exactly 0.0 does not trigger the reset on
                // its own. A value such as 15.0 does, even when the geometry has no angulated
                // channel.
                if (
                    (AbutmentBottomProcessor.HasAngulatedScrewChannel(CurrentTooth) == true)
                    ||
                    ((minAngle.HasValue == true) && (minAngle.Value != 0.0))

                )
                {


                    if (AbutmentBottomProcessor.SetScrewChannelDirectionToDefault(CurrentTooth) == true)
                    {
                        // Reads the direction that was just created and records it on the support
                        // as set from code.
                        Vec3 defaultGeometryDirection = CurrentTooth[ToothPartType.ScrewChannelDirection].AxisOcclusal;


                        CurrentTooth[ToothPartType.AdaptationSupport].SetMeshData_Direction("ScrewChannelDirectionSetFromCode", defaultGeometryDirection, true, true);



                    }






                }
                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }

        }


    }
}
