// Stand-in for the CAD host's DentalData.ModelImplantLibrary (the library of lab analogs that model implants
// are built from); not the host's code.
namespace DentalData
{
    public class ModelImplantLibrary
    {
        public static ModelImplantLibrary SingleInstance { get; } = new ModelImplantLibrary();
    }
}
