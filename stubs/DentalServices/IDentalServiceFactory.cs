// Stand-in for the CAD host's service factory interface (DentalServices.IDentalServiceFactory); not the host's code.
using System.Threading.Tasks;

namespace DentalServices
{
    public interface IDentalServiceFactory
    {
        IBiteSplintService CreateBiteSplintService();

        ICrownDesignService CreateCrownDesignService();

        IMidasSegmentationService CreateMidasSegmentationService();

        Task<IImageFeatureDetectionService> CreateImageFeatureDetectionService();

        IToothClassifierService CreateToothClassifierService();

        IAlignMidasSegmentationService CreateAlignMidasSegmentationService();

        ICrownGenerationService CreateCrownGenerationServiceV1();

        ICrownGenerationServiceV2 CreateCrownGenerationServiceV2();

        IExoOrthoService CreateExoOrthoService();

        ISmilePhotoService CreateSmilePhotoService();

        IMultiToothSegmentationService CreateMultiToothSegmentationService();

        ISmileVidService CreateSmileVidService();

        IModelRepoService CreateModelRepoService();
    }
}
