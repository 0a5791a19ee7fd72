/*
 * Decides which tooth parts an add/remove mesh step may load and which teeth it may run on, and
 * applies jaw transformations to the modified parts when it ends. In implant planning mode one of
 * two preset collections is returned, chosen by the jaw's imported registration info. Otherwise a
 * fixed list of fifteen part types is extended by settings. PrepareAction resets exception state
 * and stores an undo backup before the action, and FinalizeAction updates meshes after it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DentalData;
using DentalHelperLib;

#nullable disable
namespace DentalProcessors
{
  public class AddRemoveMeshProcessor : IProcessor
  {
    /// <summary>
    /// Shared by all instances and filled on first need in GetModifiedParts: null means not yet
    /// checked, and after that it holds whether the license allows the alignment and no library
    /// lock is required, so the check runs at most once per process.
    /// </summary>
    private static bool? productionBlankAlignmentLoadable;

    /// <summary>
    /// When false, GetApplicableTeeth accepts only the jaw's full set of teeth and rejects any
    /// multi-die tooth; when true, a partial set or a single multi-die tooth may pass.
    /// </summary>
    public bool AllowExecuteOnLessThenAllTeethOrMultiDieTeeth;

    public override void PrepareAction()
    {
      this.ProcessorExceptionReset();
      this.UndoActionStoreBackup(false);
    }

    public AddRemoveMeshProcessor()
    {
      this.AllowExecuteOnLessThenAllTeethOrMultiDieTeeth = false;
      // If setting these properties throws, the base is disposed before rethrowing, so the partly
      // built instance still releases its base resources.
      try
      {
        this.JawMovementAllowed = false;
        this.ControlTypeName = "DentalProcessorControls.AddRemoveMeshProcessorControl";
      }
      catch
      {
        base.Dispose(true);
        throw;
      }
    }

    private void DisposeManaged()
    {
      this.DisposeUnmanaged();
    }

    private void DisposeUnmanaged()
    {
    }

    [SuppressMessage("Microsoft.Usage", "CA2215:DisposeMethodsShouldCallBaseClassDispose")]
    [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults")]
    protected override void Dispose(bool disposing)
    {
      // Both paths reach base.Dispose with the matching flag through finally, so base cleanup runs
      // even if local cleanup throws; the managed path also runs the unmanaged cleanup.
      if (disposing)
      {
        try
        {
          this.DisposeManaged();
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
          this.DisposeUnmanaged();
        }
        finally
        {
          base.Dispose(false);
        }
      }
    }

    public override ToothPartTypeCollection GetModifiedParts()
    {
      if (Config.ApplicationSettings.ImplantPlanningMode)
      {
        if (this.GetJaw() != null)
        {
          bool? registration = this.GetJaw().HasImportedImplantPlanningInformationWithPreciseRegistration;
          // A null flag counts as false and falls through to the general implant planning
          // collection.
          if (registration.GetValueOrDefault(false))
            return ToothPartTypeCollection.LoadableInAddRemoveMeshProcessorForImportedImplantPlanningDataInSurgicalGuideMode;
        }
        return ToothPartTypeCollection.LoadableInAddRemoveMeshProcessorForImplantPlanning;
      }
      else
      {
        ToothPartTypeCollection andRemoveMeshProcessor = new ToothPartTypeCollection(new ToothPartType[15]
        {
          ToothPartType.IMC_Scan,
          ToothPartType.IMC_ToScan,
          ToothPartType.UpperJaw_Scan,
          ToothPartType.UpperJaw_ToScan,
          ToothPartType.LowerJaw_Scan,
          ToothPartType.IMC_1_Scan,
          ToothPartType.IMC_2_Scan,
          ToothPartType.IMC_3_Scan,
          ToothPartType.IMC_FromScan,
          ToothPartType.IMC_External_Scan,
          ToothPartType.IMC_External_1_Scan,
          ToothPartType.IMC_1_Product,
          ToothPartType.IMC_External_2_Scan,
          ToothPartType.IMC_2_Product,
          ToothPartType.IMC_3_Product
        });
        // Denture scans are allowed while this setting is unset; each other extra needs its
        // setting to be true.
        if (Config.ApplicationSettings.AddRemoveMeshAllowLoadDentureScan.GetValueOrDefault(true))
          andRemoveMeshProcessor.Add(ToothPartType.DentureScan);
        if (Config.ApplicationSettings.AddRemoveMeshAllowLoadScanAbutmentScan)
          andRemoveMeshProcessor.Add(ToothPartType.ScanAbutmentScan);
        if (Config.ApplicationSettings.AddRemoveMeshAllowLoadScanOfSubstructureDesign)
          andRemoveMeshProcessor.Add(ToothPartType.SubstructureScan);
        if (Config.ApplicationSettings.AbutmentRescanWorkflowSupported)
          andRemoveMeshProcessor.Add(ToothPartType.AbutmentScanAfterMilling);
        if (Config.ApplicationSettings.AddRemoveMeshAllowLoadProstheticProductionBlankAlignmentObject)
        {
          if (!AddRemoveMeshProcessor.productionBlankAlignmentLoadable.HasValue)
          {
            bool productionBlankRequired = false;
            bool? productionBlankAllowed = ProstheticToothPreset.ProductionBlankAlignment.IsProductionBlankAlignmentAllowedByLicense(false);
            bool flag = productionBlankAllowed.GetValueOrDefault(false) && !ProstheticToothPreset.ProductionBlankAlignment.IsProductionBlankDRMRequiredToBeLockedToLibrary(out productionBlankRequired);
            AddRemoveMeshProcessor.productionBlankAlignmentLoadable = new bool?(flag);
          }
          // When the alignment object is not loadable, the setting itself is switched off, so
          // later calls skip this block.
          if (AddRemoveMeshProcessor.productionBlankAlignmentLoadable.GetValueOrDefault(false))
            andRemoveMeshProcessor.Add(ToothPartType.ShapingAlignmentObject);
          else
            Config.ApplicationSettings.AddRemoveMeshAllowLoadProstheticProductionBlankAlignmentObject = false;
        }
        return andRemoveMeshProcessor;
      }
    }

    public override ToothPartTypeCollection GetModifiedPartsIndirectly() => new ToothPartTypeCollection((IEnumerable<ToothPartType>) ToothPartTypeCollection.AnatomicParts, (ToothPartTypeCollection) ToothPartType.Gingiva);

    public override ToothPartTypeCollection GetInputParts() => ToothPartTypeCollection.All.Minus((IEnumerable<ToothPartType>) ModelAlignmentProcessor.NotMovableInCorrectJawRelationAndCorrectAntagonistProcessor());

    public override void FinalizeAction()
    {
      foreach (ToothPart toothPart in this.GetAllPartsToModify(false))
      {
        // The jaw matrix is applied to each part's mesh; parts for which GetProcessorsUsed reports
        // this processor's type then re-read scan plugin data from their metadata.
        toothPart.ApplyTransformationToMeshUsingJawMatrix();
        if (toothPart.GetProcessorsUsed(this.GetType()))
          toothPart.ScanPluginsParseFromMetaData(false);
      }
    }

    public override List<Tooth> GetApplicableTeeth(
      List<Tooth> tryTeeth,
      ref int priority)
    {
      if (tryTeeth.Count == 0)
        return tryTeeth;
      // The first tooth's jaw stands for all offered teeth; for example, 10 offered from a jaw of
      // 14 with the flag false returns an empty list.
      if (!this.AllowExecuteOnLessThenAllTeethOrMultiDieTeeth && tryTeeth.Count < tryTeeth[0].Jaw.Teeth.Count)
        return new List<Tooth>();
      for (int index = 0; index < tryTeeth.Count; ++index)
      {
        if (tryTeeth[index].IsMultidie)
        {
          // A multi-die tooth passes only as the sole tooth offered with the flag true; every
          // other tooth needs a valid tooth number.
          if (tryTeeth.Count > 1 || !this.AllowExecuteOnLessThenAllTeethOrMultiDieTeeth)
            return new List<Tooth>();
        }
        else if (!tryTeeth[index].HasValidToothNumber)
          return new List<Tooth>();
      }
      return tryTeeth;
    }
  }
}
