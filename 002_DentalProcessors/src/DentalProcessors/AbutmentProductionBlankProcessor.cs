/*
 * Specializes the production blank processor for abutments by fixing its mode at construction and
 * offering a static grouping helper whose mode defaults to abutments.
 */
using System.Collections.Generic;
using DentalData;

namespace DentalProcessors
{

    #region Processors


    [ProcessorTypeMightNotExistInOlderVersions]
    public class AbutmentProductionBlankProcessor : ProductionBlankProcessor
    {
        
        #region Construction and disposal

        public AbutmentProductionBlankProcessor() : base()
        {

            // Runs after the base constructor, so it replaces any mode value the base assigned.
            this._ProductionBlankTypeMode = DentalProcessors.ProductionBlankTypeMode.Abutments;
        }

        #endregion

        #region Methods

        public static List<List<ToothPart>> GetProductionUnits(List<Tooth> tryTeeth, bool? MergedPartsOnly = true, ProductionBlankTypeMode? ProduceAbutmentsOnlyMode = DentalProcessors.ProductionBlankTypeMode.Abutments)
        {

            // Forwards every argument unchanged, so callers omitting the last two get merged parts
            // only and abutment mode.
            return ProductionBlankProcessor.GetProductionUnits(tryTeeth, MergedPartsOnly, ProduceAbutmentsOnlyMode);
        }

        #endregion


    }
    #endregion
}
