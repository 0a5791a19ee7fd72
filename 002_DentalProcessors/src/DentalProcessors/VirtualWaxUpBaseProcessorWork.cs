using System;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;

namespace DentalProcessors
{
    /// <summary>The work of the virtual wax-up base step: the base built on its worker thread.</summary>
    public partial class VirtualWaxUpBaseProcessor
    {
        /// <summary>
        /// Builds the base of the bridge on the bridge's bottom: its lower side is the bottom lifted
        /// along the bottom's occlusal axis by the distance to the original ridge line, its upper
        /// side lies bottom height plus top height above that. Every tooth of the bridge gets the
        /// base (an existing base takes the new mesh). The parts the construction may change are
        /// left as they are. Stops without a result without a bottom or when the watchdog is cancelled.
        /// </summary>
        private unsafe void AsyncUpdateProstheticBase(Scene scene, Jaw jaw, ToothList bridge, ToothPart bridgeBottom, ToothPartTypeCollection modificationAllowedPartTypes,
            SplineCurveDrawingInterface sci, float topHeight, float bottomDistanceToOriginalRidgeLine, float bottomHeight, AsyncOperationWatchDog watchDog)
        {
            try
            {
                if (bridge == null || bridge.Count == 0 || bridgeBottom == null || bridgeBottom.GetMesh() == null)
                    return;
                Vec3 axis = bridgeBottom.AxisOcclusal.GetNormalized();
                ToothPart built = new ToothPart(ToothPartType.Base, scene);
                ToothPart side = new ToothPart(ToothPartType.Base, scene);
                foreach (double lift in new[] { (double)bottomDistanceToOriginalRidgeLine, (double)bottomDistanceToOriginalRidgeLine + bottomHeight + topHeight })
                {
                    if (watchDog?.CancellationPending == true)
                        return;
                    IMesh* mesh = IMesh.Copy(bridgeBottom.GetMesh());
                    IMesh.Transform(mesh, Matrix4.Translation(axis * lift) * bridgeBottom.MatrixToWorld);
                    side.SetMesh(mesh);
                    built.CopyIntoMesh(side, true, default(FeatureLabel), default(FeatureLabel));
                }
                side.Dispose();
                ToothPart existing = bridge[0][ToothPartType.Base];
                ToothPart basePart = existing ?? built;
                if (existing != null)
                {
                    existing.MatrixToWorld = Matrix4.Identity;
                    existing.SetMesh(IMesh.Copy(built.GetMesh()));
                    built.Dispose();
                }
                basePart.AxisOcclusal = axis;
                foreach (Tooth t in bridge)
                    if (t[ToothPartType.Base] != basePart)
                        t.AddPart(basePart);
                basePart.IsAddedToViewer = true;
                m_IsSuccess = watchDog?.CancellationPending != true;
            }
            catch (Exception e)
            {
                ErrorReporting.HandleException(new Exception("VirtualWaxUpBaseProcessor", e), true);
                m_IsSuccess = false;
            }
            finally
            {
                m_IsRunning = false;
            }
        }
    }
}
