/*
 * Builds the prosthetic base bottom for one jaw and supports editing it with undercut
 * visualization. Inputs are jaw scans, plus an optional implant template mesh. The outputs are the
 * base bottom, the opposite-jaw antagonist mesh and the adapted base. Static one-time dongle
 * checks gate both part filtering and tooth selection. GetApplicableTeeth picks upper or lower
 * teeth. PrepareAction then refreshes the scan mesh and seeds the insertion axis from
 * model-analysis data. The InsertionAxis getter falls back through part axes, jaw defaults and the
 * Z axis. Native mesh and point-search pointers are kept as fields, and both dispose paths release
 * them through Dispose_Unmanaged_Resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using DentalNesting;
using solveren.threading;

using IMesh = DentalBase.IMesh;
using PointSearch = DentalBase.PointSearch;
using CVertex = DentalBase.CVertex;

namespace DentalProcessors
{
    public partial class ProstheticBaseBottomProcessor : IProcessor, IOnViewerFreeformDeformationHandlerManaged, IProcessorWithWatchDog
    {
        /// <summary>
        /// Null means GetInputParts uses
        /// ApplicationSettings.TotalProsthesisBottomConsiderImplantLibrary instead.
        /// </summary>
        public bool? TotalProsthesisBottomConsiderImplantLibrary = null;

        // undo/redo machen
        UndoRedoControlInformation m_UndoRedoControlInformation = null;

        public bool ? UpdateScanMeshPendingBeforeNextRun = null;

        /// <summary>
        /// Only stored and handed out by the WatchDog property;
        /// ApplyOffsetToScanDataForSelectionOnBaseBottom uses its own watchdog argument.
        /// </summary>
        private AsyncOperationWatchDog m_WatchDog = null;
        /// <summary>
        /// Volatile, so a false written by Cancel on one thread is seen by threads reading
        /// IsSuccess.
        /// </summary>
        private volatile bool m_IsSuccess;
        unsafe IMesh* m_UndercutVisualizationHelperMesh = null;
        unsafe PointSearch* m_VanillaMeshPointSearch = null;
        unsafe PointSearch* m_JawScanPointSearch = null;
        unsafe OnViewerFreeformDeformationHandlerNative* m_ProstheticBaseBottomVisualizeHelper = null;
        /// <summary>
        /// Native scan mesh used by ApplyOffsetToScanDataForSelectionOnBaseBottom; while null, that
        /// method returns NO_LOADED_MODEL.
        /// </summary>
        unsafe IMesh* m_ScanMesh = null;
        /// <summary>
        /// A zero or NaN value counts as unset, and the InsertionAxis getter then derives an axis
        /// instead.
        /// </summary>
        private Vec3 m_insertionAxis = Vec3.Zero;
        /// <summary>
        /// Null lets GetApplicableTeeth choose the jaw; true or false forces lower or upper.
        /// </summary>
        private bool? m_RunOnLowerJaw = null;
        /// <summary>
        /// Texture slot holding the undercut overlay, cleared by HideUndercuts.
        /// </summary>
        const int UnderCutTexId = 2;
        bool m_useCloudServices = false;

        // 0: not checked yet, 1: check failed, 2: check passed
        static int s_ForbiddenPartsDongleCheckState = 0;
        /// <summary>
        /// Static, so both states are shared by every instance in the process and each check runs
        /// at most once. Each state is set to 1 before its check, so if the check throws, later
        /// calls behave as failed.
        /// </summary>
        static int s_ApplicableTeethDongleCheckState = 0;

        /// <summary>
        /// If any setup step throws, the finally block disposes the base before the exception
        /// propagates.
        /// </summary>
        public unsafe ProstheticBaseBottomProcessor (): base ()
        {
          bool _dcgCtorSuccess_ = false;
          try
          {
              ControlTypeName = null;
              ControlTypeName = "DentalProcessorControls.ProstheticBaseBottomProcessorControl";
              m_WatchDog = null;
              MultithreadAction = false;
              JawMovementAllowed = true;
              m_VanillaMeshPointSearch = null;
              m_JawScanPointSearch = null;
              // Same module ID that the static dongle checks in GetForbiddenParts and
              // GetApplicableTeeth pass.
              m_DongleModuleID = (int)DentalData.UserDongleHelper.UserModuleID.ProstheticBaseBottomProcessor;
              // Runs are cancellable, show no busy control, and render no copies of the parts they
              // modify.
              AsyncSettings.EnableCancel = true;
              AsyncSettings.ShowBusyControlWhileRunning = false;
              AsyncSettings.RenderCopiesForModifiedParts = false;


              GC.KeepAlive (this);

              _dcgCtorSuccess_ = true;
          }
          finally
          {
            if (!_dcgCtorSuccess_)
            {
              base.Dispose ( true );
            }
          }
    }


      /// <summary>
      /// Both branches release the native resources, and base.Dispose sits in a finally block, so
      /// it runs even when the release throws.
      /// </summary>
      protected override void Dispose (bool disposing)
      {
        if (disposing)
        {
          try
          {
            Dispose_Managed_Resources (  );
          }
          finally
          {
            base.Dispose ( true );
          }
        }
        else
        {
          try
          {
            Dispose_Unmanaged_Resources (  );
          }
          finally
          {
            base.Dispose ( false );
          }
        }
      }


        void Dispose_Managed_Resources()
        {
            Dispose_Unmanaged_Resources();
        }

    /// <summary>
    /// The first call runs the dongle check. A failure makes every part forbidden (All) for this
    /// and every later call in the process, while success forbids none.
    /// </summary>
    public override ToothPartTypeCollection GetForbiddenParts()
    {
      if (s_ForbiddenPartsDongleCheckState == 0)
      {
        s_ForbiddenPartsDongleCheckState = 1;
        if (!Module1.DongleActivatorCheckSyncT ((int)DentalData.UserDongleHelper.UserModuleID.ProstheticBaseBottomProcessor, 0))
        {
          Module1.HandleDongleActivationFailure ();
          GC.KeepAlive (this);
          return ToothPartTypeCollection.All;
        }
        s_ForbiddenPartsDongleCheckState = 2;
      }
      else if (s_ForbiddenPartsDongleCheckState == 1)
      {
        GC.KeepAlive (this);
        return ToothPartTypeCollection.All;
      }

      GC.KeepAlive (this);
      return ToothPartTypeCollection.None;
    }

        public override ToothPartTypeCollection GetInputParts ()
        {
            // Starts from the jaw-scan types and adds the implant template mesh when the nullable
            // field, or else the application setting, is true.
            ToothPartTypeCollection retVal = ToothPartTypeCollection.ScanDataOfJaw;

            if (TotalProsthesisBottomConsiderImplantLibrary ?? ApplicationSettings.TotalProsthesisBottomConsiderImplantLibrary)
                    retVal.Add (ToothPartType.LoadedSegmentedImplantTemplateMesh);

            GC.KeepAlive (this);

            return retVal;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // The order matters: GetBaseBottomPartType takes the first entry, so
            // ProstheticBaseBottom must stay first.
            ToothPartTypeCollection retVal =
                new ToothPartTypeCollection(ToothPartType.ProstheticBaseBottom,
                                            ToothPartType.ProstheticOppositeJawAsAntagonistMesh,
                                            ToothPartType.ProstheticBaseAdapted);

            GC.KeepAlive (this);

            return retVal;
        }

        public ToothPartTypeCollection GetVisiblePartTypes()
        {
            // With the default part types this is the jaw scans, the optional implant mesh and the
            // opposite-jaw antagonist mesh, because the bottom and adapted base are subtracted.
            ToothPartTypeCollection retVal =
                GetInputParts().Join(GetModifiedParts()).Minus ( new ToothPartTypeCollection ( GetAdaptedBasePartType(), GetBottomVisualizationPartType() ) );

            GC.KeepAlive (this);

            return retVal;
        }

        /// <summary>
        /// Gets all parts that contains information that we require on the lower or upper jaw and are discard by this processor
        /// </summary>
        public List<ToothPart> GetVisibleParts()
        {
            // Keeps parts of a visible type that share at least one tooth with ApplicableTeeth, so
            // an empty ApplicableTeeth gives an empty list.
            List<ToothPart> retVal = new List<ToothPart>();
            var subset = GetJaw().AllParts;
            foreach (var part in subset)
            {
                var validTypes = GetVisiblePartTypes();
                ToothPartType pt = part.PartType;
                if (validTypes.Contains(pt))
                {
                    // check if this ToothPart is used by this processor

                    var parts = part.Teeth;

                    // Überschneiden sich die Zahnnummern?
                    if (ApplicableTeeth.Intersect(parts).Any())
                    {
                        retVal.Add(part);
                    }
                }
            }

            GC.KeepAlive (this);

            return retVal;
        }

        public ToothPartType GetBaseBottomPartType()
        {
            // Not virtual, but it follows any override of GetModifiedParts through its first
            // element.
            ToothPartType retVal = GetModifiedParts().First();

            GC.KeepAlive (this);
            return retVal;
        }

        /// <summary>
        /// Virtual so a derived processor can use other part types; GetVisiblePartTypes and
        /// InsertionAxis read them through these methods.
        /// </summary>
        public virtual ToothPartType GetBottomVisualizationPartType()
        {
            return ToothPartType.ProstheticBaseBottom;
        }

        public virtual ToothPartType GetBasePartType()
        {
            return ToothPartType.ProstheticBase;
        }

        public virtual ToothPartType GetAdaptedBasePartType()
        {
            return ToothPartType.ProstheticBaseAdapted;
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.TopologyAfterQuickPrep);
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(ConstructionParam.InsertionAxis,
                                            ConstructionParam.BaseRelief,
                                            ConstructionParam.ImplantAnchorOffset,
                                            ConstructionParam.InterfaceHeight,
                                            ConstructionParam.ImplantOpeningDiameter,
                                            ConstructionParam.ImplantAnchorGapA,
                                            ConstructionParam.ImplantAnchorRetrievalAreaDiameter,
                                            ConstructionParam.ImplantArchWidth,
                                            ConstructionParam.ImplantAnchorRetrievalDepth,
                                            ConstructionParam.ImplantAnchorGapB,
                                            ConstructionParam.ImplantAnchorGapC);
        }

        /// <summary>
        /// Gets the applicable teeth of the input teeth.
        /// Means: removing all teeth that cannot be processed.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
          // Same one-time gate as GetForbiddenParts. A failed check yields no teeth on this and
          // every later call.
          if (s_ApplicableTeethDongleCheckState == 0)
          {
            s_ApplicableTeethDongleCheckState = 1;
            if (!Module1.DongleActivatorCheckSyncT ((int)DentalData.UserDongleHelper.UserModuleID.ProstheticBaseBottomProcessor, 0))
            {
              Module1.HandleDongleActivationFailure ();
              GC.KeepAlive (this);
              return new List<Tooth>();
            }
            s_ApplicableTeethDongleCheckState = 2;
          }
          else if (s_ApplicableTeethDongleCheckState == 1)
          {
            return new List<Tooth>();
          }

            List<Tooth> inputUpper = new List<Tooth>();
            List<Tooth> inputLower = new List<Tooth>();
            // Teeth that are neither upper nor lower are dropped.
            foreach (var tooth in tryTeeth)
            {
                if (tooth.IsUpper==true)
                {
                    inputUpper.Add(tooth);
                    continue;
                }
                if (tooth.IsLower==true)
                {
                    inputLower.Add(tooth);
                    continue;
                }
            }

            // duplicate denture teeth are not handled here
            if (ProstheticToothSet.UseDuplicateDentureToothWorkflow(inputUpper) == true)
            {
                // If the duplicate-denture workflow applies to a jaw, all of that jaw's teeth are
                // removed here, not just some.
                inputUpper.Clear();
            }
            if (ProstheticToothSet.UseDuplicateDentureToothWorkflow(inputLower) == true)
            {
                inputLower.Clear();
            }

            // Separate copies let each jaw's base call adjust its own priority.
            int prio = priority;
            int prioUpper = prio;
            int prioLower = prio;
            List<Tooth> upperTeethRequirements = base.GetApplicableTeeth(inputUpper, ref prioUpper);
            List<Tooth> lowerTeethRequirements = base.GetApplicableTeeth(inputLower, ref prioLower);

            bool hasAnyLowerRequirements = lowerTeethRequirements.Count > 0;
            bool hasAnyUpperRequirements = upperTeethRequirements.Count > 0;

            bool lowerHighPriority = (prioLower == HighPriority);
            bool upperHighPriority = (prioUpper == HighPriority);

            // decide to raise priorities based on the fact if base bottom already has been computed partially
            if (!(lowerHighPriority || upperHighPriority))
            {
                if (hasAnyUpperRequirements)
                {
                    Tooth firstTooth = upperTeethRequirements[0];
                    if (firstTooth != null)
                    {
                        // Raised to HighPriority only when neither jaw already reported it and the
                        // jaw's first tooth has no base bottom yet. Only the first tooth is
                        // checked.
                        upperHighPriority = (firstTooth[GetBaseBottomPartType()] == null);
                        if (upperHighPriority)
                        {
                            prioUpper = HighPriority;
                        }
                    }
                }
                if (hasAnyLowerRequirements)
                {
                    Tooth firstTooth = lowerTeethRequirements[0];
                    if (firstTooth != null)
                    {
                        lowerHighPriority = (firstTooth[GetBaseBottomPartType()] == null);
                        if (lowerHighPriority)
                        {
                            prioLower = HighPriority;
                        }
                    }
                }
            }

            // select lower or upper
            bool castLower = hasAnyLowerRequirements && (!hasAnyUpperRequirements || (!upperHighPriority && lowerHighPriority));

            // Kommt der GUI-Wert?
            if (RunOnLowerJaw != null)
            {
                // A forced jaw overrides the computed choice even when that jaw has no teeth.
                castLower = (bool)RunOnLowerJaw;
            }

            // Example: upper already has a base bottom and lower does not, so lower is high and
            // not upper, which makes castLower true and reports prioLower. If both lack one, upper
            // is chosen.
            priority = castLower ? prioLower : prioUpper;
            List<Tooth> retVal = castLower ? lowerTeethRequirements : upperTeethRequirements;

            foreach (var t in retVal)
            {
                // every tooth needs a jaw scan that has been analyzed
                bool analyzedScanFound = false;
                foreach (var sm in t.GetPartsOfTypes(ToothPartTypeCollection.ScanDataOfJaw))
                {
                    if ( sm.GetProcessorsUsed ( typeof ( ProstheticModelAnalysisProcessor ) ) )
                    {
                        analyzedScanFound = true;
                        break;
                    }
                }

                // One tooth without a scan marked by ProstheticModelAnalysisProcessor empties the
                // whole result.
                if (!analyzedScanFound)
                {
                    GC.KeepAlive (this);
                    return new List<Tooth>();
                }
            }

            return retVal;
        }


        /// <summary>
        /// Cancels the operation, IsSuccess becomes false
        /// </summary>
        public void Cancel()
        {
            // Only clears the flag read by IsSuccess and does not stop any running work by itself.
            m_IsSuccess = false;
        }

        /// <summary>
        /// Do some pre actions that regularly must be done at the beginning of every processor run.
        /// </summary>
        public override void PrepareAction()
        {
            // The base preparation and UpdateScanMesh run before the axis lookup. ApplicableTeeth
            // must be non-empty, since index 0 is read.
            base.PrepareAction();

            UpdateScanMesh();

            // Set the last insertion axis of the prosthetic model
            Tooth t = ApplicableTeeth[0];
            // Seeds the axis only on a first run; once a base bottom exists, the stored axis is
            // kept.
            if (t[GetBaseBottomPartType()] == null) // not on generate again
            {
                ToothPart data = ProstheticModelAnalysisData.GetToothPartForStorage(GetJaw());
                if (data != null)
                {
                    // True selects the lower-jaw key, while false or null selects the upper-jaw
                    // key.
                    var axis = data.GetMeshData_Direction((ApplicapleTeethAreLowerOrUpper==true) ? "InsertionDirectionLowerJaw" : "InsertionDirectionUpperJaw", true);
                    // A missing direction becomes NaN, which the InsertionAxis getter treats as
                    // unset and replaces with a fallback.
                    Vec3 val = axis ?? new Vec3 (double.NaN, double.NaN, double.NaN) /* unspecified */;

                    InsertionAxis = val;
                }
            }

            GC.KeepAlive (this);
        }

        /// <summary>
        /// Do some post actions that regularly must be done at the end of every processor run
        /// </summary>
        public override void FinalizeAction()
        {
            base.FinalizeAction();
        }


        /// <summary>
        /// Mark processors as used as necessary for free menu adjustment
        /// </summary>
        public override void MarkProcessorUsed()
        {
            // Only the first applicable tooth's modified parts are tagged, using the runtime type,
            // so a derived processor tags them with its own type.
            Tooth t = ApplicableTeeth[0];

            // Mark all parts that this processor modifies
            ToothPartTypeCollection coll = GetModifiedParts();

            foreach (ToothPart tp in t.GetPartsOfTypes(coll))
            {
                tp.SetProcessorsUsed(GetType());
            }

            GC.KeepAlive (this);
        }

        /// <summary>
        /// Hide any base shape undcuts visualization if any to produce an accurate screenshot
        /// </summary>
        public void HideUndercuts ()
        {
            // Overrides the material for the undercut slot and removes its texture on every input
            // part.
            foreach (ToothPart modifiedOrInputPart in GetAllPartsForInput(false))
            {
                modifiedOrInputPart.SetMaterialOverrideForTextures (UnderCutTexId, true);
                modifiedOrInputPart.RemoveTexture (UnderCutTexId);
            }

            GC.KeepAlive (this);
        }

        public void SetInsertionDirectionFromView()
        {
            // Negating the view direction makes the axis point toward the viewer. ShowUndercuts
            // then redraws the undercuts for the new axis.
            Vec3 val = -GetScene().ViewDirection;
            InsertionAxis = val;
            ShowUndercuts ();
        }

        public virtual unsafe void OnViewerFreeformDeformation (ViewerObject viewerObject, CVertex** pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, int nDeformedVertices)
        {
            // The cast throws if the viewer object is not a ToothPart.
            VisualizeUndercutsOnBottom ((ToothPart)viewerObject, pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, nDeformedVertices);
        }

        public unsafe RetVal ApplyOffsetToScanDataForSelectionOnBaseBottom (double offset, int restrictToTheseFeatureLabels, AsyncOperationWatchDog watchDog)
        {
            // A zero offset, a null scan mesh, a missing base-bottom part or a null native mesh
            // all return NO_LOADED_MODEL without calling the native code.
            if ((offset != 0.0) && m_ScanMesh != null)
            {
                var toothParts = GetAllPartsToModify(false);

                ToothPart baseBottom = null;
                foreach (var part in toothParts)
                {
                    if (part.PartType == GetBaseBottomPartType())
                    {
                        baseBottom = part;
                        break;
                    }
                }

                if (baseBottom == null)
                    return RetVal.NO_LOADED_MODEL;

                IMesh* nativeMesh = (IMesh*)baseBottom.GetMesh();
                if (nativeMesh == null)
                {
                    GC.KeepAlive (this);
                    return RetVal.NO_LOADED_MODEL;
                }

                // spawn a watchdog if not supplied to abort loop on current thread
                if (watchDog==null)
                {
                    // A fresh watchdog ensures the progress tracker always has a supervisor, even
                    // when the caller passed none.
                    watchDog = new AsyncOperationWatchDog ();
                }
                solveren.threading.ProgressTracker* progressTracker = Module1.CreateProgressTracker ((solveren.threading.Supervisor*)watchDog.getNative ());

                IMesh* scanMesh = m_ScanMesh;
                // The offset is narrowed to float, and the native integer result is cast straight
                // to RetVal.
                RetVal result = (RetVal)Module1.ApplyOffsetToScanDataForSelection (nativeMesh, scanMesh, (float)offset, restrictToTheseFeatureLabels, (solveren.threading.IProgressTracker*)progressTracker);
                GC.KeepAlive (this);
                  return result;
            }

            return RetVal.NO_LOADED_MODEL;
        }

        public UndoRedoControlInformation UndoRedoControlInformation
        {
            get { return m_UndoRedoControlInformation; }
            set { m_UndoRedoControlInformation = value; }
        }

        /// <summary>
        /// Property that might be used for synchronus processors to abort them
        /// </summary>
        public virtual AsyncOperationWatchDog WatchDog {
            // Stored only and not read by the methods shown here.
            get { return m_WatchDog; }
            
            set { m_WatchDog = value; }
        }
        
        /// <summary>
        /// Indicates if the operation was a success or the user has cancelled the operation.
        /// It makes only sense and should only asked if the operation has ended.
        /// It can be calles on the state changed and not in the work function.
        /// </summary>
        public bool IsSuccess
        {
            get
            {
                // Only meaningful once a run has ended.
                return m_IsSuccess;
            }
        }

        /// <summary>
        /// Vector to determine the current insert axis for processing
        /// </summary>
        public Vec3 InsertionAxis
        {
            get {
                Vec3 ia = m_insertionAxis;
                // Fallback order: stored axis, then the first valid occlusal axis found on the
                // base-bottom, base, adapted-base or articulator scan parts. Next comes the jaw's
                // default vertical for the chosen side, then plus or minus Z, then plus Z when the
                // side is unknown. None of these fallbacks are stored.
                if (ia.isZeroVector || ia.isNaN_Or_Infinity)
                {
                    ToothPartTypeCollection types = new ToothPartTypeCollection(GetBaseBottomPartType(), ToothPartType.ProstheticBase, GetAdaptedBasePartType());
                    ToothPartTypeCollection articulator = ToothPartTypeCollection.ScanTypesThatHaveJawScanOcclusalAxisForSegmentation;
                    // Outer loop over part types, inner loop over teeth. The first valid axis ends
                    // both loops, so part type order outranks tooth order.
                    foreach (var part in new ToothPartTypeCollection(types.Join(articulator)))
                    {

                        // take in every aspect the first tooth that is valid
                        foreach (Tooth tooth in ApplicableTeeth)
                        {
                            var p = tooth[part];

                            // take any tooth and look for the axis that might have been established
                            // by ProstheticModelAnalysisProcessor
                            if ((p != null) && (!p.AxisOcclusal.isNaN_Or_Infinity) && (!p.AxisOcclusal.isZeroVector))
                            {
                                ia = p.AxisOcclusal;
                                break;
                            }
                        }

                        if ((!ia.isNaN_Or_Infinity) && (!ia.isZeroVector))
                            break;
                    }
                }

                var castToLower = ApplicapleTeethAreLowerOrUpper;

                if (ia.isZeroVector || ia.isNaN_Or_Infinity)
                {
                    if (castToLower != null)
                    {
                        Jaw j = GetJaw();
                        if (j != null)
                        {
                            Vec3 defaultVertical = j.GetDefaultScanDataOrientationAxisForLowerJaw();

                            // The lower-jaw default is used as is for the lower jaw and negated
                            // for the upper jaw.
                            ia = (bool)castToLower ? defaultVertical : -defaultVertical;
                        }
                    }
                }

                // we got nothing till now, use the default axis
                if (ia.isZeroVector || ia.isNaN_Or_Infinity)
                {
                    if (castToLower != null)
                    {
                        ia = (bool)castToLower ? Vec3.AxisZ : -Vec3.AxisZ;
                    }
                    else
                    {
                        ia = Vec3.AxisZ;
                    }
                }

                GC.KeepAlive (this);

                return ia;
            }
            set
            {
                // Stored without checks; assigning zero or NaN makes the getter fall back again.
                m_insertionAxis = value;
            }
        }

        public bool? RunOnLowerJaw
        {
            get
            {
                return m_RunOnLowerJaw;
            }
            set
            {
                // Flushing the cache makes the next GetApplicableTeeth apply the new forced jaw,
                // unless caching is disabled and no cache exists.
                m_RunOnLowerJaw = value;

                // Clear the applicable teeth cache
                if ( !DisableApplicableTeethCaching )
                    ApplicableTeethFlushCache();
            }
        }

        public bool UseCloudServices { get => m_useCloudServices; set => m_useCloudServices = value; }
            
        /// <summary>
        /// Virtual so a derived processor can supply its own text ID for the bottom properties.
        /// </summary>
        public virtual string BottomPropertiesTextId { get => "ProstheticBaseBottom.BottomProperties"; }
    }
}
