// Stand-in for the CAD host's DentalProcessors.Models.Interface.ModelBuilder.Services.IModelBuilderTransformationService
// (moves the model builder's data of a jaw with the jaw); not the host's code.
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors.Models.Interface.ModelBuilder.Services
{
    public interface IModelBuilderTransformationService
    {
        void TransformModelData(Matrix4 transform, ModelBuilderSettings settings);
    }
}
