// Stand-in for the CAD host's DentalBaseDotNet.InterlockedInteger (a counter changed atomically from several threads); not the host's code.
using System.Threading;

namespace DentalBaseDotNet
{
    public class InterlockedInteger
    {
        private int m_Value;

        public int Increment()
        {
            return Interlocked.Increment(ref m_Value);
        }

        public int Decrement()
        {
            return Interlocked.Decrement(ref m_Value);
        }

        public static implicit operator int(InterlockedInteger counter)
        {
            return Volatile.Read(ref counter.m_Value);
        }
    }
}
