/*
 * Builds random 4x4 matrices with the C runtime's srand and rand from ucrtbase.dll. Each call
 * reseeds the generator from the current time plus the previous rand value. One variant fills
 * every element with a value from 0 to 1. The other combines a random rotation with a random
 * translation.
 */
using System.Runtime.InteropServices;
using DentalBaseDotNet;
#nullable enable
namespace DentalProcessors
{
    /// <summary>
    /// Class used for testing during the development of the local
    /// registration for the mandibular nerve
    /// </summary>
    public partial class UnitTestHelper
    {
        public static unsafe Matrix4 GenerateRandomMatrix()
        {
            var time = 0L;
            time = _time64(&time);
            srand((uint)(rand() + time));
            // rand returns 0 to 32767, so dividing by 32767 gives 0.0 to 1.0. The elements are
            // drawn in order from m44 back to m11.
            var m44 = (double)rand() / 32767;
            var m43 = (double)rand() / 32767;
            var m42 = (double)rand() / 32767;
            var m41 = (double)rand() / 32767;
            var m34 = (double)rand() / 32767;
            var m33 = (double)rand() / 32767;
            var m32 = (double)rand() / 32767;
            var m31 = (double)rand() / 32767;
            var m24 = (double)rand() / 32767;
            var m23 = (double)rand() / 32767;
            var m22 = (double)rand() / 32767;
            var m21 = (double)rand() / 32767;
            var m14 = (double)rand() / 32767;
            var m13 = (double)rand() / 32767;
            var m12 = (double)rand() / 32767;
            var m11 = (double)rand() / 32767;

            Matrix4 retVal = new Matrix4(m11, m12, m13, m14,
                m21, m22, m23, m24,
                m31, m32, m33, m34,
                m41, m42, m43, m44
            );

            return retVal;
        }

        public static unsafe Matrix4 GenerateRandomMatrixTransformed(float maxTranslation)
        {
            var time = 0L;
            time = _time64(&time);
            srand((uint)(rand() + time));

            var halfMaxTranslation = maxTranslation * 0.5f;

            // The angle and the axis components are raw rand values; only the axis is normalised
            // before the rotation is built.
            var angle = (double)rand();
            var axisZ = (double)rand();
            var axisY = (double)rand();
            var axisX = (double)rand();
            var axis = new Vec3(axisX, axisY, axisZ);
            var rotationMatrix = Matrix4.Rotation(axis.GetNormalized(), angle);

            // Each component spans -maxTranslation to +maxTranslation. With maxTranslation 10,
            // rand 0 gives (0 - 5) * 2 = -10 and rand 32767 gives (10 - 5) * 2 = 10.
            var tz = ((double)rand() / 32767 * maxTranslation - halfMaxTranslation) * 2;
            var ty = ((double)rand() / 32767 * maxTranslation - halfMaxTranslation) * 2;
            var tx = ((double)rand() / 32767 * maxTranslation - halfMaxTranslation) * 2;
            var translation = new Vec3(tx, ty, tz);
            var translationMatrix = Matrix4.Translation(translation);

            return translationMatrix * rotationMatrix;
        }

        public static Matrix4 GenerateRandomMatrixTransformed()
        {
            // Uses 32767 as the translation bound, so each component lies between -32767 and
            // 32767.
            return GenerateRandomMatrixTransformed(32767);
        }

        /// <summary>
        /// _time64 returns the seconds since the epoch and also writes them through the pointer.
        /// </summary>
        [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe long _time64(long* timer);

        [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void srand(uint seed);

        [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int rand();
    }
}
