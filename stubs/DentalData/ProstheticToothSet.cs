// Stand-in for the CAD host's DentalData.ProstheticToothSet (a set of prosthetic teeth of a denture); not the host's code.
namespace DentalData
{
    public class ProstheticToothSet
    {
        /// <summary>Whether the prosthetic tooth may be scaled: when its mesh data allows it ("ProstheticToothScalingAllowed" positive).</summary>
        public static bool IsProstheticToothScalingAllowed(ToothPart part)
        {
            return (part?.GetMeshData_Int("ProstheticToothScalingAllowed") ?? 0) > 0;
        }
    }
}
