using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Occlusion adjustment against antagonists and neighbours, adjusting to the situation and minimal thickness.</summary>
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
        public void StartAdjustsTheCrownsToTheAntagonistAndToEachOther()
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
        public void CutOnlyTakesBackWhatComesTooCloseAndLeavesGapsOpen()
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
        public void CuspThresholdsDecideWhichCuspsAreBroughtIntoOcclusion()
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
        public void DynamicOcclusionsStopAtTheirLicence()
        {
            var (scene, processor) = Prepared();
            processor.AutoAdjustOcclusions(true);
            Assert.Equal(6.8, Corner(scene, 36, 8).z, 6);
            Assert.Null(AdjustingOcclusionsProcessor.WasAdjustingOcclusionDynamicExecutedByUser(scene.Jaw.Teeth[0][ToothPartType.Crown]));
        }

        [Fact]
        public void ApproximalAdaptationCutsOrMovesAwayAndPullsToTheNeighbour()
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
        public unsafe void AdjustingSituBringsTheCrownUpToTheSituationScan()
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
        public void AdjustingSituNeedsASituationScanOnTheToothsJaw()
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

        [Fact]
        public void StartAdjustsAnAbutmentModelToTheSituation()
        {
            var (exit, output) = Start.Run("AdjustingSituForAbutmentsProcessor", System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cases", "adjustsituabutment", "adjustsituabutment.case"));
            Assert.Equal(0, exit);
            // The top of the abutment model came up 0.5 mm to the scan (its mean from 3 to 3.25); the scan stays.
            Assert.Contains("OrigAbutmentModel: 8 vertices, 12 triangles, centre (5, 5, 3.25)", output);
            Assert.Contains("SITU: 4 vertices, 2 triangles, centre (5, 5, 6.5)", output);
            Assert.Contains("Mesh-modified event queued for OrigAbutmentModel.", output);
        }

        [Fact]
        public void AntagonistBecomesTheSituationOnlyOfPrimaryCopings()
        {
            string file = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cases", "antagonistsitu", "antagonistsitu.case");
            var (_, output) = Start.Run("AntagonistToSituProcessor", file);
            // Its two questions are WPF message boxes: the step is followed through the code from there.
            Assert.Contains("Applicable teeth (priority 0): 34 35" + System.Environment.NewLine, output);

            Scene scene = ProcessorHost.CaseFile.Load(file);
            var crown = new Tooth(36) { ReconstructionType = ReconstructionType.FullCrown };
            scene.Jaw.AddTooth(crown);
            int priority = 5;
            // One tooth of another kind among the tried ones: not offered.
            Assert.Empty(new AntagonistToSituProcessor().GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            Assert.Equal(0, priority);
        }

        private static string MinThicknessCase => System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cases", "minthickness", "minthickness.case");

        [Fact]
        public void StartMakesTheMarkerInTheMinimalThicknessStep()
        {
            var (exit, output) = Start.Run("MinThicknessProcessor", MinThicknessCase);
            Assert.Equal(0, exit);
            // 17 has no bottom to work on.
            Assert.Contains("Applicable teeth (priority 0): 16" + System.Environment.NewLine, output);
            Assert.Contains("MinThicknessMarker: 8 vertices, 10 triangles, centre (0, 0, 2.524), hidden", output);
        }

        [Fact]
        public void MinThicknessStepsOfferTelescopesAndAbutmentsOnlyByTheirSettings()
        {
            Scene scene = ProcessorHost.CaseFile.Load(MinThicknessCase);
            Tooth t16 = scene.Jaw.Teeth[0];
            var abutment = new Tooth(15) { ReconstructionType = ReconstructionType.Abutment };
            scene.Jaw.AddTooth(abutment);
            abutment.AddPart(new ToothPart(ToothPartType.Abutment, scene));
            var waxup = new Tooth(14) { ReconstructionType = ReconstructionType.FullCrown };
            scene.Jaw.AddTooth(waxup);
            waxup.AddPart(new ToothPart(ToothPartType.WaxupBottom, scene));
            waxup.AddPart(new ToothPart(ToothPartType.Waxup, scene));
            int priority = 0;
            System.Func<IProcessor, int[]> applicable = p => p.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Select(t => t.ToothNumber).ToArray();

            // A waxup is another step's: the waxup bottom variant takes it.
            Assert.Equal(new[] { 16 }, applicable(new MinThicknessProcessor()));
            Assert.Equal(new[] { 14 }, applicable(new WaxupBottomMinThicknessProcessor()));
            t16.AddPart(new ToothPart(ToothPartType.Telescope, scene));
            Assert.Empty(applicable(new MinThicknessProcessor()));
            bool telescopes = Config.ApplicationSettings.SetMinThicknessShowForTelescopes;
            bool abutments = Config.ApplicationSettings.SetMinThicknessShowAbutmentMinThickness;
            try
            {
                Config.ApplicationSettings.SetMinThicknessShowForTelescopes = true;
                Config.ApplicationSettings.SetMinThicknessShowAbutmentMinThickness = true;
                Assert.Equal(new[] { 16, 15 }, applicable(new MinThicknessProcessor()));
            }
            finally
            {
                Config.ApplicationSettings.SetMinThicknessShowForTelescopes = telescopes;
                Config.ApplicationSettings.SetMinThicknessShowAbutmentMinThickness = abutments;
            }
        }

        [Fact]
        public unsafe void MinThicknessStepPushesTheTelescopeBottomOutOnlyWhenAsked()
        {
            Scene scene = ProcessorHost.CaseFile.Load(MinThicknessCase);
            Tooth t16 = scene.Jaw.Teeth[0];
            var telescope = new ToothPart(ToothPartType.Telescope, scene);
            t16.AddPart(telescope);
            t16.AddPart(new ToothPart(ToothPartType.MergedCrownSupport, scene));
            ToothPart bottom = t16[ToothPartType.CrownBottom];
            Vec3 top = bottom.GetMesh()->GetVertex(4);
            using (var processor = new MinThicknessProcessor { ApplicableTeeth = new List<Tooth> { t16 } })
            {
                processor.FinalizeActionForTooth(t16);
                Assert.Null(t16[ToothPartType.MinThicknessMarker]);

                processor.UpdateThicknessMarker = true;
                processor.FinalizeActionForTooth(t16);
                // The telescope is marked for the freeform step; the bottom is pushed out onto its marker.
                Assert.Equal(1, telescope.GetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate"));
                Assert.NotNull(t16[ToothPartType.MinThicknessMarker]);
                Assert.True((bottom.GetMesh()->GetVertex(4) - top).GetLength() > 0.3);
                Assert.Equal(0, MinThicknessMarkerMaker.GetLastAssureThicknessRemainingError(bottom), 9);
            }
        }
    }
}
