/*
 * Freeform processor for post-and-core bottoms, built on the merged freeform processor. Preparing
 * the action labels each applicable tooth's post-and-core bottom. Finalizing runs the per-tooth
 * finalize, possibly on several threads, then cleans mesh components on the merged input parts and
 * forces a redraw. Any error collected during that work is thrown only after the redraw.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalNesting;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DentalProcessors
{
    public class FreeformPostAndCoreProcessor : FreeformMergedProcessor
    {
        public FreeformPostAndCoreProcessor()
        {
        }

        private void Cleanup()
        {
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
            foreach (Tooth it in ApplicableTeeth)
            {
                // Assigns these labels outright, replacing any labels the part already had.
                it.GetPartByType(GetModifiedParts()).FreeformStaticFeatureLabels = FeatureLabel.FForbiddenByObjectList | FeatureLabel.ProcLimitFreeformingPostNcore;
            }
        }

        public override unsafe void FinalizeAction()
        {
            Scene viewerAsScene = GetScene();

            // With MultithreadAction set, the thread cap ignores the CPU count; otherwise 0 is
            // passed.
            RunOnTeeth(ApplicableTeeth, LaunchFinalizeActionForTooth, MultithreadAction ? NumberOfMaximumThreadsIgnoringCPUCount : 0); 

            List<ToothPart> allPartsForInput = GetAllPartsForInput(true);
            if (allPartsForInput != null && allPartsForInput.Count > 0)
            {
                foreach (ToothPart tp in allPartsForInput)
                {
                    // Only parts whose type is in MergedParts get the fast component cleanup on
                    // their native mesh.
                    if (ToothPartTypeCollection.MergedParts.Contains(tp.PartType))
                    {
                        DentalBase.IMesh* meshTP = (DentalBase.IMesh*)tp.GetMesh();
                        if (meshTP != null)
                        {
                            TrimTo.iFastCleanupComponents(meshTP, false);
                        }
                    }
                }
            }

            if (viewerAsScene != null)
            {
                viewerAsScene.EnforceDrawNow();
            }
            // Errors are raised last so that cleanup and the redraw still happen after a failure
            // on one tooth.
            if (ProcessorException.Error == true)
            {
                throw ProcessorException;
            }
        }

        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    Cleanup();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    Cleanup();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.PostAndCoreBottom);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return ToothPartTypeCollection.None;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
	        return GetModifiedParts();
        }
    }
}
