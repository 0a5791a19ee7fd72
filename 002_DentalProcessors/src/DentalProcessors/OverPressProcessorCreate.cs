using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// The over-press part itself (no file of the repo holds it): the anatomic shape pressed over the framework,
    /// with the hashes of its sources that DoesOverpressPartRequireUpdate compares.
    /// </summary>
    public partial class OverPressProcessor
    {
        /// <summary>
        /// The over-pressed part of the tooth: the anatomic shape (in world coordinates) over the framework, its
        /// sources the anatomic part, the framework and the tooth's merged parts. Without a usable axis the code
        /// "OverpressNoInsertionAxis" is reported and nothing is made; an anatomic part that does not reach over
        /// the framework along the axis reports "OverpressAnatomicBelowFramework".
        /// </summary>
        public unsafe ToothPart CreateOverPress(ToothPart anaPart, ToothPart framework, Vec3 axis, List<string> errorCodes)
        {
            if (axis.isNaN_Or_Infinity || axis.isZeroVector)
            {
                errorCodes.Add("OverpressNoInsertionAxis");
                return null;
            }
            Vec3 up = axis.GetNormalized();
            if (Highest(anaPart, up) < Highest(framework, up))
                errorCodes.Add("OverpressAnatomicBelowFramework");
            IMesh* mesh = IMesh.Copy(anaPart.GetMesh());
            IMesh.Transform(mesh, anaPart.MatrixToWorld);
            ToothPart overpress = new ToothPart(ToothPartType.OverPressed, anaPart.Scene);
            overpress.SetMesh(mesh);
            overpress.MergedPartSourceToothPartAdd(anaPart);
            overpress.MergedPartSourceToothPartAdd(framework);
            Tooth t = anaPart.Tooth;
            if (t != null)
                foreach (ToothPart merged in t.GetPartsOfTypes(ToothPartTypeCollection.MergedParts))
                    overpress.MergedPartSourceToothPartAdd(merged);
            return overpress;
        }

        static double Highest(ToothPart part, Vec3 up)
        {
            double max = double.MinValue;
            foreach (Vec3 v in part.GetVerticesInWorld())
                max = System.Math.Max(max, v.Dot(up));
            return max;
        }

        /// <summary>Stores the geometry hash of each source of the over-pressed part, under its position in the list.</summary>
        public static void UpdateOverpressMergeData(Tooth t, ToothPart overpressPart)
        {
            int i = 0;
            foreach (ToothPart source in overpressPart.MergedPartSourceToothParts)
                overpressPart.SetMeshData_String("Overpress_MergedSourcePartMatrixGeometryHashString_" + i++, source.GetMeshGeometryHashWithMatrix(false).GenerateNormalizedStringForSimplifiedHashComparision());
        }

        /// <summary>
        /// Shows on each applicable tooth's anatomic part its distance to the framework (up to
        /// AnatomicVisualizationMaxDistance, in texture 0), or takes the display away.
        /// </summary>
        public void UpdateAnatomicVisualization(bool show)
        {
            foreach (Tooth t in ApplicableTeeth)
            {
                ToothPart ana = t.GetPartByType(ToothPartTypeCollection.AnatomicParts);
                ToothPart framework = GetPartForInput(t);
                if (ana == null)
                    continue;
                if (show && framework != null)
                    ViewerObject.VisualizeDistancesWithFalseColorsInTexture(ana, framework, 0, AnatomicVisualizationMaxDistance);
                else
                    ana.RemoveTexture(0);
            }
        }

        /// <summary>
        /// The framework of a hybrid crown is blocked out along the tooth's hybrid crown bottom axis (else its
        /// insertion axis), keeping its margin, as an abutment top is.
        /// </summary>
        public static void BlockOutHybridCrownFramework(Tooth t, ToothPart framework)
        {
            Vec3 axis = t.AxisHybridCrownBottom;
            if (axis.isNaN_Or_Infinity || axis.isZeroVector)
                axis = t.AxisInsertion;
            AbutmentBottomProcessor.BlockOutAbutmentTop(framework, axis, false, true, null);
        }
    }
}
