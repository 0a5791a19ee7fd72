/*
 * Carries the inputs for adapting a tooth bottom in one object: the tooth, its prosthetic tooth
 * part, raw native pointers to the jaw scan, offset scan, adapted base and output blockout meshes,
 * and a cut-only switch. The constructor stores each value exactly as given.
 */
namespace DentalProcessors;

internal class AdaptToothBottomArgs {
    public DentalData.Tooth t;
    public DentalData.ToothPart tpProstheticTooth;
    /// <summary>
    /// The pointers are held as given; this class never frees them.
    /// </summary>
    public unsafe DentalBase.IMesh* jaw_scan_mesh;
    public unsafe DentalBase.IMesh* jaw_scan_offset_mesh;
    public unsafe DentalBase.IMesh* adapted_base_mesh;
    public unsafe DentalBase.IMesh* out_toothbottom_blockout_mesh;
    public bool cutOnlyAndDoNothingElse;

    public unsafe AdaptToothBottomArgs(DentalData.Tooth t, DentalData.ToothPart tpProstheticTooth, DentalBase.IMesh* jaw_scan_mesh, DentalBase.IMesh* jaw_scan_offset_mesh, DentalBase.IMesh* adapted_base_mesh, DentalBase.IMesh* out_toothbottom_blockout_mesh, bool cutOnlyAndDoNothingElse) {
        this.t = t;
        this.tpProstheticTooth = tpProstheticTooth;
        this.jaw_scan_mesh = jaw_scan_mesh;
        this.jaw_scan_offset_mesh = jaw_scan_offset_mesh;
        this.adapted_base_mesh = adapted_base_mesh;
        this.out_toothbottom_blockout_mesh = out_toothbottom_blockout_mesh;
        this.cutOnlyAndDoNothingElse = cutOnlyAndDoNothingElse;
    }
}
