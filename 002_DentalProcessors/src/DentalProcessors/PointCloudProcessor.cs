/*
 * Sets up a processor with no UI control that may change several parts, runs single-threaded and
 * keeps the jaw fixed. When the dongle check for module 6 fails, every reconstruction type is
 * forbidden; otherwise it returns null.
 */
using DentalHelperLib;
using DentalData;

namespace DentalProcessors
{
  public partial class PointCloudProcessor : IProcessor
  {
    public PointCloudProcessor()
    {
      this.ControlTypeName = (string) null;
      this.ModifiesOnlyOnePart = false;
      this.MultithreadAction = false;
      this.m_DongleModuleID = 6;
      this.JawMovementAllowed = false;
    }

    public override ReconstructionTypeCollection GetForbiddenReconstructionType()
    {
      return !Module1.DongleActivatorCheckSyncT(6, 0) ? ReconstructionTypeCollection.All : (ReconstructionTypeCollection)null;
    }
  }
}
