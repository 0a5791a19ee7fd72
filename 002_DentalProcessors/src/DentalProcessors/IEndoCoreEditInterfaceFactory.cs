/*
 * Factory that reports the tooth part types it works with and creates or fetches the edit
 * interface for a given tooth.
 */
using DentalData;

namespace DentalProcessors;

public interface IEndoCoreEditInterfaceFactory
{
    ToothPartType GetEditInterfaceToothPartType();

    ToothPartType GetAbutmentToothPartType();

    IEndoCoreEditInterface Create(Scene scene, Tooth tooth);

    IEndoCoreEditInterface Get(Tooth tooth);
}
