/*
 * Wraps a native ortho model edit object. Each method casts the pointer from GetObject3D to
 * OrthoModelEditObject*, passes it to a native function and then calls GC.KeepAlive, so the
 * wrapper cannot be collected while the native call is still running. The DrawMode setter maps one
 * DrawOptions value to its own native call and every other value to the default draw mode.
 * BottomPlane returns the bottom_plane field as stored.
 */
using System;

using DentalBase; // for Object3D
using DentalData;

using DentalBaseDotNet;
using DentalActions;
using DentalDriver;

using static DentalBaseDotNet.Matrix4x4;
using static DentalBaseDotNet.Plane;
using static DentalBaseDotNet.Ray;
using static DentalBaseDotNet.Vec3;
using static DentalBaseDotNet.ResourceMgr;

using static DentalBaseDotNet.StaticFuncs;

using static DentalData.ToothPartTypeCollection;
using static DentalData.Tooth;
using static DentalData.ToothPart;

using static DentalHelperLib.Statics;
using static DentalHelperLib.ViewerObjectEx;
using static DentalActions.ActionStateGenerator;

using static DentalProcessors.ProcessorHelper;

using static DentalHelperLib.Ortho.OrthoHelper;

using static DentalProcessors.ModelAlignmentProcessor;
using DentalHelperLib.Ortho;

namespace DentalProcessors {
  [System.Serializable]
  public partial class OrthoModelEditInterface: DentalBaseDotNet.BasicEditInterface {
        private DentalBaseDotNet.ViewerObject jawscan  ; 
        private DentalData.ToothPart model  ;
        private DentalBaseDotNet.CPlane bottom_plane  ;

        /// <summary>
        /// The preview is computed natively on the object behind GetObject3D, and nothing is
        /// returned to the caller.
        /// </summary>
        public unsafe void compute_preview() {
            NativeComputePreview((DentalConstruction.OrthoModelEditObject*)this.GetObject3D());
            System.GC.KeepAlive(this);
        }

        public unsafe void auto_adjust_margin_to_scandata() {
            NativeAutoAdjustMarginToScandata((DentalConstruction.OrthoModelEditObject*)this.GetObject3D());
            System.GC.KeepAlive(this);
        }

        public unsafe float estimate_model_height() {
            // The result is read into a local first, so KeepAlive runs after the native call has
            // finished with the object.
            float ret=NativeEstimateModelHeight((DentalConstruction.OrthoModelEditObject*)this.GetObject3D());
            System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Both wrappers must hold native edit objects; as in the instance methods, KeepAlive
        /// keeps both arguments alive until the call returns.
        /// </summary>
        public static unsafe float get_model_pair_height(OrthoModelEditInterface first,OrthoModelEditInterface second) {
            // The second pointer is cast to Object3D* before the final cast, while the first is
            // cast directly; both reach the native call as OrthoModelEditObject*.
            Object3D * second_object=(Object3D*)second.GetObject3D();
            float ret=NativeGetModelPairHeight((DentalConstruction.OrthoModelEditObject*)first.GetObject3D(), (DentalConstruction.OrthoModelEditObject*)second_object);
            System.GC.KeepAlive(first);
            System.GC.KeepAlive(second);
            return ret;
        }

        /// <summary>
        /// There is no getter, so the current mode cannot be read back through this property.
        /// </summary>
        public unsafe DentalHelperLib.Ortho.DrawOptions DrawMode {
            set {
                // Only AlignmentAndJawScanAndHandpiece selects its own native draw mode; every
                // other value falls back to the default.
                if(value == DentalHelperLib.Ortho.DrawOptions.AlignmentAndJawScanAndHandpiece) {
                    NativeSetDrawModeAlignmentAndJawScanAndHandpiece((DentalConstruction.OrthoModelEditObject*)this.GetObject3D());
                } else {
                    NativeSetDrawModeDefault((DentalConstruction.OrthoModelEditObject*)this.GetObject3D());
                }
                System.GC.KeepAlive(this);
            }
        }

        public unsafe void SynchronizeWithAntagonist() {
            NativeSynchronizeWithAntagonist((DentalConstruction.OrthoModelEditObject*)this.GetObject3D());
            System.GC.KeepAlive(this);
        }

        public DentalBaseDotNet.CPlane BottomPlane {
            get {
                return this.bottom_plane;
            }
        }
    }
}
