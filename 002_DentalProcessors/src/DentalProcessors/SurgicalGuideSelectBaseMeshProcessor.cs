/*
 * Gates and runs the step that picks the base mesh a surgical guide is designed on.
 * GetApplicableTeeth combines settings, a one-time check, forbidden output parts, planning input
 * data, approval and registration state, and sets the priority from whether a base mesh is already
 * defined. PrepareAction snapshots the per-jaw design information of both jaws into a private
 * dictionary, and UndoAction writes those snapshots back. The static GetAllGuideDesignBaseMeshes
 * lists the candidate base meshes for a jaw side and guide type. Virtual members let a subclass
 * swap the design information and part collections while this logic stays shared.
 */
namespace DentalProcessors
{
  using DentalData;
  using DentalHelperLib;
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;

  public class SurgicalGuideSelectBaseMeshProcessor : ImplantPlanningProcessorBase
  {
    public const string MeshDataLabel_SurgicalGuideSelectBaseMeshProcessor_TiltProjectMatrixApplied = "SurgicalGuideSelectBaseMeshProcessor_TiltProjectMatrixApplied";
    public const string MeshDataLabel_SurgicalGuideSelectBaseMeshProcessor_LoadedMesh = "SurgicalGuideSelectBaseMeshProcessor_LoadedMesh";
    public bool IsLocked;
    /// <summary>
    /// Per-jaw snapshots written by SaveBackup and consumed by RestoreBackup. A null value marks a
    /// jaw that had no design information, and the field is set back to null once no entries
    /// remain.
    /// </summary>
    private Dictionary<JawType, SurgicalGuideDesignInformation> _guideDesignInformationBackup;

    public SurgicalGuideSelectBaseMeshProcessor()
    {
      this.IsLocked = false;
      try
      {
        this.ControlTypeName = "DentalProcessorControls.SurgicalGuide.SurgicalGuideSelectBaseMeshProcessorControl";
        // Same value that GetApplicableTeeth and GetForbiddenParts pass to
        // DongleActivatorCheckSyncT.
        this.m_DongleModuleID = 34;
        this.MultithreadAction = false;
      }
      catch
      {
        // If setup throws, the base part is disposed before the exception is rethrown.
        base.Dispose(true);
        throw;
      }
    }
    private void ReleaseUnmanagedResources()
    {
    }
    private void ReleaseManagedResources()
    {
      this.ReleaseUnmanagedResources();
    }

    /// <summary>
    /// Fixed answers to framework queries: no need-save-scene flag after accept, no DICOM object
    /// needed, not critical to output data, and available in standalone surgical guide mode.
    /// </summary>
    public override bool SetJawNeedSaveSceneFlagAfterAccept
    {
      [return: MarshalAs(UnmanagedType.U1)] get
      {
        return false;
      }
    }


    public override bool DicomObjectRequiredForProcessor
    {
      [return: MarshalAs(UnmanagedType.U1)] get
      {
        return false;
      }
    }
    public override bool IsCriticallyInfluencingOutputData
    {
      [return: MarshalAs(UnmanagedType.U1)] get
      {
        return false;
      }
    }

    public override bool IsAvailableInSurgicalGuideStandaloneMode
    {
      [return: MarshalAs(UnmanagedType.U1)] get
      {
        return true;
      }
    }

    public SurgicalGuideData.SurgicalGuideDesignInformationManipulator GuideDesignInformation
    {
      get
      {
        // Goes through the virtual GetGuideDesignInformation, so SaveBackup, RestoreBackup and the
        // workflow setters act on whichever design information a subclass returns.
        return this.GetGuideDesignInformation(this.GetJaw());
      }
    }

    public virtual JawType SelectedJawForGuideDesign
    {
      get
      {
        return this.GetJaw().ImplantPlanningData.SelectedJawForSurgicalGuideWorkflow;
      }
    }

    public virtual ToothPartTypeCollection CriticalParts
    {
      get
      {
        return ToothPartTypeCollection.CriticalPartsInSurgicalGuideSelectBaseMeshProcessor;
      }
    }

    public virtual ToothPartTypeCollection TopBottom
    {
      get
      {
        return ToothPartTypeCollection.SurgicalGuideTopBottom;
      }
    }

    public virtual bool IsUsedForFixationGuideDesign
    {
      [return: MarshalAs(UnmanagedType.U1)] get
      {
        return false;
      }
    }

    public virtual DentalData.SurgicalGuideData.SurgicalGuideDesignInformationManipulator GetGuideDesignInformation(DentalData.Jaw jaw)
    {
      // The fixation subclass overrides this to return FixationGuideDesignInformation. Every use
      // of GuideDesignInformation follows that choice.
      return jaw.SurgicalGuideData.SurgicalGuideDesignInformation;
    }


    #region ImplantPlanningProcessor Members

