// Stand-in for the CAD host's settings of a best-fit registration (DentalData.Registration3DSettings); not the host's code.
using DentalBaseDotNet;

namespace DentalData
{
    public class Registration3DSettings
    {
        public FeatureLabel restrict_to_these_feature_labels_in_moving_model;

        public FeatureLabel restrict_to_these_feature_labels_in_static_model;

        /// <summary>Point pairs farther apart than this are ignored.</summary>
        public double maxDistance;

        /// <summary>The box of start positions tried around the moving model.</summary>
        public OBox3 jiggleBox;
    }
}
