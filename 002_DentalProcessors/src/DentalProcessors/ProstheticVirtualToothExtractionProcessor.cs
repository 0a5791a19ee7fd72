/*
 * Restricts virtual tooth extraction to teeth with the natural reconstruction type, and after an
 * extraction finishes it pins the processor to the single tooth it acted on. GetApplicableTeeth
 * first asks the base class. If FinalizeAction has stored a tooth and set the reattach flag, it
 * returns only that tooth, provided the base still accepts it. Otherwise it collects natural
 * teeth, looks for one marked as created by copy and paste, and sets the priority from that
 * search. The two fields carry state from FinalizeAction into later GetApplicableTeeth calls, so
 * the pinned path can only apply after FinalizeAction has run.
 */
using DentalConstruction;
using DentalData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalProcessors
{
    /// <summary>
    /// Provides tooth extraction from virtual cases for prosthetic design
    /// </summary>
    public class ProstheticVirtualToothExtractionProcessor : VirtualToothExtractionProcessor
    {
        /// <summary>
        /// FinalizeAction sets this flag and nothing here clears it again. Together with
        /// _wasActiveWithThisTooth, it switches GetApplicableTeeth to the pinned-tooth path.
        /// </summary>
        bool _forceApplicableBecauseReattached;
        /// <summary>
        /// Holds the tooth that FinalizeAction found as the sole entry of ApplicableTeeth. It stays
        /// null until that list holds exactly one tooth, and while it is null the pinned path is
        /// off.
        /// </summary>
        Tooth _wasActiveWithThisTooth;
    
        
        public ProstheticVirtualToothExtractionProcessor()
            : base()
        {
            _forceApplicableBecauseReattached = false;
            _wasActiveWithThisTooth = null;
        }
       

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var result = new List<Tooth>();
            // The base result is used only to check the remembered tooth. The collection below
            // starts again from tryTeeth, so the base filtering does not narrow the normal path.
            var prevResult = base.GetApplicableTeeth(tryTeeth, ref priority);   // Call Base functionality

            if (_wasActiveWithThisTooth != null && _forceApplicableBecauseReattached)
            {
                // The remembered tooth is returned alone only if the base still accepts it, and
                // priority then keeps whatever the base set. Otherwise the normal collection below
                // runs and overwrites priority.
                if(prevResult.Contains(_wasActiveWithThisTooth))
                {
                    result.Add(_wasActiveWithThisTooth);     // this might happen when the user reuses teeth from a prosthetic preset
                    return result;
                }
            }

            // collect all teeth for prosthetic design
            foreach (var tryTooth in tryTeeth)
            {
                if (tryTooth.ReconstructionType == ReconstructionType.RECONSTRUCTION_TYPE_NATURAL)
                {
                    result.Add(tryTooth);
                }
            }

            Tooth candidateWithCopyAndPaste = null;
            foreach (var t in result)
            {
                // A tooth qualifies only if its wizard-mode parameter says copy and paste and its
                // part also carries a positive CreatedByCopyAndPaste mesh value. A missing value
                // or 0 skips the tooth. The first match in tryTeeth order wins.
                if (t.GetConstructionParamAsEnum<VirtualExtractionInWizardMode>(ConstructionParam.VirtualExtractionInWizardMode) == VirtualExtractionInWizardMode.CreatedByCopyAndPaste)
                {
                    var p = t.GetPartByType(GetModifiedParts());
                    if (p != null && p.GetMeshData_Int("CreatedByCopyAndPaste") is int cbcap && cbcap > 0)
                    {
                        candidateWithCopyAndPaste = t;
                        break;
                    }
                }
            }

            if (candidateWithCopyAndPaste != null)
            {
                priority = HighPriority;
                // A null flag counts as false. In wizard mode the list shrinks to the
                // copy-and-paste tooth alone. Otherwise every natural tooth stays in the list, but
                // with the raised priority.
                if (CalculateApplicableTeethForWizard.GetValueOrDefault())
                {
                    result.Clear();
                    result.Add(candidateWithCopyAndPaste);
                }
            }
            else
            {
                // Overwrites any priority the base call set, so without a copy-and-paste tooth
                // this processor reports 0.
                priority = 0;
            }

            return result;
        }

        public override void FinalizeAction()
        {
            // create copies
            base.FinalizeAction();


            // all generated extraction teeth will add to ApplicableTeeth
            // only ony of them should be kept
            if (ApplicableTeeth.Count == 1)
            {
                // With zero or several teeth, the tooth remembered from an earlier run stays
                // unchanged.
                _wasActiveWithThisTooth = ApplicableTeeth[0]; // remember this tooth for initiating the control
            }

            // When we have finished, test if is reattached; direct the processor to recalc its applicable teeth
            _forceApplicableBecauseReattached = true;
        }
        public override ToothPartTypeCollection GetModifiedParts()
        {
             ToothPartTypeCollection parts =new ToothPartTypeCollection(
                ToothPartType.TOOTH_PART_CEMENTED_ABUTMENT_TOP,
                       ToothPartType.TOOTH_PART_ORIGINAL_MESH,
       ToothPartType.TOOTH_PART_IMPLANT_SCREW,
                       ToothPartType.TOOTH_PART_CEMENTED_ABUTMENT,
                       ToothPartType.TOOTH_PART_MILLING_ACCESS_OPENING
         );
             // The parts derived from DICOM data are added to the abutment, screw, mesh and
             // opening parts listed above.
             parts.AddRange(ToothPartTypeCollection.MeshesExtractedFromDicomData);
             return parts;
        }

        
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            // Every reconstruction type except natural is forbidden, which matches the
            // natural-only filter in GetApplicableTeeth.
            return ReconstructionTypeCollection.All.Minus(ReconstructionType.RECONSTRUCTION_TYPE_NATURAL);
        }

        public override ToothPartTypeCollection GetSourceInputParts()
        {
            ToothPartTypeCollection sParts = ToothPartTypeCollection.ScanDataOfJaw;
            sParts.Add(ToothPartType.TOOTH_PART_ORIGINAL_MESH);
            sParts.Add(ToothPartType.TOOTH_PART_CEMENTED_ABUTMENT_TOP);
            sParts.Add(ToothPartType.TOOTH_PART_MILLING_ACCESS_OPENING);
            sParts.AddRange(ToothPartTypeCollection.MeshesExtractedFromDicomData);

            return sParts;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return GetSourceInputParts();
        }

        /// <summary>
        /// returns the combination of parts that are usually invisible after processing with this processor.
        /// </summary>
        public override ToothPartTypeCollection DefaultInvisibleToothParts
        {
            get
            {
                var allParts = ToothPartTypeCollection.All;
                var visibleAfter = GetInputParts();
                // Everything outside the input parts is reported invisible by default. For
                // example, jaw scan data and the original mesh stay visible, while an implant
                // screw part is hidden.
                var result = allParts.Minus(visibleAfter);
                return result;
            }
        }

        /// <summary>
        /// Returns false, so this processor is unavailable in implant planning, and likewise in
        /// surgical guide standalone mode below.
        /// </summary>
        public override bool IsAvailableInImplantPlanning
        {
            get { return false; }
        }

        public override bool IsAvailableInSurgicalGuideStandaloneMode
        {
            get { return false; }
        }
    }
}