    public override System.Collections.Generic.List<DentalData.Tooth> GetApplicableTeeth(System.Collections.Generic.List<DentalData.Tooth> tryTeeth, ref int priority)
    {
      var teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
      // Nothing is offered outside implant planning mode, for an empty base result, or when the
      // first tooth's jaw lacks surgical guide or implant planning data.
      if (DentalData.Config.ApplicationSettings.ImplantPlanningMode && teeth.Count != 0 && teeth[0].Jaw?.SurgicalGuideData is { } && teeth[0].Jaw?.ImplantPlanningData is { })
      {
        // One-time check tracked in Module1.aasd: 1 while it runs, 2 on success. After a failure
        // it stays 1, so later calls return empty without rechecking.
        if (Module1.aasd == 0)
        {
          Module1.aasd = 1;
          if (!Module1.DongleActivatorCheckSyncT(34, 0))
          {
            Module1.auog();
            return new List<Tooth>();
          }
          Module1.aasd = 2;
        }
        else if (Module1.aasd == 1)
        {
          return new List<Tooth>();
        }
        if (DentalData.Config.ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled)
        {
          return new List<Tooth>();
        }
        var jaw = teeth[0].Jaw;
        // A jaw that already holds any forbidden part gets no teeth. When GetForbiddenParts' own
        // check has failed it returns All, so any part at all blocks the step.
        if (jaw.AllPartsOfTypes(this.GetForbiddenParts()).Count > 0)
        {
          return new List<Tooth>();
        }
        // A single tooth whose implant type is in ImplantTypesToBeSet but that lacks a
        // SurgicalGuidePlanningInputData part blocks the whole list.
        foreach (var tooth in teeth)
        {

          if (tooth != null)
          {
            ImplantTypeCollection implantTypesToBeSet = DentalHelperLib.ImplantPlanningHelper.ImplantTypesToBeSet;
            DentalData.ImplantType implantType = tooth.ImplantType;
            if (implantTypesToBeSet.Contains(implantType) && tooth[ToothPartType.SurgicalGuidePlanningInputData] == null)
            {
              return new List<Tooth>();
            }
          }
        }
        var hasImportedImplantPlanningInformationWithPreciseRegistration = jaw.HasImportedImplantPlanningInformationWithPreciseRegistration;
        // Needs either imported planning information with precise registration (null counts as
        // false) or an approved planning.
        if (!hasImportedImplantPlanningInformationWithPreciseRegistration.GetValueOrDefault(false) && !jaw.ImplantPlanningData.PlanningIsApproved)
        {
          return new List<Tooth>();
        }
        if (!jaw.ImplantPlanningData.HasEnoughRegistrationInformationToStartSurgicalGuideWorkflow)
        {
          return new List<Tooth>();
        }
        // Once the design information reports a defined base mesh, priority falls to 0. Until then
        // it is HighPriority.
        priority = this.GetGuideDesignInformation(jaw).IsBaseMeshDefined ? 0 : HighPriority;
        return teeth;

      }
      return new List<DentalData.Tooth>();
    }

    public override System.Nullable<bool> IsApplicableTooth(DentalData.Tooth t, System.Collections.Generic.List<DentalData.Tooth> tryTeeth, ref int toothPriority)
    {
      var isApplicableTooth = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
      // A base result of false is final. Null or true goes on to the jaw-side test.
      if (!isApplicableTooth.HasValue || isApplicableTooth.Value)
      {
        if (t.Jaw != null && t.Jaw.ImplantPlanningData != null && t.Jaw.SurgicalGuideData != null)
        {
          // Reads the jaw's workflow selection directly, not the virtual
          // SelectedJawForGuideDesign, so the fixation override does not change this test.
          JawType selectedJawForSurgicalGuideWorkflow = t.Jaw.ImplantPlanningData.SelectedJawForSurgicalGuideWorkflow;
          bool isOnSelectedJaw = selectedJawForSurgicalGuideWorkflow == JawType.BOTH_JAWS
            || (selectedJawForSurgicalGuideWorkflow == JawType.UPPER_JAW && t.IsUpper.GetValueOrDefault(false))
            || (selectedJawForSurgicalGuideWorkflow == JawType.LOWER_JAW && t.IsLower.GetValueOrDefault(false));
          // Example: with the upper jaw selected, a lower tooth gives false while an upper tooth
          // gives null. With both jaws selected, every tooth gives null.
          if (!isOnSelectedJaw)
            return new bool?(false);
          return new bool?();
        }
      }
      return new bool?(false);
    }

    public override ToothPartTypeCollection GetInputParts()
    {
      return new ToothPartTypeCollection(ToothPartType.SurgicalGuidePlanningInputData);
    }

    public override ToothPartTypeCollection GetModifiedParts()
    {
      return ToothPartTypeCollection.SurgicalGuideBasePartTypes;
    }

