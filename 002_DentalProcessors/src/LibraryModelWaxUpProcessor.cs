/*
 * A waxup processor that accepts every offered tooth and leaves the priority unchanged.
 */
using System.Collections.Generic;

public class LibraryModelWaxUpProcessor : DentalProcessors.WaxUpProcessor {
    public DentalData.ToothPart ModelForAdaptation;

    public override List<DentalData.Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority) => tryTeeth;
}
