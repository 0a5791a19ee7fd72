// Stand-in for the CAD host's DentalData.EditInterfaceVersioning (the implementation version an edit interface was made
// with, kept in its mesh data); not the host's code.
namespace DentalData
{
    public static class EditInterfaceVersioning
    {
        /// <summary>The name edit interfaces of the reconstruction type and part type are known by.</summary>
        public static string GetEditInterfaceIdentifier(ReconstructionType reconstructionType, ToothPartType partType)
        {
            return reconstructionType + "." + partType;
        }

        /// <summary>The implementation version the mesh data keep for the edit interface and tooth; 0 when they keep none.</summary>
        public static int RetrieveImplementationVersionFromMesh(ToothPart mesh, int toothNumber, string editInterfaceIdentifier)
        {
            if (mesh == null)
                return 0;
            return mesh.GetMeshData_Int("EditInterfaceImplementationVersion(" + editInterfaceIdentifier + "," + toothNumber + ")") ?? 0;
        }
    }
}
