// Stand-in for the CAD host's DentalData.ProcessorTypeMightNotExistInOlderVersionsAttribute (marks a processor
// class that scenes saved by older versions do not know); not the host's code.
using System;

namespace DentalData
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessorTypeMightNotExistInOlderVersionsAttribute : Attribute
    {
    }
}
