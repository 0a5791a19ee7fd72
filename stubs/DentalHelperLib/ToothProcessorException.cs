// Stand-in for the CAD host's DentalHelperLib.ToothProcessorException (the errors a processor
// collects while it works on the teeth); not the host's code.
using System;
using System.Collections.Generic;

namespace DentalHelperLib
{
    public class ToothProcessorException : Exception
    {
        public ToothProcessorException()
        {
        }

        public ToothProcessorException(string message)
            : base(message)
        {
        }

        /// <summary>Whether an error was added.</summary>
        public bool Error { get; private set; }

        /// <summary>The errors added, in order.</summary>
        public List<string> Reasons { get; } = new List<string>();

        public void AddError(string reason)
        {
            Reasons.Add(reason);
            Error = true;
        }

        /// <summary>The teeth the errors were added for, in order (each once).</summary>
        public List<DentalData.Tooth> Teeth { get; } = new List<DentalData.Tooth>();

        /// <summary>The exceptions added with their keys, in order.</summary>
        public List<KeyValuePair<string, Exception>> ErrorExceptions { get; } = new List<KeyValuePair<string, Exception>>();

        public void AddError(string reason, DentalData.Tooth t)
        {
            AddError(reason);
            if (t != null && !Teeth.Contains(t))
                Teeth.Add(t);
        }

        public void AddErrorException(string key, Exception exception)
        {
            ErrorExceptions.Add(new KeyValuePair<string, Exception>(key, exception));
            Error = true;
        }

        /// <summary>Releases what the exception holds; the base holds nothing.</summary>
        public virtual void Dispose()
        {
        }

        /// <summary>The notice that a feature is a prototype, as a notification: its text is printed.</summary>
        public static void ShowPrototypeWarningMessageAsNotification(string descriptionKey)
        {
            Console.WriteLine("Prototype: " + descriptionKey);
        }

        /// <summary>Warns that the feature (its description's key) is a prototype: prints it and returns the default answer, go on (true).</summary>
        public static bool ShowPrototypeWarningMessage(string descriptionKey, bool showCancel)
        {
            Console.WriteLine("Prototype: " + descriptionKey);
            return true;
        }

        /// <summary>The error for the tooth, with the exception that caused it.</summary>
        public void AddError(string reason, DentalData.Tooth t, Exception exception)
        {
            AddError(reason, t);
            AddErrorException(reason, exception);
        }

        /// <summary>The error for each of the teeth.</summary>
        public void AddError(string reason, List<DentalData.Tooth> teeth)
        {
            if (teeth == null || teeth.Count == 0)
                AddError(reason);
            else
                foreach (DentalData.Tooth t in teeth)
                    AddError(reason, t);
        }

        /// <summary>The exception as an error, under its message.</summary>
        public void AddErrorException(Exception exception)
        {
            AddErrorException(exception?.Message, exception);
        }
    }
}
