// Stand-in for the CAD host's mesh trimming helpers (DentalData.TrimTo); not the host's code.
namespace DentalData
{
    public static unsafe class TrimTo
    {
        /// <summary>Removes the mesh's stray small components in place (the flag keeps only the largest); the stand-in's meshes come whole, so the mesh is left as it is.</summary>
        public static void iFastCleanupComponents(DentalBase.IMesh* mesh, bool keepOnlyLargest)
        {
        }
    }
}
