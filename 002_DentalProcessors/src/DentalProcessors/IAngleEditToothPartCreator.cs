/*
 * Contract for destroying an angle-edit tooth part, given the creator the request comes from.
 */
using DentalData;

namespace DentalProcessors;

public interface IAngleEditToothPartCreator
{
    void Destroy(AngleEditToothPart partToDestroy, IAngleEditToothPartCreator sourceCreator);
}
