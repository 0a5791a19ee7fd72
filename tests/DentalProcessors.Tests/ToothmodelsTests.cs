using System.IO;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Tooth models, adaptation, pontics and conversions, virtual preparation, provisional crowns.</summary>
    public class ToothmodelsTests
    {
        private static string Case(string name) => Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cases", name, name + ".case");

        private static string PonticModel => Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cases", "pontic", "pontic.off");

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
        public void PlacePonticLoadsThePickedModelOntoEachGap()
        {
            var (exit, output) = Start.Run("PlacePonticProcessor", Case("pontic"), "--model", PonticModel);
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 100): 21 22", output);
            Assert.Equal(2, output.Split('\n').Count(l => l.Contains("Pontic: 8 vertices, 12 triangles")));
            Assert.Contains("Changed.", output);
        }

        [Fact]
        public void PonticBottomSitsWhereTheOcclusalRayHitsTheGingivaFacet()
        {
            Scene scene = ProcessorHost.CaseFile.Load(Case("pontic"));
            Tooth gap = scene.Jaw.Teeth.Single(t => t.ToothNumber == 21);
            using (var processor = new PlacePonticProcessor())
            {
                processor.SetOverrideFilename(PonticModel);
                processor.ApplicableTeeth.Add(gap);
                processor.FinalizeActionForTooth(gap);
                Assert.False(processor.ProcessorException.Error);
            }
            ToothPart pontic = gap[ToothPartType.Pontic];
            Vec3[] corners = pontic.GetVerticesInWorld();
            // The facet's top lies at z = 0 over x 16..24; the 6 x 6 x 5 model stands on it, centred.
            Assert.Equal(0, corners.Min(p => p.z), 6);
            Assert.Equal(5, corners.Max(p => p.z), 6);
            Assert.Equal(20, corners.Average(p => p.x), 6);
            Assert.Equal(0, corners.Average(p => p.y), 6);
        }

        [Fact]
        public void PonticApplicabilityNeedsAPonticTypeAndSomethingToStandOn()
        {
            var scene = new Scene();
            var onGingiva = new Tooth(21) { ReconstructionType = ReconstructionType.Pontic };
            var bare = new Tooth(22) { ReconstructionType = ReconstructionType.Pontic };
            var natural = new Tooth(23) { ReconstructionType = ReconstructionType.Natural };
            var placed = new Tooth(24) { ReconstructionType = ReconstructionType.Natural };
            foreach (Tooth t in new[] { onGingiva, bare, natural, placed })
                scene.Jaw.AddTooth(t);
            Part(onGingiva, ToothPartType.GingivaFacet, scene, new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, 0, 1, 2);
            Part(natural, ToothPartType.GingivaFacet, scene, new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, 0, 1, 2);
            Part(placed, ToothPartType.Pontic, scene, new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, 0, 1, 2);
            using (var processor = new PlacePonticProcessor())
            {
                int priority = -1;
                Assert.True(processor.IsApplicableTooth(onGingiva, null, ref priority));
                Assert.Equal(DentalHelperLib.IProcessor.HighPriority, priority);
                Assert.False(processor.IsApplicableTooth(bare, null, ref priority));
                Assert.False(processor.IsApplicableTooth(natural, null, ref priority));
                // A tooth that already has a pontic is offered first, whatever its type.
                Assert.True(processor.IsApplicableTooth(placed, null, ref priority));
                Assert.Equal(0, priority);
            }
        }

        [Fact]
        public void ModelMovesAlongItsOcclusalAxisToTheDistanceFromTheAntagonist()
        {
            Scene scene = ProcessorHost.CaseFile.Load(Case("pontic"));
            Tooth gap = scene.Jaw.Teeth.Single(t => t.ToothNumber == 21);
            // With the occlusal axis the step gives a model it loads.
            ToothPart model = new ToothPart(ToothPartType.Pontic, scene, PonticModel) { AxisOcclusal = Vec3.AxisZ };
            gap.AddPart(model);
            // The antagonist's bottom lies at z = 9; the model's top at z = 7.
            PlacePonticProcessor.MoveModelAgainstAntagonist(model, 0.5);
            Assert.Equal(8.5, model.GetVerticesInWorld().Max(p => p.z), 6);
            // Without an antagonist in the other jaw the model stays.
            Tooth lone = new Tooth(11);
            new Scene().Jaw.AddTooth(lone);
            ToothPart other = new ToothPart(ToothPartType.Pontic, scene, PonticModel);
            lone.AddPart(other);
            PlacePonticProcessor.MoveModelAgainstAntagonist(other, 0.5);
            Assert.Equal(7, other.GetVerticesInWorld().Max(p => p.z), 6);
        }

        [Fact]
        public void SwitchToReducedMapsEachAnatomicTypeAndKeepsTheFirstType()
        {
            using (var processor = new SwitchToReducedProcessor())
            {
                var anatomic = new Tooth(11) { ReconstructionType = ReconstructionType.Anatomic };
                var inlay = new Tooth(12) { ReconstructionType = ReconstructionType.Inlay };
                var veneered = new Tooth(13) { ReconstructionType = ReconstructionType.Anatomic, RemovedReconstructionType = ReconstructionType.BondedVeneering };
                processor.ApplicableTeeth.Add(inlay);
                processor.PrepareAction();
                foreach (Tooth t in new[] { anatomic, inlay, veneered })
                    processor.FinalizeActionForTooth(t);
                Assert.Equal(ReconstructionType.Reduced, anatomic.ReconstructionType);
                Assert.Equal(ReconstructionType.Anatomic, anatomic.RemovedReconstructionType);
                Assert.Equal(ReconstructionType.Pressfit, inlay.ReconstructionType);
                processor.UndoAction();
                Assert.Equal(ReconstructionType.Inlay, inlay.ReconstructionType);
                Assert.Null(inlay.RemovedReconstructionType);
                // A tooth that began as bonded veneering goes back to it, and keeps its first type.
                Assert.Equal(ReconstructionType.BondedVeneering, veneered.ReconstructionType);
                Assert.Equal(ReconstructionType.BondedVeneering, veneered.RemovedReconstructionType);
                // Press-fit teeth are reduced already: the step is not offered for them.
                Assert.DoesNotContain(ReconstructionType.Pressfit, processor.GetRequiredReconstructionType());
                Assert.Contains(ReconstructionType.Veneer, processor.GetRequiredReconstructionType());
            }
        }

        [Fact]
        public void SwitchToAnatomicRestoresAMarylandBridgeAndLeavesUnlistedTypes()
        {
            using (var processor = new SwitchToAnatomicProcessor())
            {
                var maryland = new Tooth(21) { ReconstructionType = ReconstructionType.PreparedBridgeAnatomicTemporaryCrown, RemovedReconstructionType = ReconstructionType.PreparedMarylandBridgeProcessor };
                var bridge = new Tooth(22) { ReconstructionType = ReconstructionType.PreparedBridgeAnatomicTemporaryCrown };
                var shoulder = new Tooth(23) { ReconstructionType = ReconstructionType.ReducedShoulderCoveringOcclusal };
                var reduced = new Tooth(24) { ReconstructionType = ReconstructionType.Reduced };
                foreach (Tooth t in new[] { maryland, bridge, shoulder, reduced })
                    processor.FinalizeActionForTooth(t);
                Assert.Equal(ReconstructionType.PreparedMarylandBridgeProcessor, maryland.ReconstructionType);
                Assert.Equal(ReconstructionType.PreparationBridgeBridgeUltimate, bridge.ReconstructionType);
                Assert.Equal(ReconstructionType.ReducedShoulder, shoulder.ReconstructionType);
                Assert.Equal(ReconstructionType.Reduced, reduced.ReconstructionType);
                Assert.Equal(ReconstructionType.Reduced, reduced.RemovedReconstructionType);
            }
        }

        [Fact]
        public unsafe void CopyAndPasteModelIsTheScanInsideTheMargin()
        {
            var scene = new Scene();
            // Two triangles of the scan: one inside the margin square 0..4, one outside it.
            ToothPart scan = Part(null, ToothPartType.TOOTH_PART_ORIGINAL_MESH, scene,
                new double[] { 1, 1, 0, 3, 1, 1, 1, 3, 2, 10, 10, 0, 12, 10, 0, 10, 12, 0 }, 0, 1, 2, 3, 4, 5);
            ToothPart margin = Part(null, ToothPartType.PreparationMargin, scene, new double[] { 0, 0, 5, 4, 0, 5, 4, 4, 5, 0, 4, 5 });
            var service = new GenerateCopyAndPasteModelService();
            var copy = (IMesh*)service.Generate(scan, margin, new Vec3(0, 0, 1), null);
            Assert.Equal(3, copy->VertexCount);
            Assert.Equal(1, copy->TriangleCount);
            Assert.Equal(2, copy->GetVertex(2).z);
            IMesh.Release(copy);
            // Nothing inside, or a cancelled run, gives no mesh.
            margin.MatrixToWorld = Matrix4.Translation(new Vec3(50, 0, 0));
            Assert.Equal((nint)0, service.Generate(scan, margin, new Vec3(0, 0, 1), null));
            margin.MatrixToWorld = Matrix4.Identity;
            Assert.Equal((nint)0, service.Generate(scan, margin, new Vec3(0, 0, 1), new AsyncOperationWatchDog { CancellationPending = true }));
        }
        [Fact]
        public void SidelessVisualizationMeshIsOfferedOnlyWhileOneJawAloneHasReconstructions()
        {
            var scene = new Scene();
            var jawTooth = new Tooth(0);
            var upper = new Tooth(11) { ReconstructionType = ReconstructionType.Anatomic };
            var lower = new Tooth(31) { ReconstructionType = ReconstructionType.Natural };
            foreach (Tooth t in new[] { jawTooth, upper, lower })
                scene.Jaw.AddTooth(t);
            ToothPart mesh = Part(jawTooth, ToothPartType.GenericVisualizationMesh, scene, new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, 0, 1, 2);
            using (var processor = new ConvertGenericVisualizationMeshToAntagonistProcessor())
            {
                int priority = 100;
                Assert.Equal(new[] { jawTooth }, processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                Assert.Equal(0, priority);
                processor.ApplicableTeeth = new System.Collections.Generic.List<Tooth> { jawTooth };
                // Asking first (simulation) finds the one candidate and records no error.
                Assert.Equal(new[] { mesh }, processor.ExecuteAction(true, null));
                Assert.False(processor.ProcessorException.Error);
                lower.ReconstructionType = ReconstructionType.Anatomic;
                Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            }
            // Back from antagonist: only a part the conversion marked (or any, when the setting allows it).
            mesh.PartType = ToothPartType.AntagonistReconstructionSoft;
            using (var back = new ConvertGenericVisualizationMeshFromAntagonistProcessor())
            {
                int priority = 100;
                Assert.Empty(back.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                mesh.SetProcessorsUsed(typeof(ConvertGenericVisualizationMeshToAntagonistProcessor));
                Assert.Equal(new[] { jawTooth }, back.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            }
        }
        [Fact]
        public void JawCurveFindsTheMidlineAndTheMesialDirectionAlongTheArch()
        {
            Scene scene = ProcessorHost.CaseFile.Load(Case("toothbow"));
            Tooth Tooth(int n) => scene.Jaw.Teeth.Single(t => t.ToothNumber == n);
            using (var estimator = new MesialAxisEstimator())
            {
                Assert.Equal(double.NaN, estimator.GetParameterAlongJawCurve(Vec3.Zero));
                estimator.init(scene.Jaw);
                Assert.True(estimator.IsInitialized);
                Assert.False(estimator.EstimateMightBeWrong);
                Assert.Equal(13, estimator.KnownPositionsUsed);
                Assert.True(estimator.getDentalArchMidlineCenterAndDirectionToFrontTeeth(out Vec3 centre, out Vec3 front));
                // The arch's front lies towards -y (the case's y points to the back), its midline between 11 and 21.
                Assert.Equal(0, centre.x, 6);
                Assert.True(front.y < -0.99);
                // Mesial points along the arch to the front: across it at the incisors, forwards at the molars.
                Assert.True(estimator.getMesialEstimateForTooth(Tooth(12)).x > 0.5);
                Assert.True(estimator.getMesialEstimateForTooth(Tooth(22)).x < -0.5);
                Vec3 molar = estimator.getMesialEstimateForTooth(Tooth(16));
                Assert.True(molar.Dot(front) > 0.9 && molar.x > 0);
                var points = new System.Collections.Generic.List<Vec3> { Tooth(26)[ToothPartType.AnatomicPart].GetCenter(), Tooth(11)[ToothPartType.AnatomicPart].GetCenter(), Tooth(16)[ToothPartType.AnatomicPart].GetCenter() };
                // Sorted along the arch from one side over the front to the other.
                estimator.SortAlongJawCurve(points);
                Assert.Equal(new[] { 41.0, -4.25, -41.0 }, points.Select(p => System.Math.Round(p.x, 2)));
            }
            // One known position only: the estimate might be wrong and is not given unless asked to ignore that.
            using (var lone = new MesialAxisEstimator())
            {
                lone.init(scene.Jaw, new System.Collections.Generic.List<Tooth> { Tooth(16) });
                Assert.True(lone.EstimateMightBeWrong);
                Assert.True(lone.getMesialEstimateForTooth(Tooth(16), false).isNaN);
                Assert.False(lone.getMesialEstimateForTooth(Tooth(16), true).isNaN);
            }
        }
        [Fact]
        public void PreparationAssistStopsAtItsLicenceCheck()
        {
            var (exit, output) = Start.Run("PreparationAssistProcessor", Start.CrownCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 19 is not activated", output);
        }

        [Fact]
        public void PreparationAssistWorksOnTheTraineePrepAndShowsTheWallTaper()
        {
            var scene = new Scene();
            var prepped = new Tooth(16) { ReconstructionType = ReconstructionType.Anatomic, AxisInsertion = new Vec3(0, 0, 1) };
            var bare = new Tooth(15) { ReconstructionType = ReconstructionType.Anatomic };
            scene.Jaw.AddTooth(prepped);
            scene.Jaw.AddTooth(bare);
            // Three triangles of their own: a flat top, a wall along the axis and a wall leaning 10 degrees inwards.
            double s = System.Math.Sin(10 * System.Math.PI / 180), c = System.Math.Cos(10 * System.Math.PI / 180);
            ToothPart prep = Part(prepped, ToothPartType.Preparation, scene, new double[]
            {
                0, 0, 5, 1, 0, 5, 0, 1, 5,
                0, 0, 0, 0, 0, 1, 1, 0, 0,
                0, 0, 0, 1, 0, 0, 0, s, c,
            }, 0, 1, 2, 3, 4, 5, 6, 7, 8);
            using (var processor = new PreparationAssistProcessor())
            {
                // The licence check forbids every part: no tooth is offered.
                int priority = 100;
                Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                // Behind it, of the teeth the host hands over, the one with a trainee prep is worked on.
                processor.ApplicableTeeth = new System.Collections.Generic.List<Tooth> { bare, prepped };
                Assert.Same(prepped, processor.MyTooth);
                Assert.Same(prep, processor.TraineePrep);
                processor.VisualizeAngleFromInsertionAxis(4.0, 0.0);
            }
            Assert.Equal(1, prep.GetVertexAt(0).TextureCoord.x, 6);
            // The wall along the axis is below the 4 degree limit: the limit's colour index.
            Assert.Equal(0, prep.GetVertexAt(3).TextureCoord.x, 6);
            Assert.Equal(10.0 / 90, prep.GetVertexAt(6).TextureCoord.x, 6);
        }
        [Fact]
        public void ProvisionalCrownTopStopsAtItsLicenceCheck()
        {
            var (exit, output) = Start.Run("ProvisionalCrownTopProcessor", Start.CrownCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 2 is not activated", output);
        }

        [Fact]
        public void ProvisionalCrownTopIsMadeFromTheToothsScanBehindTheLicenceCheck()
        {
            var scene = new Scene();
            var crown = new Tooth(14) { ReconstructionType = ReconstructionType.RECONSTRUCTION_TYPE_CROWN };
            var abutment = new Tooth(15) { ReconstructionType = ReconstructionType.RECONSTRUCTION_TYPE_CEMENTED_ABUTMENT };
            var bare = new Tooth(16) { ReconstructionType = ReconstructionType.RECONSTRUCTION_TYPE_CROWN };
            foreach (Tooth t in new[] { crown, abutment, bare })
                scene.Jaw.AddTooth(t);
            ToothPart scan = Part(crown, ToothPartType.TOOTH_PART_CEMENTED_ABUTMENT, scene, new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 2, 5, 0, 0, 6, 0, 0, 5, 1, 0 }, 0, 1, 2, 3, 4, 5);
            Part(abutment, ToothPartType.TOOTH_PART_CEMENTED_ABUTMENT, scene, new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, 0, 1, 2);
            using (var processor = new ProvisionalCrownTopProcessor())
            {
                // A new crown ranks first, an abutment without its crown top next, a tooth without input not at all;
                // the licence forbids every part, so none is offered.
                int priority = 0;
                Assert.False(processor.IsApplicableTooth(crown, null, ref priority));
                Assert.Equal(DentalHelperLib.IProcessor.HighPriority, priority);
                Assert.False(processor.IsApplicableTooth(abutment, null, ref priority));
                Assert.Equal(DentalHelperLib.IProcessor.HighPriority - 1, priority);
                priority = 7;
                Assert.False(processor.IsApplicableTooth(bare, null, ref priority));
                Assert.Equal(7, priority);

                bool threads = Config.ApplicationSettings.ProvisionalCrownNoThreadsForDebugging;
                Config.ApplicationSettings.ProvisionalCrownNoThreadsForDebugging = true;
                try
                {
                    processor.ApplicableTeeth.Add(crown);
                    processor.PrepareAction();
                    // The top is the scan inside the drawn margin: the first triangle.
                    processor.SegmentMargin = new SplineCurveDrawingInterface();
                    processor.SegmentMargin.Points.AddRange(new[] { new Vec3(-2, -2, 0), new Vec3(2, -2, 0), new Vec3(2, 2, 0), new Vec3(-2, 2, 0) });
                    processor.CreateMeshFromSegmentation();
                }
                finally
                {
                    Config.ApplicationSettings.ProvisionalCrownNoThreadsForDebugging = threads;
                }
                ToothPart top = crown[ToothPartType.TOOTH_PART_PROVISIONAL_CROWN_TOP];
                Assert.Same(top, processor.GetGeneratedToothPart(crown));
                Assert.Equal(scan.GetVerticesInWorld().Take(3), top.GetVerticesInWorld());
            }
        }

        [Fact]
        public unsafe void ProvisionalServiceTakesOffTheTopAndRestsThePonticOnTheTissue()
        {
            var scene = new Scene();
            var service = DentalConstruction.ProvisionalCrown.ProvisionalCrownService.DefaultInstance;
            ToothPart crown = Part(null, ToothPartType.TOOTH_PART_PROVISIONAL_CROWN_TOP, scene, new double[] { 0, 0, 3, 2, 0, 3, 0, 2, 8 }, 0, 1, 2);
            service.RemoveFromTopMesh(crown, 1.5f, new Vec3(0, 0, 1));
            Assert.Equal(6.5, crown.GetVerticesInWorld().Max(p => p.z), 6);
            Assert.Equal(3, crown.GetVerticesInWorld().Min(p => p.z), 6);
            // The tissue below the crown's outline tops out at z = 1; tissue far beside it does not count.
            ToothPart tissue = Part(null, ToothPartType.Gingiva, scene, new double[] { 0, 0, 1, 1, 1, 0.5, 40, 40, 2.5 }, 0, 1, 2);
            service.AdjoinPonticBottom(crown, tissue, new Vec3(0, 0, 1), new Vec3(0, 1, 0), service.CreateSettingsForDuplicateDenture(null, false));
            Assert.Equal(1, crown.GetVerticesInWorld().Min(p => p.z), 6);
        }
        [Fact]
        public void CloudCrownHandOffMarksEachApplicableToothOnItsPreparationOrItsScan()
        {
            try
            {
                var (exit, output) = Start.Run("CloudBackendCrownGenerationProcessor", Case("cloudcrown"));
                Assert.Equal(0, exit);
                // The pontic is no crown the service makes; 11 is marked on its scan, 21 on its preparation.
                Assert.Contains("Applicable teeth (priority 100): 11 21", output);
                Assert.Contains("Crown of tooth 11 handed to the cloud backend.", output);
                Assert.Contains("Crown of tooth 21 handed to the cloud backend.", output);
            }
            finally
            {
                Config.ApplicationSettings.CloudBackendEnabled = false;
                Config.ApplicationSettings.CloudBackendCrownGenerationAllowed = false;
            }
        }

        [Fact]
        public void UndoTakesTheCloudCrownHandOffMarksOffAgain()
        {
            Jaw jaw = ProcessorHost.CaseFile.Load(Case("cloudcrown")).Jaw;
            var processor = new CloudBackendCrownGenerationProcessor(null, new DentalServices.CrownAndBridgeInfoService());
            try
            {
                int priority = 0;
                processor.ApplicableTeeth = processor.GetApplicableTeeth(jaw.Teeth, ref priority);
                processor.PrepareAction();
                processor.FinalizeAction();
                Tooth t11 = jaw.Teeth.Single(t => t.ToothNumber == 11), t21 = jaw.Teeth.Single(t => t.ToothNumber == 21);
                Assert.Equal(1, processor.GetPartForInput(t11).GetMeshData_Int("CloudCrownGenerationSkipCrownGenerationProcessor_11"));
                Assert.Equal(1, t21.GetPartByType(processor.GetModifiedParts()).GetMeshData_Int("CloudCrownGenerationSkipCrownGenerationProcessor"));
                // The local crown step makes these crowns again.
                processor.UndoAction();
                Assert.Null(processor.GetPartForInput(t11).GetMeshData_Int("CloudCrownGenerationSkipCrownGenerationProcessor_11"));
                Assert.Null(t21.GetPartByType(processor.GetModifiedParts()).GetMeshData_Int("CloudCrownGenerationSkipCrownGenerationProcessor"));
            }
            finally
            {
                Config.ApplicationSettings.CloudBackendEnabled = false;
                Config.ApplicationSettings.CloudBackendCrownGenerationAllowed = false;
                processor.Dispose();
            }
        }

        [Fact]
        public void CloudCrownStepIsOfferedOnlyWhileTheCloudMayMakeCrowns()
        {
            var scene = new Scene();
            var tooth = new Tooth(11) { ReconstructionType = ReconstructionType.SingleCrown };
            scene.Jaw.AddTooth(tooth);
            Part(tooth, ToothPartType.Original, scene, new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, 0, 1, 2);
            var processor = new CloudBackendCrownGenerationProcessor(null, new DentalServices.CrownAndBridgeInfoService());
            try
            {
                int priority = 5;
                Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                Config.ApplicationSettings.CloudBackendEnabled = true;
                Config.ApplicationSettings.CloudBackendCrownGenerationAllowed = true;
                Assert.Equal(new[] { tooth }, processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                Assert.Equal(DentalHelperLib.IProcessor.HighPriority, priority);
                // A session that may not use it, or the step forbidden, offers nothing.
                Config.ApplicationSettings.CloudBackendCrownGenerationAllowedForThisUserSession = false;
                Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                Config.ApplicationSettings.CloudBackendCrownGenerationAllowedForThisUserSession = null;
                Config.ApplicationSettings.CloudBackendCrownGenerationProcessorForbidden = true;
                Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                Assert.Equal(0, priority);
            }
            finally
            {
                Config.ApplicationSettings.CloudBackendEnabled = false;
                Config.ApplicationSettings.CloudBackendCrownGenerationAllowed = false;
                Config.ApplicationSettings.CloudBackendCrownGenerationAllowedForThisUserSession = null;
                Config.ApplicationSettings.CloudBackendCrownGenerationProcessorForbidden = false;
                processor.Dispose();
            }
        }

        [Fact]
        public void AcceptedLockedCloudCrownIsUnlockedAndOthersAreNot()
        {
            var scene = new Scene();
            var processor = new CloudBackendCrownGenerationProcessor(null, null);
            ToothPart crown = Part(null, ToothPartType.AnatomicPart, scene, new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, 0, 1, 2);
            Assert.Equal(DentalBaseDotNet.RetVal.Error, processor.UnlockAICrownDueToAccept(crown));
            crown.SetMeshData_Int("Result", 1);
            Assert.Equal(DentalBaseDotNet.RetVal.OperationNotPerformed, processor.UnlockAICrownDueToAccept(crown));
            crown.SetMeshData_Int("CloudCrownGenerationAccepted", 1);
            Assert.Equal(DentalBaseDotNet.RetVal.NothingToDo, processor.UnlockAICrownDueToAccept(crown));
            crown.SetMeshData_Int("CloudCrownGenerationLockCrownUntilAccept", 1);
            crown.SetMeshData_Int("IsConfidentialActivatedFlags", DentalServices.CrownGeneration.IsLockedCrown_IsConfidentialActivatedFlags | 1);
            crown.FileName = "crown.outputdisabled.drmsdfa";
            Assert.Equal(DentalBaseDotNet.RetVal.OK, processor.UnlockAICrownDueToAccept(crown));
            Assert.Equal(1, crown.GetMeshData_Int("IsConfidentialActivatedFlags"));
            Assert.Equal("crown.stl", crown.FileName);
            Assert.Equal(0, crown.GetMeshData_Int("CloudCrownGenerationLockCrownUntilAccept"));
            processor.Dispose();
        }

        [Fact]
        public void VirtualExtractionCutsTheClickedToothOutOfTheScan()
        {
            var (exit, output) = Start.Run("VirtualToothExtractionProcessor", Case("extraction"), "--click", "-3,0,2", "--key", "Delete");
            Assert.Equal(0, exit);
            // The 4 x 4 squares of the scan inside tooth 11's line (32 of 144 triangles) become its model.
            Assert.Contains("LibraryModel: 25 vertices, 32 triangles", output);
            Assert.Equal(2, output.Split('\n').Count(l => l.Contains("UpperScan: 91 vertices, 112 triangles")));
        }

        [Fact]
        public void CopyAndPasteCopiesTheClickedToothAndLeavesTheScan()
        {
            Scene scene = ProcessorHost.CaseFile.Load(Case("extraction"));
            Tooth tooth = scene.Jaw.Teeth.Single(t => t.ToothNumber == 11);
            ToothPart scan = tooth[ToothPartType.UpperScan];
            using (var processor = new CopyAndPasteToothProcessor())
            {
                processor.ApplicableTeeth.AddRange(scene.Jaw.Teeth);
                // A click on the scan outside every tooth's line picks nothing.
                processor.OnOnMouseUpObject(new ViewerMouseEventArgs(new ObjectPartInfo(scan, true, new Vec3(3, 0, 2), Vec3.NaN, -1, -1)));
                Assert.Null(processor.ActiveSegment);
                processor.OnOnMouseUpObject(new ViewerMouseEventArgs(new ObjectPartInfo(scan, true, new Vec3(-3, 0, 2), Vec3.NaN, -1, -1)));
                Assert.Same(tooth, processor.ActiveSegment.Tooth);
                foreach (Tooth t in scene.Jaw.Teeth)
                    processor.FinalizeActionForTooth(t);
            }
            ToothPart model = tooth[ToothPartType.LibraryModel];
            Assert.Equal(32, model.TriangleCount);
            Assert.True(CopyAndPasteToothProcessor.WasToothModelCreatedByCopyFromScanData(model));
            Assert.True(model.GetProcessorsUsed(typeof(CopyAndPasteToothProcessor)));
            Assert.Equal(144, scan.TriangleCount);
            Assert.False(scan.GetProcessorsUsed(typeof(CopyAndPasteToothProcessor)));
        }

        [Fact]
        public void WizardExtractsTheFirstToothOfAnExtractionModeWhoseModelIsNotCopiedYet()
        {
            var scene = new Scene();
            var t11 = new Tooth(11) { ReconstructionType = ReconstructionType.Natural };
            var t21 = new Tooth(21) { ReconstructionType = ReconstructionType.Natural };
            var t22 = new Tooth(22) { ReconstructionType = ReconstructionType.Natural };
            foreach (Tooth t in new[] { t11, t21, t22 })
                scene.Jaw.AddTooth(t);
            t21.SetConstructionParam(ConstructionParam.MODE_VIRTUAL_EXTRACTION_IN_WIZARD, 4);
            t22.SetConstructionParam(ConstructionParam.MODE_VIRTUAL_EXTRACTION_IN_WIZARD, 7);
            bool implantPlanning = Config.ApplicationSettings.ImplantPlanningMode;
            Config.ApplicationSettings.ImplantPlanningMode = false;
            try
            {
                using var processor = new VirtualToothExtractionProcessor { CalculateApplicableTeethForWizard = true };
                int priority = 0;
                Assert.Equal(new[] { t21 }, processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                Assert.Equal(DentalHelperLib.IProcessor.HighPriority, priority);
                // Once 21's model was made by copy and paste, 22 is next; then none is left.
                Part(t21, ToothPartType.LibraryModel, scene, new double[0]).SetMeshData_Int("CreatedByCopyAndPaste", 1);
                Assert.Equal(new[] { t22 }, processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                Part(t22, ToothPartType.LibraryModel, scene, new double[0]).SetMeshData_Int("CreatedByCopyAndPaste", 1);
                Assert.Equal(3, processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Count);
                Assert.Equal(0, priority);
            }
            finally
            {
                Config.ApplicationSettings.ImplantPlanningMode = implantPlanning;
            }
        }

        [Fact]
        public void ToothCountsAsExtractedFromAScanByItsSetUpModeElseByTheScansOldRecord()
        {
            var scene = new Scene();
            var tooth = new Tooth(11);
            scene.Jaw.AddTooth(tooth);
            ToothPart scan = Part(tooth, ToothPartType.SCANNED_TOOTH, scene, new double[0]);
            Assert.False(VirtualToothExtractionProcessor.WasToothNumberExtractedFromScanCheckMetaDataAndParam(null, 11));
            // Neither the mode nor a record: unknown.
            Assert.Null(VirtualToothExtractionProcessor.WasToothNumberExtractedFromScanCheckMetaDataAndParam(scan, 11));
            // The set-up routine tooth mode counts only on a scan the extraction step worked on.
            tooth.SetConstructionParam(ConstructionParam.MODE_VIRTUAL_EXTRACTION_IN_WIZARD, 6);
            Assert.Null(VirtualToothExtractionProcessor.WasToothNumberExtractedFromScanCheckMetaDataAndParam(scan, 11));
            scan.SetProcessorsUsed(typeof(VirtualToothExtractionProcessor));
            Assert.True(VirtualToothExtractionProcessor.WasToothNumberExtractedFromScanCheckMetaDataAndParam(scan, 11));
            Assert.Null(VirtualToothExtractionProcessor.WasToothNumberExtractedFromScanCheckMetaDataAndParam(scan, 21));
            // A record of extracted teeth on the scan answers for the other numbers.
            scan.SetMeshData_Int("ModifiedByVirtualToothExtractionProcessor", 1);
            scan.SetMeshData_Int("ModifiedByVirtualToothExtractionProcessor_1_ToothNumber", 21);
            Assert.True(VirtualToothExtractionProcessor.WasToothNumberExtractedFromScanCheckMetaDataAndParam(scan, 21));
            Assert.False(VirtualToothExtractionProcessor.WasToothNumberExtractedFromScanCheckMetaDataAndParam(scan, 12));
        }

        [Fact]
        public void VirtualStumpStopsAtItsLicenceCheck()
        {
            var (exit, output) = Start.Run("VirtualStumpProcessor", Start.CrownCase);
            Assert.Equal(3, exit);
            Assert.Contains("Refused: licence module 9966 is not activated.", output);
        }

        [Fact]
        public void VirtualStumpContinuesThePreparationDownAlongTheInsertionAxisBehindTheLicenceCheck()
        {
            var scene = new Scene();
            var tooth = new Tooth(36) { AxisInsertion = new Vec3(0, 0, 1) };
            scene.Jaw.AddTooth(tooth);
            // A preparation like a pyramid 2 high on a 4 x 4 square, open at its foot.
            Part(tooth, ToothPartType.Preparation, scene, new double[] { -2, -2, 0, 2, -2, 0, 2, 2, 0, -2, 2, 0, 0, 0, 2 },
                0, 1, 4, 1, 2, 4, 2, 3, 4, 3, 0, 4);
            using (var processor = new VirtualStumpProcessor())
            {
                // As the control does once the step is prepared (its axis arrows need WPF).
                processor.ApplicableTeeth.Add(tooth);
                processor.PrepareActionForTooth(tooth);
                processor.UpdateActionForTooth(tooth);
                Assert.False(processor.ProcessorException.Error);
            }
            ToothPart stump = tooth[ToothPartType.ToothStump];
            // The four sides, and a wall of two triangles below each edge of the foot, 2 deep.
            Assert.Equal(9, stump.VertexCount);
            Assert.Equal(12, stump.TriangleCount);
            Assert.Equal(-2, stump.GetVerticesInWorld().Min(p => p.z), 6);
            Assert.Equal(new Vec3(0, 0, 1), tooth.AxisInsertion);
            Assert.True(stump.GetProcessorsUsed(typeof(VirtualStumpProcessor)));
        }

        [Fact]
        public void VirtualPreparationMarginStopsAtItsLicenceCheck()
        {
            var (exit, output) = Start.Run("VirtualPreparationMarginForCrownProcessor", Case("virtualprep"));
            Assert.Equal(3, exit);
            Assert.Contains("Refused: the processor's licence check refuses it.", output);
        }

        [Fact]
        public void VirtualPreparationMarginMakesThePreparationOnTheDentinAndKeepsItsAxisBehindTheLicenceCheck()
        {
            Scene scene = ProcessorHost.CaseFile.Load(Case("virtualprep"));
            Tooth tooth = scene.Jaw.Teeth.Single();
            ToothPart dentin = tooth[ToothPartType.Dentin];
            using (var processor = new VirtualPreparationMarginForCrownProcessor())
            {
                processor.ApplicableTeeth.Add(tooth);
                processor.CurrentTooth = tooth;
                processor.FinalizeActionForTooth(tooth);
            }
            ToothPart preparation = tooth[ToothPartType.VirtualPreparationCrown];
            // The dentin inside the margin found where its scan ends (all of it), carried by the dentin, with the
            // dentin's axis kept under both keys.
            Assert.Equal(dentin.TriangleCount, preparation.TriangleCount);
            Assert.Same(dentin, preparation.ChildObjectParent);
            Assert.Equal(new Vec3(0, 0, 1), preparation.GetMeshData_Direction("VirtualPreparationAxis_VirtualPreparationCrown"));
            Assert.Equal(new Vec3(0, 0, 1), preparation.GetMeshData_Direction("AxisOcclusal"));
        }

        [Fact]
        public void VirtualPreparationMarginFollowsTheSessionsTreatmentPlanOptions()
        {
            Scene scene = ProcessorHost.CaseFile.Load(Case("virtualprep"));
            Tooth tooth = scene.Jaw.Teeth.Single();
            var teeth = new System.Collections.Generic.List<Tooth> { tooth };
            using (var crown = new VirtualPreparationMarginForCrownProcessor())
            using (var veneer = new VirtualPreparationMarginForVeneerProcessor())
            {
                int priority = 0;
                Assert.True(crown.IsApplicableTooth(tooth, teeth, ref priority));
                // Leaving crowns out of the session drops the crown step, not the veneer step.
                scene.Jaw.TreatmentPlanOptions = new TreatmentPlanOptions { InteractiveSessionIncludeCrown = false };
                Assert.False(crown.IsApplicableTooth(tooth, teeth, ref priority));
                Assert.True(veneer.IsApplicableTooth(tooth, teeth, ref priority));
                // Leaving the initial situation out drops every step that reads the dentin.
                scene.Jaw.TreatmentPlanOptions = new TreatmentPlanOptions { InteractiveSessionIncludeInitialSituation = false };
                Assert.False(veneer.IsApplicableTooth(tooth, teeth, ref priority));
            }
        }

        [Fact]
        public void VirtualPreparationStopsAtItsLicenceCheck()
        {
            var (exit, output) = Start.Run("VirtualPreparationForCrownProcessor", Case("virtualprep"));
            Assert.Equal(3, exit);
            Assert.Contains("Refused: the processor's licence check refuses it.", output);
        }

        [Fact]
        public void VirtualPreparationShrinksThePreparationInwardsAndKeepsItsMarginBehindTheLicenceCheck()
        {
            Scene scene = ProcessorHost.CaseFile.Load(Case("virtualprep"));
            Tooth tooth = scene.Jaw.Teeth.Single();
            var preparation = new ToothPart(ToothPartType.FullContourModelWithPreparation, scene);
            preparation.CopyMeshFrom(tooth[ToothPartType.Dentin]);
            tooth.AddPart(preparation);
            tooth.SetConstructionParam(ConstructionParam.ReducedToothForCrownPreparation, 0.5);
            using (var processor = new VirtualPreparationForCrownProcessor())
            {
                processor.ApplicableTeeth.Add(tooth);
                processor.FinalizeAction();
                Assert.False(processor.ProcessorException.Error);
            }
            Vec3[] before = preparation.GetVerticesInWorld();
            Vec3[] after = tooth[ToothPartType.FullContourModelWithVirtualPreparation].GetVerticesInWorld();
            // The open foot (z = 0) stays; the tip of the top (z = 6) goes 0.5 down, the rest 0.5 inwards.
            for (int i = 0; i < before.Length; i++)
            {
                if (before[i].z == 0)
                    Assert.Equal(before[i], after[i]);
                else
                    Assert.Equal(0.5, (before[i] - after[i]).Length, 6);
            }
            Assert.Equal(5.5, after.Max(p => p.z), 6);
        }
    }
}
