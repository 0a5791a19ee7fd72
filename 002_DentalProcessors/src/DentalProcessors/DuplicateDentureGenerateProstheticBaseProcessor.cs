/*
 * Builds a prosthetic base from the denture or denture base parts of teeth, but only when the
 * duplicate-denture tooth workflow applies to them. PrepareAction gathers teeth from the lower jaw
 * and then the upper jaw through GetApplicableTeeth, which drops teeth without an input part and
 * may lower the shared priority. FinalizeAction then creates one base per distinct input part.
 * DoNonInteractivePrepareAndFinalizeAction runs prepare, update and finalize in that order with no
 * user interaction.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public partial class DuplicateDentureGenerateProstheticBaseProcessor : IProcessor, IProcessorNonInteractiveWithNonAsyncCode
    {
        public DuplicateDentureGenerateProstheticBaseProcessor()
        {
            try
            {
                ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
            }
            catch
            {
                // Releases base resources if setup throws, then rethrows so the caller still sees
                // the failure.
                Dispose(true);
                throw;
            }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            bool? useDuplicateDentureWorkflow = ProstheticToothSet.UseDuplicateDentureToothWorkflow( tryTeeth );
            // A null result counts like false, so an undecided workflow also yields no teeth.
            if (useDuplicateDentureWorkflow != true)
            {
                return new List<Tooth>();
            }
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            // make sure the teeth are really ok
            if( applicableTeeth == null || applicableTeeth.Count == 0 )
            {
                return applicableTeeth;
            }
            // Iterates over a copy so teeth can be removed from the list without breaking the
            // loop.
            Tooth[] toothArray = applicableTeeth.ToArray();
            for( int i = 0; i < toothArray.Length; i++ )
            {
                Tooth tooth = toothArray[i];
                if( GetPartForInput(tooth) == null )
                {
                    applicableTeeth.Remove(tooth);
                }
            }
            if( applicableTeeth.Count == 0 )
            {
                return applicableTeeth;
            }
            // Priority drops to 0 unless some tooth has no prosthetic base yet already carries a
            // bridge or an implant. For example, priority 5 with every tooth holding a prosthetic
            // base becomes 0, while one base-less tooth with an implant keeps it at 5.
            if( priority > 0 )
            {
                bool allOk = true;
                // check that all teeth are ok
                foreach( Tooth tooth in applicableTeeth )
                {
                    if (tooth[ToothPartType.ProstheticBase] == null)
                    {
                        if (tooth[ToothPartType.Bridge] != null || tooth[ToothPartType.Implant] != null)
                        {
                            allOk = false;
                        }
                    }
                }
                if( allOk )
                {
                    priority = 0;
                }
            }
            return applicableTeeth;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Denture, ToothPartType.DentureBase);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ProstheticBase);
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.Prosthetic);
        }

        public override void PrepareAction()
        {
            // One priority value is shared across both jaws, so a drop to 0 for the lower jaw
            // makes the upper-jaw call skip its priority check.
            int priority = 0;
            foreach( bool lower in new bool[] { true, false } )
            {
                // A null side means teeth from both jaws are collected.
                if (ApplicapleTeethAreLowerOrUpper == null || ApplicapleTeethAreLowerOrUpper == lower)
                {
                    Jaw jaw = GetJaw();
                    bool? upper = lower ? false : true;
                    foreach (Tooth theTooth in GetApplicableTeeth(jaw.TeethOfSameJaw(upper), ref priority))
                    {
                        AddPossiblyApplicableTooth(theTooth);
                    }
                }
            }
        }

        public override void FinalizeAction()
        {
            List<ToothPart> processedParts = new List<ToothPart>();
            foreach (Tooth theTooth in ApplicableTeeth)
            {
                ToothPart part = GetPartForInput(theTooth);
                // Parts with no triangles are skipped, and a part shared by several teeth gets
                // only one base.
                if (part != null && part.TriangleCount != 0 && !processedParts.Contains(part))
                {
                    CreateProstheticBase(part, this, WatchDog);
                    processedParts.Add(part);
                }
            }
        }

        public virtual bool PrepareBeforeAsync()
        {
            return true;
        }
        public virtual bool FinalizeAfterAsync()
        {
            return true;
        }
        public virtual void DoNonInteractivePrepareAndFinalizeAction()
        {
            PrepareAction();
            UpdateAction();
            FinalizeAction();
        }
        public virtual AsyncOperationWatchDog WatchDog { get; set; }

        /// <summary>
        /// Bridges and implants are the parts the priority check in GetApplicableTeeth looks at.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return new ToothPartTypeCollection(ToothPartType.Implant, ToothPartType.Bridge);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
