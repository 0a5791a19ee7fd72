// Stand-in for the CAD host's DentalData.ArticulatorDecorations (the decoration meshes of an articulator model, as
// its library describes them); not the host's code. Nothing reads its content here.
namespace DentalData
{
    public class ArticulatorDecorations
    {
    }
}
