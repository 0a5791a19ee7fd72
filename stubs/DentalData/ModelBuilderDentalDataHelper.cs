// Stand-in for the CAD host's DentalData.ModelBuilderDentalDataHelper (the model builder's data kept with
// the parts); not the host's code.
namespace DentalData
{
    public static class ModelBuilderDentalDataHelper
    {
        /// <summary>The mesh data name of the model builder's placement of a part.</summary>
        public const string ModelBuilderMatrixName = "ModelBuilderBasePlateTransFormation";

        /// <summary>The target gets the source's model builder placement (when the source has one).</summary>
        public static void CopyMatrixToProductionData(ToothPart source, ToothPart target)
        {
            DentalBaseDotNet.Matrix4? matrix = source.GetMeshData_Matrix4(ModelBuilderMatrixName);
            if (matrix.HasValue)
                target.SetMeshData_Matrix4(ModelBuilderMatrixName, matrix);
        }
    }
}