    public override ToothPartTypeCollection GetRequiredParts()
    {
      return this.GetInputParts();
    }

    public override ToothPartTypeCollection GetForbiddenParts()
    {
      // Same one-time pattern with Module1.aalt. While the check is pending or has failed, all
      // part types count as forbidden.
      if (Module1.aalt == 0)
      {
        Module1.aalt = 1;
        if (!Module1.DongleActivatorCheckSyncT(34, 0))
        {
          Module1.auog();
          return ToothPartTypeCollection.All;
        }
        Module1.aalt = 2;
      }
      else if (Module1.aalt == 1)
      {
        return ToothPartTypeCollection.All;
      }
      // Normally only existing planning result or template output meshes forbid the step.
      return new ToothPartTypeCollection(ToothPartType.SurgicalGuidePlanningResultMesh, ToothPartType.SurgicalGuideTemplateOutputMesh);

    }

    public override System.Nullable<bool> GetAutoAcceptOnWizardClose()
    {
      return new bool?(true);
    }

    public override void PrepareAction()
    {
      // Both jaws are snapshotted before the base action runs. SaveBackup skips a jaw already in
      // the dictionary, so a repeated PrepareAction keeps the earliest state.
      this.SaveBackup(JawType.UPPER_JAW);
      this.SaveBackup(JawType.LOWER_JAW);
      base.PrepareAction();
    }

    public override void UndoAction()
    {
      // The base undo runs first, then each jaw's design information is put back from its
      // snapshot.
      base.UndoAction();
      this.RestoreBackup(JawType.UPPER_JAW);
      this.RestoreBackup(JawType.LOWER_JAW);
    }

    public static List<ToothPart> GetAllGuideDesignBaseMeshes(Jaw jaw, IProcessor processor, JawType jawType, global::DentalData.SurgicalGuideData.GuideTypes forThisGuideType)
    {
      // A null jaw or processor, or a jaw type of NONE or BOTH_JAWS, gives an empty list.
      if (jaw != null && processor != null && jawType != JawType.NONE && jawType != JawType.BOTH_JAWS)
      {
        var baseMeshes = new List<ToothPart>();
        // Exact type comparison, so only FixationGuideSelectBaseMeshProcessor itself (not a
        // subclass of it) leaves out gingiva base meshes.
        bool isFixationGuideProcessor = processor.GetType() == typeof(FixationGuideSelectBaseMeshProcessor);
        using (var enumerator = jaw.AllPartsOfTypes(ToothPartTypeCollection.SurgicalGuideBasePartTypes).GetEnumerator())
        {
          while (enumerator.MoveNext())
          {
            DentalData.ToothPart currentPart = enumerator.Current;
            // Keeps parts on the requested jaw side that are not in both jaws.
            if (!currentPart.IsInBothJaws && (!isFixationGuideProcessor || (currentPart.PartType != ToothPartType.BaseMeshUpperGingiva && currentPart.PartType != ToothPartType.BaseMeshLowerGingiva)) && currentPart.JawType == jawType)
            {
              // Side effect: a BaseMeshBone2 part with no file name gets a prosthesis mesh path
              // under the jaw's project directory before filtering.
              if (currentPart.PartType == ToothPartType.BaseMeshBone2 && string.IsNullOrEmpty(currentPart.FileName))
                currentPart.FileName = ImplantPlanningHelper.GetFilePathOfProsthesisMesh(currentPart, jaw.ProjectDir);
              // Undefined accepts every remaining part. Tooth-supported excludes BaseMeshBone2 and
              // the bone-supported types. Gingiva- and bone-supported accept only their own type
              // lists. Any other guide type adds nothing.
              switch (forThisGuideType)
              {
                case global::DentalData.SurgicalGuideData.GuideTypes.Undefined:
                  baseMeshes.Add(currentPart);
                  break;
                case global::DentalData.SurgicalGuideData.GuideTypes.ToothSupported:
                  if (currentPart.PartType != ToothPartType.BaseMeshBone2 && !ToothPartTypeCollection.BaseMeshPartTypesForBoneSupportedSurgicalGuides.Contains(currentPart.PartType))
                    baseMeshes.Add(currentPart);
                  break;
                case global::DentalData.SurgicalGuideData.GuideTypes.GingivaSupported:
                  if (ToothPartTypeCollection.BaseMeshPartTypesForGingivaSupportedSurgicalGuides.Contains(currentPart.PartType))
                    baseMeshes.Add(currentPart);
                  break;
                case global::DentalData.SurgicalGuideData.GuideTypes.BoneSupported:
                  if (ToothPartTypeCollection.BaseMeshPartTypesForBoneSupportedSurgicalGuides.Contains(currentPart.PartType))
                    baseMeshes.Add(currentPart);
                  break;
              }
            }
          }
          return baseMeshes;
        }
      }
      return new List<ToothPart>();
    }

