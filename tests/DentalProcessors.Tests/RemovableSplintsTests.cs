using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Jobs P37-P38: bite splints and dentures (prosthetic base, gingiva shrink, duplicate dentures ...).</summary>
    public class RemovableSplintsTests
    {
        private static string DentureCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "denture", "denture.case");

        /// <summary>A part with the given corners (x, y, z each) and triangles (three corner indices each).</summary>
        private static unsafe ToothPart Part(ToothPartType type, Scene scene, double[] corners, params int[] triangles)
        {
            IMesh* mesh = IMesh.Create(corners.Length / 3, triangles.Length / 3);
            for (int i = 0; i < corners.Length; i++)
                mesh->Vertices[i] = corners[i];
            for (int i = 0; i < triangles.Length; i++)
                mesh->Triangles[i] = triangles[i];
            var part = new ToothPart(type, scene);
            part.SetMesh(mesh);
            return part;
        }

        /// <summary>A tooth of the jaw with the given shrink offset.</summary>
        private static Tooth Tooth(Jaw jaw, int number, double offset)
        {
            var t = new Tooth(number) { ReconstructionType = ReconstructionType.DentureTooth };
            t.SetConstructionParam(ConstructionParam.GingivaShrink_P_Offset, offset);
            jaw.AddTooth(t);
            return t;
        }

        [Fact]
        public void P38_ShrinkGingivaShrinksTheSharedGingivaOnceAndKeepsItAroundTheTeeth()
        {
            var (exit, output) = Start.Run("ShrinkGingivaProcessor", DentureCase);
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 0): 11 12", output);
            // Both teeth get the one shrunk gingiva: 0.5 mm down, but for the 6 corners under the teeth (radius S = 1 mm).
            Assert.Equal(2, output.Split('\n').Count(l => l.Contains("GingivaShrinkPart: 45 vertices, 64 triangles, centre (4, 0, -0.433)")));

            var undone = Start.Run("ShrinkGingivaProcessor", DentureCase, "--undo");
            Assert.DoesNotContain("GingivaShrinkPart", undone.Output);
        }

        [Fact]
        public void P38_ShrinkGingivaKeepsTeethWithGingivaAndAValidOffset()
        {
            var scene = new Scene();
            Tooth a = Tooth(scene.Jaw, 11, 0), b = Tooth(scene.Jaw, 12, double.NaN), c = Tooth(scene.Jaw, 13, 0.3), bare = Tooth(scene.Jaw, 14, 0.3);
            ToothPart gingiva = Part(ToothPartType.Gingiva, scene, new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, 0, 1, 2);
            foreach (Tooth t in new[] { a, b, c })
                t.AddPart(gingiva);
            using (var shrink = new ShrinkGingivaProcessor())
            {
                int priority = 7;
                Assert.Equal(new[] { a, c }, shrink.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                Assert.Equal(7, priority);
                // Without any positive offset the step is offered with priority 0.
                c.SetConstructionParam(ConstructionParam.GingivaShrink_P_Offset, 0);
                Assert.Equal(new[] { a, c }, shrink.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                Assert.Equal(0, priority);
            }
        }

        [Fact]
        public void P38_ReShrinkingShrinksTheShrunkGingivaAgainAndLeavesMarkedCornersWhereTheyAre()
        {
            var scene = new Scene();
            Tooth t = Tooth(scene.Jaw, 11, 1);
            // A triangle facing +z.
            ToothPart gingiva = Part(ToothPartType.Gingiva, scene, new double[] { 0, 0, 0, 10, 0, 0, 0, 10, 0 }, 0, 1, 2);
            t.AddPart(gingiva);
            using (var shrink = new ShrinkGingivaProcessor())
            {
                shrink.ApplicableTeeth = new List<Tooth> { t };
                shrink.FinalizeAction();
                ToothPart shrunk = t[ToothPartType.GingivaShrinkPart];
                Assert.Equal(new[] { -1.0, -1, -1 }, shrunk.GetVerticesInWorld().Select(v => v.z));

                // The user marks the first corner with the brush; the next shrink starts from the shrunk gingiva.
                shrink.SelectedPartsOnlyTextureChannel = 2;
                shrink.ApplyShrinkByMouse(new ViewerMouseEventArgs(new ObjectPartInfo(shrunk, true, new Vec3(0, 0, -1), new Vec3(0, 0, 1), 0, 0)), 1.0);
                Assert.Equal(0.0, shrunk.GetVertexAt(0).TextureCoord.x);
                Assert.Equal(1.0, shrunk.GetVertexAt(1).TextureCoord.x);
                shrink.ReShrinkAlreadyShrunkShape = true;
                shrink.FinalizeAction();
                Assert.Same(shrunk, t[ToothPartType.GingivaShrinkPart]);
                Assert.Equal(new[] { -1.0, -2, -2 }, shrunk.GetVerticesInWorld().Select(v => v.z));
                Assert.Equal(new[] { 0.0, 0, 0 }, gingiva.GetVerticesInWorld().Select(v => v.z));
            }
        }

        [Fact]
        public void P38_NonShrinkLabelsAreSetAndClearedForTheWholePart()
        {
            var scene = new Scene();
            ToothPart part = Part(ToothPartType.Gingiva, scene, new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, 0, 1, 2);
            var brush = new ShrinkProcessor();
            var marker = (FeatureLabel)ShrinkProcessor.BrushSelectionFeatureLabelMarker;
            brush.ResetNonShrinkLabels(part, true);
            Assert.All(part.GetDeformationWeights(), w => Assert.True(w < ShrinkProcessor.DeformWeightBound));
            Assert.Equal(marker, part.GetVertexFeatureLabel(2));
            brush.ResetNonShrinkLabels(part, false);
            Assert.All(part.GetDeformationWeights(), w => Assert.Equal(1.0, w));
            Assert.Equal(FeatureLabel.None, part.GetVertexFeatureLabel(2));
        }
    }
}
