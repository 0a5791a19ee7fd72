// Stand-in for the CAD host's DentalData.ModelType (a model type of the model builder: its class and die
// style); not the host's code. Plain data. Members: the names the sources use.
namespace DentalData
{
    public class ModelType
    {
        public enum ClassType
        {
            Full,
            Crown,
            Composite,
            ImplantCasting,
            ModelCommercial,
            ModelQuick,
            PartialImplant,
            PreOp,
            Other,
        }

        public enum DieStyles
        {
            None,
            Die,
        }

        public ClassType Class { get; set; }

        public DieStyles DieStyle { get; set; }

        /// <summary>A shift by a parameter of the model type: the direction times the parameter's value.</summary>
        public class Translation
        {
            public string ParameterId { get; set; }

            public DentalBaseDotNet.Vec3 Direction { get; set; }
        }

        /// <summary>A plane of the model type (a bottom plane or the occlusal plane).</summary>
        public class PlaneDefinition
        {
            /// <summary>The parameter that holds the plane's height, or null.</summary>
            public string Id { get; set; }

            /// <summary>What moves the plane (its centre), or null.</summary>
            public Translation[] Translations { get; set; }

            /// <summary>The plane's size, in mm.</summary>
            public double SizeX { get; set; }

            public double SizeY { get; set; }

            /// <summary>The plane moves away from the scans so as to keep the spacings below.</summary>
            public bool AutoExtend { get; set; }

            public double AutoExtendScanSpacing { get; set; }

            public double AutoExtendImplantSpacing { get; set; }

            public double AutoExtendPreparationSpacing { get; set; }
        }

        /// <summary>A construction parameter the model type sets on the teeth, with its limits.</summary>
        public class ConstructionParamDefinition
        {
            public ConstructionParam Type { get; set; }

            public double? Value { get; set; }

            public double? MinValue { get; set; }

            public double? MaxValue { get; set; }
        }

        public PlaneDefinition BottomPlaneLower { get; set; }

        public PlaneDefinition BottomPlaneUpper { get; set; }

        public PlaneDefinition OcclusalPlane { get; set; }

        /// <summary>The antagonist the model type asks for.</summary>
        public AntagonistType AntagonistType { get; set; }

        public ConstructionParamDefinition[] ConstructionParams { get; set; }

        /// <summary>The model is built in the articulator's coordinate system.</summary>
        public bool ModelIsInArticulatorCoordinateSystem { get; set; }

        /// <summary>An attachment the model type places.</summary>
        public class Attachment
        {
        }

        /// <summary>The model carries implants (lab analogs).</summary>
        public bool ImplantSupport { get; set; }
    }
}
