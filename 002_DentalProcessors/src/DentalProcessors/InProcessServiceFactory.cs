/*
 * Supplies the in-process versions of the dental services. Three creators, for bite splint, crown
 * design and tooth classification, each return a new local service object. Every other creator
 * throws NotSupportedException, so a caller that needs those services must get them from a
 * different IDentalServiceFactory. Instances come from CreateInstance, and disposal runs through
 * the private Dispose(bool) into a cleanup step that is empty.
 */
namespace DentalProcessors
{
    using System;
    using System.Threading.Tasks;

    using DentalServices;

    /// <summary>
    /// The factory has no fields, so Create calls are independent of each other and can be made in
    /// any order and any number of times.
    /// </summary>
    internal sealed class InProcessServiceFactory : IDentalServiceFactory, IDisposable
    {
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
            // The exception is thrown as soon as the method is called, so this method never
            // returns null.
            throw new NotSupportedException("Only CloudBackend version of MidasSegmentationService is supported");
        }

        public Task<IImageFeatureDetectionService> CreateImageFeatureDetectionService()
        {
            // Although the return type is a Task, the method is not async, so the exception is
            // raised at the call itself and not when a Task is awaited.
            throw new NotSupportedException("in-process image feature detection is implemented in DentalProcessorControls");
        }

        public IToothClassifierService CreateToothClassifierService()
        {
            return new InProcessToothClassifierService();
        }

        public IAlignMidasSegmentationService CreateAlignMidasSegmentationService()
        {
            throw new NotSupportedException("Only CloudBackend version of AlignMidasSegmentationService is supported");
        }

        public ICrownGenerationService CreateCrownGenerationServiceV1()
        {
            throw new NotSupportedException("Only CloudBackend version of CrownGenerationService is supported");
        }

        public ICrownGenerationServiceV2 CreateCrownGenerationServiceV2()
        {
            throw new NotSupportedException("Only CloudBackend version of CrownGenerationServiceV2 is supported");
        }

        public IExoOrthoService CreateExoOrthoService()
        {
            throw new NotSupportedException("Only CloudBackend version of ExoOrthoService is supported");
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

        public IModelRepoService CreateModelRepoService()
        {
            throw new NotSupportedException("Only CloudBackend version of ModelRepoService is supported");
        }

        public static IDentalServiceFactory CreateInstance()
        {
            return new InProcessServiceFactory();
        }

        private void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // Cleanup runs only on the disposing path; a false argument does nothing.
                this.DestructorLogic();
               
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Tells the runtime to skip finalization of this object once it has been disposed
            // explicitly.
            GC.SuppressFinalize(this);
        }

        private void DestructorLogic()
        {
        }
    }
}
