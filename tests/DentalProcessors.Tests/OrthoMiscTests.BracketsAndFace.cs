using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>The ortho bracket and face model steps.</summary>
    public partial class OrthoMiscTests
    {
        [Fact]
        public void BracketsStopAtTheirLicenceAndTheirPadIsTrimmedToTheTooth()
        {
            var (exit, output) = Start.Run("OrthoBracketProcessor", Case("ortho"));
            Assert.Equal(3, exit);
            Assert.Contains("licence module 37 is not activated", output);

            var scene = new Scene();
            var tooth = new Tooth(11) { AxisOcclusal = new Vec3(0, 0, 1) };
            // The tooth model: a closed box x, y -2..2, z 0..8; the bracket: one triangle inside it, one outside.
            Part(tooth, ToothPartType.ToothModelAntagonistDelta, scene,
                new double[] { -2, -2, 0, 2, -2, 0, -2, 2, 0, 2, 2, 0, -2, -2, 8, 2, -2, 8, -2, 2, 8, 2, 2, 8 },
                0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5);
            ToothPart bracket = Part(tooth, ToothPartType.OrthoBracket, scene,
                new double[] { 0, 0, 4, 1, 0, 4, 0, 0.5, 4, 3, 0, 4, 4, 0, 4, 3, 0.5, 4 }, 0, 1, 2, 3, 4, 5);

            OrthoBracketProcessor.TrimToTeeth(new List<Tooth> { tooth });
            Assert.Equal(1, bracket.TriangleCount);

            // Placed without a load frame of its own: its zero on the buccal face's middle, its x into the tooth, z occlusal.
            tooth.AxisBuccal = new Vec3(0, -1, 0);
            new OrthoBracketProcessor().DoInitialPlacement(tooth, bracket);
            Assert.True(bracket.MatrixToWorld.Mult(Vec3.Zero).distanceTo(new Vec3(0, -2, 4)) < 1e-9);
            Assert.True(bracket.MatrixToWorld.MultDirMatrix(Vec3.AxisX).distanceTo(new Vec3(0, 1, 0)) < 1e-9);
            Assert.True(bracket.MatrixToWorld.MultDirMatrix(Vec3.AxisZ).distanceTo(new Vec3(0, 0, 1)) < 1e-9);
            // With a load zero (mesh coordinates), placed again: the zero lands there again.
            bracket.SetMeshData_Point("AttachmentZeroOnLoad", new Vec3(1, 0.5, 2), false);
            new OrthoBracketProcessor().DoInitialPlacement(tooth, bracket);
            new OrthoBracketProcessor().DoInitialPlacement(tooth, bracket);
            Assert.True(bracket.MatrixToWorld.Mult(new Vec3(1, 0.5, 2)).distanceTo(new Vec3(0, -2, 4)) < 1e-9);
        }

        [Fact]
        public void FaceModelStopsAtTheSmileDesignLicenceFromTheStart()
        {
            var (exit, output) = Start.Run("FaceModelProcessor", Case("smile"));
            Assert.Equal(3, exit);
            Assert.Contains("licence module 35 is not activated", output);
        }
    }
}
