/*
 * Wraps a symmetry plane edit object so that user code can enable it, size its disk, set the
 * opacity of occluded controls, and listen for rotation or translation steps. Each setter casts
 * GetObject3D to the native edit-object pointer and passes it, with the value, to a Module1
 * routine. It then calls GC.KeepAlive so the wrapper stays reachable until that call returns. Step
 * subscribers are held in one multicast delegate that is guarded by a lock.
 */
namespace JawModeling;

using System;
using System.Runtime.InteropServices;

using DentalBaseDotNet;


/// <summary>
/// Interface to user-code for interaction with a BasicEditObject.
/// </summary>
[Serializable]
public partial class SymmetryPlaneEditInterface : BasicEditInterface {

    [NonSerialized]
    private SymmetryEditStepDelegate Event;

    private void ReleaseEditObject() {
        ayhm();
    }

    unsafe public Boolean Enabled {
        [param: MarshalAs(UnmanagedType.U1)]
        set {
            Module1.awnp((DentalBase.JawModeling.SymmetryPlaneEditObject*)this.GetObject3D(), value);
            GC.KeepAlive(this);
        }
    }

    unsafe public Vec3 DiskDimensions {
        set {
            // Only x and y are passed, each narrowed to float, and z is ignored.
            Module1.awno((DentalBase.JawModeling.SymmetryPlaneEditObject*)this.GetObject3D(), (float)value.x, (float)value.y);
            GC.KeepAlive(this);
        }
    }

    public event SymmetryEditStepDelegate EditActionSymmetryRotationStepEvent {
        add {
            // Combining under the lock keeps concurrent add and remove calls from losing
            // subscribers.
            lock (this) {
                this.Event = (SymmetryEditStepDelegate)Delegate.Combine(this.Event, value);
            }
            GC.KeepAlive(this);
        }
        remove {
            lock (this) {
                this.Event = (SymmetryEditStepDelegate)Delegate.Remove(this.Event, value);
            }
            GC.KeepAlive(this);
        }
    }

    protected void raise_EditActionSymmetryRotationStepEvent(SymmetryPlaneEditInterface value0, InteractionType value1, int value2) {
        // Copying the delegate first means a handler removed during the raise cannot turn the
        // field null between the check and the call.
        SymmetryEditStepDelegate handler = this.Event;
        if (handler != null) {
            handler(value0, value1, value2);
        }
    }

    /// <summary>
    /// Both paths reach ayhm before base disposal, and the finally blocks ensure base.Dispose still
    /// runs if that call throws.
    /// </summary>
    protected override void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing) {
        if (disposing) {
            try {
                ReleaseEditObject();
            } finally {
                base.Dispose(true);
            }
        } else {
            try {
                ayhm();
            } finally {
                base.Dispose(false);
            }
        }
    }

    unsafe public void SetOccludedControlsOpacity(float opacity) {
        Module1.awnn((DentalBase.JawModeling.SymmetryPlaneEditObject*)this.GetObject3D(), opacity);
        GC.KeepAlive(this);
    }

    public enum InteractionType {
        Rotation = 0,
        Translation = 1
    }

    public delegate void SymmetryEditStepDelegate(SymmetryPlaneEditInterface sender, InteractionType type, int rotationMode);

    public struct ColorConfig {
        public System.Drawing.Color disk;
        public System.Drawing.Color rim;
        public System.Drawing.Color circleX;
        public System.Drawing.Color rotSphereX;
        public System.Drawing.Color rotArrowX;
        public System.Drawing.Color circleY;
        public System.Drawing.Color rotSphereY;
        public System.Drawing.Color rotArrowY;
        public System.Drawing.Color movementArrows;
    }
}
