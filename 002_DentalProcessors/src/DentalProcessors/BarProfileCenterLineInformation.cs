/*
 * One serializable frame on a bar profile's centre line: a point plus forward, up and side
 * directions, all as Vec3 values.
 */
using DentalBaseDotNet;
using System;

namespace DentalProcessors;

[Serializable]
public struct BarProfileCenterLineInformation
{
    public DentalBaseDotNet.Vec3 Point;

    public DentalBaseDotNet.Vec3 ForwardDirection;

    public DentalBaseDotNet.Vec3 UpDirection;

    public DentalBaseDotNet.Vec3 SideDirection;
}
