using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Full-denture tooth placement (placement correction, the teeth's chain, the pinned bow) and the monoblock.</summary>
    public class DentureToothPlacementTests
    {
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

        private static double[] Tetrahedron(double x, double z) => new[] { x, 0, z, x + 1, 0, z, x, 1, z, x, 0, z + 2 };

        private static readonly int[] TetrahedronTriangles = { 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3 };

        [Fact]
        public void CorrectingThePlacementTakesTheLibraryModelAlongWithTheMovedDentureTooth()
        {
            var scene = new Scene();
            var t = new Tooth(11) { ReconstructionType = ReconstructionType.ProstheticTooth };
            scene.Jaw.AddTooth(t);
            ToothPart moved = Part(ToothPartType.ModelBuilder, scene, Tetrahedron(0, 0), TetrahedronTriangles);
            ToothPart tooth = Part(ToothPartType.ToothPartProstheticToothType, scene, Tetrahedron(0, 0), TetrahedronTriangles);
            ToothPart library = Part(ToothPartType.ToothPartProstheticBackupType, scene, Tetrahedron(0, 0), TetrahedronTriangles);
            foreach (ToothPart part in new[] { moved, tooth, library })
            {
                part.SetMeshData_Matrix4("ToothModelInitialMatrix", Matrix4.Identity);
                t.AddPart(part);
            }
            // The user moved the prosthetic tooth 3 mm mesially and turned its occlusal axis.
            tooth.MatrixToWorld = Matrix4.Translation(new Vec3(3, 0, 0));
            tooth.AxisOcclusal = new Vec3(0, 1, 0);
            using (var correct = new CorrectProstheticToothPlacementProcessor())
            {
                correct.ApplicableTeeth = new List<Tooth> { t };
                correct.FinalizeActionForTooth(t);
            }
            Assert.Equal(tooth.GetVerticesInWorld(), library.GetVerticesInWorld());
            Assert.Equal(new Vec3(0, 1, 0), library.AxisOcclusal);
        }

        [Fact]
        public void TheMonoblockTakesTheDentureToothOnlyWithTheGingivaItsJawAsksFor()
        {
            var scene = new Scene();
            var t = new Tooth(11) { ReconstructionType = ReconstructionType.DentureTooth };
            scene.Jaw.AddTooth(t);
            t.AddPart(Part(ToothPartType.ToothBottomAndToothBaseMerged, scene, Tetrahedron(0, 0), TetrahedronTriangles));
            using (var monoblock = new ProstheticMergeToMonoblockProcessor())
            {
                // Neither gingiva mode asked for: the merged bottom and base is accepted, a negative priority raised to 0.
                int priority = -2;
                Assert.Null(monoblock.IsApplicableTooth(t, null, ref priority));
                Assert.Equal(0, priority);
                // Continuous gingiva only: the jaw holds no library gingiva, so the tooth is not taken.
                t.SetConstructionParam(ConstructionParam.TotalProthesisAnyGingivaContinuous, 1);
                priority = -2;
                Assert.False(monoblock.IsApplicableTooth(t, null, ref priority));
                Assert.Equal(-2, priority);
                // Separate and continuous gingiva both: refused.
                t.SetConstructionParam(ConstructionParam.TotalProthesisAnyGingivaSeparately, 1);
                Assert.False(monoblock.IsApplicableTooth(t, null, ref priority));
                // Separate gingiva only: the merged bottom and base is the one accepted.
                t.SetConstructionParam(ConstructionParam.TotalProthesisAnyGingivaContinuous, 0);
                Assert.Null(monoblock.IsApplicableTooth(t, null, ref priority));
            }
        }

        [Fact]
        public void ADragOfAnUpperDentureToothIsKeptWhileTheLowerDentureIsModelledToo()
        {
            var scene = new Scene();
            var teeth = new List<Tooth>();
            foreach (int n in new[] { 12, 42 })
            {
                var t = new Tooth(n) { ReconstructionType = ReconstructionType.ProstheticTooth };
                scene.Jaw.AddTooth(t);
                t.AddPart(Part(ToothPartType.ModelBuilder, scene, Tetrahedron(0, n > 30 ? -4 : 0), TetrahedronTriangles));
                teeth.Add(t);
            }
            ToothPart upper = teeth[0][ToothPartType.ModelBuilder];
            using (var correct = new CorrectProstheticToothPlacementProcessor())
            {
                correct.ApplicableTeeth = teeth;
                correct.PrepareAction();
                // The viewer moved 12 by 2 mm: the lower jaw holds no such tooth and has nothing to refuse.
                Matrix4 move = Matrix4.Translation(new Vec3(0, 2, 0));
                upper.MatrixToWorld = move;
                correct.ReactToViewerFreeformMovement(upper, move, null);
            }
            Assert.Equal(new Vec3(0, 2, 0), upper.MatrixToWorld.Mult(Vec3.Zero));
        }

        [Fact]
        public void TheDentureJawChainsItsTeethAsItsChainModeSays()
        {
            var scene = new Scene();
            var canine = new Tooth(23) { ReconstructionType = ReconstructionType.ProstheticTooth };
            scene.Jaw.AddTooth(canine);
            // The canine's tooth and its gingiva: two parts of one tooth make one cord.
            var parts = new List<ToothPart> { Part(ToothPartType.ModelBuilder, scene, Tetrahedron(0, 0), TetrahedronTriangles),
                Part(ToothPartType.Gingiva, scene, Tetrahedron(0, -1), TetrahedronTriangles) };
            parts.ForEach(canine.AddPart);
            Config.ApplicationSettings.ChainModeAndDentureAllowDifferentInteractionModes = true;
            Config.ApplicationSettings.ChainModeAndDentureStartWithDefaultPinningForDifferentInteractionModes = true;
            try
            {
                using (var jaw = new JawModeling.UpperJaw { JawChainModeType = JawModelingHelper.TeethChainModeType.FullDenturePosteriorsInSeparateChains })
                {
                    jaw.Init(scene, parts, null);
                    // A scalable chain, pinned as the separate chains start: the canines fixed.
                    Assert.IsType<JawModeling.ScalableJawChain>(jaw.GetJawChain());
                    Assert.All(jaw.GetJawChain().FTPsInChain, ftp => Assert.True(ftp.IsFixed));
                    jaw.JawChainModeType = JawModelingHelper.TeethChainModeType.FullDentureSingleArchChain;
                    jaw.Init(scene, parts, null);
                    Assert.IsType<JawModeling.SimpleJawChain>(jaw.GetJawChain());
                }
            }
            finally
            {
                Config.ApplicationSettings.ChainModeAndDentureAllowDifferentInteractionModes = false;
                Config.ApplicationSettings.ChainModeAndDentureStartWithDefaultPinningForDifferentInteractionModes = false;
            }
        }

        [Fact]
        public void AResetOnThePinnedBowTakesTheFreeTeethBackOntoItAndKeepsThePinnedOne()
        {
            var scene = new Scene();
            var canine = new Tooth(13) { ReconstructionType = ReconstructionType.ProstheticTooth };
            scene.Jaw.AddTooth(canine);
            // Three parts of one tooth make one cord; the first is pinned, the bow too.
            var parts = new List<ToothPart>();
            foreach (double x in new[] { 0.0, 2, 4 })
                parts.Add(Part(ToothPartType.ModelBuilder, scene, Tetrahedron(x, 0), TetrahedronTriangles));
            parts.ForEach(canine.AddPart);
            using (var jaw = new JawModeling.UpperJaw { JawChainModeType = JawModelingHelper.TeethChainModeType.Scalable })
            {
                jaw.Init(scene, parts, null);
                JawModeling.JawChain chain = jaw.GetJawChain();
                chain.FTPsInChain[0].IsFixed = true;
                chain.ToothBowPinned = true;
                parts.ForEach(p => p.MatrixToWorld = Matrix4.Translation(new Vec3(0, 0, 2)));
                chain.ResetChain();
            }
            Assert.Equal(new[] { 2.0, 0, 0 }, parts.ConvertAll(p => p.MatrixToWorld.Mult(Vec3.Zero).z));
        }

        [Fact]
        public void PinningAToothOnAnActiveChainDropsItsBackupSoTheNewStateIsStored()
        {
            var scene = new Scene();
            var canine = new Tooth(13) { ReconstructionType = ReconstructionType.ProstheticTooth };
            scene.Jaw.AddTooth(canine);
            var parts = new List<ToothPart>();
            foreach (double x in new[] { 0.0, 2 })
                parts.Add(Part(ToothPartType.ModelBuilder, scene, Tetrahedron(x, 0), TetrahedronTriangles));
            parts.ForEach(canine.AddPart);
            using (var jaw = new JawModeling.UpperJaw { JawChainModeType = JawModelingHelper.TeethChainModeType.Scalable })
            {
                jaw.Init(scene, parts, null);
                JawModeling.JawChain chain = jaw.GetJawChain();
                // As the placement step does: the chain is switched on once its teeth are pinned.
                chain.ChainActive = true;
                parts[0].Backup_StoreData(false);
                chain.FTPsInChain[0].IsFixed = true;
            }
            Assert.Equal(-1, parts[0].Backup_FindBackupID());
            Assert.Equal(1, parts[0].GetMeshData_Int("ChainLockedToothPart"));
        }
    }
}
