/*
 * Contract for the reduction profile step: a profile controller, running a reduction and reverting
 * it per jaw, extracting a clearance mesh with a raw IMesh pointer, and the input part type as a
 * plain Enum.
 */
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using System;
using System.Runtime.InteropServices;

namespace DentalProcessors;

public interface IReductionProfileProcessor
{
    ReductionProfileController ProfileController { get; }

    /// <summary>
    /// The bool marked U1 crosses to native code as a single byte.
    /// </summary>
    RetVal RunReduction(ToothPart inputMeshTp, [MarshalAs(UnmanagedType.U1)] bool IsLowerJaw, AsyncOperationWatchDog watch_dog);

    void RevertReduction(JawType jawToWorkOn);

    unsafe void ExtractClearanceMesh(JawType jawToWorkOn, ToothPartType part1, IMesh* part2, AsyncOperationWatchDog watch_dog);

    Enum ReductionInputToothPartType { get; }
}
