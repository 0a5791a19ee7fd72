/*
 * Settings for repairing a preparation margin. They cover drag and snap radii, the mesh cutting
 * distance, artifact scale, smoothing iterations and switches, and the spline colour interval.
 * Being a struct, each assignment copies every value.
 */
namespace DentalProcessors;

public struct PreparationMarginRepairParameters
{
    public float drag_radius;

    public float snap_radius;

    public float mesh_cutting_max_distance;

    public float mesh_cutting_artifact_scale;

    public int mesh_cutting_smoothing_iterations;

    public bool mesh_cutting_remove_artefacts;

    public bool mesh_cutting_smooth_geometry;

    public float spline_color_interval;
}
