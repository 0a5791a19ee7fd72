using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>The ortho, tooth model and coping steps brought in after the cross-part cycle's helpers (P5, P11, P13, P39, P40).</summary>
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

        [Fact]
        public void P5_FitToGingivaLiftsWhatIsUnderOrNearTheGingivaToTheDistanceAboveIt()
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
        }
    }
}
