/*
 * Service that builds a copy-and-paste model from a source object, a margin object and a vector,
 * and returns a pointer-sized integer.
 */
using DentalBaseDotNet;

namespace DentalProcessors;

public interface IGenerateCopyAndPasteModelService
{
    nint Generate(ViewerObject source, ViewerObject margin, Vec3 __unnamed002, AsyncOperationWatchDog watchDog);
}
