// Stand-in for the CAD host's saved feature labels of a part (DentalData.FeatureLabelBackup); not the host's code.
using DentalBaseDotNet;

namespace DentalData
{
    public class FeatureLabelBackup
    {
        /// <summary>Saves the feature label of each corner of the object's mesh as it is now.</summary>
        public FeatureLabelBackup(ViewerObject obj)
        {
            Object = obj;
            Labels = new FeatureLabel[obj.VertexCount];
            for (int i = 0; i < Labels.Length; i++)
                Labels[i] = obj.GetVertexFeatureLabel(i);
        }

        public ViewerObject Object { get; }

        public FeatureLabel[] Labels { get; }
    }
}
