using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>The ortho, tooth model and coping steps.</summary>
    public partial class OrthoMiscTests
    {
        /// <summary>A part with the given corners (x, y, z each) and triangles (three corner indices each) on the tooth.</summary>
        private static unsafe ToothPart Part(Tooth tooth, ToothPartType type, Scene scene, double[] corners, params int[] triangles)
        {
            var part = new ToothPart(type, scene);
            IMesh* mesh = IMesh.Create(corners.Length / 3, triangles.Length / 3);
            for (int i = 0; i < corners.Length; i++)
                mesh->Vertices[i] = corners[i];
            for (int i = 0; i < triangles.Length; i++)
                mesh->Triangles[i] = triangles[i];
            part.SetMesh(mesh);
            tooth?.AddPart(part);
            return part;
        }

        private static string Case(string name) => System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cases", name, name + ".case");

        [Fact]
        public void OffsetSubstructureIsTheModelMovedInByTheMinimalThicknessItsBorderDrawnOntoTheMargin()
        {
            Scene scene = ProcessorHost.CaseFile.Load(Case("substructure"));
            Tooth t36 = scene.Jaw.Teeth.Single(t => t.ToothNumber == 36);
            using (var processor = new OffsetSubstructureProcessor())
            {
                int priority = 0;
                processor.ApplicableTeeth.AddRange(processor.GetApplicableTeeth(scene.Jaw.Teeth.ToList(), ref priority));
                processor.UpdatePostheticBase(null);
                processor.FinalizeAction();
                Assert.True(processor.IsSuccess);
                Assert.False(processor.ProcessorException.Error);
            }
            ToothPart part = t36[ToothPartType.PostheticConstructionParts];
            Assert.Same(part, scene.Jaw.Teeth.Single(t => t.ToothNumber == 35)[ToothPartType.PostheticConstructionParts]);
            Vec3[] corners = part.GetVerticesInWorld();
            // A corner far from the margin lies 0.5 in along its normal, inside the box.
            Vec3 top = corners.OrderBy(p => p.distanceTo(new Vec3(12, 4, 6))).First();
            Assert.Equal(0.5, top.distanceTo(new Vec3(12, 4, 6)), 9);
            Assert.True(top.x < 12 && top.y < 4 && top.z < 6);
            // Each margin point drew the part's nearest corner not drawn yet onto itself.
            Assert.Contains(corners, p => p.distanceTo(new Vec3(-3.5, -3.5, 0.5)) < 1e-9);
            Assert.Equal(1, part.GetMeshData_Int("OffsetSubstructureAdaptedToMargin"));
        }

        [Fact]
        public void OffsetSubstructureWithoutBottomOrGingivaMaskIsNotOfferedWhenTheGingivaMayBeSkipped()
        {
            Scene scene = ProcessorHost.CaseFile.Load(Case("substructure"));
            Tooth t36 = scene.Jaw.Teeth.Single(t => t.ToothNumber == 36);
            t36.RemovePart(t36[ToothPartType.PostheticBottom]);
            Config.ApplicationSettings.OffsetSubstructureAllowSkipGingivaDrawing = true;
            try
            {
                using (var processor = new OffsetSubstructureProcessor())
                {
                    int priority = 0;
                    Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth.ToList(), ref priority));
                }
            }
            finally
            {
                Config.ApplicationSettings.OffsetSubstructureAllowSkipGingivaDrawing = false;
            }
        }

        [Fact]
        public void ShrinkTelescopesIsOfferedForTheTelescopeCrownFromTheStart()
        {
            var (exit, output) = Start.Run("ShrinkTelescopesProcessor", Case("substructure"));
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 0): 46", output);
        }

        [Fact]
        public void FitToGingivaLiftsWhatIsUnderOrNearTheGingivaToTheDistanceAboveIt()
        {
            var scene = new Scene();
            var tooth = new Tooth(21) { AxisOcclusal = new Vec3(0, 0, 1) };
            // The gingiva: a square at z = 1 over x, y -10..10; the pontic's corners lie under it, just above it and well above it.
            ToothPart gingiva = Part(tooth, ToothPartType.Gingiva, scene, new double[] { -10, -10, 1, 10, -10, 1, 10, 10, 1, -10, 10, 1 }, 0, 1, 2, 0, 2, 3);
            ToothPart pontic = Part(tooth, ToothPartType.Pontic, scene, new double[] { 0, 0, -1, 1, 0, 1.05, 0, 1, 4 }, 0, 1, 2);

            Assert.Equal(RetVal.OK, AdaptToGingiva.FitToGingiva(pontic, gingiva, 0.1, false));
            Assert.Equal(new[] { 1.1, 1.1, 4.0 }, pontic.GetVerticesInWorld().Select(p => System.Math.Round(p.z, 6)));

            // Snapping puts what is nearer than the distance onto the gingiva itself.
            Assert.Equal(RetVal.OK, AdaptToGingiva.FitToGingiva(pontic, gingiva, 0.2, true));
            Assert.Equal(new[] { 1.0, 1.0, 4.0 }, pontic.GetVerticesInWorld().Select(p => System.Math.Round(p.z, 6)));

            // A tooth without an axis (NaN, as a zero one) is an invalid parameter.
            tooth.AxisOcclusal = Vec3.NaN;
            Assert.Equal(RetVal.InvalidParameter, AdaptToGingiva.FitToGingiva(pontic, gingiva, 0.5, false));
        }
    }
}
