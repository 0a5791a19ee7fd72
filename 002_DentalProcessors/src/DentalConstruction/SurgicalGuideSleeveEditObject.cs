/*
 * Declares opaque, fixed-size sequential layouts of 2400, 208 and 88 bytes, each with one private
 * long as its only field, so that pointers to them can be handed to native calls such as
 * SleeveEditNative.
 */
using System;
using System.Runtime.InteropServices;

namespace DentalConstruction
{
    [StructLayout(LayoutKind.Sequential, Size = 2400)]
    internal partial struct SurgicalGuideSleeveEditObject
    {
        private long _nativeData;

        [StructLayout(LayoutKind.Sequential, Size = 208)]
        [CLSCompliant(false)]
        public struct ArrowMeasurement
        {
            private long _nativeData;
        }

        [StructLayout(LayoutKind.Sequential, Size = 88)]
        [CLSCompliant(false)]
        public struct Settings
        {
            private long _nativeData;
        }
    }
}
