/*
 * A wax-up processor that accepts every tooth it is offered, leaving priority untouched, and
 * exposes ModelForAdaptation as a plain public part field.
 */
using System.Collections.Generic;

using DentalConfig;
using DentalData;
using DentalDataDataSet;
using DentalDataDataSet.Tables;
using DentalProcessorControls;
using DentalHelperLib;
using DentalHelperLib.Math;
using DentalBase;
using DentalBaseDotNet;

using DialogResult = System.Windows.Forms.DialogResult;
using DialogResult2 = System.Windows.MessageBoxResult;
using CreateColoredMergeMeshes = DentalHelperLib.IProcessor.CreateColoredMergeMeshes;

using DentalProcessors;

public class LibraryModelWaxUpProcessor: WaxUpProcessor
{
    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
    {
        // Returns the very list instance passed in, so later changes by either side affect both.
        return tryTeeth;
    }

    public ToothPart ModelForAdaptation;
}
