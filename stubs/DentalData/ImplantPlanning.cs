// Stand-in for the CAD host's DentalData.ImplantPlanning; not the host's code.
// The sources use DentalData.ImplantPlanning both as a namespace and as a type
// (ImplantPlanning.RegisterDicomProcessorRegistrationObject). C# cannot have both, so it is a type,
// as DentalData.Config is: `using static DentalData.ImplantPlanning;`. Its nested types stand in
// the folder ImplantPlanning/, one file each.
namespace DentalData
{
    public static partial class ImplantPlanning
    {
    }
}
