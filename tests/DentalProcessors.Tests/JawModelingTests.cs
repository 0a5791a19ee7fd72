using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using JawModelingHelper;
using JawModelingToothReplacement;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Jaw modelling, tooth replacement, mirroring healthy teeth, the tooth bow.</summary>
    public class JawModelingTests
    {
        public static string ToothBowCase => Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cases", "toothbow", "toothbow.case");

        [Fact]
        public void SaveToothBowRunsOnTheFullArch()
        {
            var (exit, output) = Start.Run("SaveToothBowProcessor", ToothBowCase);
            Assert.Equal(0, exit);
            // 17 is missing, so it is no anatomic crown of the bow.
            Assert.Contains("Applicable teeth (priority 0): 11 12 13 14 15 16 21 22 23 24 25 26 27", output);
        }

        [Fact]
        public void SaveToothBowWantsExactly14Or16Teeth()
        {
            var scene = ProcessorHost.CaseFile.Load(ToothBowCase);
            var processor = new SaveToothBowProcessor();
            int priority = 0;
            List<Tooth> teeth = scene.Jaw.Teeth;
            Assert.Equal(13, processor.GetApplicableTeeth(teeth, ref priority).Count);
            Assert.Empty(processor.GetApplicableTeeth(teeth.Take(13).ToList(), ref priority));
            Assert.Empty(processor.GetApplicableTeeth(new List<Tooth>(), ref priority));
        }

        [Fact]
        public void MirrorHealthyToSituNeedsAHealthyOpposedTooth()
        {
            var (exit, output) = Start.Run("MirrorHealthyToSituProcessor", ToothBowCase);
            Assert.Equal(0, exit);
            // Of the teeth with a margin, 27's counterpart 17 is missing.
            Assert.Contains("Applicable teeth (priority 0): 11 21" + System.Environment.NewLine, output);

            var scene = ProcessorHost.CaseFile.Load(ToothBowCase);
            Tooth t21 = scene.Jaw.Teeth.Single(t => t.ToothNumber == 21);
            t21.AddPart(new ToothPart(ToothPartType.WaxMirroring, scene));
            int priority = 0;
            List<Tooth> applicable = new MirrorHealthyToSituProcessor().GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
            // 21 was mirrored already, so 11 is not offered again.
            Assert.DoesNotContain(applicable, t => t.ToothNumber == 11);
            Assert.Contains(applicable, t => t.ToothNumber == 21);
        }

        [Fact]
        public void ToothReplacementChoosesTheFitByToothPosition()
        {
            var rti = new ReplaceToothInfo();
            Assert.IsType<IncisorReplaceToothInfo>(rti.GetReplaceInfoAccordingToTooth(new Tooth(13)));
            Assert.IsType<PremolarReplaceToothInfo>(rti.GetReplaceInfoAccordingToTooth(new Tooth(24)));
            Assert.IsType<PremolarReplaceToothInfo>(rti.GetReplaceInfoAccordingToTooth(new Tooth(35)));
            Assert.IsType<MolarReplaceToothInfo>(rti.GetReplaceInfoAccordingToTooth(new Tooth(46)));
        }

        [Fact]
        public void MolarReplacementScalesTheNewToothOntoTheReferenceContacts()
        {
            var scene = new Scene();
            var reference = new MolarReplaceToothInfo();
            reference.m_featurePoints = new List<Vec3> { new Vec3(-5, 0, 0), new Vec3(5, 0, 0), Vec3.Zero, new Vec3(1, 0, 0), new Vec3(0, 1, 0) };
            var loaded = new MolarReplaceToothInfo { GeneratedForTP = new ToothPart(ToothPartType.AnatomicPart, scene) };
            loaded.m_featurePoints = reference.m_featurePoints.Select(v => v * 0.5).ToList();

            Matrix4 result = reference.FitTeethUsingReplaceToothInfo(reference, loaded);

            Assert.Equal(Matrix4.Identity.ToString(), result.ToString());
            // The new tooth is twice as wide now: its contacts lie on the reference's.
            Assert.Equal(-5, loaded.ContactPoints[0].x, 9);
            Assert.Equal(5, loaded.ContactPoints[1].x, 9);
            Assert.Equal(5, loaded.GeneratedForTP.MatrixToWorld.Mult(new Vec3(2.5, 0, 0)).x, 9);
            // Fewer than two points give no contacts.
            Assert.Null(new MolarReplaceToothInfo().ContactPoints);
        }

        [Fact]
        public void PresetExportStopsAtItsLicence()
        {
            var (exit, output) = Start.Run("ProstheticToothPresetExportProcessor", ToothBowCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 3 is not activated", output);
            // Behind the refused licence every part is forbidden, so no tooth is offered either.
            var scene = ProcessorHost.CaseFile.Load(ToothBowCase);
            scene.Jaw.Teeth[0].AddPart(new ToothPart(ToothPartType.TOOTH_PART_PROSTHETIC_TOOTH, scene));
            scene.Jaw.Teeth[0].ReconstructionType = ReconstructionType.RECONSTRUCTION_TYPE_NATURAL;
            var processor = new ProstheticToothPresetExportProcessor();
            Assert.Contains(ToothPartType.TOOTH_PART_PROSTHETIC_TOOTH, processor.GetForbiddenParts());
            int priority = 0;
            Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
        }

        private static ToothPart Crown(Scene scene, int toothNumber)
        {
            return scene.Jaw.Teeth.Single(t => t.ToothNumber == toothNumber)[ToothPartType.AnatomicPart];
        }

        private static double CenterX(ToothPart part) => part.GetCenter().x;

        [Fact]
        public void MovedToothPushesItsNeighbourAway()
        {
            var scene = ProcessorHost.CaseFile.Load(ToothBowCase);
            ToothPart t11 = Crown(scene, 11), t21 = Crown(scene, 21), t12 = Crown(scene, 12);
            using (var helper = new HelperAntagonistNeighborsReaction(scene))
            {
                Assert.True(helper.Init(new List<ToothPart> { t11, t21, t12 }));
                helper.ReactionTypeNeighbors = NeighborsReactionType.AvoidCollision;
                helper.AllowedInterToothReactionOffset = 0.5;
                double x21 = CenterX(t21), x12 = CenterX(t12);
                // 11 is moved 1 mm into 21: 21 gives way until the gap is the allowed offset; 12 on the other side stays.
                t11.MatrixToWorld = Matrix4.Translation(new Vec3(1, 0, 0));
                helper.FreeformTP(t11, t11.MatrixToWorld);
                Assert.Equal(x21 + 1.5, CenterX(t21), 6);
                Assert.Equal(x12, CenterX(t12), 6);
            }
        }

        [Fact]
        public void NeighbourSticksToTheMovedToothOnlyWhenAsked()
        {
            var scene = ProcessorHost.CaseFile.Load(ToothBowCase);
            ToothPart t11 = Crown(scene, 11), t21 = Crown(scene, 21);
            using (var helper = new HelperAntagonistNeighborsReaction(scene))
            {
                Assert.True(helper.Init(new List<ToothPart> { t11, t21 }));
                helper.AllowedInterToothReactionOffset = 0.25;
                double x21 = CenterX(t21);
                // 11 moves 2 mm away from 21.
                t11.MatrixToWorld = Matrix4.Translation(new Vec3(-2, 0, 0));
                helper.ReactionTypeNeighbors = NeighborsReactionType.AvoidCollision;
                helper.FreeformTP(t11, t11.MatrixToWorld);
                Assert.Equal(x21, CenterX(t21), 6);
                helper.ReactionTypeNeighbors = NeighborsReactionType.StickTo;
                helper.FreeformTP(t11, t11.MatrixToWorld);
                Assert.Equal(x21 - 1.75, CenterX(t21), 6);
                // A part that may not be freeformed is not moved.
                t21.MatrixToWorld = Matrix4.Identity;
                t21.FreeformingAllowed = false;
                helper.FreeformTP(t11, t11.MatrixToWorld);
                Assert.Equal(x21, CenterX(t21), 6);
            }
        }

        [Fact]
        public unsafe void ToothRisesOutOfItsAntagonist()
        {
            var scene = ProcessorHost.CaseFile.Load(ToothBowCase);
            ToothPart t11 = Crown(scene, 11);
            // A lower scan under 11, reaching 1 mm into it (11 spans z -8..0 and hangs down from the upper jaw).
            var lower = new Tooth(41);
            scene.Jaw.AddTooth(lower);
            var scan = new ToothPart(ToothPartType.LowerScan, scene);
            scan.SetMesh(DentalBase.IMesh.Copy(t11.GetMesh()));
            scan.MatrixToWorld = Matrix4.Translation(new Vec3(0, 0, -7));
            lower.AddPart(scan);
            using (var helper = new HelperAntagonistNeighborsReaction(scene))
            {
                Assert.True(helper.Init(new List<ToothPart> { t11 }));
                Assert.True(helper.ReInitAntagonistParts());
                helper.ReactionTypeAntagonist = AntagonistReactionType.AvoidCollision;
                helper.AllowedAntagonistReactionOffset = 0.25;
                helper.FreeformTP(t11, Matrix4.Identity);
                // 11 goes up until 0.25 mm lie between it and the scan.
                Assert.Equal(1.25, t11.MatrixToWorld.Mult(Vec3.Zero).z, 6);
            }
        }

        /// <summary>A denture case: a prosthetic tooth with its model and gingiva for each number.</summary>
        private static Scene Denture(params int[] numbers)
        {
            var scene = new Scene();
            foreach (int n in numbers)
            {
                var t = new Tooth(n) { ReconstructionType = ReconstructionType.ProstheticTooth };
                scene.Jaw.AddTooth(t);
                t.AddPart(new ToothPart(ToothPartType.ModelBuilder, scene));
                t.AddPart(new ToothPart(ToothPartType.Gingiva, scene));
            }
            return scene;
        }

        [Fact]
        public void DentureChainsRunRoundTheMouthAndPairTheOpposedTeeth()
        {
            // 22 is left out of the step: it joins the upper jaw as the neighbour between 21 and 23. The lower
            // chain keeps the mesial posterior of each side (34, 44) and the teeth between them.
            Scene scene = Denture(11, 21, 22, 23, 24, 25, 36, 35, 34, 33, 32, 31, 41, 42, 43, 44, 45, 46);
            using (var p = new CorrectProstheticToothPlacementProcessor { ApplicableTeeth = scene.Jaw.Teeth.Where(t => t.ToothNumber != 22).ToList() })
            {
                p.PrepareAction();
                Assert.Equal(new[] { 11, 21, 22, 23, 24, 25 }, p.GetUpperJaw().JawToothParts.Select(tp => tp.Tooth.ToothNumber));
                Assert.Equal(new[] { 34, 33, 32, 31, 41, 42, 43, 44 }, p.GetLowerJaw().GetJawChain().TPsInChain.Select(tp => tp.Tooth.ToothNumber));
            }
            // Posteriors synchronous: a drag of 23 raises its antagonist 33 with it, and nothing else.
            scene = Denture(13, 12, 11, 21, 22, 23, 43, 42, 41, 31, 32, 33);
            bool modes = DentalData.Config.ApplicationSettings.ChainModeAndDentureAllowDifferentInteractionModes;
            DentalData.Config.ApplicationSettings.ChainModeAndDentureAllowDifferentInteractionModes = true;
            try
            {
                using (var p = new CorrectProstheticToothPlacementProcessor { ChainModeType = TeethChainModeType.FullDenturePosteriorsSynchronInSeparateChains, ApplicableTeeth = scene.Jaw.Teeth.ToList() })
                {
                    p.PrepareAction();
                    ToothPart dragged = scene.Jaw.Teeth.Single(t => t.ToothNumber == 23)[ToothPartType.ModelBuilder];
                    Matrix4 up = Matrix4.Translation(new Vec3(0, 0, 1));
                    dragged.MatrixToWorld = up;
                    p.ReactToViewerFreeformMovement(dragged, up, null);
                    Assert.Equal(new[] { 23, 33 }, scene.Jaw.Teeth.Where(t => t[ToothPartType.ModelBuilder].MatrixToWorld.Mult(Vec3.Zero).z == 1).Select(t => t.ToothNumber));
                }
            }
            finally
            {
                DentalData.Config.ApplicationSettings.ChainModeAndDentureAllowDifferentInteractionModes = modes;
            }
        }

        [Fact]
        public void BackCorrectionTakesBackAMoveWithoutActingPoint()
        {
            var scene = ProcessorHost.CaseFile.Load(ToothBowCase);
            ToothPart t11 = Crown(scene, 11);
            using (var helper = new HelperAntagonistNeighborsReaction(scene))
            {
                Assert.True(helper.Init(new List<ToothPart> { t11 }));
                helper.ReactionTypeAntagonist = AntagonistReactionType.AvoidCollisionWithBackCorrection;
                Matrix4 move = Matrix4.Translation(new Vec3(0, 0, 2));
                t11.MatrixToWorld = move;
                // No mouse press gave an acting point: the move is undone and nothing else reacts.
                helper.FreeformTP(t11, move);
                Assert.Equal(0, t11.MatrixToWorld.Mult(Vec3.Zero).z, 9);
            }
        }
    }
}
