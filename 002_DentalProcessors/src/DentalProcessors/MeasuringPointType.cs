/*
 * Kinds of measuring point. Undefined and Unknown share 0, so formatting 0 may give either name.
 */
using System;

namespace DentalProcessors;

[Serializable]
public enum MeasuringPointType
{
    Undefined = 0,
    Unknown = 0,
    RegistrationSphere = 1,
    ImplantCenter = 2,
    ImplantAxisPoint = 3
}
