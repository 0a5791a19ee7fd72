/*
 * Asks the user to confirm a switch between anatomic and provisional pontic for the applicable
 * teeth, then passes control to the base finalize. It declares which reconstruction types it
 * accepts and which parts it modifies. The part set comes from a static method that the
 * reconstruction-type change processor also reuses. On finalize it lists the applicable teeth's
 * display numbers and picks the yes/no wording from the first tooth's current type. It continues
 * only on Yes, or when the message box is suppressed.
 */
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalServices;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Forms;
using VB = Microsoft.VisualBasic;

namespace DentalProcessors;

public class ProvisionalTogglePonticProcessor : IProcessor
{
    public IProvisionalCrownService _provisionalService;

    /// <summary>
    /// When true, FinalizeAction skips the confirmation and goes straight to the base finalize.
    /// </summary>
    private bool m_DoNotShowMessagebox;

    public ProvisionalTogglePonticProcessor()
    {
        _provisionalService = null;
        bool constructed = false;
        try
        {
            ControlTypeName = null;
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                base.Dispose(true);
            }
        }
    }

    /// <summary>
    /// Builds a new collection on every call, so a caller can Join more parts onto the result
    /// without affecting other callers.
    /// </summary>
    public static ToothPartTypeCollection GetModifiedPartsStatic()
    {
        return new ToothPartTypeCollection(ToothPartType.ProvisionalCrownPart, ToothPartType.LowerJaw, ToothPartType.Upperjaw, ToothPartType.AcquisitionTexture);
    }

    public override ToothPartTypeCollection GetModifiedParts()
    {
        ToothPartTypeCollection modifiedPartsStatic = GetModifiedPartsStatic();
        GC.KeepAlive(this);
        return modifiedPartsStatic;
    }

    public override ReconstructionTypeCollection GetRequiredReconstructionType()
    {
        return new ReconstructionTypeCollection(ReconstructionType.AnatomicPonticCoping, ReconstructionType.SingleCrown, ReconstructionType.SimpleProvisionalPonticWithoutCP);
    }

    public bool DoNotShowMessagebox
    {
        get
        {
            return m_DoNotShowMessagebox;
        }
        set
        {
            m_DoNotShowMessagebox = value;
        }
    }

    public override void FinalizeAction()
    {
        // With a null or empty tooth list, no question is asked and the base finalize is never
        // called.
        if (ApplicableTeeth != null && ApplicableTeeth.Count > 0)
        {
            string toothNumbers = "";
            using (List<Tooth>.Enumerator enumerator = ApplicableTeeth.GetEnumerator())
            {
                if (enumerator.MoveNext())
                {
                    do
                    {
                        Tooth tooth = enumerator.Current;
                        // Example: teeth displayed as 11 and 21 give "11 21 " with a trailing
                        // space. This text is placed between the two translated halves of the
                        // message.
                        toothNumbers = toothNumbers + tooth.ToothNumberForDisplay + " ";
                    }
                    while (enumerator.MoveNext());
                }
            }
            if (!DoNotShowMessagebox)
            {
                MessageBoxResult result;
                // Only the first tooth decides the wording. A SimpleProvisionalPonticWithoutCP
                // tooth gets the question about switching to anatomic pontic, and any other type
                // gets the question about switching to provisional pontic.
                if (ApplicableTeeth[0].ReconstructionType == ReconstructionType.SimpleProvisionalPonticWithoutCP)
                {
                    string caption = ConfigBase.Translation["SwitchReconstructionType"];
                    string messageEnd = ConfigBase.Translation["ProvisionalTogglePonticProcessor.ReallySwitchToAnatomicPontic2"];
                    result = SolverenMessageBox.Show(ConfigBase.Translation["ProvisionalTogglePonticProcessor.ReallySwitchToAnatomicPontic"] + toothNumbers + messageEnd, caption, MessageBoxButton.YesNo);
                }
                else
                {
                    string caption = ConfigBase.Translation["SwitchReconstructionType"];
                    string messageEnd = ConfigBase.Translation["ProvisionalTogglePonticProcessor.ReallySwitchToProvisionalPontic2"];
                    result = SolverenMessageBox.Show(ConfigBase.Translation["ProvisionalTogglePonticProcessor.ReallySwitchToProvisionalPontic"] + toothNumbers + messageEnd, caption, MessageBoxButton.YesNo);
                }
                // Any answer other than Yes returns without running the base finalize.
                if (result != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            base.FinalizeAction();
            return;
        }
        GC.KeepAlive(this);
    }
}
