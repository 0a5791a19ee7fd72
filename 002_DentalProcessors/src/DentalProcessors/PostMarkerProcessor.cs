/*
 * Places post scan markers for endo crown posts through the abutment marker logic. Both
 * PermitEndoCrownScanMarker and PermitEndoCrownDesign must be on; otherwise every part is
 * forbidden and no tooth is offered. The implant library can be narrowed to post entries, and at
 * most one tooth is returned per query. GetApplicableTeeth keeps the current tooth if it still
 * qualifies. Otherwise GetFirstHighPrioTooth picks one, using the priority that IsApplicableTooth
 * leaves behind.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
  public class PostMarkerProcessor : AbutmentMarkerProcessor
  {
    public PostMarkerProcessor()
    {
      this.m_DongleModuleID = 32;
      // Registers the entry filter below, which narrows the implant library choices for this step.
      AdditionalImplantLibraryEntryFilter = new Predicate<IImplantLibraryEntry>(ImplantLibraryEntryFilter);
    }

    /// <summary>
    /// An empty list, so no implant type is forbidden here.
    /// </summary>
    public override ImplantTypeCollection GetForbiddenImplantTypes()
    {
      return new ImplantTypeCollection(new ImplantType[0]);
    }

    /// <summary>
    /// A null entry is rejected. With the filter setting off, every entry passes. Otherwise the
    /// entry is resolved through a fresh ImplantConfig and kept only if the selected entry's
    /// library type is EndoCrownPost.
    /// </summary>
    public bool ImplantLibraryEntryFilter(IImplantLibraryEntry ie)
    {
      if (ie == null)
        return false;
      if (!DentalData.Config.ApplicationSettings.EndoCrownPostMarkerFilterImplantLibraryType)
        return true;
      ImplantConfig implantConfig = new ImplantConfig();
      implantConfig.SetSelectedRecursive(ie);
      return implantConfig.SelectedLibraryEntry != null && implantConfig.SelectedLibraryEntry.LibraryType == ImplantLibraryType.EndoCrownPost;
    }

    public override ToothPartTypeCollection GetForbiddenParts()
    {
      return DentalData.Config.ApplicationSettings.PermitEndoCrownScanMarker && DentalData.Config.ApplicationSettings.PermitEndoCrownDesign ? new ToothPartTypeCollection() : ToothPartTypeCollection.All;
    }

    public override ToothPartTypeCollection GetRequiredParts() => new ToothPartTypeCollection(ToothPartType.PostScanMarker);

    public override ImplantTypeCollection GetRequiredImplantTypes()
    {
      return new ImplantTypeCollection(ImplantType.EndoCrownPost);
    }

    public override ToothPartTypeCollection GetModifiedParts()
    {
      // The base result is extended with the unsegmented part types.
      return base.GetModifiedParts().Join(ToothPartTypeCollection.Unsegmented);
    }

    public override bool? IsApplicableTooth(
      Tooth t,
      List<Tooth> tryTeeth,
      ref int toothPriority)
    {
      // The base call is kept for its effect on toothPriority; its returned answer is ignored.
      base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
      foreach (ToothPart part in GetAllPartsForInput(t, false))
      {
        // Looks for a run flag keyed by tooth number, such as "PostMarkerRunForTooth21" for tooth
        // 21. Any stored value, even 0, resets the tooth's priority to 0.
        int? runMarker = part.GetMeshData_Int("PostMarkerRunForTooth" + t.ToothNumber.ToString());
        if (runMarker.HasValue)
        {
          toothPriority = 0;
          break;
        }
      }
      // Always null, so callers that use GetValueOrDefault(true) treat every tooth as applicable.
      return new bool?();
    }

    public override List<Tooth> GetApplicableTeeth(
      List<Tooth> tryTeeth,
      ref int priority)
    {
      if (!DentalData.Config.ApplicationSettings.PermitEndoCrownScanMarker || !DentalData.Config.ApplicationSettings.PermitEndoCrownDesign)
        return new List<Tooth>();
      List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
      if (applicableTeeth.Count == 0)
        return applicableTeeth;
      // The current tooth stays selected while it is still applicable, so the choice does not jump
      // between teeth.
      if (this.CurrentTooth != null && applicableTeeth.Contains(this.CurrentTooth))
        return new List<Tooth>(new Tooth[1]
        {
          this.CurrentTooth
        });
      Tooth firstHighPrioTooth = this.GetFirstHighPrioTooth(applicableTeeth, ref priority);
      return firstHighPrioTooth == null ? new List<Tooth>() : new List<Tooth>(new Tooth[1]
      {
        firstHighPrioTooth
      });
    }

    /// <summary>
    /// Returns the first tooth whose applicability check leaves a non-zero priority, and copies
    /// that priority into the caller's value. If none does, it returns the first tooth of the list,
    /// or null when no tooth was applicable. Because IsApplicableTooth returns null, any non-empty
    /// list sets the flag.
    /// </summary>
    public Tooth GetFirstHighPrioTooth(List<Tooth> tryTeeth, ref int priority)
    {
      bool anyToothApplicable = false;
      Tooth firstHighPrioTooth;
      foreach (Tooth tooth in tryTeeth)
      {
        firstHighPrioTooth = tooth;
        int toothPriority = 0;
        bool? isApplicable = this.IsApplicableTooth(firstHighPrioTooth, tryTeeth, ref toothPriority);
        if (isApplicable.GetValueOrDefault(true))
        {
          anyToothApplicable = true;
          if (toothPriority != 0)
          {
            priority = toothPriority;
            return firstHighPrioTooth;
          }
        }
      }
      if (!anyToothApplicable)
        return null;
      firstHighPrioTooth = tryTeeth[0];
      return firstHighPrioTooth;
    }
  }
}
