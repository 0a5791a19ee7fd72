// Stand-in for the CAD host's DentalData.ModelTooth (one tooth of a tooth bow: its number and where its model sits); not the host's code.
using DentalBaseDotNet;

namespace DentalData
{
    public class ModelTooth
    {
        public ModelTooth(int number, Matrix4 placement)
        {
            Number = number;
            Placement = placement;
        }

        /// <summary>The tooth's number (FDI).</summary>
        public int Number { get; }

        /// <summary>Where the tooth's library model sits in the bow: from the model's coordinates into the bow's.</summary>
        public Matrix4 Placement { get; }
    }
}
