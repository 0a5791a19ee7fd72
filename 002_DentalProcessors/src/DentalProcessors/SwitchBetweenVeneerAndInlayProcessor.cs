/*
 * Cycles the selected teeth between inlay and veneer reconstruction types, and through overlay
 * crown too when AllowOverlayCrown is true. FinalizeAction picks the type after the first
 * applicable tooth's current type, asks the user to confirm, and stores the choice in
 * SwitchedToType. FinalizeActionForTooth then applies that type to every applicable tooth, and
 * does nothing if no type was chosen.
 */
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Windows;

namespace DentalProcessors
{
    [ProcessorTypeMightNotExistInOlderVersions]
    public class SwitchBetweenVeneerAndInlayProcessor : SwitchToAnatomicProcessor
    {
        public SwitchBetweenVeneerAndInlayProcessor()
        {
        }

        /// <summary>
        /// Null counts as false, so only an explicit true adds OverlayCrown to the cycle.
        /// </summary>
        public bool? AllowOverlayCrown;
        /// <summary>
        /// Written by FinalizeAction and read by FinalizeActionForTooth; Undefined or null means no
        /// switch is applied.
        /// </summary>
        public ReconstructionType? SwitchedToType;

        /// <summary>
        /// The order of the returned list is the cycle order that FinalizeAction steps through.
        /// </summary>
        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            if (!AllowOverlayCrown.GetValueOrDefault(false))
            {
                return new ReconstructionTypeCollection(new ReconstructionType[]
                {
                    ReconstructionType.Inlay,
                    ReconstructionType.Veneer
                });
            }
            else
            {
                return new ReconstructionTypeCollection(new ReconstructionType[]
                {
                    ReconstructionType.Inlay,
                    ReconstructionType.Veneer,
                    ReconstructionType.OverlayCrown
                });
            }
        }

        public override void FinalizeAction()
        {
            // Reset first, so an empty selection, a declined dialog or the exception below leaves
            // no earlier choice for FinalizeActionForTooth to apply.
            this.SwitchedToType = ReconstructionType.Undefined;
            if (ApplicableTeeth.Count == 0)
            {
                return;
            }
            // Only the first tooth's type decides the target, and every applicable tooth is then
            // set to that same type.
            ReconstructionType oldReconstructionType = ApplicableTeeth[0].ReconstructionType;
            ReconstructionTypeCollection supportedTypes = GetRequiredReconstructionType();
            int indexOfOldRecoType = supportedTypes.IndexOf(oldReconstructionType);
            if (indexOfOldRecoType < 0)
            {
                throw new Exception($"Unknown reco type {oldReconstructionType.ToString()}");
            }
            // The index wraps to the start. With the two-type list, Veneer at index 1 gives
            // (1+1)%2 = 0, which is Inlay. With overlay crowns allowed, Veneer goes to
            // OverlayCrown and OverlayCrown goes back to Inlay.
            int indexOfNewRecoType = (indexOfOldRecoType + 1) % supportedTypes.Count;
            ReconstructionType newRecoTpe = supportedTypes[indexOfNewRecoType];
            string teethNumbers = ToothList.ToothNumbersForDisplay(ApplicableTeeth, true);
            // Without AllowOverlayCrown the list holds only Inlay and Veneer, so every switch is
            // between them and the else branch with its dedicated messages is used. The generic
            // formatted question appears only when overlay crowns are allowed.
            if (this.AllowOverlayCrown.GetValueOrDefault(false) || (oldReconstructionType != ReconstructionType.Veneer || newRecoTpe != ReconstructionType.Inlay) && (newRecoTpe != ReconstructionType.Veneer || oldReconstructionType != ReconstructionType.Inlay))
            {
                object[] objArray = new object[3];
                objArray[0] = ConfigBase.Translation[oldReconstructionType.ToString() + ".ReconstructionType"];
                objArray[1] = ConfigBase.Translation[newRecoTpe.ToString() + ".ReconstructionType"];
                objArray[2] = teethNumbers;
                string question = ConfigBase.Translation.StringFormat("ReallySwitchToReconstructionType", objArray);
                string title = ConfigBase.Translation["SwitchReconstructionType"];
                if (SolverenMessageBox.Show(question, title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                SwitchedToType = newRecoTpe;
            }
            else
            {
                string title = ConfigBase.Translation["SwitchReconstructionType"];
                // Here newRecoTpe is either Veneer or Inlay, so the key picks the direction of the
                // switch.
                string translation5 = ConfigBase.Translation[(newRecoTpe == ReconstructionType.Veneer ? "ReallySwitchAnatomicInlayToVeneer" : "ReallySwitchVeneerToAnatomicInlay")];
                if (SolverenMessageBox.Show(translation5 + teethNumbers, title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                SwitchedToType = newRecoTpe;
            }
            foreach (Tooth t in ApplicableTeeth)
            {
                FinalizeActionForTooth(t);
            }
        }

        /// <summary>
        /// Nothing happens unless FinalizeAction stored a target. RemovedReconstructionType keeps
        /// only the first type ever replaced, and a session event is logged only when the type
        /// actually changes.
        /// </summary>
        public override void FinalizeActionForTooth(Tooth t)
        {
            if (SwitchedToType.GetValueOrDefault(ReconstructionType.Undefined) != ReconstructionType.Undefined)
            {
                if (!t.RemovedReconstructionType.HasValue)
                {
                    t.RemovedReconstructionType = t.ReconstructionType;
                }
                ReconstructionType reconstructionType = t.ReconstructionType;
                t.ReconstructionType = SwitchedToType.Value;
                if (reconstructionType != t.ReconstructionType)
                {
                    ErrorReporting.AddSessionEvent("SwitchBetweenVeneerAndInlayProcessor(Tooth" + t.ToothNumber.ToString() + ", Old=" + reconstructionType.ToString() + ", New=" + t.ReconstructionType.ToString() + ")");
                }
            }
        }
    }
}
