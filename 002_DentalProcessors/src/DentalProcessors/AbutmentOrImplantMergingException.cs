/*
 * Signals a failed abutment or implant merge, with a message of a fixed prefix plus the tooth's
 * text.
 */
using DentalConfig;
using DentalData;
using System;
using System.Windows;

namespace DentalProcessors
{
    public class AbutmentOrImplantMergingException : Exception
    {
        public AbutmentOrImplantMergingException(Tooth t)
            : base("ErrorMergingAbutmentOrImplant " + t)
        {
        }
    }
}
