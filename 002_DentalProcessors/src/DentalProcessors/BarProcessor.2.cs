/*
 * Decides which teeth a bar can be built on and gives access to the bar edit interfaces that sit
 * on the Bar parts of those teeth. GetApplicableTeeth filters candidate teeth and lowers the
 * priority for some of them. BarEditInterfaces is rebuilt from ApplicableTeeth on every read, and
 * the current/first/all properties and AxisInsertion work through it. FinalizeAction turns editing
 * off on every interface. The backup list of attachments is checked by
 * AllowRemovePartFromToothBackup and released during disposal.
 */
namespace DentalProcessors;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

/// <summary>
/// Constructs a bar on the applicable teeth.
/// </summary>
public class BarProcessor : IProcessor
  {

  public DefinePlaneInSpaceInformation m_DefinePlaneInSpaceInformationOcclusal = null;
  public DentalHelperLib.UndoRedoControlInformation m_UndoRedoControlInformation = new DentalHelperLib.UndoRedoControlInformation();
  public BarLibrary barLibrary = null;

  public double m_resolution = 0.2;

  /// <summary>
  /// Attachments kept in the scene while a backup is cancelled; AllowRemovePartFromToothBackup
  /// refuses to remove any live part in this list, and DisposeManagedStuff disposes only those no
  /// longer on any tooth.
  /// </summary>
  protected List<ToothPart> _OldAttachmentsInSceneThatShouldNotBeDisposedRightNowDueToBackupCancel = null;

  /// <summary>
  /// The getter sums the axis of every interface and normalizes the sum, for example (0,0,1) and
  /// (0,1,0) give about (0,0.707,0.707). The setter writes the same axis to each interface.
  /// </summary>
  public Vec3 AxisInsertion
    {
    get
      {
      Vec3 axis = new Vec3(0.0, 0.0, 0.0);
      foreach (BarEditInterface bei in this.BarEditInterfaces)
        {
        axis += bei.AxisInsertion;
        }
      return axis.GetNormalized();
      }

    set
      {
      foreach (BarEditInterface bei in this.BarEditInterfaces)
        {
        bei.AxisInsertion = value;
        }
      }
    }

  /// <summary>
  /// Dongle module 8 is the one checked in GetForbiddenReconstructionType.
  /// </summary>
  public BarProcessor()
    : base()
    {
    this.ControlTypeName = "DentalProcessorControls.BarProcessorControl";
    this.ModifiesOnlyOnePart = false;
    this.MultithreadAction = false;
    this.m_DongleModuleID = 8;
    this.JawMovementAllowed = false;
    }
  /// <summary>
  /// Both branches call base.Dispose in a finally block, so the base cleanup still runs if the
  /// processor's own cleanup throws.
  /// </summary>
  protected override void Dispose(bool disposing)
    {
    if (disposing)
      {
      try
        {
        DisposeUnmanagedAndManagedStuff();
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
        DisposeManagedStuff();
        }
      finally
        {
        base.Dispose(false);
        }
      }


    }
  public Boolean AllowRemovePartFromToothBackup(ToothPart tp)
    {
    // Returns false only for a non-null, undisposed part that is in the backup list. A null list,
    // null part or disposed part gives true.
    if(tp != null && !tp.IsDisposedViewerObject)
      {
      if(this._OldAttachmentsInSceneThatShouldNotBeDisposedRightNowDueToBackupCancel != null)
        {
        if(this._OldAttachmentsInSceneThatShouldNotBeDisposedRightNowDueToBackupCancel.Contains(tp))
          {
          return false;
          }
        }
      }
    return true;
    }
  /// <summary>
  /// Dispose all resources held by this processor.
  /// </summary>
  private void DisposeUnmanagedAndManagedStuff()
    {
    // No separate unmanaged cleanup is done here; this delegates to the managed cleanup.
    DisposeManagedStuff();
    }
  /// <summary>
  /// Release the undo information, the bar library and the backed up attachments.
  /// </summary>
  private void DisposeManagedStuff()
    {
    if (this.m_UndoRedoControlInformation != null)
      {
      this.m_UndoRedoControlInformation.Dispose();
      }
    // Setting the fields to null makes a second call skip the undo information and the backup
    // list, so nothing is disposed twice.
    this.m_UndoRedoControlInformation = null;
    this.barLibrary = null;
    if(this._OldAttachmentsInSceneThatShouldNotBeDisposedRightNowDueToBackupCancel != null)
      {
      foreach(ToothPart tp in this._OldAttachmentsInSceneThatShouldNotBeDisposedRightNowDueToBackupCancel)
        {
        if(!tp.IsDisposedViewerObject)
          {
          // Parts still attached to a tooth are left alone; only orphaned, undisposed attachments
          // are disposed here.
          if(tp.Teeth.Count == 0)
            {
            if(tp != null) tp.Dispose();
            }
          }
        }
      }
    this._OldAttachmentsInSceneThatShouldNotBeDisposedRightNowDueToBackupCancel = null;
    }
  /// <summary>
  /// Get the configuration parameters that are modified by this processor.
  /// The default is an empty list.
  /// </summary>
  /// <returns>A list of modified configuration parameters.</returns>
  public override ConstructionParamCollection GetModifiedConstructionParameters()
    {
    return new ConstructionParamCollection(
      ConstructionParam.RemoveAttachment,
      ConstructionParam.StatusInformation
      );
    }

  /// <summary>
  /// Get all parts that are modified when executing this processor.
  /// The default is an empty list.
  /// </summary>
  /// <returns>A list of modified part types.</returns>
  public override ToothPartTypeCollection GetModifiedParts()
    {
    // Bar, pillars, both pillar connectors and every type in BarAttachedParts.
    return new ToothPartTypeCollection(
      ToothPartType.BarPillar,
      ToothPartType.Bar,
      ToothPartType.BarPillarConnectorL,
      ToothPartType.BarPillarConnectorR
      ).Join(ToothPartTypeCollection.BarAttachedParts);
    }

  /// <summary>
  /// Get all parts that are required to be on the teeth.
  /// If the collection is empty then any part is acceptable.
  /// The default is an empty set.
  /// </summary>
  /// <returns>A list of required part types.</returns>
  public override ToothPartTypeCollection GetInputParts()
    {
    return new ToothPartTypeCollection(
      ToothPartType.Abutment,
      ToothPartType.AbutmentCoping,
      ToothPartType.Attachment,
      ToothPartType.RetentionPart,
      ToothPartType.Crown,
      ToothPartType.Prep).Join(ToothPartTypeCollection.Pontics);
    }


  /// <summary>
  /// Get the anatomic part of a tooth t.
  /// </summary>
  public ToothPart GetAnatomicPart(Tooth t)
    {
    // Checks Crown, then Composite, then Prep, and returns null if the tooth has none of them.
    if (t == null) return null;
    ToothPart p = t[ToothPartType.Crown];
    if (p == null)
      {
      p = t[ToothPartType.Composite];
      if (p == null)
        {
        p = t[ToothPartType.Prep];
        }
      }
    return p;
    }

  /// <summary>
  /// Get the pillar part of a tooth t.
  /// </summary>
  public ToothPart GetPillarPart(Tooth t)
    {
    if (t == null)
      return null;
    // A non-Prep input part serves as the pillar unless it is a pontic, which yields null.
    ToothPart p = GetPartForInput(t);
    if (p != null
      && p.PartType != ToothPartType.Prep
      )
      {
      if (ToothPartTypeCollection.Pontics.Contains(p.PartType))
        return null;
      return p;
      }
    // A Prep input, or no input part, falls through to the tooth's Model, then DigitizedModel,
    // otherwise null.
    p = null;
    if (p == null)
      {
      p = t[ToothPartType.Model];
      if (p == null)
        {
        p = t[ToothPartType.DigitizedModel];
        }
      }
    return p;
    }

  /// <summary>
  /// Reconstruction types that are not allowed to be reconstructed in this processor.
  /// The default is an empty list.
  /// </summary>
  /// <returns>A list of forbidden reconstruction types.</returns>
  public override ReconstructionTypeCollection GetForbiddenReconstructionType()
    {
    // With the module activated nothing is forbidden (null). Otherwise every reconstruction type
    // is forbidden, so the processor cannot be used.
    if (Module1.DongleActivatorCheckSyncT(this.m_DongleModuleID, 0))
      {
      return null;
      }
    else {
      return ReconstructionTypeCollection.All;
    }
    }

  /// <summary>
  /// Get all parts that must not be on the teeth.
  /// The default is an empty set.
  /// </summary>
  /// <returns>A list of forbidden part types.</returns>
  public override ToothPartTypeCollection GetForbiddenParts()
    {
    return new ToothPartTypeCollection(ToothPartType.Bridge).Join(ToothPartTypeCollection.MergedBridgesOrWaxups);
    }


    /// <summary>
    /// Every bar interface, not only the current one, loses editing and its pillar parts.
    /// </summary>
    public override void FinalizeAction()
      {
      foreach(BarEditInterface bei in this.BarEditInterfaces)
        {
        bei.IsEditEnabled = false;
        bei.RemovePillarParts();
        }
      }
   

  public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref Int32 priority)
    {
    Int32 barToothCount = 0;
    // The base result is extended below with bar-attached teeth lacking forbidden parts, then
    // filtered in place.
    var res = base.GetApplicableTeeth(tryTeeth, ref priority);
    if(res == null) return new List<Tooth>();
    foreach(var t in tryTeeth)
      {
      if(t.ReconstructionType != ReconstructionType.None
        && t.ReconstructionType == ReconstructionType.BarAttched
        && t.GetPartByType(this.GetForbiddenParts()) == null
        && !res.Contains(t)
        )
        res.Add(t);
      }
    var partsOk = 0;
    int count2 = 0;
    // The guard is needed because the do-while body indexes res[0] before testing the count.
    if (res.Count > 0)
      {
      do
        {
        Tooth t = res[count2];

        // Any tooth that already carries a BarPillar sets priority to 0.
        if (t[ToothPartType.BarPillar] != null)
          {
          priority = 0;
          }

        var p = GetPartForInput(t);

        // Counted before filtering, so a bar tooth that is removed later still counts toward
        // barToothCount.
        if (t.ReconstructionType == ReconstructionType.BarAttched)
          {
          barToothCount++;
          }
        else if (t.ReconstructionType == ReconstructionType.AttachmentOnBar)
          {
          barToothCount++;
          }
        // Teeth with no input part stay in the list but do not add to partsOk.
        if (p != null)
          {
          // Implant teeth need a Model. TiBaseBeforeImpl also needs both a RetentionPart and a
          // Coping, otherwise the tooth is dropped.
          if (t.ImplantType != ImplantType.None && t.ImplantType != ImplantType.ImplantLessAbutment)
            {
            if(t[ToothPartType.Model] == null)
              {
              res.RemoveAt(count2);
              // Decrementing after RemoveAt makes the increment at the loop end revisit the same
              // index, which now holds the next tooth.
              count2--;
              }
            else if(t.ImplantType == ImplantType.TiBaseBeforeImpl
              && (t[ToothPartType.RetentionPart] == null || t[ToothPartType.Coping] == null))
              {
              res.RemoveAt(count2);
              count2--;
              }
            else
              {
              partsOk++;
              }
            }
          else if (t.ReconstructionType != ReconstructionType.PrimaryCopingOntheModel
            && t[ToothPartType.Prep] == null
            && t[ToothPartType.Composite] == null
            && t[ToothPartType.Core] == null
            && t.GetPartByType(ToothPartTypeCollection.Adapted) == null
            )
            {
            // Non-implant teeth without Prep, Composite, Core or an Adapted part are dropped,
            // except for PrimaryCopingOntheModel.
            res.RemoveAt(count2);
            count2--;
            }
          else if (t.ReconstructionType == ReconstructionType.BarAttched)
            {
            if (t[ToothPartType.Coping] != null)
              {
              // With a Coping present, an Abutment, RetentionPart or AbutmentCoping input is kept
              // only if its type is in Adapted. Any other input keeps the tooth and sets priority
              // to 0.
              if (p.PartType == ToothPartType.Abutment || p.PartType == ToothPartType.RetentionPart || p.PartType == ToothPartType.AbutmentCoping)
                {
                if (!ToothPartTypeCollection.Adapted.Contains(p.PartType))
                  {
                  res.RemoveAt(count2);
                  count2--;
                  }
                else
                  {
                  partsOk++;
                  }
                }
              else
                {
                priority = 0;
                partsOk++;
                }
              }
            }
          else if (t[ToothPartType.Coping] != null)
            {
            // For the three primary coping types, a non-Abutment input lowers priority to 0. Every
            // coping tooth here adds to partsOk.
            if (t.ReconstructionType == ReconstructionType.PrimaryCoping || t.ReconstructionType == ReconstructionType.PrimaryCopingImplantLess || t.ReconstructionType == ReconstructionType.PrimaryCopingOnImplant)
              {
              if (p.PartType != ToothPartType.Abutment)
                {
                priority = 0;
                }
              }
            partsOk++;
            }
          }
        count2++;
        }
      while (count2 < res.Count);

      // Needs at least one accepted part and one bar-related tooth. Example: a single BarAttched
      // tooth with no implant, a Prep, a Coping and a Crown input gives partsOk 1, barToothCount 1
      // and priority 0, and is returned.
      if (partsOk >= 1 && barToothCount != 0)
        {
        return res;
        }
      }

    return new List<Tooth>();
    }

  /// <summary>
  /// Returns the first interface flagged IsLastUIBarInterface, or null when none is flagged.
  /// </summary>
  public BarEditInterface BarEditInterfaceCurrentOrNull
    {
    get
      {
      foreach (BarEditInterface bei in this.BarEditInterfaces)
        {
        if(bei.IsLastUIBarInterface)
          {
          return bei;
          }
        }
      return null;
      }
    }
  public BarEditInterface BarEditInterfaceCurrentOrFirst
    {
    get
      {
      BarEditInterface b = this.BarEditInterfaceCurrentOrNull;
	    if (b != null)
		    {
		    return b;
		    }
      // With no flagged interface, the first one in ApplicableTeeth order is used, or null when
      // there are none.
      if(this.BarEditInterfaces != null)
        {
        if(this.BarEditInterfaces.Count > 0)
          {
          return this.BarEditInterfaces[0];
          }
        }
      return null;
      }
    }
  public List<BarEditInterface> BarEditInterfaceCurrentOrAll
    {
    get
      {
      // A flagged interface is wrapped in a new one-element list. Otherwise the full list is
      // returned.
      BarEditInterface b = this.BarEditInterfaceCurrentOrNull;
      if (b == null)
        {
        return this.BarEditInterfaces;
        }
      List<BarEditInterface> tmp = new List<BarEditInterface>();
      tmp.Add(b);
      return tmp;
      }
    }
  public List<BarEditInterface> BarEditInterfaces
    {
    get
      {
      // Built fresh on every read; the same interface object found on several teeth is listed
      // once, in the order of ApplicableTeeth.
      List<BarEditInterface> bList = new List<BarEditInterface>();
      foreach (Tooth t in this.ApplicableTeeth)
        {
        BarEditInterface bei = t[ToothPartType.Bar] as BarEditInterface;
        if (bei != null)
          {
          if (!bList.Contains(bei))
            {
            bList.Add(bei);
            }
          }
        }
    return bList;
    }
  }
  }
