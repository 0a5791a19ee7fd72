// Stand-in for the CAD host's DentalData.ChangedEventArgs (a part added to a tooth or taken off it); not the host's code.
using System;

namespace DentalData
{
    public class ChangedEventArgs : EventArgs
    {
        public ChangedEventArgs(ToothPart part, bool? wasAdded)
        {
            Part = part;
            WasAdded = wasAdded;
        }

        public ToothPart Part { get; }

        /// <summary>True when the part was added, false when it was taken off; null when neither.</summary>
        public bool? WasAdded { get; }

        /// <summary>A change of the tooth's part, with what changed.</summary>
        public ChangedEventArgs(Tooth tooth, ToothPart part, ToothChangedReason reason, bool? wasAdded)
            : this(part, wasAdded)
        {
            Tooth = tooth;
            Reason = reason;
        }

        /// <summary>The tooth whose part changed, or null.</summary>
        public Tooth Tooth { get; }

        public ToothChangedReason Reason { get; }
    }
}
