/*
 * Places and tracks HCut entries between teeth of one jaw for model segmentation. SetCut checks
 * whether each tooth carries a gingiva, mukosa or ramus part and uses that to pick one of three
 * placement routines. GuessCutParamFromOtherCuts derives a cut parameter from bounds found among
 * existing cuts. The hcuts list is the shared state. GetHCutForTooth searches it, while RemoveHCut
 * and ClearCuts take entries off the viewer before dropping them from the list.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalProcessors.ModelSegmentationCutControllerHelper;

namespace DentalProcessors
{
    public partial class ModelSegmentationCutController : JawCutPlacementController
    {
        private Jaw _jaw;
        private List<HCut> hcuts;

        /// <summary>
        /// If assigning the fields throws, constructed stays false and the finally block disposes
        /// the partly built object before the exception propagates.
        /// </summary>
        public ModelSegmentationCutController(Viewer viewer, Jaw jaw, IJawCurve jawCurve) : base(viewer, jawCurve)
        {
            bool constructed = false;
            try
            {
                _jaw = jaw;
                hcuts = new List<HCut>();
                constructed = true;
            }
            finally
            {
                if (constructed == false)
                {
                    Dispose(true);
                }
            }
        }

        public override void SetCut(int tooth1, int tooth2)
        {
            // These three part types decide the placement strategy; any one of them on a tooth
            // counts as having a cut part.
            ToothPartTypeCollection cutParts = new ToothPartTypeCollection(ToothPartType.Gingiva, ToothPartType.Mukosa,
                ToothPartType.Ramus);
            
            Tooth t1 = null;
            // A tooth id of zero or below means no tooth, so t1 stays null and counts as having no
            // cut part.
            if (tooth1 > 0)
            {
                t1 = _jaw[tooth1];
            }
        
            Tooth t2 = null;
            if (tooth2 > 0)
            {
                t2 = _jaw[tooth2];
            }

            if ((t1 != null && t1.GetPartByType(cutParts) != null) ||
                (t2 != null && t2.GetPartByType(cutParts) != null))
            {
                int c1, c2;
                // Both teeth with a cut part go to SetCutBetweenParts, exactly one goes to
                // SetCutAtToothPart, and neither goes to SetCutGuess.
                if (t1 != null && t1.GetPartByType(cutParts) != null && t2 != null && t2.GetPartByType(cutParts) != null)
                {
                    SetCutBetweenParts(tooth1, tooth2, cutParts);
                } 
                else
                {
                    // Reaching this branch means at least one tooth has a cut part but not both,
                    // so exactly one of c1 and c2 is 1.
                    c1 = t1 != null && t1.GetPartByType(cutParts) != null ? 1 : 0;
                    c2 = (t2 != null && t2.GetPartByType(cutParts) != null) ? 1 : 0;

                    if ((c1 ^ c2) != 0)
                    {
                        SetCutAtToothPart(tooth1, tooth2, cutParts);
                    }

                }
            }
            else
            {
                SetCutGuess(tooth1, tooth2);
            }
        }

        public override void ClearCuts()
        {
            base.ClearCuts();

            // Each cut is taken off the viewer before the list is emptied, so no shown viewer
            // object is left without a list entry.
            foreach (HCut c in hcuts)
            {
                c.remove_from_viewer();
            }
            hcuts.Clear();
            GC.KeepAlive(this);
        }

        public unsafe float GuessCutParamFromOtherCuts(int mesialToothId, int mesialToothNeighbourId, float* lower_bound, float* upper_bound)
        {
            // Each FindBound call receives a pointer to one of the caller's bound values, and the
            // value read afterwards is the one used below.
            int lb = FindBound(mesialToothId, mesialToothNeighbourId, true, upper_bound);
            int ub = FindBound(mesialToothId, mesialToothNeighbourId, false, lower_bound);

            // Fallback result is the midpoint of the two bounds, e.g. lower 2 and upper 6 give 4.
            float newCut = (float)(((double)(*(lower_bound)) + (double)(*(upper_bound))) * 0.5);

            if (lb != 0 && ub != 0) // found cut ranges in model
            {
                // Both found tooth numbers and the two given teeth are mapped to the extended
                // numbering before interpolating, so all four positions are on one scale.
                lb = Tooth.TOOTH_NUMBER_TO_EXTENDED(lb);
                ub = Tooth.TOOTH_NUMBER_TO_EXTENDED(ub);

                float teethNeighbCenter = (Tooth.TOOTH_NUMBER_TO_EXTENDED(mesialToothId) +
                                            Tooth.TOOTH_NUMBER_TO_EXTENDED(mesialToothNeighbourId)) * 0.5f;

                float lb1 = *lower_bound;
                // Linear interpolation of the centre between ub and lb, e.g. lower 2, upper 6, ub
                // 10, lb 14, centre 12 gives (4*2)/4+2 = 4, and centre 11 gives 3.
                newCut = (float)((((float)((double)(*(upper_bound)) - (double)lb1) * ((double)teethNeighbCenter - (float)ub)) / (float)(lb - ub) + lb1));
            }
            GC.KeepAlive(this);
            return newCut;
        }

        public void RemoveHCut(int tooth)
        {
            // Only the first cut whose tooth set holds the id is removed; an unknown tooth leaves
            // the list unchanged.
            HCut cut = GetHCutForTooth(tooth);

            if (cut != null)
            {
                cut.remove_from_viewer();
                hcuts.Remove(cut);
            }
            GC.KeepAlive(this);
        }

        public HCut GetHCutForTooth(int tooth)
        {
            // Linear scan in list order that returns the first cut listing the tooth, or null when
            // none does.
            foreach (HCut c in hcuts)
            {
                if (c.teeth.Contains(tooth))
                {
                    return c;
                }
            }
            return null;
        }
    }
}
