/*
 * Describes a processor that selects thimble crowns. It lists the reconstruction types it needs,
 * reads mesial, distal and occlusal parts, and writes the thimble part, while also touching
 * thimble crown, pre-reduced thimble crown and gap override parts indirectly. GetApplicableTeeth
 * filters the base class's candidate teeth by crowd width and by the absence of bar, telescope and
 * merged parts. It raises the priority only when a returned tooth has no usable thimble geometry.
 * The constructor sets up asynchronous running with cancel enabled, and Dispose ends in the base
 * class's Dispose on both paths.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public class ThimbleCrownSelectionProcessor : IProcessor, IProcessorWithWatchDog
    {
        public string PreReducedToothLibraryName;
        private AsyncOperationWatchDog m_WatchDog;
        /// <summary>
        /// GetAutoAcceptOnWizardClose returns this value; the constructor sets it to false.
        /// </summary>
        public bool AutoAccept;

        public ThimbleCrownSelectionProcessor()
        {
            // Stays false if any assignment below throws, so the finally block disposes the base
            // part of the half-built object before the exception leaves the constructor.
            bool constructed = false;
            try
            {
                ControlTypeName = "DentalProcessorControls.ThimbleCrownSelectionProcessorControl";
                ModifiesOnlyOnePart = true;
                PreReducedToothLibraryName = null;
                AutoAccept = false;
                AsyncSettings.ShowBusyControlWhileRunning = false;
                AsyncSettings.RenderCopiesForModifiedParts = false;
                AsyncSettings.EnableCancel = true;
                m_DongleModuleID = 9966;
                constructed = true;
                return;
            }
            finally
            {
                if (!constructed)
                    base.Dispose(true);
            }
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            ReconstructionTypeCollection reconstructionTypeCollection = new ReconstructionTypeCollection(ReconstructionType.THIMBLE_CROWN, ReconstructionType.PRE_REDUCED_THIMBLE_CROWN, ReconstructionType.OPPOSING_THIMBLE_CROWN, ReconstructionType.OPPOSING_PRE_REDUCED_THIMBLE_CROWN, ReconstructionType.THIMBLE_CROWN_TRESHOLD, ReconstructionType.CUSTOM_TRESHOLD, ReconstructionType.CUSTOM_CONTACT, ReconstructionType.MERGE_CONTACT, ReconstructionType.DUPLICATE_CONTACT, ReconstructionType.WIDTH_ENHANCMENT, ReconstructionType.TIP_EDGE_THICKNESS_MODIFICATIONS);
            // Shrink compensation is added only when the application setting allows it, so the
            // collection holds eleven or twelve types.
            if (Config.ApplicationSettings.ShrinkAllowForToothLibrarySetup)
                reconstructionTypeCollection.Add(ReconstructionType.SHRINKCOMPENSATION);
            // Keeps this instance reachable until the collection has been built and returned.
            GC.KeepAlive(this);
            return reconstructionTypeCollection;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection((ToothPartTypeCollection)ToothPartType.MESIALCONTACT, (ToothPartTypeCollection)ToothPartType.DISTALCONTACT, (ToothPartTypeCollection)ToothPartType.OCCLUSAL_45);
            GC.KeepAlive(this);
            return toothPartTypeCollection;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.THIMBLE);
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return new ToothPartTypeCollection(ToothPartType.THIMBLE, ToothPartType.PRE_REDUCED_THIMBLE_CROWN, ToothPartType.THIMBLE_CROWN, ToothPartType.GAPOVERRIDE);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            // When the base finds nothing, its result and the priority it set are passed through
            // unchanged.
            if (applicableTeeth == null || applicableTeeth.Count == 0)
            {
                GC.KeepAlive(this);
                return applicableTeeth;
            }
            List<Tooth> returnedTeeth = new List<Tooth>();
            bool missingThimbleGeometry = false;
            bool hasWideTooth = false;
            bool hasUsableWidth = false;
            foreach (Tooth tooth in applicableTeeth)
            {
                double? constructionParamIfSet = tooth.GetConstructionParamIfSet(ConstructionParam.PARM_CROWD_WIDTH, false);
                // A tooth qualifies only with a crowd width that is set, not NaN and positive, and
                // with no bar, no primary or secondary telescope and no merged part.
                if (constructionParamIfSet.HasValue && !double.IsNaN(constructionParamIfSet.Value) && (!(constructionParamIfSet.Value <= 0.0) && tooth[ToothPartType.BAR] == null) && tooth[ToothPartType.TELESCOPE_SECONDARY] == null && tooth[ToothPartType.TELESCOPE_PRIMARY] == null && tooth.GetPartByType(ToothPartTypeCollection.MergedParts) == null)
                {
                    hasUsableWidth = true;
                    // Positive widths up to 1.0 still count toward hasUsableWidth but are not returned: 0.8
                    // is dropped, 1.2 is kept.
                    if (constructionParamIfSet.Value > 1.0)
                    {
                        hasWideTooth = true;
                        ToothPart thimblePart = tooth[ToothPartType.THIMBLE];
                        // Without a thimble part, a thimble crown or else a pre-reduced thimble
                        // crown is tried. It is kept only if IsPrereducedThimbleCrown confirms it,
                        // and a null answer counts as no.
                        if (thimblePart == null)
                        {
                            thimblePart = tooth[ToothPartType.THIMBLE_CROWN];
                            if (thimblePart == null)
                                thimblePart = tooth[ToothPartType.PRE_REDUCED_THIMBLE_CROWN];
                            if (thimblePart != null && !LoadToothmodelProcessor.IsPrereducedThimbleCrown(thimblePart).GetValueOrDefault())
                                thimblePart = null;
                        }
                        // A missing part and a part with zero triangles both count as missing
                        // geometry.
                        if (thimblePart == null || thimblePart.TriangleCount == 0)
                            missingThimbleGeometry = true;
                        returnedTeeth.Add(tooth);
                    }
                }
            }
            // If no tooth qualifies, the result is priority zero and an empty list.
            if (!hasUsableWidth)
            {
                priority = 0;
                GC.KeepAlive(this);
                return new List<Tooth>();
            }
            if (returnedTeeth.Count == 0)
            {
                priority = 0;
                GC.KeepAlive(this);
                return returnedTeeth;
            }
            // Example: teeth with widths 0.8 and 1.2 return only the 1.2 tooth. If that tooth has
            // a thimble part with triangles the priority is 0, otherwise it is HighPriority.
            if (!hasWideTooth)
                priority = 0;
            else if (missingThimbleGeometry)
                priority = HighPriority;
            else
                priority = 0;
            return returnedTeeth;
        }

        public virtual AsyncOperationWatchDog WatchDog
        {
            get
            {
                return m_WatchDog;
            }
            set
            {
                m_WatchDog = value;
            }
        }

        public override bool? GetAutoAcceptOnWizardClose()
        {
            return new bool?(AutoAccept);
        }

        /// <summary>
        /// With disposing true, managed cleanup runs, and base.Dispose(true) follows even if that
        /// cleanup throws. The return stops the unmanaged branch below from running again. With
        /// false, only unmanaged cleanup runs before base.Dispose(false).
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManagedResources();
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            try
            {
                DisposeUnmanagedResources();
            }
            finally
            {
                base.Dispose(false);
            }
        }

        /// <summary>
        /// Managed cleanup consists only of the unmanaged cleanup, whose body is empty.
        /// </summary>
        private void DisposeManagedResources()
        {
            DisposeUnmanagedResources();
        }

        private void DisposeUnmanagedResources()
        {
        }
    }
}
