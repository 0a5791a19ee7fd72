using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class JawSegmentationProcessor
    {
        /// <summary>The cut lines drawn so far, each given by the ray of the press and of the release.</summary>
        private readonly List<KeyValuePair<Ray, Ray>> splitLines = new List<KeyValuePair<Ray, Ray>>();

        /// <summary>The cut lines drawn so far (press ray, release ray).</summary>
        public IReadOnlyList<KeyValuePair<Ray, Ray>> SplitLines => splitLines;

        /// <summary>
        /// Adds the cut line between the press and the release ray; the last cut line is shown by
        /// two arrows along its rays.
        /// </summary>
        private void AddSplitPoint(Ray firstRay, Ray secondRay)
        {
            splitLines.Add(new KeyValuePair<Ray, Ray>(firstRay, secondRay));
            RemoveArrows();
            aobj1 = new ArrowObject(GetScene(), new LineSegment(firstRay.Origin, firstRay.Origin + firstRay.Direction));
            aobj2 = new ArrowObject(GetScene(), new LineSegment(secondRay.Origin, secondRay.Origin + secondRay.Direction));
            aobj1.SerializationDisabled = true;
            aobj2.SerializationDisabled = true;
            GetScene().AddObject(aobj1);
            GetScene().AddObject(aobj2);
        }

        private void RemoveArrows()
        {
            foreach (ArrowObject arrow in new[] { aobj1, aobj2 })
            {
                if (arrow != null)
                    GetScene()?.RemoveObject(arrow);
            }
            aobj1 = null;
            aobj2 = null;
        }

        /// <summary>
        /// Takes the tooth number labels and the cut line arrows out of the scene, forgets the cut
        /// lines, the regions and cusp tips, and frees the native segmentation.
        /// </summary>
        private unsafe void CleanUp()
        {
            foreach (TextObject label in ToothNumberTextObjects.Values)
                GetScene()?.RemoveObject(label);
            ToothNumberTextObjects.Clear();
            RemoveArrows();
            splitLines.Clear();
            CuspTipIDToToothNumber.Clear();
            RegionToToothNumber.Clear();
            if (m_pJawSegmentation != null)
            {
                Module1.delete(m_pJawSegmentation, 8uL);
                m_pJawSegmentation = null;
            }
        }
    }
}
