/*
 * Holds a raw native mesh pointer, which Get returns unchanged; Dispose calls ReleaseMesh and
 * suppresses finalization.
 */
using System;

namespace DentalBaseDotNet;

public partial class MeshPointer : IDisposable {
    private unsafe DentalBase.IMesh* m_ptr;
    public unsafe MeshPointer(DentalBase.IMesh* ptr) {
        m_ptr = ptr;
    }
    public unsafe DentalBase.IMesh* Get() => m_ptr;
    protected virtual void Dispose(bool disposing) {
        ReleaseMesh();
    }
    public void Dispose() {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }
}
