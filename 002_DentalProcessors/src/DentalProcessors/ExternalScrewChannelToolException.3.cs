/*
 * Declares a message-only exception type that passes its text to the base Exception and adds
 * nothing else.
 */
using System;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalConstruction;
using System.Windows.Forms;
using DentalProcessors;

namespace DentalProcessors
{
    class ExternalScrewChannelToolException : Exception
    {
        public ExternalScrewChannelToolException(string message) : base(message) { }
    }
}
