using DentalBaseDotNet;

namespace JawModeling
{
    public partial class FeatureControlSphere
    {
        /// <summary>The control sphere of the feature point of the tooth, at the position (world coordinates), in the tooth's viewer.</summary>
        public FeatureControlSphere(FeatureToothPart featureToothPart, Vec3 position, FeaturePointType featurePointType)
            : base(featureToothPart.BaseToothPart.Viewer, position, 0.5, false)
        {
            m_FeatureToothPart = featureToothPart;
            m_FeaturePointType = featurePointType;
            PositionGlobal = position;
            PositionOnTooth = position;
            StartPosition = position;
            Location = position;
        }
    }
}
