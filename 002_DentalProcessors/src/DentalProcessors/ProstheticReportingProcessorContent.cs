using System.Collections.Generic;
using System.Drawing;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using Tuple = System.Tuple<DentalHelperLib.ProstheticReportingHelper.TypeOfSet, string, System.Drawing.Image>;

namespace DentalProcessors
{
    public partial class ProstheticReportingProcessor
    {
        public ProstheticReportingProcessor()
        {
            m_backgroundScene = new TemporaryOrBackgroundThreadScene();
        }

        /// <summary>
        /// The report's section of one tooth set: its text (the set's library information) and,
        /// with images, the picture of copies of the set's parts in the background scene, looked at
        /// from the buccal side with the occlusal plane up.
        /// </summary>
        private Tuple GenerateContentForSet(ProstheticReportingHelper.TypeOfSet typeOfSet, bool withImage)
        {
            List<ToothPart> parts = GetPartsOfGivenType(GetJaw(), typeOfSet);
            string text = GenerateTextForToothSet(typeOfSet, parts);
            Image image = null;
            if (withImage && parts.Count > 0)
            {
                List<ToothPart> copies = CopyToothPartsIntoScene(m_backgroundScene, typeOfSet, m_backgroundScene.Jaw, parts);
                Vec3 axisRight = Vec3.Zero, axisUp = Vec3.Zero, viewDirection = Vec3.Zero;
                ApproximateViewAxesFromToothPartSet(typeOfSet, copies, ref axisRight, ref axisUp, ref viewDirection);
                image = GenerateImageForToothSet(m_backgroundScene, axisUp, axisRight, viewDirection, copies);
            }
            return new Tuple(typeOfSet, text, image);
        }
    }
}
