// Stand-in for the CAD host's DentalBaseDotNet.UserBreakException (the user cancelled a long operation); not the host's code.
using System;

namespace DentalBaseDotNet
{
    public class UserBreakException : Exception
    {
        public UserBreakException()
            : base("Cancelled by the user.")
        {
        }
    }
}
