/*
 * Turns opposing-jaw situation scans into situation-model (SITU) parts shared by the remaining
 * teeth of the jaw, after asking the user twice. The first question can abort; the second either
 * keeps or inverts the mesh orientation, or cancels. Nothing is changed before both answers are
 * given. The processor applies only when every tried tooth is a skeletal primary coping, and those
 * teeth are removed from the jaw once their scan parts have been handed on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalConfig;
using System.Windows;

namespace DentalProcessors
{
    public class AntagonistToSituProcessor : IProcessor
    {
        /// <summary>
        /// Needs at least one applicable tooth, because the jaw is read from the first one before
        /// the teeth are removed from it at the end.
        /// </summary>
        public override void FinalizeAction()
        {
            string cap = "";
            string message = ConfigBase.Translation["ReallyConsiderAntagonistAsSituationModel"];
            MessageBoxResult result = SolverenMessageBox.Show(message, cap, MessageBoxButton.YesNo);
            if (result == MessageBoxResult.No)
            {
                GC.KeepAlive(this);
                return;
            }

            List<ToothPart> toothPartList = new List<ToothPart>();
            Jaw jaw = ApplicableTeeth[0].Jaw;
            // Several teeth may hold the same situation part, so each part is collected once.
            foreach (Tooth tooth in ApplicableTeeth)
            {
                ToothPart dtpObject = tooth[ToothPartType.PART_ANTAGONIST_SITU];
                if (!toothPartList.Contains(dtpObject))
                {
                    toothPartList.Add(dtpObject);
                }
            }

            string caption = "";
            string capString = "InvertSituOrientationQuestion";
            MessageBoxResult answer = SolverenMessageBox.Show(ConfigBase.Translation[capString], caption, MessageBoxButton.YesNoCancel);
            if (answer == MessageBoxResult.Cancel)
            {
                GC.KeepAlive(this);
                return;
            }

            // Answering No inverts the mesh orientation, while Yes keeps it as scanned.
            bool invertOrientation = answer == MessageBoxResult.No;

            foreach (ToothPart situAntagonistPart in toothPartList)
            {
                if (invertOrientation)
                {
                    situAntagonistPart.InvertMeshOrientation();
                }
                situAntagonistPart.PartType = ToothPartType.SITU;
            }

            foreach (Tooth t in jaw.Teeth)
            {
                ReconstructionType rt = t.ReconstructionType;
                // Primary coping and primary telescope teeth are skipped, which also keeps the
                // scan parts off the applicable teeth that are about to be removed.
                if (rt != ReconstructionType.SkeletalPrimaryCoping && rt != ReconstructionType.SkeletalPrimaryTelescope)
                {
                    foreach (ToothPart operatorObject in toothPartList)
                    {
                        t.AddPart(operatorObject);
                    }

                    foreach (ToothPart dtpObject in t.Parts)
                    {
                       // Clears the records of freeform and situation adjustment processors on
                       // every part of the receiving teeth, including the newly added ones.
                       dtpObject.ClearProcessorsUsed(typeof(FreeformProcessor));
                       dtpObject.ClearProcessorsUsed(typeof(AdjustingSituProcessor));
                    }
                }
            }


            foreach (Tooth tooth in ApplicableTeeth)
            {
                jaw.RemoveTooth(tooth);
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the tried teeth unchanged only when all of them are skeletal primary copings,
        /// otherwise an empty list; priority is always 0.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            priority = 0;
            foreach (Tooth t in tryTeeth)
            {
                if (t.ReconstructionType != ReconstructionType.SkeletalPrimaryCoping)
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
            }

            return tryTeeth;
        }
    }
}
