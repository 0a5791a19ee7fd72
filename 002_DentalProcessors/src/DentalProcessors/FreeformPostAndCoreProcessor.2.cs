/*
 * Freeforms the BasisConstructionOverlapped part and replaces the inherited finalization with its
 * own. PrepareAction tags each applicable tooth's part with the post-and-core feature labels when
 * freeform starts. FinalizeAction runs the base per-tooth finalization over the teeth, on worker
 * threads when multithreading is on, then switches off error measurement on merged parts, redraws
 * the scene and rethrows any error recorded by the per-tooth runs.
 * FreeformMergedProcessor.FinalizeAction is not called, so its marker and bottom handling does not
 * happen here.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using DentalData;
using DentalServices;
using DentalHelperLib;
using DentalProcessors;
using System.Windows;
using System.Threading;
namespace DentalProcessors
{
    /// <summary>
    /// Freeform of the post and core
    /// </summary>
    public class FreeformPostAndCoreProcessor : FreeformMergedProcessor
    {
        public FreeformPostAndCoreProcessor()
            : base()
        {
        }

        public override void PrepareAction()
        {
            base.PrepareAction();

            // Runs after the base preparation. On each tooth, the label is written to the part
            // that GetPartByType finds for the modified types.
            foreach(Tooth toothI in this.ApplicableTeeth)
            {
                //set the flag of the part when we enter freeform mode.
                toothI.GetPartByType(GetModifiedParts()).FreeformStaticFeatureLabels = DentalBaseDotNet.FeatureLabel.XFeaturesForFreeformPostAndCoreProcessor;
            }
            System.GC.KeepAlive(this);
        }
        
        public override unsafe void FinalizeAction()
        {
            Scene scene = this.GetScene();
            //launch worker threads on multiple cores!
            int NumberCPU = 0;
            // With MultithreadAction off, NumberCPU stays 0. Otherwise it is the base's thread
            // maximum, taken without regard to the CPU count.
            if (base.MultithreadAction == false)
            {
                NumberCPU = 0;//no background threads
            }
            else
                NumberCPU = base.NumberOfMaximumThreadsIgnoringCPUCount;
            {
                ParameterizedThreadStart pts = new ParameterizedThreadStart(base.LaunchFinalizeActionForTooth);
                IProcessor.RunOnTeeth(this.ApplicableTeeth, pts, NumberCPU);
            }

            // Input parts equal modified parts here. Only the parts whose type is also in
            // MergedParts have error measurement switched off.
            List<ToothPart> allLeftOvers = this.GetAllPartsForInput(true);

            if ((allLeftOvers != null) && (allLeftOvers.Count > 0))
            {
                foreach (DentalData.ToothPart tpI in allLeftOvers)
                {
                    if(ToothPartTypeCollection.MergedParts.Contains(tpI.PartType))
                    {
                        DentalBase.IMesh* mErr = (DentalBase.IMesh*)tpI.GetMesh();
                        if (mErr != null)
                        {
                            Module1.anmc(mErr, false);//deactivate error measure
                        }
                    }
                }
            }

            //tell the 3D objects to recalculate it's material colors and vertex types
            if (scene != null)
            {
                scene.EnforceDrawNow();
            }

            //transport the exception of the thread run methods to the calling method
            if (this.ProcessorException.Error)
            {
                throw this.ProcessorException;
            }
        }

        public override DentalData.ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.BasisConstructionOverlapped);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            var pts = ToothPartTypeCollection.None;
            System.GC.KeepAlive(this);
            return pts;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return this.GetModifiedParts();
        }

    }
}
