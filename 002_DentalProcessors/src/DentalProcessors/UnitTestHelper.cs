/*
 * Builds pseudo-random Matrix4 values for tests: either all sixteen entries drawn independently,
 * or a rotation about a random axis combined with a bounded translation. Both generators reseed
 * rand through srand from one rand draw plus avcf(0), then take further draws in a fixed order.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public partial class UnitTestHelper
    {
        public static unsafe Matrix4 GenerateRandomMatrix()
        {
            Matrix4 result;
            var highseed = (uint)rand();
            srand((uint)avcf(0) + highseed);
            // Entries are drawn from m33 back to m00, each one rand() divided by 32767.0. Changing
            // this order changes which value lands in which slot.
            double m33 = (float)rand() / 32767.0;
            double m32 = (float)rand() / 32767.0;
            double m31 = (float)rand() / 32767.0;
            double m30 = (float)rand() / 32767.0;
            double m23 = (float)rand() / 32767.0;
            double m22 = (float)rand() / 32767.0;
            double m21 = (float)rand() / 32767.0;
            double m20 = (float)rand() / 32767.0;
            double m13 = (float)rand() / 32767.0;
            double m12 = (float)rand() / 32767.0;
            double m11 = (float)rand() / 32767.0;
            double m10 = (float)rand() / 32767.0;
            double m03 = (float)rand() / 32767.0;
            double m02 = (float)rand() / 32767.0;
            double m01 = (float)rand() / 32767.0;
            double m00 = (float)rand() / 32767.0;
            result = new Matrix4(m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);

            return result;
        }
        public static unsafe Matrix4 GenerateRandomMatrixTransformed(float maxTranslation)
        {
            Matrix4 result;
            var highseed = (uint)rand();
            srand((uint)avcf(0) + highseed);
            double halfMax = maxTranslation * 0.5;
            // The angle and the axis components are raw rand() values with no scaling. The axis is
            // normalized before the rotation is built.
            double angleRad = (float)rand();
            double az = (float)rand();
            double ay = (float)rand();
            double ax = (float)rand();
            var axis = new Vec3(ax, ay, az);
            var rot = Matrix4.Rotation(axis.GetNormalized(), angleRad);
            // Maps a draw r to (r/32767*max - max/2)*2. For example, with max 10, r=0 gives -10
            // and r=32767 gives +10.
            double tz = (((float)rand() / 32767.0) * maxTranslation - halfMax) * 2;
            double ty = (((float)rand() / 32767.0) * maxTranslation - halfMax) * 2;
            double tx = (((float)rand() / 32767.0) * maxTranslation - halfMax) * 2;
            var trans = new Vec3(tx, ty, tz);
            result = rot * Matrix4.Translation(trans);

            return result;
        }
        public static Matrix4 GenerateRandomMatrixTransformed()
        {
            float maxTranslation = 32767.0f;
            return GenerateRandomMatrixTransformed(maxTranslation);
        }

    }
}
