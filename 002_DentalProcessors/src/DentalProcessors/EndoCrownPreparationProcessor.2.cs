using System.Collections.Generic;
using System.Linq;
using DentalConfig.DentalConfigHelper;
using DentalConfig.Services.UI;
using DentalData;
using DentalServices.ErrorHandling;

namespace DentalProcessors
{
    /// <summary>
    /// Processor for deriving a crown preparation from a post and core project.
    /// </summary>
    /// <example>
    /// Upon initialization, an endocrown service and an appropriate uiMessaging service
    /// are preferred to be supplied.
    /// </example>
    /// <code>
    /// var processor = new EndoCrownPreparationProcessor(endoCrownService, uiMessagingService);
    /// </code>
    public class EndoCrownPreparationProcessor : EndoMarginProcessor
    {
        /// <summary>
        /// Constructor for the EndoCrownPreparationProcessor class.
        /// </summary>
        /// <param name="ecs">
        /// An instance of the <see cref="IEndoCrownService">IEndoCrownService</see> class.
        /// </param>
        /// <param name="uiMessaging">
        /// An instance of a UI messaging implementation.
        /// </param>
        public EndoCrownPreparationProcessor(IEndoCrownService ecs, IUIMessagingService uiMessaging) : this()
        {
            // Overwrites the default service created by the chained constructor.
            _endoCrownService = ecs;
            _uiMessaging = uiMessaging;
        }

        /// <summary>
        /// Default constructor for the EndoCrownPreparationProcessor class.
        /// Prefer using the <see cref="EndoCrownPreparationProcessor(IEndoCrownService, IUIMessagingService)"/> constructor.
        /// This constructor creates a default endocrown service and a Windows UI messaging service.
        /// </summary>
        // ReSharper disable once MemberCanBePrivate.Global
        public EndoCrownPreparationProcessor()
        {
            // The explicit constructor chains here first, then replaces these defaults with the
            // injected services.
            _isFinalized = false;
            _endoCrownService = new EndoCrownService();
            _uiMessaging = new UIWindowsMessagingService();
        }

        /// <summary>
        /// Private backing field keeping track of the finalized state of the preparation.
        /// The <see cref="SearchPart"/> should be unavailable after finalization  was performed.
        /// </summary>
        private bool _isFinalized;

        internal IEndoCrownService _endoCrownService;

        internal IUIMessagingService _uiMessaging;

        /// <summary>
        /// Defines a search part built from the input part unsegmented around the post cavity.
        /// </summary>
        public override ToothPart SearchPart =>
            _SearchPart ?? PrepareSearchPart();

        /// <summary>
        /// Prepares the search part as an unsegmented around post cavity
        /// and returns the prepared search part.
        /// It is not done again when called repeatedly until after reset.
        /// </summary>
        /// <returns>
        /// The searchPart on success.
        /// The search part from the base class if preconditions are not met or the service fails,
        /// and null if there is no current tooth or already finalized.</returns>
        private ToothPart PrepareSearchPart()
        {
            // Returning null after finalization keeps SearchPart from rebuilding a part that
            // cleanup just removed.
            if (CurrentTooth == null || _isFinalized) return null;

            var searchSourcePart = CurrentTooth.GetPartByType(GetInputParts());
            var searchSubtrahendPart = CurrentTooth.GetPartByType(ToothPartType.PostAndCoreCavity);

            // Without both the source and the cavity part, the base search part is returned and
            // _SearchPart stays null, so the next access tries again.
            if (searchSourcePart == null || searchSubtrahendPart == null) return base.SearchPart;

            // float.MaxValue is passed as the distance argument, so the service gets no practical
            // upper limit.
            var combinedMeshObject = _endoCrownService.UnsegmentedAroundPostCavity(searchSourcePart, searchSubtrahendPart, float.MaxValue);

            if (combinedMeshObject == null)
            {
                _uiMessaging.TraceAssert("UnsegmentedAroundPostCavity failed");
                return base.SearchPart;
            }

            // The search part is a viewer object with serialization disabled, so it is not saved
            // with the tooth.
            _SearchPart = new ToothPart(ToothPartType.ViewerObject, GetScene())
            {
                SerializationDisabled = true
            };
            // Visual properties are copied from the source part so the search surface looks like
            // the input part.
            _SearchPart.SetMeshFrom(combinedMeshObject, false);
            _SearchPart.SetRenderEffectAndRenderMaterialAndAllVisualPropertiesFrom(searchSourcePart);

            // Adding the part to the tooth is what makes RemovePart in cleanup necessary.
            CurrentTooth.AddPart(_SearchPart);
            return _SearchPart;
        }