    public void SaveBackup(global::DentalData.JawType jawType)
    {
      // Does nothing without a jaw or surgical guide data. An existing entry for the jaw is never
      // overwritten.
      if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
      {
        if (_guideDesignInformationBackup != null && _guideDesignInformationBackup.ContainsKey(jawType))
        {
          return;
        }
        if (this._guideDesignInformationBackup == null)
        {
          this._guideDesignInformationBackup = new Dictionary<JawType, DentalData.SurgicalGuideDesignInformation>();
        }
        var forJaw = this.GuideDesignInformation.GetForJaw(jawType);
        if (forJaw == null)
        {
          // A null entry records that the jaw had no design information, which makes RestoreBackup
          // remove it later.
          this._guideDesignInformationBackup.Add(jawType, null);
          return;
        }
        // The snapshot is a new object holding only the seven settings listed. Any other state of
        // the live object is not saved.
        var surgicalGuideDesignInformation = new DentalData.SurgicalGuideDesignInformation();
        surgicalGuideDesignInformation.SelectedGuideType = forJaw.SelectedGuideType;
        surgicalGuideDesignInformation.PartUsedForGuideDesign = forJaw.PartUsedForGuideDesign;
        surgicalGuideDesignInformation.ChecksumAtFirstSelectionAsBaseMesh = forJaw.ChecksumAtFirstSelectionAsBaseMesh;
        surgicalGuideDesignInformation.SaveModifiedSurgicalGuideBaseMeshDuringOutputGeneration = forJaw.SaveModifiedSurgicalGuideBaseMeshDuringOutputGeneration;
        surgicalGuideDesignInformation.SurgicalGuideWorkflowMode = forJaw.SurgicalGuideWorkflowMode;
        surgicalGuideDesignInformation.EnableStackableGuideDesign = forJaw.EnableStackableGuideDesign;
        surgicalGuideDesignInformation.EnableFixationGuideDesign = forJaw.EnableFixationGuideDesign;
        this._guideDesignInformationBackup.Add(jawType, surgicalGuideDesignInformation);
      }
    }

    public void RestoreBackup(global::DentalData.JawType jawType)
    {
      if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null)
      {
        // A non-null snapshot is written back with SetForJaw and its entry removed. The dictionary
        // is dropped to null when that was the last entry.
        if (this._guideDesignInformationBackup != null && this._guideDesignInformationBackup.ContainsKey(jawType) && this._guideDesignInformationBackup[jawType] != null)
        {
          this.GuideDesignInformation.SetForJaw(jawType, this._guideDesignInformationBackup[jawType]);
          this._guideDesignInformationBackup.Remove(jawType);
          if (this._guideDesignInformationBackup.Count == 0)
          {
            this._guideDesignInformationBackup = null;
            return;
          }
        }
        else
        {
          // With no snapshot, or a null one, the jaw's design information is removed. Example: if
          // the upper jaw had information at PrepareAction and the lower had none, undo restores
          // the upper and deletes whatever the lower gained since.
          this.GuideDesignInformation.RemoveForJaw(jawType);
          if (this._guideDesignInformationBackup != null && this._guideDesignInformationBackup.Remove(jawType) && this._guideDesignInformationBackup.Count == 0)
          {
            this._guideDesignInformationBackup = null;
          }
        }
      }
    }

    public void SetSurgicalGuideWorkflowMode(SurgicalGuideData.SurgicalGuideWorkflows workflowMode, JawType jawType)
    {
      // Only UPPER_JAW and LOWER_JAW are handled; other jaw types, a missing jaw or missing guide
      // data are ignored.
      if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null && (jawType == JawType.UPPER_JAW || jawType == JawType.LOWER_JAW))
      {
        this.GuideDesignInformation.GetForJaw(jawType).SurgicalGuideWorkflowMode = workflowMode;
      }
    }

    public void ResetSurgicalGuideWorkflowMode(JawType jawType)
    {
      if (this.GetJaw() != null && this.GetJaw().SurgicalGuideData != null && (jawType == JawType.UPPER_JAW || jawType == JawType.LOWER_JAW))
      {
        // Resetting means setting the jaw's mode to undefined.
        this.GuideDesignInformation.GetForJaw(jawType).SurgicalGuideWorkflowMode = SurgicalGuideData.SurgicalGuideWorkflows.undefined;
      }
    }

    protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
      if (disposing)
      {
        try
        {
          this.ReleaseManagedResources();
          // This return sits inside try, so the finally still disposes the base. The second block
          // below therefore runs only when disposing is false.
          return;
        }
        finally
        {
          base.Dispose(true);
        }
      }
      try
      {
        this.ReleaseUnmanagedResources();
      }
      finally
      {
        base.Dispose(false);
      }
    }
    #endregion
  }
}
