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
    }
}
