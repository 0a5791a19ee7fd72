/*
 * Supplies dental service objects that run in the current process, for callers that depend only on
 * the IDentalServiceFactory contract. Bite splint, crown design and tooth classifier requests get
 * a new in-process object on every call. The other eight service requests throw
 * NotSupportedException, because their messages say only a CloudBackend or DentalProcessorControls
 * version exists. The factory keeps no fields, so creation calls may come in any order and
 * disposal releases nothing.
 */
namespace DentalProcessors;
using NotSupportedException = System.NotSupportedException;
using IDentalServiceFactory = DentalServices.IDentalServiceFactory;
using IBiteSplintService = DentalServices.IBiteSplintService;
using ICrownDesignService = DentalServices.ICrownDesignService;
using IMidasSegmentationService = DentalServices.IMidasSegmentationService;
using IImageFeatureDetectionService = DentalServices.IImageFeatureDetectionService;
using IToothClassifierService = DentalServices.IToothClassifierService;
using IAlignMidasSegmentationService = DentalServices.IAlignMidasSegmentationService;
using ICrownGenerationService = DentalServices.ICrownGenerationService;
using ISolverenOrthoService = DentalServices.ISolverenOrthoService;
using ISmilePhotoService = DentalServices.ISmilePhotoService;
using IMultiToothSegmentationService = DentalServices.IMultiToothSegmentationService;
using ISmileVidService = DentalServices.ISmileVidService;

using System;
using System.Threading.Tasks;
internal sealed class InProcessServiceFactory : IDentalServiceFactory, IDisposable
{
    /// <summary>
    /// Nothing is cached, so every call creates a separate service instance that the caller then
    /// owns.
    /// </summary>
    public IBiteSplintService CreateBiteSplintService()
    {
        return new InProcessBiteSplintService();
    }

    public ICrownDesignService CreateCrownDesignService()
    {
        return new InProcessCrownDesignService();
    }

    public IMidasSegmentationService CreateMidasSegmentationService()
    {
        // This throws on every call, so a caller needing this service must catch the exception or
        // use another factory.
        throw new NotSupportedException("Only CloudBackend version of MidasSegmentationService is supported");
    }

    /// <summary>
    /// The method is not async, so the exception is thrown at the call itself rather than stored in
    /// a faulted Task.
    /// </summary>
    public Task<IImageFeatureDetectionService> CreateImageFeatureDetectionService()
    {
        throw new NotSupportedException("in-process image feature detection is implemented in DentalProcessorControls");
    }

    public IToothClassifierService CreateToothClassifierService()
    {
        // The returned type comes from the DentalServices namespace rather than from this
        // project's namespace.
        return new DentalServices.InProcessToothClassifierService();
    }

    public IAlignMidasSegmentationService CreateAlignMidasSegmentationService()
    {
        throw new NotSupportedException("Only CloudBackend version of AlignMidasSegmentationService is supported");
    }

    public ICrownGenerationService CreateCrownGenerationService()
    {
        throw new NotSupportedException("Only CloudBackend version of CrownGenerationService is supported");
    }

    public ISolverenOrthoService CreateSolverenOrthoService()
    {
        throw new NotSupportedException("Only CloudBackend version of SolverenOrthoService is supported");
    }

    public ISmilePhotoService CreateSmilePhotoService()
    {
        throw new NotSupportedException("Only CloudBackend version of SmilePhotoService is supported");
    }

    public IMultiToothSegmentationService CreateMultiToothSegmentationService()
    {
        throw new NotSupportedException("Only CloudBackend version of MultiToothSegmentationService is supported");
    }

    public ISmileVidService CreateSmileVidService()
    {
        throw new NotSupportedException("Only CloudBackend version of SmileVidService is supported");
    }

    /// <summary>
    /// The static entry point returns the interface type, which keeps callers off the concrete
    /// internal class.
    /// </summary>
    public static IDentalServiceFactory CreateInstance()
    {
        return new InProcessServiceFactory();
    }
    /// <summary>
    /// This is empty because the factory owns no resources.
    /// </summary>
    protected void Dispose(bool disposing)
    {
    }

    public void Dispose()
    {
        // Passing true marks this as an explicit Dispose call rather than a call made during
        // finalization.
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
