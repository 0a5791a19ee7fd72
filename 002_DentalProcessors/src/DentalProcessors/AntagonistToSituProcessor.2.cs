/*
 * After the user confirms, turns the antagonist parts of the selected crown teeth into situ parts
 * of their jaw. A second question decides whether mesh orientation is inverted or the action is
 * cancelled. The new situ parts are attached to each jaw tooth that is neither crown nor bridge,
 * and freeform and situ-adjust history is cleared on those teeth. Finally the selected teeth are
 * removed from the jaw.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
  public class AntagonistToSituProcessor : IProcessor
  {
    public override void FinalizeAction()
    {
      // Answering No leaves everything unchanged.
      if (SolverenMessageBox.Show(ConfigBase.Translation["ReallyConsiderAntagonistAsSituationModel"], "", MessageBoxButton.YesNo) == MessageBoxResult.No)
      {
        GC.KeepAlive((object) this);
      }
      else
      {
        List<ToothPart> toothPartList = new List<ToothPart>();
        Jaw jaw = this.ApplicableTeeth[0].Jaw;
        foreach (Tooth applicableTooth in this.ApplicableTeeth)
        {
          // An antagonist shared by several teeth is collected only once.
          if (!toothPartList.Contains(applicableTooth[ToothPartType.Antagonist]))
            toothPartList.Add(applicableTooth[ToothPartType.Antagonist]);
        }
        string empty = "";
        MessageBoxResult messageBoxResult = SolverenMessageBox.Show(ConfigBase.Translation["InvertSituOrientationQuestion"], empty, MessageBoxButton.YesNoCancel);
        if (messageBoxResult == MessageBoxResult.Cancel)
        {
          GC.KeepAlive((object) this);
          return;
        }
        // Yes keeps the orientation, No inverts every collected mesh, and Cancel aborts before any
        // part is changed.
        bool flag = messageBoxResult == MessageBoxResult.No;
        foreach (ToothPart toothPart in toothPartList)
        {
          if (flag)
            ((ViewerObject) toothPart).InvertMeshOrientation();
          toothPart.PartType = ToothPartType.Situ;
        }
        foreach (Tooth current1 in jaw.Teeth)
        {
          if (current1.ReconstructionType != ReconstructionType.Crown && current1.ReconstructionType != ReconstructionType.Bridge)
          {
            foreach (ToothPart current2 in toothPartList)
              current1.AddPart(current2);
            foreach (ToothPart part in current1.Parts)
            {
              part.ClearProcessorsUsed(typeof (FreeformProcessor));
              part.ClearProcessorsUsed(typeof (AdjustingSituProcessor));
            }
          }
        }
        // The selected teeth are removed only after their antagonists have been attached to the
        // remaining teeth.
        foreach (Tooth current in this.ApplicableTeeth)
          jaw.RemoveTooth(current);
        GC.KeepAlive((object) this);
      }
    }

    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
    {
      // Priority is always 0. A single non-crown tooth makes the result empty, and an empty input
      // comes back unchanged.
      priority = 0;
      foreach (Tooth tooth in tryTeeth)
      {
        if (tooth.ReconstructionType != ReconstructionType.Crown)
        {
          GC.KeepAlive((object) this);
          return new List<Tooth>();
        }
      }
      return tryTeeth;
    }
  }
}
