using System;

namespace DentalProcessors
{
    /// <summary>
    /// The C runtime functions that UnitTestHelper draws from: rand/srand with the C runtime's
    /// linear congruential generator (values 0..32767, seed 1 until srand is called) and avcf, the
    /// current time in seconds (time(NULL)).
    /// </summary>
    public partial class UnitTestHelper
    {
        private static uint s_RandSeed = 1;

        private static int rand()
        {
            s_RandSeed = s_RandSeed * 214013 + 2531011;
            return (int)((s_RandSeed >> 16) & 0x7FFF);
        }

        private static void srand(uint seed)
        {
            s_RandSeed = seed;
        }

        private static long avcf(long timer)
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
