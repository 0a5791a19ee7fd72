/*
 * Declares which tooth parts, reconstruction types and construction parameters a minimum-thickness
 * step reads, changes or refuses, and rebuilds thickness markers for one tooth in
 * FinalizeActionForTooth. That method does work only when UpdateThicknessMarker is set. It then
 * picks a branch from the part returned by GetPartForInput and from the support part the tooth
 * carries. Each branch either runs a temporary helper processor for that tooth or builds a marker
 * with MinThicknessMarkerMaker.GetMarker and presses source parts against it with AssureThickness.
 * Several Config.ApplicationSettings flags switch between these paths, so the same tooth can be
 * handled differently under different settings.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using static DentalBaseDotNet.ViewerObject;

namespace DentalProcessors
{
  public class MinThicknessProcessor : IProcessor
  {
    /// <summary>
    /// Set to false by the constructor; while false, FinalizeActionForTooth changes nothing on the
    /// tooth.
    /// </summary>
    public bool UpdateThicknessMarker;

    public MinThicknessProcessor()
    {

      // If any setup step throws, Dispose(true) runs before the exception is rethrown, so a
      // half-built processor still releases what it holds.
      try
      {
        UpdateThicknessMarker = false;

        // The control is named by its full type name as a string, not by a type reference.
        this.ControlTypeName = "DentalProcessorControls.MinThicknessProcessorControl";
        this.ModifiesOnlyOnePart = false;

        JawMovementAllowed = false;
      }
      catch
      {
        Dispose(true);
        throw;
      }
    }

    public override ToothPartTypeCollection GetModifiedParts()
    {
      // Modified parts are a fresh copy of the input parts plus AntagonistCollisionArea, which
      // FinalizeActionForTooth may remove, and BarProfile only when bar design is allowed for
      // waxup bottoms.
      ToothPartTypeCollection ret = new ToothPartTypeCollection(GetInputParts());
      ret.Add(ToothPartType.AntagonistCollisionArea);
      if (Config.ApplicationSettings.WaxupBottomAllowOnBarDesign)
        ret.Add(ToothPartType.BarProfile);
      // GC.KeepAlive keeps this instance reachable until the method has returned; the same call
      // closes most methods in these classes.
      GC.KeepAlive(this);
      return ret;
    }
    public override ToothPartTypeCollection GetForbiddenParts()
    {

      // Starts from every merged part type except CrownTop, then adds the remaining excluded
      // types; Telescope is excluded unless the telescope setting turns it on.
      ToothPartTypeCollection ret = ToothPartTypeCollection.MergedParts.Minus(ToothPartType.CrownTop);
      ret.Add(ToothPartType.MergedCrownBottom);
      ret.Add(ToothPartType.Waxup);
      ret.Add(ToothPartType.ExtraWaxup);
      if (!Config.ApplicationSettings.SetMinThicknessShowForTelescopes)
        ret.Add(ToothPartType.Telescope);
      ret.Add(ToothPartType.Thimble);
      GC.KeepAlive(this);
      return ret;
    }


    public override ToothPartTypeCollection GetInputParts()
    {
      // A new collection is built on each call, so callers and GetModifiedParts can add to it
      // without touching anyone else's copy.
      return new ToothPartTypeCollection(ToothPartType.Preparation, ToothPartType.PreparationBottom, ToothPartType.CrownBottom, ToothPartType.Inlay, ToothPartType.MergedPreparationBottom,
        ToothPartType.MergedPreparation, ToothPartType.Telescope, ToothPartType.InlayBottom, ToothPartType.MergedCrownSupport, ToothPartType.WaxupCrown, ToothPartType.AbutmentMount, ToothPartType.Abutment, ToothPartType.WaxupCrownSupport);
    }

    /// <summary>
    /// Returns 0 for a null tooth, and Single.MaxValue when the stored parameter is NaN, which in
    /// effect removes the upper limit; a stored 0.3 is returned as 0.3.
    /// </summary>
    public static double GetMinThicknessReduceValueAllowed(Tooth t)
    {
      if (t == null)
        return 0;
      double ret = t.GetConstructionParam(ConstructionParam.SETMINTHICKNESS_REDUCEVALUE_MAX);

      if (Double.IsNaN(ret))
        ret = Single.MaxValue;
      return ret;
    }

    public override ReconstructionTypeCollection GetForbiddenReconstructionType()
    {
      // Pontics and teeth without a reconstruction are refused, and so are DenturePart and Bar;
      // Abutment is refused too unless abutment minimum thickness is enabled in the settings.
      ReconstructionTypeCollection ret = ReconstructionTypeCollection.Pontics.Join(ReconstructionTypeCollection.TeethWithoutReconstruction);
      if (!Config.ApplicationSettings.SetMinThicknessShowAbutmentMinThickness)
        ret.Add(ReconstructionType.Abutment);

      ret.Add(ReconstructionType.DenturePart);
      ret.Add(ReconstructionType.Bar);
      GC.KeepAlive(this);
      return ret;
    }

    public override ConstructionParamCollection GetModifiedConstructionParameters()
    {
      return new ConstructionParamCollection(ConstructionParam.MIN_THICKNESS_EXCLUDED_NEIGHBOR_TEETH,
            ConstructionParam.SETMINTHICKNESS_REDUCE_MARKER, ConstructionParam.SETMINTHICKNESS_REDUCE_VALUE_MARGINAL_DISTAL,
            ConstructionParam.SETMINTHICKNESS_REDUCE_VALUE_MARGINAL_MESIAL, ConstructionParam.SETMINTHICKNESS_REDUCE_VALUE_GINGIVAL, ConstructionParam.SETMINTHICKNESS_REDUCE_VALUE_OCCLUSAL,
            ConstructionParam.CROWNBOTTOM_COPY_TO_ADJOINING_TEETH_VECTORS, ConstructionParam.SETMINTHICKNESS_REDUCEVALUE_MAX, ConstructionParam.MODELFORMING_REVERSERDP_ZMOVEVALUEINMM_VALUES);
    }

    public override void FinalizeActionForTooth(Tooth tooth)
    {
      {
        // Pontic, Metal and Model teeth are skipped entirely.
        if (!(ReconstructionTypeCollection.Pontics.Contains(tooth.ReconstructionType) || tooth.ReconstructionType == ReconstructionType.Metal || tooth.ReconstructionType == ReconstructionType.Model))
        {
          // The watchdog is read once here so that the same instance is handed to every helper
          // processor and marker call below.
          DentalBaseDotNet.AsyncOperationWatchDog wg = WatchDogOfAsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun;

          // This can be null; with the recreate setting, the collision area is still removed, but
          // no marker work follows.
          ToothPart modifiedPart = GetPartForInput(tooth);

          if (UpdateThicknessMarker)
          {
            // The collision area is removed before the null check on modifiedPart, so this happens
            // even when there is no input part.
            if (Config.ApplicationSettings.SetMinThicknessProcessorRecreatesCrownBottoms)
              tooth.RemovePartByType(ToothPartType.AntagonistCollisionArea);

            if (modifiedPart != null)
            {

              if (Config.ApplicationSettings.SetMinThicknessProcessorRecreatesCrownBottoms)
              {
                // For virtual-preparation parts, the old marker of the matching type is removed so
                // that the GetMarker call after the branches builds it fresh.
                if (ToothPartTypeCollection.VirtualPreparationsAndAllRelatedBaseAndTopParts.Contains(modifiedPart.PartType))
                  tooth.RemovePartByType(MinThicknessMarkerMaker.GetMinThicknessMarkerTypeForBottomType(modifiedPart.PartType));
              }

              //ermöglicht Bindung der Krone an den benachbarten Zahn (entfernen des Bereichs Präp-Möglicher Ameisen-Anteil)
              if (modifiedPart.PartType == ToothPartType.Preparation && tooth.ReconstructionType == ReconstructionType.FullCrown && !modifiedPart.GetProcessorsUsed(typeof(FreeformProcessor)))
              {
                // A full crown on a plain Preparation that FreeformProcessor has not touched goes
                // through a temporary OffsetCopingProcessor that stores no backups and shares this
                // run's async helper.
                using (OffsetCopingProcessor proc = new OffsetCopingProcessor())
                {
                  proc.IsTemporaryProcessorSoDontStoreBackupsAtAll = true;
                  proc.AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun = AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun;
                  proc.FinalizeActionForTooth(tooth);
                }
              }
              //ermöglicht Bindung des Inlays, bzw. Inlay-Veh.-Teil and den benachbarten Zahn (entfernen des Bereichs Präp-Möglicher Ameisen-Anteil)
              else if (modifiedPart.PartType == ToothPartType.PreparationBottom && tooth.ReconstructionType == ReconstructionType.Inlay && !modifiedPart.GetProcessorsUsed(typeof(FreeformProcessor)))
              {
                // The inlay counterpart: a PreparationBottom on an Inlay tooth that
                // FreeformProcessor has not touched gets a temporary OffsetInlayProcessor that
                // shares the watchdog and async helper.
                using (OffsetInlayProcessor proc = new OffsetInlayProcessor())
                {
                  proc.AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun = AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun;
                  proc.WatchDog = wg;
                  proc.IsTemporaryProcessorSoDontStoreBackupsAtAll = true;
                  proc.FinalizeActionForTooth(tooth);
                }
              }
              // z.B. OK 16.3, da Präp.4++
              else if (tooth[ToothPartType.MergedCrownSupport] != null && modifiedPart != tooth[ToothPartType.MergedCrownSupport])
              {
                // Every Telescope part is tagged with the mesh value
                // FreeformProcessorRequiresMinThicknessUpdate = 1 before either sub-path runs.
                foreach (var p in tooth.GetAllPartsByType(ToothPartType.Telescope))
                {
                  p.SetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate", 1);
                }
                if (Config.ApplicationSettings.SetMinThicknessProcessorRecreatesCrownBottoms)
                {
                  // With the recreate setting, the crown bottom is rebuilt by a
                  // CrownBottomProcessor limited to this tooth, with model readaptation and forced
                  // marker creation, while modifiedPart is locked against other threads.
                  using (CrownBottomProcessor proc = new CrownBottomProcessor())
                  {
                    proc.WatchDog = wg;
                    proc.IsTemporaryProcessorSoDontStoreBackupsAtAll = true;
                    using (new MultiThreadModificationLock(modifiedPart))
                    {
                      proc.Teeth = new List<Tooth>() { tooth };
                      proc.AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun = this.AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun;
                      proc.WatchDog = wg;
                      proc.m_FinalizeActionCallsReadaptModels = true;
                      proc.m_FinalizeActionForceCreateMinThicknessMarkers = true;
                      proc.DoNonInteractivePrepareAndFinalizeAction();
                    }
                  }
                }
                else
                {
                  ToothPart tp;
                  // Under the special waxup-bottom handling, a tooth that has a WaxupBottom but no
                  // Thimble gets no marker here, so AssureThickness is skipped for it.
                  if (Config.ApplicationSettings.WaxupBottomSpecialMinThicknessHandlingForCrownsAndAbutments && tooth[ToothPartType.WaxupBottom] != null && tooth[ToothPartType.Thimble] == null)
                  {
                    tp = null;
                  }
                  else
                  {
                    tp = MinThicknessMarkerMaker.GetMarker(tooth, ProcessorException, wg);
                  }
                  if (tp != null)
                  {
                    // Each crown-bottom or preparation part on the tooth is locked on its own
                    // while AssureThickness adjusts it against marker tp.
                    ToothPartTypeCollection teleSourceParts = new ToothPartTypeCollection(ToothPartType.CrownBottom, ToothPartType.Preparation, ToothPartType.MergedPreparation, ToothPartType.MergedPreparationBottom);
                    foreach (ToothPart teleSourcePart in tooth.GetAllPartsByType(teleSourceParts))
                    {
                      using (new MultiThreadModificationLock(teleSourcePart))
                        MinThicknessMarkerMaker.AssureThickness(teleSourcePart, tp, wg);
                    }
                  }
                }
              }
              // z.B. Okklu 16.2, da Prep++
              else if (tooth[ToothPartType.InlayBottom] != null && modifiedPart != tooth[ToothPartType.InlayBottom])
              {
                //referenziert außerhalb des Zahns -> wird nicht im Bild bestätigt da dieser verändert wird
                if (Config.ApplicationSettings.SetMinThicknessProcessorRecreatesCrownBottoms)
                {
                  // The inlay-bottom variant of the crown-bottom rebuild: the same flags, but
                  // InlayBottomProcessor is used and the lock is taken before the processor is
                  // created.
                  using (new MultiThreadModificationLock(modifiedPart))
                  {
                    using (InlayBottomProcessor proc = new InlayBottomProcessor())
                    {
                      proc.WatchDog = wg;
                      proc.IsTemporaryProcessorSoDontStoreBackupsAtAll = true;
                      proc.Teeth = new List<Tooth>() { tooth };
                      proc.AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun = this.AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun;
                      proc.m_FinalizeActionCallsReadaptModels = true;
                      proc.m_FinalizeActionForceCreateMinThicknessMarkers = true;
                      proc.DoNonInteractivePrepareAndFinalizeAction();
                    }
                  }
                }
                else
                {
                  // Without the recreate setting, the inlay-side parts (Inlay, CrownBottom,
                  // PreparationBottom) are each pressed against a freshly built marker.
                  ToothPart tp = MinThicknessMarkerMaker.GetMarker(tooth, ProcessorException, wg);
                  if (tp != null)
                  {
                    ToothPartTypeCollection teleSourceParts = new ToothPartTypeCollection(ToothPartType.Inlay, ToothPartType.CrownBottom, ToothPartType.PreparationBottom);
                    foreach (ToothPart teleSourcePart in tooth.GetAllPartsByType(teleSourceParts))
                    {
                      using (new MultiThreadModificationLock(teleSourcePart))
                        MinThicknessMarkerMaker.AssureThickness(teleSourcePart, tp, wg);
                    }
                  }
                }
              }
              else if (tooth[ToothPartType.WaxupCrownSupport] != null && modifiedPart != tooth[ToothPartType.WaxupCrownSupport])
              {
                // The WaxupCrownSupport branch depends on no setting: it always builds a marker
                // and applies AssureThickness to the waxup crown and crown-bottom or preparation
                // parts.
                ToothPart tp = MinThicknessMarkerMaker.GetMarker(tooth, ProcessorException, wg);
                if (tp != null)
                {
                  ToothPartTypeCollection teleSourceParts = new ToothPartTypeCollection(ToothPartType.WaxupCrown, ToothPartType.CrownBottom, ToothPartType.Preparation, ToothPartType.MergedPreparation, ToothPartType.MergedPreparationBottom);
                  foreach (ToothPart teleSourcePart in tooth.GetAllPartsByType(teleSourceParts))
                  {
                    using (new MultiThreadModificationLock(teleSourcePart))
                      MinThicknessMarkerMaker.AssureThickness(teleSourcePart, tp, wg);
                  }
                }
              }
              else if (tooth[ToothPartType.Abutment] != null && modifiedPart != tooth[ToothPartType.Abutment])
              {
                ToothPart tp;
                // With special handling and a WaxupBottom, the marker is built against the
                // Abutment part itself; either way, a non-null marker leads to updating the
                // existing abutment bottom rather than calling AssureThickness.
                if (Config.ApplicationSettings.WaxupBottomSpecialMinThicknessHandlingForCrownsAndAbutments && tooth[ToothPartType.WaxupBottom] != null)
                {
                  tp = MinThicknessMarkerMaker.GetMarker(tooth, tooth[ToothPartType.Abutment], ProcessorException, wg);
                }
                else
                {
                  tp = MinThicknessMarkerMaker.GetMarker(tooth, ProcessorException, wg);
                }

                if (tp != null)
                {
                  AbutmentBottomProcessor.UpdateExistingAbutmentBottomAfterAbutmentSupportChanged(tooth, true, wg);
                }
              }

              // After whichever branch ran, a marker is requested once more: bound to modifiedPart
              // for virtual-preparation parts, and tooth-wide otherwise.
              if (ToothPartTypeCollection.VirtualPreparationsAndAllRelatedBaseAndTopParts.Contains(modifiedPart.PartType))
                //err/ok für 24.2/1.3 und PC/VB für Zahne 22/23, wobei selbiger Fehler bei (Abutment-)CrownBottom One Click Assistant bestehen kann
                MinThicknessMarkerMaker.GetMarker(tooth, modifiedPart, ProcessorException, wg);
              else//err für Teleskop, nicht abschirmen
                MinThicknessMarkerMaker.GetMarker(tooth, ProcessorException, wg);
            }
          }
        }
      }

      GC.KeepAlive(this);
    }

    /// <summary>
    /// Looks in order for WaxupBottom, then VirtualPreparation, then, only when bar design is
    /// allowed, a Bar that BarDesignHelper reports as a split denture bar; returns null for a null
    /// tooth or when none is found.
    /// </summary>
    public virtual ToothPart GetWaxupBottomOrPreparationPart(Tooth t)
    {
      if (t == null)
        return null;
      ToothPart tp = t[ToothPartType.WaxupBottom];
      if (tp == null)
      {
        tp = t[ToothPartType.VirtualPreparation];
        if (tp == null && Config.ApplicationSettings.WaxupBottomAllowOnBarDesign)
        {
          ToothPart bar = t[ToothPartType.Bar];
          if (bar != null && BarDesignHelper.IsSplitDentureBar(bar))
          {
            GC.KeepAlive(this);
            return bar;
          }
        }
      }

      return tp;
    }
  }
}
