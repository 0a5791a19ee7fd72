/*
 * Narrows the situ-adjusting processor to abutments. Abutment parts are both the input and the
 * modified part, and margin parts are the only forbidden part type. Construction and the adjusting
 * run come unchanged from AdjustingSituProcessor.
 */
using DentalData;

namespace DentalProcessors
{
  public class AdjustingSituForAbutmentsProcessor : AdjustingSituProcessor
  {
    public override ToothPartTypeCollection GetModifiedParts()
    {
      return new ToothPartTypeCollection(ToothPartType.Abutment);
    }

    public override ToothPartTypeCollection GetInputParts()
    {
      return new ToothPartTypeCollection(ToothPartType.Abutment);
    }

    public override ToothPartTypeCollection GetForbiddenParts()
    {
      return new ToothPartTypeCollection(ToothPartType.Margin);
    }

    public AdjustingSituForAbutmentsProcessor()
    {
    }
  }
}
