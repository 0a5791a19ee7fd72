/*
 * Exception type that carries a message and can wrap the exception that caused it.
 */
using System;

namespace DentalProcessors
{
    public class ConnectorPartException : Exception
    {
        public ConnectorPartException(string msg, Exception exc) : base(msg, exc) { }
        public ConnectorPartException(string msg) : base(msg) { }
        /// <summary>
        /// Leaves the message to the base Exception default.
        /// </summary>
        public ConnectorPartException() { }
    }
}
