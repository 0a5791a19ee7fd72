/*
 * Collects the nestable parts of the applicable teeth, lets the user narrow them down, and hands
 * them on for reconstruction. AddReconstructions first calls FindPossiblePartsForNesting. Unless
 * disabled, it then calls CheckMergedPartsProcessorUsedForAllIfNotAskUser, and finally
 * AddReconstructionsSeparatly. That last step routes single parts through AddReconstruction and
 * merged thimble substructures through the prosthetic-teeth sets. While the hibernation undo
 * control is set, meshes of parts that are not being nested are stored in it and cleared.
 * UndoNestingPageCADMeshesToIncreaseRAM, reached from baam on dispose, restores them.
 * GetApplicableTeeth reuses the same part search to lower the processor's priority when nothing
 * can be nested.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;

using System.Windows.Media.Media3D;

using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalConfig;
using DentalConfig.Ioc;

using Config = DentalData.Config;
using ConfigBase = DentalConfig.ConfigBase;
using System.Windows.Threading;
using System.IO.IsolatedStorage;
using DentalNesting;
using DentalGUIHelper;
using DentalServices;
using DentalProcessors.Models.Interface;
using DentalProcessors.Models.Interface.Services;

namespace DentalProcessors
{
  public partial class NestingProcessor : IProcessor
  {
    /// <summary>
    /// Returns the reconstructions made for the nestable parts of ApplicableTeeth, or an empty list
    /// when the user cancels a dialog. The flag means: true for enqueue only, false for nesting
    /// without the queue, and null is passed on unless a rule below replaces it.
    /// </summary>
    public List<Reconstruction> AddReconstructions(bool? enqueue_only_or_nest_only_without_queue)
    {
      // Static and never reset here, so once any instance gets this far, baam reports its cleanup
      // errors for every instance.
      NestingProcessorWasReallyUsed = true;

      // With no queue and no current nesting object, nothing can be enqueued. A null request
      // becomes false (nest directly), and an explicit enqueue-only request throws.
      if (!NestingQueueProcessor.UseNestingQueue() &&
          m_NestingObject == null)
      {
        if (enqueue_only_or_nest_only_without_queue != true)
        {
          enqueue_only_or_nest_only_without_queue = false;
        }
        else
        {
          throw new Exception(@"Missing current nesting (queue deactivated)");
        }
      }

      List<Reconstruction> ret = new List<Reconstruction>();
      // StartLocationInfo lets a part the user clicked directly pass the 3D-print material filter
      // in FindPossiblePartsForNesting.
      var possibleParts = FindPossiblePartsForNesting(ApplicableTeeth, null, StartLocationInfo);

      // The check returns a narrowed copy, or null on cancel. An empty result is treated the same
      // as cancel, so a list emptied by the dialogs also ends here with no reconstructions.
      if (!m_CheckMergedPartsProcessorUsedForAllIfNotAskUserDisabled)
      {
        var x = CheckMergedPartsProcessorUsedForAllIfNotAskUser(possibleParts);
        if ((x != null) && (x.Count > 0))
        {
          possibleParts = x;
        }
        else
        {
          // AskMergePartsProcessorForAll cancelled
          GC.KeepAlive(this);
          return ret;
        }
      }

      // Teeth touched by any nestable part, each kept once. It is used below to keep single-tooth
      // helper parts on those teeth loaded during nesting.
      ToothList toothEnqueuelTypesCollection = new ToothList();
      foreach (var pp in possibleParts)
      {
        foreach (var tooth in pp.Teeth)
        {
          if (!toothEnqueuelTypesCollection.Contains(tooth))
            toothEnqueuelTypesCollection.Add(tooth);
        }
      }

      // Before nesting, park the meshes of parts that will not be nested, so their memory is free
      // during the heavy step.
      if (NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation != null)
      {
        Jaw jaw = GetJaw();
        if (jaw != null)
        {
          using (new HourGlassHolder())
          {
            foreach (var part in jaw.AllParts)
            {
              if (!possibleParts.Contains(part))
              {
                // A part on at most one tooth that is not scan data and sits on a tooth being
                // nested stays loaded in this first pass. The pass after nesting parks it.
                if ((part.Teeth.Count <= 1) &&
                    (
                      (!ToothPartTypeCollection.ScanDataAll.Contains(part.PartType)) &&
                      (toothEnqueuelTypesCollection.Contains(part.Tooth))
                    )
                   )
                {
                  // these uses the nestingprocessor to produce details, but doesnt appear directly
                  continue;
                }

                NestingPageCADMeshesToIncreaseRAM(part);
              }
            }
          }
        }
      }

      ret.AddRange(AddReconstructionsSeparatly(possibleParts, enqueue_only_or_nest_only_without_queue));

      // After nesting, every part outside the nested set is offered for parking, including the
      // ones spared above. Parts already held are skipped by NestingPageCADMeshesToIncreaseRAM
      // itself.
      if (NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation != null)
      {
        Jaw jaw = GetJaw();
        if (jaw != null)
        {
          using (new HourGlassHolder())
          {
            foreach (var part in jaw.AllParts)
            {
              if (!possibleParts.Contains(part))
              {
                NestingPageCADMeshesToIncreaseRAM(part);
              }
            }
          }
        }
      }

      return ret;
    }

    /// <summary>
    /// Adds parts one at a time, except merged thimble substructures, which are gathered into one
    /// set for AddProstheticTeethReconstructionSets. A null list yields an empty result.
    /// </summary>
    public List<Reconstruction> AddReconstructionsSeparatly(List<ToothPart> parts, bool? enqueue_only_or_nest_only_without_queue)
    {
      List<Reconstruction> ret = new List<Reconstruction>();

      if (parts == null)
        return ret;

      // Same no-queue rule as in AddReconstructions, checked here against the temporary and
      // regular queue fields.
      if (!NestingQueueProcessor.UseNestingQueue() &&
         m_TemporaryNestingQueue == null &&
         m_NestingQueue == null)
      {
        if (enqueue_only_or_nest_only_without_queue != true)
        {
          enqueue_only_or_nest_only_without_queue = false;
        }
        else
        {
          throw new Exception(@"Missing current nesting (queue deactivated)");
        }
      }

      List<ToothPart> processed = new List<ToothPart>();
      // Starts as the caller's flag; the prosthetic sets use it, and it can differ from the flag
      // forced for single parts below.
      bool? for_continue_nest_after_enqueue = enqueue_only_or_nest_only_without_queue;

      List<ToothPart> mergedProstheticParts = new List<ToothPart>();
      foreach (var part in parts)
      {
        // A merged thimble substructure whose tooth also carries an abutment or a merged
        // bridge/waxup joins neither the prosthetic set nor the single-part loop.
        // FindPossiblePartsForNesting already leaves such parts out.
        if (part.PartType == ToothPartType.MergedThimbleSubstructure)
        {
          if ((part.Tooth != null) && (
            (part.Tooth.GetPartByType(ToothPartTypeCollection.MergedBridgesOrWaxupsExcludingSubstructuresAndOtherAppliances) != null) ||
            (part.Tooth[ToothPartType.Abutment] != null)))
          {
            // thimble are compatible with multiple mergedthimblesubstructure teeth unlike prostheses
          }
          else
          {
            if (!mergedProstheticParts.Contains(part))
            {
              mergedProstheticParts.Add(part);
            }
          }
        }
      }

      // When a prosthetic set exists, single parts are forced to enqueue only. The sets follow
      // that only when the tooth-set enqueue setting is null. Example: the caller passes false and
      // the setting is present, so singles get true and the sets keep false.
      if (mergedProstheticParts.Count > 0)
      {
        if (enqueue_only_or_nest_only_without_queue != true)
        {
          enqueue_only_or_nest_only_without_queue = true;
          if (Config.ApplicationSettings.NestingTotalProsthesisToothSetMaterialBlockEnqueueOnlyFixup == null)
          {
            for_continue_nest_after_enqueue = enqueue_only_or_nest_only_without_queue;
          }
        }
      }

      using (new HourGlassHolder())
      {
        // processed keeps a part listed twice from being reconstructed twice. Each part is parked
        // right after its reconstruction when hibernation is active.
        foreach (var part in parts)
        {
          if ((!processed.Contains(part)) && (part.PartType != ToothPartType.MergedThimbleSubstructure))
          {
            ret.AddRange(AddReconstruction(part, enqueue_only_or_nest_only_without_queue));
            if (NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation != null)
            {
              NestingPageCADMeshesToIncreaseRAM(part);
            }
            processed.Add(part);
          }
        }

        // Sets are only built when prosthetic-teeth loading is enabled, the same setting that
        // decides in FindPossiblePartsForNesting whether merged thimble substructures are searched
        // at all.
        if ((mergedProstheticParts.Count > 0) && Config.ApplicationSettings.TotalProsthesisNestingLoadProstheticTeeth)
        {
          ret.AddRange(AddProstheticTeethReconstructionSets(mergedProstheticParts, for_continue_nest_after_enqueue));

          if (NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation != null)
          {
            foreach (var part in mergedProstheticParts)
            {
              NestingPageCADMeshesToIncreaseRAM(part);
            }
          }
        }
      }
      return ret;
    }

    public List<Reconstruction> AddReconstruction(ToothPart part, bool? enqueue_only_or_nest_only_without_queue)
    {
      return AddReconstruction(part, enqueue_only_or_nest_only_without_queue, false);
    }
    /// <summary>
    /// Unlike the list methods, this throws whenever there is no queue and no queue object,
    /// whatever the flag. The part is wrapped in a one-element list so the merged-part path handles
    /// it.
    /// </summary>
    public List<Reconstruction> AddReconstruction(ToothPart part, bool? enqueue_only_or_nest_only_without_queue, bool forceUsePart)
    {
      if(!NestingQueueProcessor.UseNestingQueue() &&
         m_TemporaryNestingQueue == null &&
         m_NestingQueue == null)
      {
        throw new Exception(@"Missing current nesting (queue deactivated)");
      }

      List<ToothPart> part_s = new List<ToothPart>();
      part_s.Add(part);

      GC.KeepAlive(this);
      return AddReconstructionsAsOneSingleMergedPart(part_s, enqueue_only_or_nest_only_without_queue, forceUsePart);
    }

    /// <summary>
    /// Sets the processor's fixed traits. If any step throws, donecreate stays false and the
    /// finally calls base.Dispose(true) before the exception leaves the constructor.
    /// </summary>
    public NestingProcessor()
    {
      bool donecreate = false;
      try
      {
        ControlTypeName = "DentalProcessorControls.NestingProcessorControl";

        ModifiesOnlyOnePart = true;

        m_DongleModuleID = (int)ModuleType._3dPrintNesting;

        JawMovementAllowed = false;
        m_NestingTemp = false;

        AllowZeroToothNumber = true;
        ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable = false;

        GC.KeepAlive(this);
        donecreate = true;
      }
      finally
      {
        if (!donecreate)
        {
          base.Dispose(true);
        }
      }
    }

    /// <summary>
    /// activatedModules is not consulted; the answer comes from DentalProcessorDLL.NestingSupported
    /// alone.
    /// </summary>
    public override bool? DongleModuleCheckDirect(HashSet<int> activatedModules)
    {
      bool? ret = DentalProcessorDLL.NestingSupported;

      GC.KeepAlive(this);
      return ret;
    }

    [NonSerialized]
    public static bool NestingProcessorWasReallyUsed = false;

    private void baal()
    {
      baam();
    }
    /// <summary>
    /// Drops the queues, nesting object, library and GUI references, disposing those it owns, then
    /// restores parked meshes. Errors are reported only once nesting was really used, so an
    /// instance built and dropped unused disposes silently.
    /// </summary>
    private void baam()
    {
      try
      {
        if (m_TemporaryNestingQueue != null)
        {
          m_TemporaryNestingQueue.Dispose();
          m_TemporaryNestingQueue = null;
        }
        m_NestingQueue = null;

        if (m_NestingObject != null)
        {
          m_NestingObject.Dispose();
          m_NestingObject = null;
        }

        m_MaterialBlockLibrary = null;
        m_NestingGUI = null;

        UndoNestingPageCADMeshesToIncreaseRAM();
      }
      catch (Exception ex)
      {
        if (NestingProcessorWasReallyUsed)
        {
          DentalConfig.ErrorReporting.HandleException(ex, false);
        }
      }
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Get the toothparts for which nestingparts exist (master, wax, prostheticbaseExternalPart...)
    /// </summary>
    /// <param name="ApplicableTeeth"></param>
    /// <param name="restrictToThesePartTypes">restrictToThesePartTypes | means OR</param>
    /// <returns></returns>
    public static List<ToothPart> FindPossiblePartsForNesting(List<Tooth> ApplicableTeeth, List<ToothPartType> restrictToThesePartTypes, ObjectPartInfo startLocationInfo)
    {
      List<ToothPart> ret = new List<ToothPart>();

      // Base search set: merged bridges/waxups plus the model-builder prosthetic, base and
      // retainer results. All model-builder results join unless that setting disables them.
      ToothPartTypeCollection collectionToSearchFor =
        ToothPartTypeCollection.MergedBridgesOrWaxups.
        Join(ToothPartType.ModelBuilderResult_ProstheticWithExternalBlock).
        Join(ToothPartType.ModelBuilderResult_ProstheticBase).
        Join(ToothPartType.ModelBuilderResult_Retainer);

      if (!Config.ApplicationSettings.NestingModelCreatorPartsDisabled)
      {
        collectionToSearchFor = collectionToSearchFor.Join(ToothPartTypeCollection.ModelBuilderResults);
      }

      ToothPartType[] partTypes = new ToothPartType[] {
        ToothPartType.ProstheticBase,
        ToothPartType.MergedThimbleSubstructure,
        ToothPartType.Monoblock,
        ToothPartType.MonoblockWithLingualSulcus,
      };
      // These merged types enter the search set below and are then removed again by whichever load
      // settings are off.
      ToothPartTypeCollection mergedPartsWhichShallNotBeCollected = new ToothPartTypeCollection(partTypes);

      var toothPartTypesToSearchRequestedParts = new ToothPartTypeCollection( 
        collectionToSearchFor.
          Join(mergedPartsWhichShallNotBeCollected).
          Join(ToothPartType.AbutmentNesting));

      // Parts saved without merging are searched too. RemoveDuplictates keeps each type once after
      // the joins overlap.
      toothPartTypesToSearchRequestedParts.AddRange(ToothPartTypeCollection.PartsThatAreSavedWithoutMerging);

      toothPartTypesToSearchRequestedParts.RemoveDuplictates();

      if(!Config.ApplicationSettings.TotalProsthesisNestingLoadProstheticTeeth)
      {
        toothPartTypesToSearchRequestedParts.Remove(ToothPartType.MergedThimbleSubstructure);
      }

      if (!Config.ApplicationSettings.TotalProsthesisNestingLoadBase)
      {
        toothPartTypesToSearchRequestedParts.Remove(ToothPartType.HybridBase);
        toothPartTypesToSearchRequestedParts.Remove(ToothPartType.ProstheticBase);
      }

      if (!Config.ApplicationSettings.TotalProsthesisNestingLoadMonoblock)
      {
        toothPartTypesToSearchRequestedParts.Remove(ToothPartType.Monoblock);
        toothPartTypesToSearchRequestedParts.Remove(ToothPartType.MonoblockWithLingualSulcus);
      }

      foreach (var x in ApplicableTeeth)
      {
        ToothPartTypeCollection toothPartTypesToSearchForOnCurrentTooth = new ToothPartTypeCollection();
        toothPartTypesToSearchForOnCurrentTooth.AddRange(toothPartTypesToSearchRequestedParts);

        // A fresh per-tooth copy, so adding CompletePrintedModelCore for one tooth does not carry
        // over to the next. The pontic core is added when merged pontics always load, or when the
        // tooth has a ProstheticBase and that variant is on.
        if (x[ToothPartType.CompletePrintedModelCore] != null && !toothPartTypesToSearchForOnCurrentTooth.Contains(ToothPartType.CompletePrintedModelCore))
        {
          if(Config.ApplicationSettings.NestingLoadMergedPontics ||
            (Config.ApplicationSettings.NestingLoadMergedPonticsWhenAdaptedProstheticBaseExists && 
            (x[ToothPartType.ProstheticBase] != null))
            )
          {
            toothPartTypesToSearchForOnCurrentTooth.Add(ToothPartType.CompletePrintedModelCore);
          }
        }

        foreach (ToothPart p in
          x.GetAllPartsByType(toothPartTypesToSearchForOnCurrentTooth))
        {
          // ret.Contains returns a part reachable from several teeth only once, e.g. a bridge over
          // two teeth.
          if ((p != null) && (!ret.Contains(p)))
          {
            // A null restriction accepts every type; otherwise the part type must be one of the
            // listed types.
            if ((restrictToThesePartTypes == null) || (restrictToThesePartTypes.Contains(p.PartType)))
            {
              if (p.PartType == ToothPartType.ProstheticBase || 
                p.PartType == ToothPartType.HybridBase)
              {
                // When enabled, a base passes only if its metadata names its own type, e.g. a
                // ProstheticBase must carry "ProstheticBase" in SubObject_TypeString_0.
                if (Config.ApplicationSettings.TotalProsthesisDisableProstheticBaseProductionWhenMergedMetaDataDoesNotExist)
                {
                  var typestr = p.PartType.ToString();
                  if (p.GetMeshData_String("SubObject_TypeString_0") != typestr)
                  {
                    continue;
                  }
                }
              }

              if (p.PartType == ToothPartType.MergedThimbleSubstructure)
              {
                if ((x[ToothPartType.Abutment] != null) || (x.GetPartByType(ToothPartTypeCollection.MergedBridgesOrWaxupsExcludingSubstructuresAndOtherAppliances) != null))
                {
                  continue;
                }
              }
              string mat = p.Material;
              if (!string.IsNullOrWhiteSpace(mat))
              {
                // A material matching the 3D-print regex excludes the part. The only exception
                // applies when the "unless clicked directly" setting is on and the part is the
                // very object, by reference, the processor was started from.
                if (Config.ApplicationSettings.NestingNeverEnqueuePartsWhereMaterialMatchesMaterial3DPrintRegex)
                {
                  if (!string.IsNullOrWhiteSpace(Config.ApplicationSettings.Material3DPrintRegex))
                  {
                    var rx = Config.ApplicationSettings.IsMaterial3DPrintRegexMatch(mat);

                    if (rx == true)
                    {
                      // 3d printed
                      if (!Config.ApplicationSettings.NestingNeverEnqueuePartsWhereMaterialMatchesMaterial3DPrintRegexUnlessClickedDirectly ||
                          startLocationInfo == null ||
                          !Object.ReferenceEquals(
                            startLocationInfo.ViewerObject,
                            p))
                      {
                        // no startLocationInfo or the part were not clicked directly
                        // take it out if it matches a 3dprintregex
                        continue;
                      }
                    }
                  }
                }
              }

              ret.Add(p as ToothPart);
            }
          }
        }
      }

      return ret;
    }
    public static List<ToothPart> FindPossiblePartsForNesting(List<Tooth> ApplicableTeeth, List<ToothPartType> restrictToThesePartTypes)
    {
      return FindPossiblePartsForNesting(ApplicableTeeth, restrictToThesePartTypes, null);
    }
    public static List<ToothPart> FindPossiblePartsForNesting(List<Tooth> ApplicableTeeth)
    {
      return FindPossiblePartsForNesting(ApplicableTeeth, null);
    }

    /// <summary>
    /// Reads the setting on every access; nothing is cached.
    /// </summary>
    public static bool ForceNesting
    {
      get
      {
        return Config.ApplicationSettings.ForceNesting;
      }
    }

    /// <summary>
    /// Any part type is accepted as input, and none is reported as modified.
    /// </summary>
    public override ToothPartTypeCollection GetInputParts()
    {
      ToothPartTypeCollection ret = ToothPartTypeCollection.All;

      GC.KeepAlive(this);
      return ret;
    }

    public override ToothPartTypeCollection GetModifiedParts()
    {
      // doesnt return any cause it only reconstructs stuff :
      ToothPartTypeCollection ret = ToothPartTypeCollection.None;

      GC.KeepAlive(this);
      return ret;
    }

    public override void FinalizeActionForTooth(Tooth t)
    {
    }

    /// <summary>
    /// Returns a filtered copy of parts, null input unchanged, or null when any dialog is
    /// cancelled. One pass classifies the parts. Up to three dialogs follow: monoblock versus base,
    /// thimble substructure versus crowns, and a warning listing parts not saved for production.
    /// </summary>
    public static List<ToothPart> CheckMergedPartsProcessorUsedForAllIfNotAskUser(List<ToothPart> parts)
    {
      if (parts == null)
        return parts;

      // A copy, so removals below never touch the caller's list.
      List<ToothPart> ret = new List<ToothPart>((IEnumerable<ToothPart>)parts);

      bool hasmonoblock = false;
      string monoblocknames = null;
      string notsavedbase = null;
      bool hasbase = false;
      bool hassavedbase = false;
      string notsaved = null;
      bool hasthimblesubstructure = false;
      bool hasthimblecrowns = false;

      foreach (ToothPart p in parts)
      {
        if (p.PartType == ToothPartType.AbutmentNesting)
        {
          // An AbutmentNesting part with at most one sub-object (a missing count counts as 0), or
          // one never processed by MergePartsProcessor, is listed as not saved and skips all other
          // checks.
          int? scount = p.GetMeshData_Int("SubObject_Count");
          if ((scount ?? 0) <= 1 || (p.GetProcessorsUsedCount(typeof(MergePartsProcessor)) == 0))
          {
            if (notsaved == null)
              notsaved = "";

            notsaved = notsaved + p.Name + Environment.NewLine;
            continue;
          }
        }

        // Monoblocks are recorded only for the question and the closing note; they never enter the
        // not-saved lists.
        if ((p.PartType == ToothPartType.Monoblock) || (p.PartType == ToothPartType.MonoblockWithLingualSulcus))
        {
          hasmonoblock = true;
          monoblocknames = monoblocknames + p.Name + Environment.NewLine;
          continue;
        }

        if (p.PartType == ToothPartType.MergedThimbleCrown)
        {
          hasthimblecrowns = true;
        }
        else if ((p.PartType == ToothPartType.ModelBuilderResult_ProstheticWithExternalBlock) ||
                 ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(p.PartType))
        {
          // A bridge or waxup whose tooth holds a ThimbleSubstructure counts as the substructure
          // side of the thimble question.
          if ((p.Tooth != null) && (p.Tooth[ToothPartType.ThimbleSubstructure] != null))
          {
            hasthimblesubstructure = true;
          }
        }

        if ((p.PartType == ToothPartType.ProstheticBase) || (p.PartType == ToothPartType.HybridBase))
        {
          hasbase = true;
        }

        // Used only to resolve the concrete bridge-split processor type for the saved check below.
        IDentalProcessorFactoryService processorFactoryService = DependencyLocator.GetDependency<IDentalProcessorFactoryService>();

        // A part counts as saved when it has a real file name and came from the model builder or
        // went through merging or bridge splitting. Saved parts skip the not-saved lists.
        if (!string.IsNullOrEmpty(p.FileName) && p.FileName != "uninitialized_string")
        {
          if ((p.PartType == ToothPartType.ModelBuilderResult_ProstheticBase) ||
              ToothPartTypeCollection.ModelBuilderResults.Contains(p.PartType) ||
              p.GetProcessorsUsed(typeof(MergePartsProcessor)) ||
              p.GetProcessorsUsed(processorFactoryService.GetConcreteTypeOfProcessor<IBridgeSplitProcessor>(true))
            )
          {
            if ((p.PartType == ToothPartType.ProstheticBase) || (p.PartType == ToothPartType.HybridBase))
            {
              hassavedbase = true;
            }

            continue;
          }
        }

        // Unsaved parts are listed unless production saving is off for them. Bases go to their own
        // list and also mark hasbase.
        if (!p.SaveFileForProductionDisabledForThisPart)
        {
          if (notsaved == null)
            notsaved = "";

          if ((p.PartType != ToothPartType.ProstheticBase) && (p.PartType != ToothPartType.HybridBase))
          {
            notsaved = notsaved + p.Name + Environment.NewLine;
          }
          else
          {
            hasbase = true;
            notsavedbase = notsavedbase + p.Name + Environment.NewLine;
          }
        }
      }

      // Asked only when monoblocks meet bases. "Ignore monoblock" is offered only when a saved
      // base exists. The response is the index of the chosen button, and a negative value or the
      // last index means cancel: with three buttons 2 cancels, with four 3 does.
      if (hasmonoblock && (hasbase || hassavedbase))
      {
        string[] buttonkeys;
        if (!hassavedbase)
        {
          buttonkeys = new string[] { "FullDentureMonoblockNestingQuestion.Yes", "FullDentureMonoblockNestingQuestion.No", "FullDentureMonoblockNestingQuestion.Cancel" };
        }
        else
        {
          buttonkeys = new string[] { "FullDentureMonoblockNestingQuestion.Yes", "FullDentureMonoblockNestingQuestion.No", "FullDentureMonoblockNestingQuestion.IgnoreMonoblock", "FullDentureMonoblockNestingQuestion.Cancel" };
        }
        string titlekey = "FullDentureMonoblockNestingQuestion.Title";
        string questionkey = "FullDentureMonoblockNestingQuestion";

        int response = DentalConfig.MultiMessageBox.Show(ConfigBase.Translation[titlekey], questionkey, null, buttonkeys);
        if ((response < 0) || (response >= buttonkeys.Length - 1))
        {
          // cancel
          return null;
        }

        switch (response)
        {
          // Keeps only monoblocks and returns at once, skipping the thimble question and the
          // not-saved warning.
          case 0/*yes*/:
            ret.Clear();
            foreach (var p in parts)
            {
              switch (p.PartType)
              {
                case ToothPartType.Monoblock:
                case ToothPartType.MonoblockWithLingualSulcus:
                  ret.Add(p);
                  break;
              }
            }
            return ret;

          case 1/*no*/:
            break;

          // Drops the monoblocks, keeps everything else, and goes on to the next checks.
          case 2/*ignore monoblock*/:
            ret.Clear();
            foreach (var p in parts)
            {
              switch (p.PartType)
              {
                case ToothPartType.Monoblock:
                case ToothPartType.MonoblockWithLingualSulcus:
                  break;

                default:
                  ret.Add(p);
                  break;
              }
            }
            break;
        }
      }

      // Asked when thimble crowns and bridges over thimble substructures are both present. 0 keeps
      // both, and any answer other than 0, 1 or 2 cancels.
      if (hasthimblesubstructure && hasthimblecrowns)
      {
        string[] buttons = new string[] { "NestingMergedThimbleSubstructureAndThimbleCrownsExistQuestion.Both", "NestingMergedThimbleSubstructureAndThimbleCrownsExistQuestion.OnlyThimbleSubstructure", "NestingMergedThimbleSubstructureAndThimbleCrownsExistQuestion.OnlyThimbleCrowns", "Cancel" };

        string titlekey = "NestingMergedThimbleSubstructureAndThimbleCrownsExistQuestion.Title";
        string questionkey = "NestingMergedThimbleSubstructureAndThimbleCrownsExistQuestion";

        int response = DentalConfig.MultiMessageBox.Show(ConfigBase.Translation[titlekey], questionkey, null, buttons);
        switch (response)
        {
          case 0:
            break;

          case 1:
          case 2:
            {
              // Filters ret in place: continue keeps an item, and reaching RemoveAt drops it. The
              // --i re-reads the index the next item shifted into, so no item is skipped.
              for (int i = 0; i < ret.Count; ++i)
              {
                var p = ret[i];

                switch (p.PartType)
                {
                  case ToothPartType.MergedThimbleCrown:
                    if (response == 2)
                      continue;
                    break;

                  default:
                    if (response != 2)
                      continue;
                    break;
                }
                ret.RemoveAt(i);
                --i;
              }
            }
            break;

          default:
            return null;
        }
      }

      string message;
      // Nothing unsaved, so no warning is shown.
      if ((notsavedbase == null) && (notsaved == null))
      {
        return ret;
      }
      else if (notsavedbase == null)
      {
        message = notsaved;
      }
      else if (notsaved == null)
      {
        message = notsavedbase;
      }
      else
      {
        message = notsaved + notsavedbase;
      }

      var partsnotsaved = ConfigBase.Translation["NestingDoesNotWorkForPartsThatWereNotSaved"] + ":" + Environment.NewLine + message;

      // When monoblocks are present, a note naming them is appended to the warning.
      if (hasmonoblock)
      {
        var monoblocknote = Environment.NewLine + ConfigBase.Translation["FullDentureMonoblockNestingDoesNotWorkForPartsThatWereNotSavedNote"] + Environment.NewLine + monoblocknames;
        partsnotsaved = partsnotsaved + monoblocknote;
      }

      // Cancel aborts the whole nesting. OK returns the parts, unsaved ones included.
      if (DentalConfig.SolverenMessageBox.Show(partsnotsaved, ConfigBase.Translation["DentalProcessors.NestingProcessor.Title"], MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
        return null;

      return ret;
    }

    /// <summary>
    /// Keeps the base class's teeth, but turns a positive priority to 0 when those teeth hold no
    /// nestable part.
    /// </summary>
    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
    {
      List<Tooth> ret = base.GetApplicableTeeth(tryTeeth, ref priority);

      if ((priority > 0) && (ret != null) && (ret.Count > 0) && (FindPossiblePartsForNesting(ret).Count == 0))
      {
        priority = 0;
      }

      GC.KeepAlive(this);
      return ret;
    }

    #region undo to increase RAM

    /// <summary>
    /// Stores a part in the hibernation undo control, then clears its mesh and mesh data. It does
    /// nothing without a control or a part. The first call also sets which extra vertex data the
    /// control keeps, if none was set.
    /// </summary>
    public void NestingPageCADMeshesToIncreaseRAM(ToothPart tp)
    {
      UndoRedoControlInformation undo = NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation;
      if (undo == null)
        return;

      if (tp == null)
        return;

      if (undo.AdditionalVertexDataFlagsToStore == null)
      {
        undo.AdditionalVertexDataFlagsToStore =
          (AdditionalVertexDataFlags.VertexData_UserPointMarker_1) | (AdditionalVertexDataFlags.VertexData_AdjacentTrianglesIndices);
      }

      // Meshes of 1000 triangles or fewer are not parked.
      if (tp.TriangleCount <= 1000)
        return;

      Type ti = typeof(ToothPart);
      // Exact type match, so objects of classes derived from ToothPart are never parked.
      if ((tp.GetType() != ti))
        return;

      // Each part is parked once; repeated calls for the same part return here.
      if (NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation.HasPart(tp))
        return;

      if (!ToothPartTypeCollection.ScanData.Contains(tp.PartType))
        return;

      // The part is stored before its mesh is cleared, so the undo step holds the data that
      // clearing removes.
      undo.AddPart(tp, true);
      tp.ClearMesh();
      tp.ClearMeshData();

      GC.KeepAlive(this);
    }

    /// <summary>
    /// Replays undo actions until none is left, which restores every parked mesh. It then disposes
    /// and nulls the control, so later parking calls return early. The hourglass is released in
    /// finally even if an undo throws.
    /// </summary>
    public void UndoNestingPageCADMeshesToIncreaseRAM()
    {
      HourGlassHolder hgh = null;
      try
      {
        if (NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation != null)
        {
          hgh = new HourGlassHolder();
          while (NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation.UndoAction(false))
          {
          }

          var dsp = NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation;
          dsp?.Dispose();
          NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation = null;
        }
      }
      finally
      {
        hgh?.Dispose();
      }
    }

    #endregion undo to increase RAM
  }
}
