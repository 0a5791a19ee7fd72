/*
 * Makes the static-jaw gingiva contact surface step work on the jaw's fixation guide design
 * information instead of the surgical guide one, and flags it as a fixation guide processor.
 */
namespace DentalProcessors
{
  using DentalData;
  using System.Runtime.InteropServices;

  public class FixationGuideExtractGingivaContactSurfaceForStaticJawProcessor : SurgicalGuideExtractGingivaContactSurfaceForStaticJawProcessor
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