        /// <summary>
        /// Returns the parts modified by this processor.
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.CrownPreparation);
        }

        /// <summary>
        /// Returns the parts required by the processor.
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.PostAndCore);
        }

        /// <summary>
        /// Forbidden parts for this processor.
        /// </summary>
        /// <returns>
        /// The merged parts collection.
        /// </returns>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Teeth with merged parts are excluded from this processor.
            var tpc = ToothPartTypeCollection.MergedParts;
            return tpc;
        }

        /// <summary>
        /// Determines whether the processor applies to the given tooth and, if so,
        /// the processing priority.
        /// The priority is the <see cref="PartInput.HighPriority">HighPriority</see> value,
        /// unless the crown preparation already exists or the post and core cavity was already
        /// processed by this processor, in which case it is 0.
        /// </summary>
        /// <param name="tooth">The actual tooth the processor would operate on.</param>
        /// <param name="tryTeeth">
        /// The list of teeth the processor may operate on.
        /// </param>
        /// <param name="toothPriority">Return param for the processing priority if applicable.</param>
        /// <returns>
        /// false if the processors tooth precondition does not apply to the actual tooth in question.
        /// null if the precondition applies; the priority is set in that case.
        /// </returns>
        public override bool? IsApplicableTooth(Tooth tooth, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // We do not have access to the crown preparation part to check yet, but check whether it was already generated.
            var isAlreadyFinished = tooth.GetPartByType(DetermineGenerateToothPartType(tooth)) != null;
            // Every rejection below returns false before toothPriority is touched, so the caller's
            // value survives.
            var currentInputPart = GetPartForInput(tooth);

            if (currentInputPart == null) return false;
            // An occlusal axis that is NaN, infinite or zero cannot orient the preparation, so the
            // tooth is rejected.
            if (currentInputPart.AxisOcclusal.isNaN_Or_Infinity || currentInputPart.AxisOcclusal.isZeroVector) { return false; }
            if (currentInputPart.TriangleCount == 0) return false;
            if (currentInputPart.IsUnregistered == true) return false;

            // A jaw that needs a tilt project disqualifies the tooth even when its input part is
            // valid.
            if (tooth.Jaw?.TiltProjectRequired == true) return false;

            // Priority 0 keeps the tooth applicable but lowest ranked when the preparation already
            // exists or this processor already used the cavity. Otherwise it gets HighPriority.
            var priorityHigh = isAlreadyFinished || tooth.GetPartByType(ToothPartType.PostAndCoreCavity)?.GetProcessorsUsed(GetType()) == true ? 0 : HighPriority;
            toothPriority = priorityHigh;
            return null;
        }

        /// <summary>
        /// Returns the generated secondary part type.
        /// </summary>
        /// <param name="tooth">Unused in this implementation.</param>
        /// <returns>ToothPartType.CrownPreparation</returns>
        public override ToothPartType DetermineGenerateToothPartType(Tooth tooth)
        {
            return ToothPartType.CrownPreparation;
        }

        public override void UndoAction()
        {
            RestoreMarginLine();
            // Clearing the flag after restoring the margin line lets SearchPart be rebuilt after
            // an undo.
            _isFinalized = false;
            base.UndoAction();
        }

        /// <summary>
        /// Extracts secondary output part, last step for a partResult on each tooth.
        /// </summary>
        /// <param name="tooth">the tooth in the current work item</param>
        public override void FinalizeActionForTooth(Tooth tooth)
        {
            // Extraction runs only when both the crown preparation and the post and core exist. If
            // either is missing, the base finalization still runs and the processor is marked
            // finalized. On an extraction failure the error is recorded and the method returns
            // early, so the processor stays unfinalized and the search part is kept.
            if (tooth.GetPartByType(ToothPartType.CrownPreparation) != null &&
                tooth.GetPartByType(ToothPartType.PostAndCore) != null)
                if (_endoCrownService.extractCrownPreparation(tooth.GetPartByType(ToothPartType.PostAndCore),
                        tooth.GetPartByType(ToothPartType.CrownPreparation)) !=
                    EndoCrownService.ErrorCodes.ExtractPreparationSuccess)
                {
                    ProcessorException.AddError("EndoCrownPreparationProcessor.GeneratingPreparationFailed");
                    return;
                }

            base.FinalizeActionForTooth(tooth);
            // Set after base finalization, so any later SearchPart access returns null instead of
            // rebuilding a search part on a finished tooth.
            _isFinalized = true;

            // Cleanup comes last because base finalization may still read the search part.
            CleanupGeneratedSearchPart();
        }

        /// <summary>
        /// Hides, removes and disposes the generated search part and clears the reference.
        /// </summary>
        private void CleanupGeneratedSearchPart()
        {
            // Calling cleanup again, or calling it after a failed build, does nothing.
            if (_SearchPart == null) return;

            // The part is hidden and detached from the tooth before disposal so no view keeps
            // rendering a disposed mesh.
            _SearchPart.Visible = false;
            _SearchPart.RemovePart();
            _SearchPart?.Dispose();
            // Clearing the reference lets SearchPart build a fresh part the next time it is asked
            // for.
            _SearchPart = null;
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The finally block ensures base disposal runs even if cleanup throws.
                CleanupGeneratedSearchPart();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
