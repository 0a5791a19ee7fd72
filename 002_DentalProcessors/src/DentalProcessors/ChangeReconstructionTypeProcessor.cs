/*
 * Reports which tooth parts a reconstruction-type change alters and names its UI control by type
 * name. The part set starts from the provisional pontic toggle's set, and the reduced parts are
 * added to it.
 */
using DentalData;
using DentalHelperLib;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Runtime.CompilerServices;
using VB = Microsoft.VisualBasic;

namespace DentalProcessors;

public class ChangeReconstructionTypeProcessor : IProcessor
{
    public ChangeReconstructionTypeProcessor()
    {
        bool constructed = false;
        try
        {
            ControlTypeName = null;
            ControlTypeName = "DentalProcessorControls.ChangeReconstructionTypeProcessorControl";
            constructed = true;
        }
        finally
        {
            // If the assignment throws, the base disposal runs before the exception leaves the
            // constructor.
            if (!constructed)
            {
                base.Dispose(true);
            }
        }
    }

    public override ToothPartTypeCollection GetModifiedParts()
    {
        ToothPartTypeCollection toothPartTypeCollection = ProvisionalTogglePonticProcessor.GetModifiedPartsStatic();
        // Join extends the collection returned just before, which GetModifiedPartsStatic builds
        // new on every call, so the shared part set is not altered.
        toothPartTypeCollection.Join(ToothPartTypeCollection.ReducedParts);
        GC.KeepAlive(this);
        return toothPartTypeCollection;
    }
}
