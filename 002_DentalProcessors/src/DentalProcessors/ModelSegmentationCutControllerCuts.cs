using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// Where the model's cuts go. The jaw curve's parameter falls as the extended tooth number rises, so the
    /// cuts on the side of the lower numbers bound a new cut's parameter from above.
    /// </summary>
    public partial class ModelSegmentationCutController
    {
        /// <summary>
        /// The position of a cut in extended tooth numbers: between its two teeth, at the one tooth when the
        /// other side has none.
        /// </summary>
        private static float CutPosition(int tooth1, int tooth2)
        {
            if (tooth1 <= 0 || tooth2 <= 0)
            {
                return Tooth.TOOTH_NUMBER_TO_EXTENDED(Math.Max(tooth1, tooth2));
            }
            return (Tooth.TOOTH_NUMBER_TO_EXTENDED(tooth1) + Tooth.TOOTH_NUMBER_TO_EXTENDED(tooth2)) * 0.5f;
        }

        /// <summary>
        /// The nearest cut on one side of the gap between the two teeth: for the upper bound of the parameter
        /// the side of the lower tooth numbers, else the side of the higher ones. Writes its parameter into t
        /// and returns its tooth nearer the gap; 0 (t unchanged) when there is none.
        /// </summary>
        protected override unsafe int FindBound(int tooth_a, int tooth_b, bool isUpperBound, float* t)
        {
            float position = CutPosition(tooth_a, tooth_b), nearest = float.MaxValue;
            aqg.Cut found = null;
            foreach (aqg.Cut cut in m_cuts.Cuts)
            {
                float distance = isUpperBound ? position - CutPosition(cut.Tooth1, cut.Tooth2) : CutPosition(cut.Tooth1, cut.Tooth2) - position;
                if (distance > 0f && distance < nearest)
                {
                    nearest = distance;
                    found = cut;
                }
            }
            if (found == null)
            {
                return 0;
            }
            *t = found.T;
            if (found.Tooth1 <= 0 || found.Tooth2 <= 0)
            {
                return Math.Max(found.Tooth1, found.Tooth2);
            }
            bool firstIsHigher = Tooth.TOOTH_NUMBER_TO_EXTENDED(found.Tooth1) > Tooth.TOOTH_NUMBER_TO_EXTENDED(found.Tooth2);
            return (isUpperBound == firstIsHigher) ? found.Tooth1 : found.Tooth2;
        }

        /// <summary>
        /// The range of the curve's parameter that the vertices of the parts lie at.
        /// </summary>
        private unsafe void ParameterRange(IEnumerable<ToothPart> parts, out float min, out float max)
        {
            min = 1f;
            max = 0f;
            foreach (ToothPart part in parts)
            {
                foreach (Vec3 v in part.GetVerticesInWorld())
                {
                    Vec3 q = m_jawTransformInverse.Mult(v);
                    DentalBase.yv p = new DentalBase.yv { x = (float)q.x, y = (float)q.y, z = (float)q.z };
                    float t = m_jawCurve.find_nearest_point(&p);
                    min = Math.Min(min, t);
                    max = Math.Max(max, t);
                }
            }
        }

        /// <summary>
        /// Both teeth have such a part: the cut goes midway between the parts' facing ends.
        /// </summary>
        private void SetCutBetweenParts(int tooth1, int tooth2, ToothPartTypeCollection cutParts)
        {
            ParameterRange(new[] { _jaw[tooth1].GetPartByType(cutParts) }, out float min1, out float max1);
            ParameterRange(new[] { _jaw[tooth2].GetPartByType(cutParts) }, out float min2, out float max2);
            PlaceCut(tooth1, tooth2, (min1 + max1 < min2 + max2) ? (max1 + min2) * 0.5f : (max2 + min1) * 0.5f);
        }

        /// <summary>
        /// One tooth has such a part: the cut goes at the part's end that faces the other tooth (a missing
        /// second tooth lies past the first, a missing first one before the second).
        /// </summary>
        private void SetCutAtToothPart(int tooth1, int tooth2, ToothPartTypeCollection cutParts)
        {
            bool firstHasPart = tooth1 > 0 && _jaw[tooth1] != null && _jaw[tooth1].GetPartByType(cutParts) != null;
            int withPart = firstHasPart ? tooth1 : tooth2, other = firstHasPart ? tooth2 : tooth1;
            bool otherIsHigher = other > 0 ? Tooth.TOOTH_NUMBER_TO_EXTENDED(other) > Tooth.TOOTH_NUMBER_TO_EXTENDED(withPart) : firstHasPart;
            ParameterRange(new[] { _jaw[withPart].GetPartByType(cutParts) }, out float min, out float max);
            PlaceCut(tooth1, tooth2, otherIsHigher ? min : max);
        }

        /// <summary>
        /// Neither tooth has such a part: the cut goes where the cuts around it suggest (GuessCutParamFromOtherCuts),
        /// within the whole curve.
        /// </summary>
        private unsafe void SetCutGuess(int tooth1, int tooth2)
        {
            float lower = 0f, upper = 1f;
            PlaceCut(tooth1, tooth2, GuessCutParamFromOtherCuts(tooth1, tooth2, &lower, &upper));
        }

        /// <summary>
        /// The tooth number of the extended number in the jaw of the given tooth; 0 when there is none.
        /// </summary>
        private static int ToothNumberOfExtended(int extended, int toothInJaw)
        {
            for (int quadrant = 1; quadrant <= 4; quadrant++)
            {
                for (int position = 1; position <= 8; position++)
                {
                    int number = quadrant * 10 + position;
                    if (Tooth.TOOTH_NUMBER_TO_EXTENDED(number) == extended && Tooth.TOOTH_NUMBER_IS_UPPER_JAW(number) == Tooth.TOOTH_NUMBER_IS_UPPER_JAW(toothInJaw))
                    {
                        return number;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// The cut past the last tooth present (setMaxCut) or before the first, between it and its neighbour
        /// there (0 when that is past the jaw's end): it goes at the end of the jaw scans on that side.
        /// </summary>
        public void SetOuterCut(int minNotMissingToothExtendedNumber, int maxNotMissingToothExtendedNumber, bool setMaxCut, List<ToothPart> jawScans)
        {
            int extended = setMaxCut ? maxNotMissingToothExtendedNumber : minNotMissingToothExtendedNumber;
            int tooth = ToothNumberOfExtended(extended, _jaw.Teeth.Count > 0 ? _jaw.Teeth[0].ToothNumber : 11);
            int neighbour = ToothNumberOfExtended(setMaxCut ? extended + 1 : extended - 1, tooth);
            ParameterRange(jawScans, out float min, out float max);
            PlaceCut(tooth, neighbour, setMaxCut ? min : max);
        }
    }
}
