/*
 * Tracks how many instances are unreleased: each constructor raises a shared static counter,
 * Release or Dispose lowers it, and AnyLockExists reports whether any remain.
 */
using System;
using DentalBaseDotNet;

namespace JawModeling;

public class JawModelingToothPartUpdateLock : IDisposable
{
    internal static InterlockedInteger m_ToothPartUpdateLockCount = default(InterlockedInteger);

    internal bool acquired;

    public static bool AnyLockExists => (int)m_ToothPartUpdateLockCount > 0;

    public JawModelingToothPartUpdateLock()
    {
        acquired = false;
        acquired = true;
        m_ToothPartUpdateLockCount.op_Increment(0);
    }

    public void Release()
    {
        // The acquired flag makes repeated Release or Dispose calls lower the shared count only
        // once per instance.
        if (acquired)
        {
            acquired = false;
            m_ToothPartUpdateLockCount.op_Decrement(0);
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Release();
        }
        else
        {
            Release();
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
