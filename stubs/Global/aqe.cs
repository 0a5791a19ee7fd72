// Stand-in for the CAD host's native handle aqe (owns the jaw curve of a plated model, a DentalBase.xt.xu); not the host's code.
using System;

public unsafe class aqe : IDisposable
{
    private DentalBase.xt.xu* m_ptr;

    public aqe(DentalBase.xt.xu* ptr)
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
