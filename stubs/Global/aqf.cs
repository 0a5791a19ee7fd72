// Stand-in for the CAD host's native handle aqf (owns a jaw curve interpolated through points, a DentalBase.xt.xu); not the host's code.
using System;

public unsafe class aqf : IDisposable
{
    private DentalBase.xt.xu* m_ptr;

    public aqf(DentalBase.xt.xu* ptr)
    {
        m_ptr = ptr;
    }

    public DentalBase.xt.xu* op_MemberSelection()
    {
        return m_ptr;
    }

    public void Dispose()
    {
        DentalBase.xt.xu.Release(m_ptr);
        m_ptr = null;
    }
}
