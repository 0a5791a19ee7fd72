/*
 * Exception type whose ToString override yields an empty string.
 */
using System;

namespace DentalProcessors
{
    class EmptyException : Exception
    {
        public override string ToString()
        {
            return "";
        }

    }
}
