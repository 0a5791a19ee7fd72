// Stand-in for the CAD host's DentalData.JawMovementLock (keeps the jaws from moving, e.g. in the articulator, while a
// step changes parts; released when disposed); not the host's code. Nothing moves the jaws here: the locks are counted.
using System;
using System.Threading;

namespace DentalData
{
    public sealed class JawMovementLock : IDisposable
    {
        private static int s_Count;
        private int m_Held = 1;

        public JawMovementLock()
        {
            Interlocked.Increment(ref s_Count);
        }

        /// <summary>Whether any lock is held.</summary>
        public static bool IsLocked => Volatile.Read(ref s_Count) > 0;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref m_Held, 0) == 1)
                Interlocked.Decrement(ref s_Count);
        }
    }
}
