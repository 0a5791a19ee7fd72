/*
 * Marks the margin of an existing denture on a scanned jaw and picks one arch to work on.
 * GetApplicableTeeth splits the base's candidate teeth into upper and lower lists and returns one
 * of them. It prefers the current tooth's arch, then applies the duplicate-denture workflow check
 * per arch, then looks for teeth with ambiguous arch flags. Each part-generation override lets the
 * base build the part and then calls CreateUnsegmentedJaw. FinalizeAction removes the editing
 * objects from the viewer and may export scan info.
 */
using System.Collections.Generic;
using System.Linq;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public partial class DuplicateDentureMarginOldProcessor : PreparationMarginProcessor
    {
        #region Constructors
        /// <summary>
        /// Replaces whatever the base put in m_ModifiedParts, so only the two margin types are
        /// reported as directly modified; EntireDenture is reported through
        /// GetModifiedPartsIndirectly instead.
        /// </summary>
        public DuplicateDentureMarginOldProcessor()
        {
            ControlTypeName = "DentalProcessorControls.DuplicateDenture.DuplicateDentureMarginOldProcessorControl";

            m_ModifiedParts.Clear();
            m_ModifiedParts.Add(ToothPartType.DuplicateDentureMargin);
            m_ModifiedParts.Add(ToothPartType.PreparationMargin);
        }
        #endregion

        #region Methods

        /// <summary>
        /// Hides each editing object from the viewer (the free closed spline, the preparation
        /// margin, the detector with its point markers, the repair edit object), skipping any that
        /// is null.
        /// </summary>
        public override void FinalizeAction()
        {
            DentalBaseDotNet.SplineCurveDrawingInterface d = m_DrawInterfaceFreeClosed;


           
            if (d != null)
            {
                d.IsAddedToViewer = false;
            }

            var pm = m_PreparationMargin;
            if (pm != null)
            {
                pm.IsAddedToViewer = false;
            }

            var detect = m_Detector;
            if (detect != null)
            {
                detect.VisiblePointMarkers = false;
                m_Detector.IsAddedToViewer = false;
            }

            var re=m_RepairEditObject;
            if (re != null)
            {
                re.IsAddedToViewer = false;
            }

            // Exports when the flag is true or null; only an explicit false skips the export.
            if (ExportScanInfoIfDesiredOnFinalizeAction != false)
            {
               ScanInfoWriter.ExportScanInfoIfDesired(GetJaw());
            }
        }


        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.JawDenture);
        }


        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.Gum);
        }

      

        /// <summary>
        /// I determine the generated part type of an input based on my modified parts and the specific input
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public override ToothPartType DetermineGenerateToothPartType(Tooth t)
        {
            // The tooth is ignored, so every input yields the same part type.
            return ToothPartType.DuplicateDentureMargin;

        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return new ToothPartTypeCollection(ToothPartType.EntireDenture, ToothPartType.PreparationMargin);
        }



        /// <summary>
        /// Rejects the tooth when the duplicate-denture workflow check on the whole try set is
        /// false or null; otherwise it answers null, never true.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            var useDuplicateDentureWorkflow = ProstheticToothSet.UseDuplicateDentureToothWorkflow(tryTeeth);
            if (useDuplicateDentureWorkflow != true)
            {
                return false;
            }
       


            return null;





        }


        /// <summary>
        /// Narrows the base's candidates to a single arch and may set priority; when nothing
        /// qualifies it returns an empty list, never null.
        /// </summary>
        public override System.Collections.Generic.List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var useDuplicateDentureWorkflow = ProstheticToothSet.UseDuplicateDentureToothWorkflow(tryTeeth);
            if (useDuplicateDentureWorkflow != true)
            {
                return new List<Tooth>();
            }

            var candidates = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (candidates == null || candidates.Count == 0)
            {
                return new List<Tooth>();
            }

            List<Tooth> upperTeeth = new List<Tooth>();
            List<Tooth> lowerTeeth = new List<Tooth>();

            // Every candidate must have IsUpper set, since reading Value on a null IsUpper throws
            // InvalidOperationException.
            foreach (var t in candidates)
            {
                if (t.IsUpper.Value)
                {
                    upperTeeth.Add(t);
                }
                else
                {
                    lowerTeeth.Add(t);
                }
            }

            // With a current tooth, its arch wins and priority stays as the base set it; IsUpper
            // or IsLower counts when it is true or null. Example: both lists filled,
            // CurrentTooth.IsUpper false and IsLower true gives the lower list.
            if (CurrentTooth!=null)
            {
                if (upperTeeth.Count > 0)
                {
                    if (CurrentTooth.IsUpper != false)
                    {
                        return upperTeeth;
                    }
                }

                if (lowerTeeth.Count > 0)
                {
                    if (CurrentTooth.IsLower != false)
                    {
                        return lowerTeeth;
                    }
                }  
            }


            

            // Reached without a current tooth, or when the current tooth's arch has no candidates;
            // each arch that fails the workflow check on its own is emptied.
            if (upperTeeth.Count > 0)
            {
                var upperUseWorkflow = ProstheticToothSet.UseDuplicateDentureToothWorkflow(upperTeeth);
                if (upperUseWorkflow != true)
                {
                    upperTeeth.Clear();
                   
                }
            }

            if (lowerTeeth.Count > 0)
            {
                var lowerUseWorkflow = ProstheticToothSet.UseDuplicateDentureToothWorkflow(lowerTeeth);
                if (lowerUseWorkflow != true)
                {
                    lowerTeeth.Clear();
                }
            }

            // All(...)==false means some tooth has IsUpper equal to IsLower; such a list gets
            // HighPriority, and lower is tested first, so lower wins when both arches qualify.
            if (lowerTeeth.Count > 0 
                && lowerTeeth.All(t=>t.IsUpper!=t.IsLower)==false)
            {
                priority = HighPriority;
                return lowerTeeth;
            }

            if (upperTeeth.Count > 0 
                && upperTeeth.All(t => t.IsUpper != t.IsLower)==false)
            {
                priority = HighPriority;
                return upperTeeth;
            }


            // A single remaining arch is returned at priority 0. Example: upper {a} and lower
            // empty gives {a} at priority 0; if both arches are filled and neither matched above,
            // the result is an empty list.
            if (upperTeeth.Count >0 && lowerTeeth.Count == 0)
            {
                priority = 0;
                return upperTeeth;
            }

            if (lowerTeeth.Count > 0 && upperTeeth.Count == 0)
            {
                priority = 0;
                return lowerTeeth;

            }

            return new List<Tooth>();


        }




        #region ToothPart Generation
        /// <summary>
        /// Calls the base implementation and the CreateUnsegmentedJaw function.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="prepline"></param>
        /// <param name="writePreprataionFeatureToScanData"></param>
        /// <returns></returns>
        public override ToothPart GenerateToothPart(Tooth t, DentalBaseDotNet.SplineCurveDrawingInterface prepline, bool writePreprataionFeatureToScanData)
        {
            // The part returned is the one from base, and CreateUnsegmentedJaw runs only after
            // base has finished.
            var tp = base.GenerateToothPart(t, prepline, writePreprataionFeatureToScanData);

            CreateUnsegmentedJaw();
            return tp;
          
          

        }

        /// <summary>
        /// Calls the base implementation and the CreateUnsegmentedJaw function.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="prepline"></param>
        /// <param name="writePreprataionFeatureToScanData"></param>
        /// <returns></returns>
        public override ToothPart GenerateToothPart(Tooth t, DentalBaseDotNet.MeshCurveObjectDotNet prepline, bool writePreprataionFeatureToScanData)
        {
            var tp = base.GenerateToothPart(t, prepline, writePreprataionFeatureToScanData);

            CreateUnsegmentedJaw();
            return tp;
          
        }


        /// <summary>
        /// For a repaired scan the same order holds: base builds the part, CreateUnsegmentedJaw
        /// runs, and the part from base is returned.
        /// </summary>
        public override ToothPart GenerateToothPartRepaired(Tooth t, ToothPart OriginalScanData, ToothPart MarkerPart, DentalBaseDotNet.Vec3 OcclusalAxis, bool writePreprataionFeatureToScanData)
        {
            var tp = base.GenerateToothPartRepaired(t, OriginalScanData, MarkerPart, OcclusalAxis, writePreprataionFeatureToScanData);

            CreateUnsegmentedJaw();
            return tp;
        }
        #endregion

        #endregion
    }
}
