// Stand-in for the CAD host's DentalHelperLib.ProcessorIsCompatibleWithSmileDesignOpenAttribute (marks a processor
// class that may run while the smile design is open); not the host's code.
using System;

namespace DentalHelperLib
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessorIsCompatibleWithSmileDesignOpenAttribute : Attribute
    {
    }
}
