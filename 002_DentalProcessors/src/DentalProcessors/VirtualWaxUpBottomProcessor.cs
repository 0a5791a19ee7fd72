/*
 * Decides which teeth of one jaw a virtual wax-up freeform bottom can be designed on, collects and
 * filters the scan and restoration parts that feed that design, and runs the bottom update on a
 * worker thread watched by an AsyncOperationWatchDog. GetApplicableTeeth splits the candidates by
 * jaw, lets the base class filter each jaw through IsApplicableTooth, then raises or zeroes each
 * jaw's priority through a chain of settings-driven rules and returns the teeth of one jaw. When
 * no insertion direction was set, InsertionAxis derives one by falling back through several part
 * types, and static helpers create, find and remove undercut visualizer parts that share their
 * parent's mesh. UpdateProstheticBaseBottom starts the worker, and Cancel, FinalizeAction and
 * Dispose wait for it before Cleanup runs. The GC.KeepAlive(this) calls keep the instance
 * reachable up to each point, so it cannot be finalized while a call is still using it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using DentalProcessors.Models.Interface;

namespace DentalProcessors
{
  public partial class VirtualWaxUpBottomProcessor : IProcessor, IOnViewerFreeformDeformationHandlerManaged
  {
    public bool? PartialFrameworkImportAutomaticallyForce = null;
    public List<ToothPart> FinishedCalculatingTheseParts = null;
    /// <summary>
    /// When set, this single part takes over GetPartToModify and GetVirtualWaxUpBottomPart, and
    /// IsApplicableTooth accepts every non-null tooth without further checks; disposal clears it.
    /// </summary>
    public ToothPart FreeformThisSpecialPartOnlyMode = null;
    public bool IncludeAllBottomPartsAndOnPreparationParts = false;
    /// <summary>
    /// Null counts as true wherever it is read here, so bar parts stay among the used inputs and
    /// the bar axis may drive InsertionAxis, subject to the application settings.
    /// </summary>
    public bool? IncludeBarDesign = null;
    private bool? m_PrepareMergedExcludedVerticesOfInputData = null;
    private Thread m_Thread = null;
    private AsyncOperationWatchDog m_WatchDog = null;

    /// <summary>
    /// Volatile, so a read on any thread sees the latest write; UpdateProstheticBaseBottom sets
    /// these before starting the thread, Cancel resets them, and IsRunning and IsSuccess expose
    /// them.
    /// </summary>
    private volatile bool m_IsRunning = false;
    private volatile bool m_IsSuccess = false;
    private unsafe IMesh* m_UndercutVisualizationHelperMesh = null;
    private unsafe PointSearch* m_VanillaMeshPointSearch = null;
    private unsafe PointSearch* m_JawScanPointSearch = null;
    private unsafe OnViewerFreeformDeformationHandlerNative* m_VirtualWaxupBaseBottomVisualizeHelper = null;
    private readonly HashSet<ToothPart> m_UpdateOnPreparationFeatureLabelsOnScanDataDone = new HashSet<ToothPart>();
    private unsafe IMesh* m_ScanMesh = null;
    private bool m_ScanMeshIncludesGingivaScanIfItExisted;
    private bool m_ScanMeshIncludesPartialFrameworkScanIfItExisted;
    private bool m_PrepareMergeMeshRequiredInNextUpdate = false;
    /// <summary>
    /// A zero or non-finite value means unset, and the InsertionAxis getter then derives a default
    /// instead.
    /// </summary>
    private Vec3 m_insertionAxis;
    /// <summary>
    /// Null lets GetApplicableTeeth choose the jaw itself; true forces the lower jaw, false the
    /// upper.
    /// </summary>
    private bool? m_RunOnLowerJaw;
    private bool m_includeGingivaScan = false;
    private bool m_IncludePartialFramework;
    /// <summary>
    /// Texture slot of the undercut display; HideUndercuts passes the same value 2 directly.
    /// </summary>
    private const int UnderCutTexId = 2;

    /// <summary>
    /// Two settings are read only once, here: whether jaw movement is allowed, and whether an
    /// imported partial framework counts as scan input by default.
    /// </summary>
    public unsafe VirtualWaxUpBottomProcessor()
    {
      ControlTypeName = "DentalProcessorControls.VirtualWaxUpBottomProcessorControl";

      m_WatchDog = null;
      MultithreadAction = false;
      JawMovementAllowed = ApplicationSettings.VirtualWaxupProcessorJawMovementAllowed;

      m_IsRunning = false;

      m_UndercutVisualizationHelperMesh = null;

      m_VanillaMeshPointSearch = null;
      m_JawScanPointSearch = null;
      m_ScanMesh = null;

      m_DongleModuleID = 0;
      m_insertionAxis = Vec3.Zero;
      m_RunOnLowerJaw = null;

      IncludeAllBottomPartsAndOnPreparationParts = false;
      m_IncludePartialFramework = ApplicationSettings.PartialFrameworkImportedVirtualWaxupBottomIncludeAsScan;
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Both the disposing path and the finalizer path end in ___NativeDispose, which cancels a
    /// running update and releases state; the finally blocks make base.Dispose run even if that
    /// cleanup throws.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        try
        {
          __NativeDispose();
        }
        finally
        {
          base.Dispose(true);
        }
      }
      else
      {
        try
        {
          ___NativeDispose();
        }
        finally
        {
          base.Dispose(false);
        }
      }
    }

    private void __NativeDispose()
    {
      ___NativeDispose();
    }

    /// <summary>
    /// Cancel joins the worker thread first, so Cleanup never runs while an update is still in
    /// progress.
    /// </summary>
    private void ___NativeDispose()
    {
      Cancel();
      Cleanup();
      FinishedCalculatingTheseParts = null;
      FreeformThisSpecialPartOnlyMode = null;
    }

    /// <summary>
    /// Gives no module verdict (null); GetForbiddenParts treats anything other than false as
    /// nothing forbidden.
    /// </summary>
    public override bool? DongleModuleCheckDirect(HashSet<int> activatedModules)
    {
      GC.KeepAlive(this);
      return null;
    }

    /// <summary>
    /// Only a false module check forbids every part type. The DongleModuleCheckDirect defined here
    /// returns null, so the empty collection results unless an override returns false.
    /// </summary>
    public override ToothPartTypeCollection GetForbiddenParts()
    {
      bool? num = DongleModuleCheckDirect(null);
      if (num == false)
      {
        var result = ToothPartTypeCollection.All;
        GC.KeepAlive(this);

        return result;
      }
      var result2 = new ToothPartTypeCollection();
      GC.KeepAlive(this);
      return result2;
    }

    /// <summary>
    /// Bar parts, merged ones included, join the inputs only when the bar-design setting is on;
    /// GetVisiblePartTypes, GetModifiedParts and MarkProcessorUsed all build on this list.
    /// </summary>
    public override ToothPartTypeCollection GetInputParts()
    {
      ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(
        ToothPartType.Bottom,
        ToothPartType.Articulation,
        ToothPartType.Gingiva,
        ToothPartType.UpperGingiva,
        ToothPartType.Restoration,
        ToothPartType.MergedPreparedAndInner,
        ToothPartType.PartialFramework,
        ToothPartType.WaxupScan);

      if (ApplicationSettings.WaxupBottomAllowOnBarDesign)
      {
        toothPartTypeCollection.AddRange(ToothPartTypeCollection.BarPartsWithMerged);
      }

      GC.KeepAlive(this);
      return toothPartTypeCollection;
    }

    public override ToothPartTypeCollection GetModifiedParts()
    {
      // The processor may change every input part type plus the freeform bottom it creates.
      ToothPartTypeCollection result = GetInputParts().Join(ToothPartType.VirtualWaxupFreeformBottom);
      GC.KeepAlive(this);
      return result;
    }

    public override ToothPart GetPartToModify(Tooth t)
    {
      // Single-part mode takes precedence over the base selection.
      return FreeformThisSpecialPartOnlyMode ?? base.GetPartToModify(t);
    }

    /// <summary>
    /// Returns the forced single part if one is set. Otherwise it returns the first freeform bottom
    /// found while walking ApplicableTeeth in order, or null when no tooth has one.
    /// </summary>
    public virtual ToothPart GetVirtualWaxUpBottomPart()
    {
      if (FreeformThisSpecialPartOnlyMode != null)
      {
        return FreeformThisSpecialPartOnlyMode;
      }

      foreach (var t in ApplicableTeeth)
      {
        if (t[ToothPartType.VirtualWaxupFreeformBottom] is { } result)
        {
          GC.KeepAlive(this);
          return result;
        }
      }

      return null;
    }

    public ToothPartTypeCollection GetVisiblePartTypes()
    {
      return GetInputParts();
    }

    /// <summary>
    /// A part counts as visible when its type is an input type and it belongs to at least one
    /// applicable tooth.
    /// </summary>
    public List<ToothPart> GetVisibleParts()
    {
      var visibleParts = new List<ToothPart>();
      foreach (var part in GetJaw().AllParts)
      {
        if (GetVisiblePartTypes().Contains(part.PartType))
        {
          var teeth = part.Teeth;

          if (ApplicableTeeth.Intersect(teeth).Any())
          {
            visibleParts.Add(part);
          }
        }
      }

      GC.KeepAlive(this);
      return visibleParts;
    }

    public override ConstructionParamCollection GetModifiedConstructionParameters()
    {
      return new ConstructionParamCollection
      {
        ConstructionParam.MinimumDistance,
        ConstructionParam.MaximumDistance,
        ConstructionParam.MaximumDistanceRelativeToSurface,
        ConstructionParam.MinimumDistanceRelativeToSurface,
        ConstructionParam.OffsetCopingClearanceFromBottomLingual,
        ConstructionParam.MillingCutterDiameter,
        ConstructionParam.ToothBottomIntaglioSurfaceMillingMode,
        ConstructionParam.ToothBottomUndercutsMilled
      };
    }

    /// <summary>
    /// There are three outcomes: false rejects the tooth, true accepts it outright (only in
    /// single-part mode), and null leaves the decision open, possibly after lowering toothPriority
    /// to 0.
    /// </summary>
    public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
    {
      if (t == null)
      {
        return false;
      }

      // regardless of design mode or anything else, if we are asked to manipulate this single part, do this only (and only this)
      if (FreeformThisSpecialPartOnlyMode != null)
      {
        return true;
      }

      // first findout if there is something that should be waxed-up
      var bridges = ToothPartTypeCollection.MergedBridgesOrWaxups;
      // A tooth that already carries a merged bridge, a waxup or a connecting part is accepted
      // only in partial-framework cases. Without a partial framework part, its reconstruction type
      // must be ImportPartialFramework with that setting on, and in every case the
      // imported-partial-framework setting must allow merged parts.
      if (t.GetPartByType(bridges.Join(ToothPartType.ConnectingPart)) != null)
      {
        if (t[ToothPartType.PartialFramework] == null)
        {
          // no partial framework part
          if (t.ReconstructionType != ReconstructionType.ImportPartialFramework || !ApplicationSettings.PartialFrameworkReconstructionTypeVirtualWaxupBottomAllowWithMergedParts)
          {
            return false;
          }
        }

        if (!ApplicationSettings.PartialFrameworkImportedVirtualWaxupBottomAllowWithMergedParts)
        {
          // and this is not allowed
          GC.KeepAlive(this);
          return false;
        }
      }

      // virtual waxup prohibited and no freeform bottom exists yet
      if (VirtualGingivaDesignHelper.GetDesignMode(t) == VirtualGingivaDesignMode.ProhibitVirtualWaxup &&
          t[ToothPartType.VirtualWaxupFreeformBottom] == null)
      {
        GC.KeepAlive(this);
        return false;
      }

      // Priority 0 marks teeth that don't call for a bottom themselves: missing or unreconstructed
      // teeth, substructure implants with imported copings when that skip setting is on, and teeth
      // with implant mounts or parallelity aids unless they are substructures.
      if (ReconstructionTypeCollection.TeethMissingOrWithoutReconstruction.Contains(t.ReconstructionType))
      {
        toothPriority = 0;
      }
      else
      {
        if (t.ImplantType == ImplantType.Substructure && t.ReconstructionType == ReconstructionType.ImportCoping && ApplicationSettings.OffsetCopingImplantTypeSubstructureScanSkipVirtualWaxupBottom)
        {
          toothPriority = 0;
        }

        if (t[ToothPartType.ImplantMount] != null || t[ToothPartType.ImplantAlignerParallelityAid] != null)
        {
          if (t.ImplantType != ImplantType.Substructure)
          {
            toothPriority = 0;
          }
        }
      }

      GC.KeepAlive(this);
      return null;
    }

    /// <summary>
    /// Each jaw is evaluated on its own with a copy of the incoming priority. Only one jaw's list
    /// is returned, and that jaw's priority is written back to priority. The trueX lists hold the
    /// teeth that GetTeethWithRealReconstructionTypes keeps, while the plain lists may hold further
    /// teeth it filters out.
    /// </summary>
    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
    {
      var upperTeeth = new List<Tooth>();
      var lowerTeeth = new List<Tooth>();
      foreach (var t in tryTeeth)
      {
        // Teeth for which neither IsUpper nor IsLower is true are dropped from both jaws.
        if (t.IsUpper == true)
        {
          upperTeeth.Add(t);
        }
        else if (t.IsLower == true)
        {
          lowerTeeth.Add(t);
        }
      }

      int upperPriority = priority, lowerPriority = priority;

      var upperWillWork = base.GetApplicableTeeth(upperTeeth, ref upperPriority);
      var lowerWillWork = base.GetApplicableTeeth(lowerTeeth, ref lowerPriority);

      if (upperWillWork.Count == 0 && lowerWillWork.Count == 0)
      {
        GC.KeepAlive(this);
        return new List<Tooth>();
      }

      var trueLowerWillWork = ToothList.GetTeethWithRealReconstructionTypes(lowerWillWork);
      var trueUpperWillWork = ToothList.GetTeethWithRealReconstructionTypes(upperWillWork);
      if (trueLowerWillWork.Count == 0 && trueUpperWillWork.Count == 0)
      {
        GC.KeepAlive(this);
        return new List<Tooth>();
      }

      // In model-creator freeform-intercept mode only mockup teeth count as real work, and if none
      // remain in either jaw nothing applies.
      if (ModelCreator.ModelCreatorModeInterceptFreeformRequested)
      {
        foreach (var t in new List<Tooth>(trueLowerWillWork))
        {
          if (t.ReconstructionType != ReconstructionType.MockupTooth)
          {
            trueLowerWillWork.Remove(t);
          }
        }

        foreach (var t in new List<Tooth>(trueUpperWillWork))
        {
          if (t.ReconstructionType != ReconstructionType.MockupTooth)
          {
            trueUpperWillWork.Remove(t);
          }
        }

        if (trueLowerWillWork.Count == 0 && trueUpperWillWork.Count == 0)
        {
          GC.KeepAlive(this);
          return new List<Tooth>();
        }
      }

      if (trueLowerWillWork.Count == 0)
      {
        lowerWillWork.Clear(); // ignore bridges if no bottoms available
      }

      if (trueUpperWillWork.Count == 0)
      {
        upperWillWork.Clear(); // ignore bridges if no bottoms available
      }

      // A jaw whose real teeth still lack the bottoms the design needs is dropped completely, its
      // bridge members included.
      if (VirtualGingivaDesignHelper.IsDesignNotPossibleRightNowDueToMissingBottoms(trueLowerWillWork))
      {
        trueLowerWillWork.Clear();
        lowerWillWork.Clear();
      }

      if (VirtualGingivaDesignHelper.IsDesignNotPossibleRightNowDueToMissingBottoms(trueUpperWillWork))
      {
        trueUpperWillWork.Clear();
        upperWillWork.Clear();
      }

      if (upperWillWork.Count == 0 && lowerWillWork.Count == 0)
      {
        GC.KeepAlive(this);
        return new List<Tooth>();
      }

      // check whether a bridge reaches teeth whose design is not possible right now
      var lowerHasTeeth = lowerWillWork.Count > 0;
      var upperHasTeeth = upperWillWork.Count > 0;
      for (var j = 0; j <= 1; j++)
      {
        List<Tooth> teeth;
        if (j == 0)
        {
          teeth = upperWillWork;
        }
        else
        {
          teeth = lowerWillWork;
        }

        if (teeth == null || teeth.Count == 0)
        {
          continue;
        }

        // Bridges found while ignoring connectors are merged with the bridges actually joined by
        // connecting, anatomic or bottom parts, so a bridge member outside this jaw's list is seen
        // either way.
        var bridges = ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(teeth, false, ReconstructionTypeCollection.TeethWithoutReconstruction);
        if (bridges is { Count: > 0 })
        {
          var myPartTypes = ToothPartTypeCollection.ConnectingParts.Join(ToothPartTypeCollection.AnatomicPartsWaxupsFirst).Join(ToothPartType.VirtualWaxupHybridBridgeBarBottom).Join(ToothPartType.VirtualWaxupFreeformBottom);

          var foundBridges = ToothSorter.FindBridges(teeth, false, false, myPartTypes);
          if (foundBridges != null)
          {
            foreach (var myteeth in foundBridges)
            {
              bridges.Add(myteeth);
            }
          }

          // A single member outside the list that could be waxed up but lacks its bottoms
          // disqualifies the whole jaw, and break stops checking that jaw. Example: the upper list
          // is {14,15}, a bridge spans 14–16, and tooth 16 is a waxup missing bottoms, so both
          // upper lists are cleared.
          foreach (var t in bridges.SelectMany(bridge => bridge))
          {
            if (!teeth.Contains(t))
            {
              if (ReconstructionTypeCollection.Waxups.Contains(t.ReconstructionType) || VirtualGingivaDesignHelper.GetDesignMode(t) != VirtualGingivaDesignMode.ProhibitVirtualWaxup)
              {
                if (VirtualGingivaDesignHelper.IsDesignNotPossibleRightNowDueToMissingBottoms(t))
                {
                  if (j == 0)
                  {
                    upperWillWork.Clear();
                    trueUpperWillWork.Clear();
                  }
                  else
                  {
                    lowerWillWork.Clear();
                    trueLowerWillWork.Clear();
                  }

                  break;
                }
              }
            }
          }
        }
      }

      if (upperWillWork.Count == 0 && lowerWillWork.Count == 0)
      {
        // give up because there is no bridge left that can be applied
        GC.KeepAlive(this);
        return new List<Tooth>();
      }

      var trueLowerModes = new List<VirtualGingivaDesignMode>(VirtualGingivaDesignHelper.GetDesignModes(trueLowerWillWork));
      var trueUpperModes = new List<VirtualGingivaDesignMode>(VirtualGingivaDesignHelper.GetDesignModes(trueUpperWillWork));

      // find substructure implants without gingiva in either jaw
      bool upperIsInheritedGingivaBridge = false, lowerIsInheritedGingivaBridge = false;
      // A substructure implant without a freeform bottom that still needs gingiva work (no
      // preparation, or one of the listed type and setting combinations) gives its jaw
      // HighPriority. It also marks the jaw as an inherited gingiva bridge, which shields that
      // priority from the Bottom-mode reset below. The last clause excludes imported or offset
      // copings on substructures that have no implant mount or parallelity aid, when the skip
      // setting is on.
      for (var j = 1; j >= 0; j--)
      {
        List<Tooth> teeth;
        if (j == 0)
        {
          teeth = upperWillWork;
        }
        else
        {
          teeth = lowerWillWork;
        }

        if (teeth == null || teeth.Count == 0)
        {
          continue;
        }

        foreach (var t in teeth)
        {
          if (t.ImplantType == ImplantType.Substructure &&
              t[ToothPartType.VirtualWaxupFreeformBottom] == null &&
              (t[ToothPartType.Preparation] == null ||
               t.ReconstructionType == ReconstructionType.NoCrown && !ApplicationSettings.OffsetSubstructureAllowSkipGingivaDrawing ||
               t.ReconstructionType == ReconstructionType.ImportCoping && ApplicationSettings.OffsetCopingImplantTypeSubstructureScanSkipVirtualWaxupBottom ||
               t[ToothPartType.ImplantMount] is { } &&
               ApplicationSettings.ImplantTypeSubstructureScanVirtualGingivaBottomInWizard &&
               t.GetConstructionParam(ConstructionParam.ToothBottomUndercutsMilled, false) >= 0) &&
              (!ApplicationSettings.OffsetCopingImplantTypeSubstructureScanSkipVirtualWaxupBottom ||
               t.ReconstructionType != ReconstructionType.ImportCoping && t.ReconstructionType != ReconstructionType.OffsetCoping ||
               t.ImplantType != ImplantType.Substructure ||
               t[ToothPartType.ImplantMount] != null ||
               t[ToothPartType.ImplantAlignerParallelityAid] != null))
          {
            if (j == 0)
            {
              upperPriority = HighPriority;
              upperIsInheritedGingivaBridge = true;
            }
            else
            {
              lowerPriority = HighPriority;
              lowerIsInheritedGingivaBridge = true;
            }

            break;
          }
        }
      }

      // Taken before the Bottom-mode reset, these record whether the base evaluation gave the jaw
      // any positive priority, which the crown-and-abutment rule below uses to restore it.
      var lowerBridgeGives = lowerPriority > 0;
      var upperBridgeGives = upperPriority > 0;

      // A jaw drops to priority 0 when its real teeth include plain Bottom design mode but no
      // protected or unscanned bottom, and it is not an inherited gingiva bridge.
      if (trueLowerModes.Contains(VirtualGingivaDesignMode.Bottom) && !trueLowerModes.Contains(VirtualGingivaDesignMode.ProtectedBottom) && !trueLowerModes.Contains(VirtualGingivaDesignMode.UnscannedBottom) && !lowerIsInheritedGingivaBridge)
      {
        lowerPriority = 0;
      }
      if (trueUpperModes.Contains(VirtualGingivaDesignMode.Bottom) && !trueUpperModes.Contains(VirtualGingivaDesignMode.ProtectedBottom) && !trueUpperModes.Contains(VirtualGingivaDesignMode.UnscannedBottom) && !upperIsInheritedGingivaBridge)
      {
        upperPriority = 0;
      }
    
      // if ponticsoncrownandabutmentbottoms require some vwtop if set
      if (ApplicationSettings.VirtualWaxupPonticsOnCrownAndAbutmentBottomsRequireVirtualWaxupBottom)
      {
        if (lowerBridgeGives && lowerPriority == 0)
        {
          foreach (var t in trueLowerWillWork)
          {
            if (t[ToothPartType.Crown] != null &&  // contains a crown
                (t[ToothPartType.Abutment] != null || t[ToothPartType.MergedPreparedAndInner] != null)) // contains an abutment
            {
              lowerPriority = HighPriority;
              break;
            }
          }
        }

        if (upperBridgeGives && upperPriority == 0)
        {
          foreach (var t in trueUpperWillWork)
          {
            if (t[ToothPartType.Crown] != null &&  // contains a crown
                (t[ToothPartType.Abutment] != null || t[ToothPartType.MergedPreparedAndInner] != null)) // contains an abutment
            {
              upperPriority = HighPriority;
              break;
            }
          }
        }
      }

      // From here on these flags mean the jaw already reached HighPriority, and each later rule
      // runs only while neither jaw has.
      lowerBridgeGives = lowerPriority == HighPriority;
      upperBridgeGives = upperPriority == HighPriority;

      // pontics without waxup scan require some vwtop if set
      if (!lowerBridgeGives && !upperBridgeGives && ApplicationSettings.VirtualWaxupPonticWithoutWaxupScanRequireVirtualWaxupBottom)
      {
        for (var j = 1; j >= 0; j--)
        {
          List<Tooth> teeth;
          List<Tooth> trueTeeth;
          if (j == 0)
          {
            teeth = upperWillWork;
            trueTeeth = trueUpperWillWork;
          }
          else
          {
            teeth = lowerWillWork;
            trueTeeth = trueLowerWillWork;
          }

          if (teeth == null || teeth.Count == 0)
          {
            continue;
          }

          // A jaw is raised when at least one real pontic or mockup tooth fed by a Bottom input
          // has no freeform bottom, was not yet processed by this processor type and is not
          // postponed, and no tooth fed by a Bottom has an implant mount.
          var ponticFound = false;
          var implantMountFound = false;
          var needsVirtualBottoms = false;

          foreach (var t in trueTeeth)
          {
            var p = this.GetPartForInput(t);
            if (p is { PartType: ToothPartType.Bottom })
            {
              implantMountFound |= t[ToothPartType.ImplantMount] != null;

              if (t.ReconstructionType == ReconstructionType.Pontic || t.ReconstructionType == ReconstructionType.MockupTooth)
              {
                ponticFound = true;
                if (t[ToothPartType.VirtualWaxupFreeformBottom] == null &&
                    !p.GetProcessorsUsed(this.GetType()))
                {
                  var pontic = CheckModelCreatorModePostponesThisToothInWizard(t);
                  needsVirtualBottoms |= pontic != true;
                }
              }
            }
          }

          if (ponticFound && !implantMountFound && needsVirtualBottoms)
          {
            if (j == 0)
            {
              upperPriority = HighPriority;
            }
            else
            {
              lowerPriority = HighPriority;
            }
          }
        }
      }

      // if ponticonlywithoutbottomrequired require some vwtop on all bridges if set and no bottom is applicable yet
      lowerBridgeGives = lowerPriority == HighPriority;
      upperBridgeGives = upperPriority == HighPriority;
      if (!lowerBridgeGives && !upperBridgeGives && ApplicationSettings.VirtualWaxupPonticOnlyWithoutAnyBottomRequireVirtualWaxupBottom)
      {
        for (var j = 1; j >= 0; j--)
        {
          List<Tooth> teeth;
          if (j == 0)
          {
            teeth = upperWillWork;
          }
          else
          {
            teeth = lowerWillWork;
          }

          if (teeth == null || teeth.Count == 0)
          {
            continue;
          }

          List<Tooth> trueTeeth;
          List<Tooth> jawTeeth;
          if (j == 0)
          {
            trueTeeth = trueUpperWillWork;
            jawTeeth = upperTeeth;
          }
          else
          {
            trueTeeth = trueLowerWillWork;
            jawTeeth = lowerTeeth;
          }

          // When the jaw is known, the check covers every tooth of the whole jaw and not only the
          // candidates, so a restoration elsewhere in the jaw can block this rule.
          Jaw jaw = teeth[0].Jaw;
          if (jaw != null)
          {
            jawTeeth = (j == 0) ? jaw.UpperTeeth : jaw.LowerTeeth;
          }

          var hasNonBridgeTooth = false;
          var hasNonImplantTooth = false;
          var hasExistingBottom = false;
          var restorationsFound = false;
          var restorationNeedsMockup = false;
          // Scanning stops at the first reconstructed tooth that blocks the rule: an implant of a
          // type other than Pfeiler or None, a bottom other than the freeform one, or a
          // reconstruction outside the listed pontic, crown, bridge and implant types.
          foreach (var t in jawTeeth)
          {
            if (!ReconstructionTypeCollection.TeethWithReconstructions.Contains(t.ReconstructionType))
            {
              continue;
            }

            if (t.ImplantType != ImplantType.Pfeiler && t.ImplantType != ImplantType.None)
            {
              hasNonImplantTooth = true;
              break;
            }

            if (t.GetPartByType(ToothPartTypeCollection.Bottoms.Minus(ToothPartType.VirtualWaxupFreeformBottom)) != null)
            {
              hasExistingBottom = true;
              break;
            }

            if (t.ReconstructionType != ReconstructionType.Pontic &&
                t.ReconstructionType != ReconstructionType.MockupTooth &&
                t.ReconstructionType != ReconstructionType.ImportCrown &&
                t.ReconstructionType != ReconstructionType.ImportPontic &&
                t.ReconstructionType != ReconstructionType.ImportBridge &&
                t.ReconstructionType != ReconstructionType.Implant &&
                (t.ReconstructionType != ReconstructionType.ImportPartialFramework || !ApplicationSettings.VirtualWaxupPonticOnlyWithoutAnyBottomRequireVirtualWaxupBottomConsiderPartialFramework))
            {
              hasNonBridgeTooth = true;
              break;
            }

            // Only teeth fed by Bottom or Articulation parts count as restorations. One that is
            // unprocessed, not postponed and among the real candidates means the jaw needs a
            // mockup bottom.
            var source = this.GetPartForInput(t);
            if (source == null ||
                (source.PartType != ToothPartType.Bottom && source.PartType != ToothPartType.Articulation))
            {
              continue;
            }

            restorationsFound = true;
            if (t[ToothPartType.VirtualWaxupFreeformBottom] == null
                && !source.GetProcessorsUsed(this.GetType())) // was not yet processed
            {
              var pontic = CheckModelCreatorModePostponesThisToothInWizard(t);
              if (pontic != true)
              {
                restorationNeedsMockup |= trueTeeth.Contains(t);
              }
            }
          }

          if (restorationsFound && !hasNonImplantTooth && !hasExistingBottom && restorationNeedsMockup && !hasNonBridgeTooth)
          {
            if (j == 0)
            {
              upperPriority = HighPriority;
            }
            else
            {
              lowerPriority = HighPriority;
            }
          }
        }
      }

      lowerBridgeGives = lowerPriority == HighPriority;
      upperBridgeGives = upperPriority == HighPriority;

      // The upper jaw is chosen by default. The lower jaw is chosen only when both jaws have teeth
      // and lower alone reached HighPriority, or when upper had no teeth. Example: upper High and
      // lower High gives upper, while upper 0 and lower High gives lower; RunOnLowerJaw overrides
      // this choice.
      bool isLower;
      if (upperHasTeeth)
      {
        isLower = lowerHasTeeth && !upperBridgeGives && lowerBridgeGives;
      }
      else
      {
        isLower = lowerHasTeeth;
      }

      if (RunOnLowerJaw is {} runOnLowerJaw)
      {
        isLower = runOnLowerJaw;
      }

      int result = isLower ? lowerPriority : upperPriority;

      priority = result;
      GC.KeepAlive(this);
      return isLower ? lowerWillWork : upperWillWork;
    }

    /// <summary>
    /// Returns true only for a mockup tooth in model-creator mode whose jaw requires model building
    /// (null counts as required). One of two conditions must also hold: the digital-waxup postpone
    /// setting is on and no hybrid pontic bottom exists, or the model postpone setting is on and
    /// none of the three listed parts exists. Otherwise it returns null, never false, and callers
    /// test != true, so null means not postponed.
    /// </summary>
    public virtual bool? CheckModelCreatorModePostponesThisToothInWizard(Tooth t)
    {
      if (t != null && t.Jaw != null)
      {
        if (t.ReconstructionType == ReconstructionType.MockupTooth && 
            (ApplicationSettings.MockupToothPostponeBottomInModelCreatorModeUntilDigitalWaxupModelIsThere ||
             ApplicationSettings.MockupToothPostponeBottomInModelCreatorModeUntilModelIsThere))
        {
          if (ApplicationSettings.ModelCreatorMode)
          {
            if (t.Jaw.ModelBuildingRequired ?? true)
            {
              if (t[ToothPartType.HybridVirtualWaxupPonticBottom] == null && ApplicationSettings.MockupToothPostponeBottomInModelCreatorModeUntilDigitalWaxupModelIsThere)
              {
                GC.KeepAlive(this);
                return true;
              }
              if (t[ToothPartType.HybridVirtualWaxupPonticBottom] == null && 
                  t[ToothPartType.PrepCircleMergedPreparedAndInner] == null && 
                  t[ToothPartType.DefaultOrVirtualWaxupMergedPartNoWaxup] == null && 
                  ApplicationSettings.MockupToothPostponeBottomInModelCreatorModeUntilModelIsThere)
              {
                GC.KeepAlive(this);
                return true;
              }
            }
          }
        }

        return null;
      }
      GC.KeepAlive(this);
      return null;
    }

    /// <summary>
    /// The running flags are set before the thread starts, so IsRunning is already true when this
    /// returns. The previous watchdog is disposed and replaced, and the processor itself is passed
    /// as the thread argument.
    /// </summary>
    public void UpdateProstheticBaseBottom()
    {
      m_WatchDog?.Dispose();
      m_WatchDog = new AsyncOperationWatchDog
      {
        MainStepCount = 18
      };

      m_IsRunning = true;
      m_IsSuccess = false;
      m_Thread = new Thread(AsyncUpdateProstheticBaseBottom)
      {
        Name = "VirtualWaxUpBottomProcessor"
      };
      m_Thread.Start(this);
    }

    /// <summary>
    /// Cancellation is requested through the watchdog, then Join blocks until the worker thread has
    /// ended. The watchdog is disposed and the flags reset even when no thread exists.
    /// </summary>
    public void Cancel()
    {
      if (IsRunning)
      {
        if (m_Thread is { })
        {
          m_WatchDog.CancelAsync();
          m_Thread.Join();
        }

        m_WatchDog?.Dispose();
        m_WatchDog = null;

        m_IsRunning = false;
        m_IsSuccess = false;
      }
    }

    /// <summary>
    /// Waits for a running update to end before Cleanup; unlike Cancel, it does not request
    /// cancellation.
    /// </summary>
    public override unsafe void FinalizeAction()
    {
      if (IsRunning)
      {
        // thread was used -> wait for completion
        m_Thread.Join();
      }
      Cleanup();
      base.FinalizeAction();
    }

    public override void UndoAction()
    {
      Cleanup();
      base.UndoAction();
    }

    /// <summary>
    /// Each relevant part of the applicable teeth is flagged once with this processor type, even
    /// when several teeth share it. GetApplicableTeeth tests this flag through GetProcessorsUsed to
    /// skip teeth that were already processed.
    /// </summary>
    public override void MarkProcessorUsed()
    {
      var doneParts = new List<ToothPart>();
      var modifiedPartTypes = GetInputParts();
      var unmodifiedPartTypes = GetModifiedParts();
      var relevantTypes = modifiedPartTypes.Join(unmodifiedPartTypes);

      relevantTypes.RemoveDuplictates();
      foreach (var t in ApplicableTeeth)
      {
        foreach (var part in t.GetPartsOfTypes(relevantTypes))
        {
          if (!doneParts.Contains(part))
          {
            doneParts.Add(part);
            part.SetProcessorsUsed(GetType());
          }
        }
      }

      GC.KeepAlive(this);
    }

    /// <summary>
    /// Overrides the texture material and removes texture slot 2 on every input part, whether or
    /// not that part is currently used.
    /// </summary>
    public void HideUndercuts()
    {
      foreach (var part in GetAllPartsForInput(false))
      {
        part.SetMaterialOverrideForTextures(2, true);
        part.RemoveTexture(2);
      }

      GC.KeepAlive(this);
    }

    /// <summary>
    /// Takes the negated viewing direction as the new insertion axis and refreshes the undercut
    /// display for it.
    /// </summary>
    public void SetInsertionDirectionFromView()
    {
      var insertionAxis = -GetScene().ViewDirection;
      InsertionAxis = insertionAxis;
      ShowUndercuts();
    }

    /// <summary>
    /// The viewer object must be a ToothPart, or the cast throws InvalidCastException.
    /// </summary>
    public virtual unsafe void OnViewerFreeformDeformation(ViewerObject viewerObject, CVertex** pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, int nDeformedVertices)
    {
      VisualizeUndercutsOnBottom((ToothPart)viewerObject, pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, nDeformedVertices);
    }

    public bool IsRunning
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        return m_IsRunning;
      }
    }

    public bool IsSuccess
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        return m_IsSuccess;
      }
    }

    public UndoRedoControlInformation UndoRedoControlInformation { get; set; }
    public AsyncOperationWatchDog WatchDog
    {
      get { return m_WatchDog; }
    }

    /// <summary>
    /// A set, finite, non-zero axis is returned as stored. Otherwise each fallback runs only while
    /// no usable axis exists yet: freeform or bar bottoms, then the anatomic template, then
    /// abutment or outer parts, then the first usable jaw scan part per tooth, and finally ±Z. Each
    /// stage sums its usable axes and normalizes the sum.
    /// </summary>
    public Vec3 InsertionAxis
    {
      get
      {
        var insertionAxis = m_insertionAxis;

        if (insertionAxis.isZeroVector || insertionAxis.isNaN_Or_Infinity)
        {
          var newDefaultInsertionAxis = Vec3.Zero;

          // use the freeform bottom or bar parts first
          foreach (var t in ApplicableTeeth)
          {
            // The freeform part does not depend on t, so when it exists the same axis is added
            // once per tooth, and normalizing the sum makes that count irrelevant. Only when no
            // freeform part exists does a full bar (preferred by setting) or a hybrid bridge bar
            // bottom contribute per tooth.
            var part = GetVirtualWaxUpBottomPart();

            if (part == null)
            {
              if (ApplicationSettings.WaxupBottomAllowOnBarDesign &&
                  ApplicationSettings.WaxupBottomAllowOnBarDesignVirtualWaxupPreferBarAxis && 
                  (IncludeBarDesign ?? true))
              {
                var fullBarPart = t[ToothPartType.FullBarPart];
                if (fullBarPart != null && fullBarPart.TriangleCount > 0)
                {
                  var da = fullBarPart.AxisOcclusal;

                  if (!(da.isNaN_Or_Infinity || (da.isZeroVector)))
                  {
                    // Bar axes are brought to unit length before summing, so each bar contributes
                    // equally.
                    var unitBarAxis = da.GetNormalized();
                    newDefaultInsertionAxis += unitBarAxis;

                    continue;
                  }
                }
              }

              part = t[ToothPartType.VirtualWaxupHybridBridgeBarBottom];
              if (part == null)
              {
                continue;
              }
            }

            var d = part.AxisOcclusal;

            if (!(d.isNaN_Or_Infinity || (d.isZeroVector)))
            {
              var unitAxis = part.AxisOcclusal;
              newDefaultInsertionAxis += unitAxis;
            }
          }

          // Opposite axes can cancel to zero, in which case the next fallback is tried.
          if (!newDefaultInsertionAxis.isZeroVector)
          {
            insertionAxis = newDefaultInsertionAxis.GetNormalized();
          }
        }

        // use vwtp second
        if (insertionAxis.isZeroVector || insertionAxis.isNaN_Or_Infinity)
        {
          var newDefaultInsertionAxis = Vec3.Zero;
          foreach (var t in ApplicableTeeth)
          {
            var templatePart = t[ToothPartType.VirtualWaxupUpperAnatomicTemplate];
            if (templatePart != null)
            {
              var d = templatePart.AxisOcclusal;

              if (!(d.isNaN_Or_Infinity || (d.isZeroVector)))
              {
                var k = templatePart.AxisOcclusal;

                newDefaultInsertionAxis += k;
              }
            }
          }

          if (!newDefaultInsertionAxis.isZeroVector)
          {
            insertionAxis = newDefaultInsertionAxis.GetNormalized();
          }
        }

        // use abutment or outer part third
        if (insertionAxis.isZeroVector || insertionAxis.isNaN_Or_Infinity)
        {
          var newDefaultInsertionAxis = Vec3.Zero;
          foreach (var t in ApplicableTeeth)
          {
            var part = t[ToothPartType.Abutment] ?? t[ToothPartType.Outer];
            if (part == null)
            {
              continue;
            }

            var d = part.AxisOcclusal;

            if (!(d.isNaN_Or_Infinity || (d.isZeroVector)))
            {
              var unitAxis = part.AxisOcclusal;

              newDefaultInsertionAxis += unitAxis;
            }
          }

          if (!newDefaultInsertionAxis.isZeroVector)
          {
            insertionAxis = newDefaultInsertionAxis.GetNormalized();
          }
        }

        // use scan data of the jaw
        if (insertionAxis.isZeroVector || insertionAxis.isNaN_Or_Infinity)
        {
          Vec3 newDefaultInsertionAxis = Vec3.Zero;
          foreach (var t in ApplicableTeeth)
          {
            // first scan part with a usable axis
            ToothPart part = null;
            foreach (var other in t.GetAllPartsByType(ToothPartTypeCollection.ScanDataOfJaw))
            {
              var n = other.AxisOcclusal;

              if (!(n.isNaN_Or_Infinity || (n.isZeroVector)))
              {
                part = other;
                break;
              }
            }

            if (part is {})
            {
              var unitAxis = part.AxisOcclusal;

              newDefaultInsertionAxis += unitAxis;
            }
          }

          if (!newDefaultInsertionAxis.isZeroVector)
          {
            insertionAxis = newDefaultInsertionAxis.GetNormalized();
          }
        }

        // use artificial lower / upper axis in the worst case scenario
        if (insertionAxis.isZeroVector || insertionAxis.isNaN_Or_Infinity)
        {
          // Example: a lower first applicable tooth gives (0,0,1), and an upper one gives
          // (0,0,-1).
          insertionAxis = (bool)ApplicableTeeth[0].IsLower ? Vec3.AxisZ : -Vec3.AxisZ;
        }

        GC.KeepAlive(this);
        return insertionAxis;
      }

      // not normalized for whatever odd reason
      set
      {
        m_insertionAxis = value;
      }
    }

    public bool? RunOnLowerJaw
    {
      get
      {
        return m_RunOnLowerJaw;
      }

      // GetApplicableTeeth reads this value, so the cached applicable teeth are flushed unless
      // caching is disabled.
      set
      {
        m_RunOnLowerJaw = value;

        if (!DisableApplicableTeethCaching)
        {
          ApplicableTeethFlushCache();
        }
      }
    }

    public bool IncludeGingivaScan
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        return m_includeGingivaScan;
      }

      [param: MarshalAs(UnmanagedType.U1)]
      set
      {
        // On a real change, every input part is made visible only if it is still among the used
        // inputs, so gingiva parts appear or disappear to match.
        if (value != m_includeGingivaScan)
        {
          m_includeGingivaScan = value;
          var usedParts = GetAllUsedPartsForInput();

          foreach (var part in GetAllPartsForInput(false))
          {
            part.Visible = usedParts.Contains(part);
          }
        }
        GC.KeepAlive(this);
      }
    }

    /// <summary>
    /// True only when the inputs contain at least one gingiva part and at least one part of another
    /// type; empty inputs, or inputs of only one kind, give false. Example: [Bottom, Gingiva]
    /// returns true on reaching the second part.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool GingivaScansAreOptional()
    {
      var foundGingivaScan = false;
      var foundOtherScan = false;

      bool curr;
      foreach (var part in GetAllPartsForInput(false))
      {
        curr = part.PartType == ToothPartType.Gingiva;
        foundGingivaScan = curr | foundGingivaScan;
        foundOtherScan = foundOtherScan || (!curr ? true : false);

        if (foundGingivaScan && foundOtherScan)
        {
          GC.KeepAlive(this);
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Collects, each once, the freeform bottoms on applicable teeth whose tooth set differs from
    /// the applicable teeth, plus the hybrid bridge bar bottom on those same teeth.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool AbortBecauseOfExistingBottoms()
    {
      var teeth = ApplicableTeeth;
      var foundBottoms = new List<ToothPart>();
      foreach (var tmpTooth in teeth)
      {
        var fullBottom = tmpTooth[ToothPartType.VirtualWaxupFreeformBottom];
        if (fullBottom != null && !ToothList.AreEqual(fullBottom.Teeth, teeth, true))
        {
          if (!foundBottoms.Contains(fullBottom))
          {
            foundBottoms.Add(fullBottom);
          }

          var bar = tmpTooth[ToothPartType.VirtualWaxupHybridBridgeBarBottom];
          if (bar != null && !foundBottoms.Contains(bar))
          {
            foundBottoms.Add(bar);
          }
        }
      }

      if (foundBottoms.Count > 0)
      {
        var s = "";
        foreach (var part in foundBottoms)
        {
          s += "\n" + part.Name;
        }

        var texts = new string[]
        {
          "VirtualWaxupBottomProcessor.RemoveInterferingBottomParts", "VirtualWaxupBottomProcessor.Abort"
        };

        var question = "VirtualWaxupBottomProcessor.RemoveInterferingBottomPartsQuestion";
        // The part names are appended one per line to the translated question. A result of 1, the
        // second entry in texts, returns true and keeps the parts; any other result removes them
        // from the jaw and returns false.
        if (MultiMessageBox.Show(ConfigBase.Translation[question] + s, texts) == 1)
        {
          GC.KeepAlive(this);
          return true;
        }

        GetJaw().RemoveParts(foundBottoms);
      }

      GC.KeepAlive(this);
      return false;
    }

    /// <summary>
    /// Starts from all input parts and removes gingiva, partial framework or bar parts according to
    /// the current switches and settings. If nothing is left, the removed gingiva parts are
    /// returned instead, so a jaw with only gingiva scans still has input. When gingiva was not
    /// excluded, that fallback is an empty list.
    /// </summary>
    public List<ToothPart> GetAllUsedPartsForInput()
    {
      var usedParts = GetAllPartsForInput(false);
      var justGingiva = new List<ToothPart>();

      if (!IncludeGingivaScan)
      {
        for (var i = 0; i < usedParts.Count; i++)
        {
          if (usedParts[i].PartType == ToothPartType.Gingiva)
          {
            justGingiva.Add(usedParts[i]);
            // Decrementing i after RemoveAt revisits the index that now holds the next part, so
            // consecutive matches aren't skipped.
            usedParts.RemoveAt(i);
            i--;
          }
        }
      }

      if (!IncludePartialFramework)
      {
        for (var i = 0; i < usedParts.Count; i++)
        {
          if (usedParts[i].PartType == ToothPartType.PartialFramework)
          {
            usedParts.RemoveAt(i);
            i--;
          }
        }
      }

      if (!ApplicationSettings.WaxupBottomAllowOnBarDesign || !(IncludeBarDesign ?? true))
      {
        for (var i = 0; i < usedParts.Count; i++)
        {
          if (ToothPartTypeCollection.BarPartsWithMerged.Contains(usedParts[i].PartType))
          {
            usedParts.RemoveAt(i);
            i--;
          }
        }
      }

      if (usedParts.Count == 0)
      {
        usedParts = justGingiva;
      }

      GC.KeepAlive(this);
      return usedParts;
    }

    public bool IncludePartialFramework
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        return m_IncludePartialFramework;
      }

      [param: MarshalAs(UnmanagedType.U1)]
      set
      {
        if (m_IncludePartialFramework != value)
        {
          m_IncludePartialFramework = value;
          var usedParts = GetAllUsedPartsForInput();

          foreach (var part in GetAllPartsForInput(false))
          {
            part.Visible = usedParts.Contains(part);
          }
        }

        GC.KeepAlive(this);
      }
    }

    /// <summary>
    /// Returns the milling cutter diameter, or the offset-coping piston radius when the diameter is
    /// unset (NaN). The result is 0 when neither value is positive, or when the milling mode
    /// (falling back to the offset-coping mode) is 0, standardized. Example: diameter NaN, radius
    /// 0.5 and mode 1 give 0.5, while the same values with mode 0 give 0; any other mode keeps the
    /// value.
    /// </summary>
    public static double GetBottomMillingDiameterParameterOrZeroIfNotRequired(Tooth t)
    {
      if (t != null)
      {
        var valueAsFloat = (float)t.GetConstructionParam(ConstructionParam.MillingCutterDiameter, false);
        if (double.IsNaN(valueAsFloat))
        {
          valueAsFloat = (float)t.GetConstructionParam(ConstructionParam.OffsetCopingPistonRadius, false);
        }

        if (double.IsNaN(valueAsFloat) || valueAsFloat <= 0)
        {
          valueAsFloat = 0;
        }

        var valueAsDouble = t.GetConstructionParam(ConstructionParam.ToothBottomIntaglioSurfaceMillingMode, false);
        if (double.IsNaN(valueAsDouble))
        {
          valueAsDouble = t.GetConstructionParam(ConstructionParam.OffsetCopingMillingMode, false);
        }

        MillingMode? millingMode = null;
        if (valueAsDouble == 1)
        {
          millingMode = MillingMode.MillSemiCustomPart;
        }
        else if (valueAsDouble == 0)
        {
          millingMode = MillingMode.MillStandardized;
        }

        if (millingMode != null && millingMode == MillingMode.MillStandardized)
        {
          valueAsFloat = 0;
        }

        return valueAsFloat;
      }

      return 0;
    }

    /// <summary>
    /// Finds the undercut visualization part on the parent's tooth; a null parent gives null.
    /// </summary>
    public static ToothPart GetUndercutVisualizer(ToothPart parent)
    {
      return parent?.Tooth.GetPartByType(ToothPartType.UndercutVisualization);
    }

    /// <summary>
    /// The visualizer shares the parent's mesh and copies its material and opacity. It is excluded
    /// from serialization, gets a small depth offset, and is added to every tooth of the parent.
    /// </summary>
    private static ToothPart CreateUndercutVisualizer(ToothPart parent)
    {
      var undercutVisualizer = new ToothPart(ToothPartType.UndercutVisualization, parent.Scene);
      MeshFactoryDotNet.CreateSharedMesh(parent, undercutVisualizer);
      var parentMaterial = parent.RenderMaterial;
      undercutVisualizer.RenderMaterial = parentMaterial;
      undercutVisualizer.IsAddedToViewer = true;
      undercutVisualizer.RenderDepthOffset = 0.01;
      undercutVisualizer.SerializationDisabled = true;
      undercutVisualizer.Opacity = parent.Opacity;

      foreach (var tx in parent.Teeth)
      {
        tx.AddPart(undercutVisualizer);
      }

      return undercutVisualizer;
    }

    /// <summary>
    /// An existing visualizer found through the parent's tooth is reused rather than created again.
    /// </summary>
    private static ToothPart GetOrCreateUndercutVisualizer(ToothPart parent)
    {
      var undercutVisualizer = GetUndercutVisualizer(parent);
      if (undercutVisualizer != null)
      {
        return undercutVisualizer;
      }
      return CreateUndercutVisualizer(parent);
    }

    /// <summary>
    /// After removal, the visualizer is disposed on the viewer's thread through BeginInvoke when
    /// this runs on another thread. Otherwise it is disposed right here, including when it has no
    /// viewer or is already disposed.
    /// </summary>
    private static void RemoveUndercutVisualizer(ToothPart parent)
    {
      var undercutVisualizer = GetUndercutVisualizer(parent);
      if (undercutVisualizer != null)
      {
        undercutVisualizer.RemovePart();

        var viewer = undercutVisualizer.Viewer;
        if (!undercutVisualizer.IsDisposedViewerObject && viewer != null && viewer.InvokeRequired)
        {
          viewer.BeginInvoke(
              new UndercutVisualizerDisposal.DisposeVisualizerDelegate(UndercutVisualizerDisposal.DisposeVisualizer),
              undercutVisualizer
          );
        }
        else
        {
          undercutVisualizer.Dispose();
        }
      }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    private static bool VirtualWaxUpProhibited(Tooth t) => VirtualGingivaDesignHelper.GetDesignMode(t) == VirtualGingivaDesignMode.ProhibitVirtualWaxup;
  }
}
