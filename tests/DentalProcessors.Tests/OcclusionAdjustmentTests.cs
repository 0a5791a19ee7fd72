using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Jobs P30 (occlusion adjustment against antagonists and neighbours) and P31 (adjusting to the situation): the steps that wait for FreeformProcessor.</summary>
    public class OcclusionAdjustmentTests
    {
        private static string OcclusionCase => System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cases", "occlusion", "occlusion.case");

        /// <summary>The case with the processor on all its teeth, prepared, and the jaw of the restorations found (as the step's control does).</summary>
        private static (Scene, AdjustingOcclusionsProcessor) Prepared()
        {
            Scene scene = ProcessorHost.CaseFile.Load(OcclusionCase);
            var processor = new AdjustingOcclusionsProcessor();
            int priority = 0;
            processor.ApplicableTeeth = processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
            processor.PrepareAction();
            processor.InitAdaptRestorationsOnUpper();
            return (scene, processor);
        }

        private static unsafe Vec3 Corner(Scene scene, int tooth, int index)
        {
            return scene.Jaw.Teeth.Single(t => t.ToothNumber == tooth)[ToothPartType.Crown].GetMesh()->GetVertex(index);
        }

        [Fact]
        public void P30_StartAdjustsTheCrownsToTheAntagonistAndToEachOther()
        {
            var (exit, output) = Start.Run("AdjustingOcclusionsProcessor", OcclusionCase);
            Assert.Equal(0, exit);
            Assert.Contains("Occlusion adjusted on the lower jaw.", output);
            Assert.Contains("Adapted to the neighbours: Crown of 36 Crown of 37.", output);
            // 36: its cusp up by 0.5 mm, its distal side back by 0.1 mm; 37: its cusp up by 0.8 mm.
            Assert.Contains("Crown: 9 vertices, 14 triangles, centre (4.978, 5, 3.478)", output);
            Assert.Contains("Crown: 9 vertices, 14 triangles, centre (15.05, 5, 3.478)", output);
            // The upper crown stands on the antagonist's side and is left as it is.
            Assert.Contains("Crown: 8 vertices, 12 triangles, centre (5, 5, 10.3)", output);

            var undone = Start.Run("AdjustingOcclusionsProcessor", OcclusionCase, "--undo");
            Assert.Contains("Crown: 9 vertices, 14 triangles, centre (5, 5, 3.422)", undone.Output);
        }

        [Fact]
        public void P30_CutOnlyTakesBackWhatComesTooCloseAndLeavesGapsOpen()
        {
            var (scene, processor) = Prepared();
            // 37's cusp 1 mm off the antagonist: cutting leaves it; a 0.9 mm retain distance cuts it back.
            processor.CutOcclusions(false);
            Assert.Equal(6.5, Corner(scene, 37, 8).z, 6);
            processor.OverrideDistanceToAntagonistForAnatomicParts(scene.Jaw.Teeth[1][ToothPartType.Crown], 1.2);
            processor.CutOcclusions(false);
            Assert.Equal(6.3, Corner(scene, 37, 8).z, 6);
            Assert.Equal(true, AdjustingOcclusionsProcessor.WasAdjustingOcclusionExecutedByUser(scene.Jaw.Teeth[1][ToothPartType.Crown]));
        }

        [Fact]
        public void P30_CuspThresholdsDecideWhichCuspsAreBroughtIntoOcclusion()
        {
            var (scene, processor) = Prepared();
            // 36's only cusp needs 0.5 mm; with a threshold of 0.3 it stays unless it is the cusp that must reach occlusion.
            processor.setParameters(new AdjustingOcclusionsParam { toothnumber = 36, threshold_cusp1 = 0.3, cusp_requires_occlusion = 2 });
            processor.AutoAdjustOcclusions(false);
            Assert.Equal(6.8, Corner(scene, 36, 8).z, 6);

            processor.clearThresholdsAndRequiredCusps();
            processor.setParameters(new AdjustingOcclusionsParam { toothnumber = 36, threshold_cusp1 = 0.6, cusp_requires_occlusion = 2 });
            processor.AutoAdjustOcclusions(false);
            Assert.Equal(7.3, Corner(scene, 36, 8).z, 6);
            // The surface 2 mm and more away from the cusp stays.
            Assert.Equal(6, Corner(scene, 36, 4).z, 6);
        }

        [Fact]
        public void P30_DynamicOcclusionsStopAtTheirLicence()
        {
            var (scene, processor) = Prepared();
            processor.AutoAdjustOcclusions(true);
            Assert.Equal(6.8, Corner(scene, 36, 8).z, 6);
            Assert.Null(AdjustingOcclusionsProcessor.WasAdjustingOcclusionDynamicExecutedByUser(scene.Jaw.Teeth[0][ToothPartType.Crown]));
        }

        [Fact]
        public void P30_ApproximalAdaptationCutsOrMovesAwayAndPullsToTheNeighbour()
        {
            var (scene, processor) = Prepared();
            ToothPart crown36 = scene.Jaw.Teeth[0][ToothPartType.Crown];
            // Shape-preserving: 36 moves away from 37 as a whole, by the 0.05 mm it is too close.
            processor.AdaptApproximal(true, false);
            Assert.Equal(-0.05, Corner(scene, 36, 0).x, 6);
            Assert.Equal(9.95, Corner(scene, 36, 1).x, 6);

            // A wider retain distance on 37 now: 37 is too close to 36 and is cut back on its mesial side only.
            processor.OverrideDistanceToNeighbor(scene.Jaw.Teeth[1][ToothPartType.Crown], 0.3);
            List<ToothPart> adapted = processor.AdaptApproximal(false, false);
            Assert.Equal(10.25, Corner(scene, 37, 0).x, 6);
            Assert.Equal(20.05, Corner(scene, 37, 1).x, 6);
            Assert.Contains(crown36, adapted);
            Assert.Equal(true, AdjustingOcclusionsProcessor.WasAdjustingToNeighborExecutedByUser(crown36));
        }

        [Fact]
        public unsafe void P31_AdjustingSituBringsTheCrownUpToTheSituationScan()
        {
            Scene scene = ProcessorHost.CaseFile.Load(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cases", "adjustsitu", "adjustsitu.case"));
            using (var processor = new AdjustingSituProcessor())
            {
                int priority = 0;
                processor.ApplicableTeeth = processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
                Assert.Equal(new[] { 46 }, processor.ApplicableTeeth.Select(t => t.ToothNumber));
                processor.PrepareAction();
                // The control's button: one run of 2 x 10 steps of 0.1 mm.
                processor.ExecuteAdjustingTeeth(null);
                ToothPart crown = scene.Jaw.Teeth[0][ToothPartType.CrownRaw];
                Assert.Equal(6.5, crown.GetMesh()->GetVertex(4).z, 6);
                // The bottom, farther than 1 mm from the scan, keeps its place.
                Assert.Equal(0, crown.GetMesh()->GetVertex(0).z, 6);
                Assert.Single(processor.QueuedToothPartMeshModifiedEvents);
            }
        }

        [Fact]
        public void P31_AdjustingSituNeedsASituationScanOnTheToothsJaw()
        {
            Scene scene = ProcessorHost.CaseFile.Load(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cases", "adjustsitu", "adjustsitu.case"));
            var processor = new AdjustingSituProcessor();
            var upper = new Tooth(16);
            scene.Jaw.AddTooth(upper);
            upper.AddPart(new ToothPart(ToothPartType.CrownRaw, scene));
            int priority = 0;
            // 16 is in the upper jaw, where there is no situation scan.
            Assert.Equal(new[] { 46 }, processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Select(t => t.ToothNumber));
            // The raw crown is no anatomic part: nothing here is close enough to offer the step first.
            Assert.Equal(0, priority);
        }
    }
}
