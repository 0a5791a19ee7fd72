/*
 * Managed side of a native ortho model edit object. Each member casts the pointer from GetObject3D
 * to OrthoModelEditObject and passes it to a native function in Module1, returning its float
 * result where there is one. The class is partial and serializable, and BottomPlane exposes a
 * stored plane.
 */
using System;

using DentalHelperLib;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    [Serializable]
    public partial class OrthoModelEditInterface : BasicEditInterface
    {
        public unsafe void compute_preview()
        {
            unsafe
            {
global::Module1.awdi((global::DentalConstruction.OrthoModelEditObject*)GetObject3D());
            }
        }

        public unsafe void auto_adjust_margin_to_scandata()
        {
            unsafe
            {
global::Module1.awdg((global::DentalConstruction.OrthoModelEditObject*)GetObject3D());
            }
        }

        public unsafe float estimate_model_height()
        {
            unsafe
            {
return global::Module1.awdf((global::DentalConstruction.OrthoModelEditObject*)GetObject3D());
            }
        }
        /// <summary>
        /// Passes both models' native objects to one native call. GC.KeepAlive after the call keeps
        /// both wrappers reachable until it has returned, so neither can be finalized while the
        /// native code still uses its object.
        /// </summary>
        public static unsafe float get_model_pair_height(OrthoModelEditInterface model_0, OrthoModelEditInterface model_1){
            unsafe
            {
global::DentalBase.Object3D* object_1 = (global::DentalBase.Object3D*)(model_1.GetObject3D());
float ret = global::Module1.awde((global::DentalConstruction.OrthoModelEditObject*)model_0.GetObject3D(), (global::DentalConstruction.OrthoModelEditObject*)object_1);
GC.KeepAlive(model_0);
GC.KeepAlive(model_1);
return ret;
            }
        }
        /// <summary>
        /// Write-only: ScanData selects one native call and every other option selects the other.
        /// Nothing is stored, so the value cannot be read back.
        /// </summary>
        public unsafe DentalHelperLib.Ortho.DrawOptions DrawMode
        {
            set
            {
                unsafe
                {
                    if (value == DentalHelperLib.Ortho.DrawOptions.ScanData)
                    {
global::Module1.awdd((global::DentalConstruction.OrthoModelEditObject*)GetObject3D());
                    }
                    else
                    {
global::Module1.awdc((global::DentalConstruction.OrthoModelEditObject*)GetObject3D());
                    }
                }
            }
        }

        public unsafe void SynchronizeWithAntagonist()
        {
            unsafe
            {
global::Module1.awdj((global::DentalConstruction.OrthoModelEditObject*)GetObject3D());
            }
        }

        private ViewerObject jawscan;
        private ToothPart model;
        private CPlane bottom_plane;
        public CPlane BottomPlane
        {
            get
            {
                return bottom_plane;
            }
        }
    }
}
