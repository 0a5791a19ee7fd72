/*
 * Toggles teeth between provisional pontic and the other pontic reconstruction types, asking the
 * user first. GetModifiedPartsStatic is static, so another processor can reuse the same part list.
 * FinalizeAction builds a space-separated list of the applicable teeth and shows a yes/no prompt
 * unless DoNotShowMessagebox is set. It hands off to the base finalization only when the user
 * confirms or the prompt is suppressed.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using DentalBase;
using DentalConfig;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors;

public class ProvisionalTogglePonticProcessor : IProcessor
{
    public IProvisionalCrownService _provisionalService;

    /// <summary>
    /// When true, FinalizeAction skips the confirmation prompt and goes straight to the base
    /// finalization.
    /// </summary>
    private bool m_DoNotShowMessagebox;

    public bool DoNotShowMessagebox
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return m_DoNotShowMessagebox;
        }
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            m_DoNotShowMessagebox = value;
        }
    }

    public ProvisionalTogglePonticProcessor()
    {
        _provisionalService = null;
        bool success = false;
        try
        {
            ControlTypeName = null;
            success = true;
        }
        finally
        {
            if (!success)
            {
                Dispose(true);
            }
        }
    }

    public static ToothPartTypeCollection GetModifiedPartsStatic()
    {
        ToothPartType[] partTypes = new ToothPartType[4]
        {
            ToothPartType.Restoration,
            ToothPartType.LowerJawScan,
            ToothPartType.SolverenCadMetaData,
            ToothPartType.RestorationClumpIndexes
        };
        return new ToothPartTypeCollection(partTypes);
    }

    public override ToothPartTypeCollection GetModifiedParts()
    {
        ToothPartTypeCollection modifiedPartsStatic = GetModifiedPartsStatic();
        GC.KeepAlive(this);
        return modifiedPartsStatic;
    }

    public override ReconstructionTypeCollection GetRequiredReconstructionType()
    {
        ReconstructionType[] reconstructionTypes = new ReconstructionType[3]
        {
            ReconstructionType.ProvisionalPontic,
            ReconstructionType.PonticWith2ScanCrowns,
            ReconstructionType.PonticWith2PrepCrowns
        };
        return new ReconstructionTypeCollection(reconstructionTypes);
    }

    public override void FinalizeAction()
    {
        // With no applicable teeth, nothing is asked and the base finalization is not run.
        if (ApplicableTeeth == null || ApplicableTeeth.Count <= 0)
        {
            GC.KeepAlive(this);
            return;
        }
        // Each tooth number is followed by a space, so teeth 11 and 12 give "11 12 ", which sits
        // between the two translated prompt halves.
        string text = "";
        foreach (Tooth applicableTooth in ApplicableTeeth)
        {
            text = text + applicableTooth.ToothNumberForDisplay + " ";
        }
        if (!DoNotShowMessagebox)
        {
            // Only the first tooth's reconstruction type picks the prompt. If it is already
            // provisional pontic, the user is asked about switching to anatomic; otherwise the
            // user is asked about switching to provisional.
            MessageBoxResult messageBoxResult = ((ApplicableTeeth[0].ReconstructionType != ReconstructionType.ProvisionalPontic) ? SolverenMessageBox.Show(ConfigBase.Translation["ProvisionalTogglePonticProcessor.ReallySwitchToProvisionalPontic"] + text + ConfigBase.Translation["ProvisionalTogglePonticProcessor.ReallySwitchToProvisionalPontic2"], ConfigBase.Translation["SwitchReconstructionType"], MessageBoxButton.YesNo) : SolverenMessageBox.Show(ConfigBase.Translation["ProvisionalTogglePonticProcessor.ReallySwitchToAnatomicPontic"] + text + ConfigBase.Translation["ProvisionalTogglePonticProcessor.ReallySwitchToAnatomicPontic2"], ConfigBase.Translation["SwitchReconstructionType"], MessageBoxButton.YesNo));
            // Any answer other than Yes returns without calling the base finalization.
            if (messageBoxResult != MessageBoxResult.Yes)
            {
                return;
            }
        }
        base.FinalizeAction();
    }
}
