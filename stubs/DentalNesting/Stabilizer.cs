// Stand-in for the CAD host's DentalNesting.Stabilizer (a support bar that holds a nested part in its blank); not the host's code.
using System;

namespace DentalNesting
{
    [Serializable]
    public class Stabilizer
    {
    }
}
