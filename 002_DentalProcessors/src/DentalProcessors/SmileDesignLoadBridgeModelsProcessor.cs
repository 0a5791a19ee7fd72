/*
 * Sets up bridge-model loading for smile design. Imported tooth models may be overridden, and
 * three base flags follow application settings for multi-segment bridges, loading upper and lower
 * together, and ignoring placement data in the scan. It forbids no parts, treats every tooth as a
 * pontic, keeps serialization enabled after model init, and does not register a bow with
 * preparations.
 */
using DentalData;

namespace DentalProcessors
{
    [ProcessorTypeMightNotExistInOlderVersions]
    public class SmileDesignLoadBridgeModelsProcessor : LoadBridgeModelsProcessor
    {
        public SmileDesignLoadBridgeModelsProcessor()
        {
            AllowOverrideImportedToothModels = true;
            if (DentalData.Config.ApplicationSettings.SmileDesignLoadBridgeAllowMultipleSegments)
            {
                CombineAllBridgesOfOneJawIntoOne = true;
            }
            if (DentalData.Config.ApplicationSettings.SmileDesignLoadBridgeAllowLoadUpperAndLowerTogether)
            {
                GetApplicableTeethSouldReturnTeethOfAllBridges = true;
            }
            // Unlike the two flags above, this flag is written false explicitly when the setting
            // is off, instead of being left at the base default.
            if (DentalData.Config.ApplicationSettings.SmileDesignLoadBridgeIgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem)
            {
                IgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem = true;
            }
            else
            {
                IgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem = false;
            }
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return new ToothPartTypeCollection();
        }

        /// <summary>
        /// Every tooth is a pontic, whatever considerWaxupTeethAsPontics says.
        /// </summary>
        public override bool IsPontic(Tooth t, bool considerWaxupTeethAsPontics)
        {
            return true;
        }

        protected override bool SerializationDisabledAfterLoadAndInitToothModelsForAllTeeth
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false without doing anything with the teeth.
        /// </summary>
        protected override bool RegisterBowWithPreparations(System.Collections.Generic.List<Tooth> teeth, bool mayEstimateAxis)
        {
            return false;
        }
    }
}
