/*
 * Makes the guide-bottom extraction read and write the jaw's fixation guide design information
 * rather than the surgical guide one, and reports itself as a fixation guide processor.
 */
namespace DentalProcessors
{
  using DentalData;
  using System.Runtime.InteropServices;

  public class FixationGuideExtractGingivaContactSurfaceProcessor : ExtractSurgicalGuideBottomProcessor
  {
    public override SurgicalGuideData.SurgicalGuideDesignInformationManipulator GetGuideDesignInformation(Jaw jaw)
    {
      return jaw.SurgicalGuideData.FixationGuideDesignInformation;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override bool IsFixationGuideProcessor()
    {
      return true;
    }
  }
}
