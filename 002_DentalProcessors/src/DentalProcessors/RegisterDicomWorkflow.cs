/*
 * Which DICOM registration workflow applies: none, CT to mesh, CT to CT, or skip.
 */
namespace DentalProcessors;

public enum RegisterDicomWorkflow
{
    None,
    CT_to_Mesh,
    CT_to_CT,
    Skip
}
