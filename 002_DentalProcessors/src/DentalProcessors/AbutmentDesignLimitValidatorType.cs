/*
 * Kinds of abutment design limit checks. The numbers are explicit and grouped: 1 to 5, 21 to 22,
 * 100 to 101, then 200 and 300. Exceptions (-1) and Undefined (0) sit outside these groups.
 */
using System;

namespace DentalProcessors;

[Serializable]
public enum AbutmentDesignLimitValidatorType
{
    Exceptions = -1,
    Undefined = 0,
    AbutmentAngulation = 1,
    AbutmentAngulationTaper = 2,
    AbutmentMaxShape = 3,
    AbutmentHeight = 4,
    AbutmentPostHeight = 5,
    AbutmentScrewChannelToAbutmentTop = 21,
    AngulatedScrewChannelToImplant = 22,
    EmergenceProfileDesignDiameter = 100,
    EmergenceProfileDesignHeight = 101,
    SingleBridgeUnitLimitationViolated = 200,
    RegulatoryClearanceIncompatible = 300
}
