// Stand-in for the CAD host's native mesh modification library (the global libtlmeshmodif); not the host's code.
public static unsafe class libtlmeshmodif
{
    /// <summary>
    /// Carries the mesh data kept with the source mesh over to its mirrored copy. The native meshes
    /// here keep no data besides vertices and triangles (the data lives with the viewer objects),
    /// so there is nothing to carry over.
    /// </summary>
    public static void ForChainMode_UpdateMeshMetaData_AfterChainMode_Symmetry(DentalBase.IMesh* fromMesh, DentalBase.IMesh* toMesh, DentalBase.wg reflectionMatrixOffset)
    {
    }
}
