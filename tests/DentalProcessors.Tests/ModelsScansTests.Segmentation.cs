using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>The multi-tooth segmentation, skipping teeth and the wax-up segmentation's undo.</summary>
    public partial class ModelsScansTests
    {
        private static MultiToothSegmentationProcessor PreparedSegmentation(Scene scene)
        {
            var processor = new MultiToothSegmentationProcessor();
            int priority = 0;
            processor.ApplicableTeeth = processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
            processor.PrepareAction();
            return processor;
        }

        private static ToothPart Segment(Scene scene, Tooth t)
        {
            var segmented = new ToothPart(ToothPartType.ToothModelHasV3dSettingsAndIsTooth, scene);
            segmented.CopyMeshFrom(scene.Jaw[36][ToothPartType.ToothModelHasV3dSettingsAndIsTooth]);
            t.AddPart(segmented);
            return segmented;
        }

        [Fact]
        public void StartShowsTheMarginOfTheSegmentedTooth()
        {
            var (exit, output) = Start.Run("MultiToothSegmentationProcessor", Case("multisegmentation"));
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 100): 34 35 36", output);
            Assert.Contains("Margin of tooth 36: 4 points.", output);
            Assert.DoesNotContain("Margin of tooth 35", output);
        }

        [Fact]
        public void MultiToothSegmentationNeedsAnOcclusalAxisAndIsDoneWhenAllAreSegmented()
        {
            var processor = new MultiToothSegmentationProcessor();
            int priority = 0;
            Scene scene = Load("multisegmentation");
            foreach (Tooth t in scene.Jaw.Teeth)
                t.AxisOcclusal = Vec3.NaN;
            Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));

            scene = Load("multisegmentation");
            Segment(scene, scene.Jaw[34]);
            Segment(scene, scene.Jaw[35]);
            priority = 0;
            Assert.Equal(3, processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Count);
            Assert.Equal(0, priority);
        }

        [Fact]
        public void MultiToothSegmentationMakesRestorativeModelsAndUndoesItsSegmentsAndNasalAxis()
        {
            Scene scene = Load("multisegmentation");
            MultiToothSegmentationProcessor processor = PreparedSegmentation(scene);
            ToothPart earlier = scene.Jaw[36][ToothPartType.ToothModelHasV3dSettingsAndIsTooth];
            // The control segments tooth 35 and sets the nasal axis; the wizard asks for its restorative model.
            ToothPart segmented = Segment(scene, scene.Jaw[35]);
            Assert.Equal(DentalBaseDotNet.RetVal.Ok, processor.SetAxisNasalByUserToProcessorAndJaw(new Vec3(1, 1, 1)));
            Assert.True((scene.Jaw.AxisNasal.Value - new Vec3(1, 1, 0).GetNormalized()).GetLength() < 1e-9);
            processor.GenerateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeeth = new List<Tooth> { scene.Jaw[35] };
            processor.GenerateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeethRemoveInReattach = new Dictionary<Tooth, KeyValuePair<WeakReferenceT<ToothPart>, ToothPartType>>();
            processor.FinalizeActionForTooth(scene.Jaw[35]);
            ToothPart model = scene.Jaw[35][ToothPartType.RestorativeModel];
            Assert.NotNull(model);
            Assert.NotSame(segmented, model);
            Assert.Equal(segmented.TriangleCount, model.TriangleCount);
            Assert.Equal(ToothPartType.RestorativeModel, processor.GenerateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeethRemoveInReattach[scene.Jaw[35]].Value);

            processor.UndoAction();
            Assert.DoesNotContain(segmented, scene.Jaw[35].Parts);
            Assert.Null(scene.Jaw[35][ToothPartType.RestorativeModel]);
            Assert.Same(earlier, scene.Jaw[36][ToothPartType.ToothModelHasV3dSettingsAndIsTooth]);
            Assert.Null(scene.Jaw.AxisNasal);
        }

        [Fact]
        public unsafe void TheSegmentedToothIsCutBelowItsCervicalBorder()
        {
            // A wall 12 mm high in two storeys (0-2, 2-12 mm): below a molar's crown (7.5 mm) lies the lower storey, below an incisor's (10 mm) nothing.
            foreach (int n in new[] { 36, 31 })
            {
                DentalBase.IMesh* mesh = DentalBase.IMesh.Create(6, 4);
                double[] corners = { 0, 0, 0, 1, 0, 0, 0, 0, 2, 1, 0, 2, 0, 0, 12, 1, 0, 12 };
                int[] triangles = { 0, 1, 3, 0, 3, 2, 2, 3, 5, 2, 5, 4 };
                for (int i = 0; i < corners.Length; i++)
                    mesh->Vertices[i] = corners[i];
                for (int i = 0; i < triangles.Length; i++)
                    mesh->Triangles[i] = triangles[i];
                Assert.Equal(RetVal.Ok, MultiToothSegmentationProcessor.RemoveSegmentedToothPartBelowCervicalBorder(mesh, Vec3.AxisZ, n));
                Assert.Equal(n == 36 ? 2 : 4, mesh->TriangleCount);
                DentalBase.IMesh.Release(mesh);
            }
        }

        [Fact]
        public void SkippingTeethNeedsAnotherSegmentedToothWhenNotAllMaySkip()
        {
            Scene scene = Load("multisegmentation");
            MultiToothSegmentationProcessor processor = PreparedSegmentation(scene);
            processor.SkippingWizardStep_IsAllowedForAllTeeth = false;
            Tooth t34 = scene.Jaw[34], t35 = scene.Jaw[35], t36 = scene.Jaw[36];
            processor.SkippingWizardStep_MarkActive(t34, true);
            processor.SkippingWizardStep_MarkActive(t35, true);
            // Tooth 36 is segmented and not skipped.
            Assert.True(processor.SkippingWizardStep_IsAllowed(new[] { t34, t35 }, scene.Jaw.Teeth));
            processor.SkippingWizardStep_MarkActive(t36, true);
            Assert.False(processor.SkippingWizardStep_IsAllowed(new[] { t34, t35 }, scene.Jaw.Teeth));
            processor.SkippingWizardStep_IsAllowedForAllTeeth = null;
            Assert.True(processor.SkippingWizardStep_IsAllowed(new[] { t34, t35, t36 }, scene.Jaw.Teeth));
        }

        [Fact]
        public void APonticIsMissingFromTheScanUnlessItsBridgeHasOnlyPontics()
        {
            Scene scene = Load("multisegmentation");
            var processor = new MultiToothSegmentationProcessor();
            ToothPart scan = Part(scene, ToothPartType.ScanData);
            scene.Jaw[35].ReconstructionType = ReconstructionType.Pontic;
            Assert.True(processor.ToothShapeMissingInInputMeshMarker_GuessByReconstructionTypeAndImplantType(scene.Jaw[35], scan));
            Assert.False(processor.ToothShapeMissingInInputMeshMarker_GuessByReconstructionTypeAndImplantType(scene.Jaw[34], scan));
            // The teeth share the scan: a bridge of pontics only stands in the scan.
            scene.Jaw[34].ReconstructionType = ReconstructionType.Pontic;
            scene.Jaw[36].ReconstructionType = ReconstructionType.Pontic;
            Assert.False(processor.ToothShapeMissingInInputMeshMarker_GuessByReconstructionTypeAndImplantType(scene.Jaw[35], scan));
            // A stored marker wins over the guess.
            MultiToothSegmentationProcessor.ToothShapeMissingInInputMeshMarker_Set(scene.Jaw[35], scan, true);
            Assert.True(processor.ToothShapeMissingInInputMeshMarker_GetOrGuess(scene.Jaw[35], scan));
        }

        [Fact]
        public void APonticMissingFromTheScanIsNotAmongTheTeethProbablyPresent()
        {
            Scene scene = Load("multisegmentation");
            MultiToothSegmentationProcessor processor = PreparedSegmentation(scene);
            scene.Jaw[35].ReconstructionType = ReconstructionType.Pontic;
            Assert.Equal(new[] { 34, 36 }, processor.ApplicableTeethAndProbablyPresent.Select(t => t.ToothNumber));
        }

        [Fact]
        public void WaxupSegmentationUndoGivesTheWaxupScansBack()
        {
            var (exit, output) = Start.Run("WaxupMultiToothSegmentationProcessor", Case("waxupsegmentation"), "--undo");
            Assert.Equal(0, exit);
            Assert.Contains("Undone.", output);
            Assert.Contains("  Waxup: 8 vertices, 12 triangles, centre (0, 0, 3)", output);
        }
    }
}
