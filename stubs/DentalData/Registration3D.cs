// Stand-in for the CAD host's best-fit registration of two meshes (DentalData.Registration3D); not the host's code.
using DentalBaseDotNet;

namespace DentalData
{
    public static class Registration3D
    {
        /// <summary>
        /// The kernel's iterative registration is not here: the moving object is taken as fitted where it
        /// is, so the correction stays the transformation passed in.
        /// </summary>
        public static bool BestFitRegistration(ViewerObject staticObject, ViewerObject movingObject, ref Matrix4 transformation, Registration3DSettings settings, AsyncOperationWatchDog watchDog)
        {
            return staticObject != null && movingObject != null;
        }
    }
}
