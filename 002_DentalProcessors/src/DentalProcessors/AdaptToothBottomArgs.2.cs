/*
 * Bundles a tooth, its prosthetic part, four native mesh pointers and a cut-only flag into one
 * object so they travel as a single argument.
 */
using DentalBase;
using DentalData;

namespace DentalProcessors
{
    internal class AdaptToothBottomArgs
    {
        public Tooth t;
        public ToothPart tpProstheticTooth;
        /// <summary>
        /// The pointers are stored as given and this class never releases them, so whoever supplies
        /// them must keep them valid while the object is in use.
        /// </summary>
        public unsafe IMesh* jaw_scan_mesh;
        public unsafe IMesh* jaw_scan_offset_mesh;
        public unsafe IMesh* adapted_base_mesh;
        public unsafe IMesh* out_toothbottom_blockout_mesh;
        public bool cutOnlyAndDoNothingElse;

        public unsafe AdaptToothBottomArgs(Tooth t, ToothPart tpProstheticTooth, IMesh* jaw_scan_mesh, IMesh* jaw_scan_offset_mesh, IMesh* adapted_base_mesh, IMesh* out_toothbottom_blockout_mesh, bool cutOnlyAndDoNothingElse)
        {
            this.t = t;
            this.tpProstheticTooth = tpProstheticTooth;
            this.jaw_scan_mesh = jaw_scan_mesh;
            this.jaw_scan_offset_mesh = jaw_scan_offset_mesh;
            this.adapted_base_mesh = adapted_base_mesh;
            this.out_toothbottom_blockout_mesh = out_toothbottom_blockout_mesh;
            this.cutOnlyAndDoNothingElse = cutOnlyAndDoNothingElse;
        }
    }
}
