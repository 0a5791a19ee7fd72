/*
 * Defines a processor that names its control type by string and reports as modified the toggle
 * processor's part types together with the reduced parts.
 */
using System;
using DentalBase;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors;

public class ChangeReconstructionTypeProcessor : IProcessor
{
    public ChangeReconstructionTypeProcessor()
    {
        bool success = false;
        try
        {
            ControlTypeName = null;
            ControlTypeName = "DentalProcessorControls.ChangeReconstructionTypeProcessorControl";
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

    public override ToothPartTypeCollection GetModifiedParts()
    {
        ToothPartTypeCollection result = ProvisionalTogglePonticProcessor.GetModifiedPartsStatic();
        // Reuses the static list from the pontic toggle processor, then joins the reduced parts
        // onto it before returning.
        result.Join(ToothPartTypeCollection.ReducedParts);
        GC.KeepAlive(this);
        return result;
    }
}
