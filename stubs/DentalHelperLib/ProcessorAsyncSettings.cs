// Stand-in for the CAD host's settings of a processor's background run (the object behind
// IProcessor.AsyncSettings); not the host's code. Plain settings the host reads while the step runs.
namespace DentalHelperLib
{
    public class ProcessorAsyncSettings
    {
        /// <summary>The viewer draws copies of the modified parts while the step calculates.</summary>
        public bool RenderCopiesForModifiedParts { get; set; } = true;

        /// <summary>The user may cancel the step while it calculates.</summary>
        public bool EnableCancel { get; set; }

        /// <summary>A busy control is shown while the step calculates.</summary>
        public bool ShowBusyControlWhileRunning { get; set; } = true;

        /// <summary>Render copies are made only of the parts that changed since the step was prepared.</summary>
        public bool OnlyCreateRenderCopiesForPartsThatChangedSincePrepare { get; set; }

        /// <summary>Whether the viewer's context menu stays usable while the step runs.</summary>
        public bool EnableContextMenu { get; set; }

        /// <summary>The user may work with the viewer's objects while the step calculates.</summary>
        public bool EnableViewerObjectInteraction { get; set; } = true;

        /// <summary>Whether the distance to the antagonist is shown while the step runs.</summary>
        public bool EnableDistanceToAntagonist { get; set; } = true;

        /// <summary>Whether the jaw may be moved (articulated) while the step runs.</summary>
        public bool EnableJawMovement { get; set; } = true;
    }
}
