using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Scan data, registrations, model builder, tooth segmentation, measuring.</summary>
    public partial class ModelsScansTests
    {
        private static string Case(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", name, name + ".case");

        private static Scene Load(string name) => ProcessorHost.CaseFile.Load(Case(name));

        private static ToothPart Part(Scene scene, ToothPartType type) => scene.Jaw.AllPartsOfType(type).Single();

        [Fact]
        public void ProcessorFactoryCreatesLicensedProcessorsWithTheirTeeth()
        {
            Scene scene = ProcessorHost.CaseFile.Load(Start.CrownCase);
            IProcessor next = ProcessorFactory.CreateProcessor(typeof(SelectNextStepProcessor), scene.Jaw.Teeth, null);
            Assert.Equal(new[] { 0, 11, 12 }, next.ApplicableTeeth.Select(t => t.ToothNumber).ToArray());
            // Licence module 1 is not activated: nothing is created.
            IProcessor refused = new SaveSceneProcessor();
            Assert.Null(ProcessorFactory.CreateControlAndProcessor(ref refused, typeof(ReconstructionSelectionProcessor), scene.Jaw.Teeth, null, true));
            Assert.Null(refused);
        }

        [Fact]
        public void StartRegistersTheUnregisteredAdditionalScan()
        {
            var (exit, output) = Start.Run("AdditionalScanRegistrationProcessor", Case("registration"));
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 100): 16", output);
            Assert.Contains("Registration: UpperJaw onto Waxup.", output);
            Assert.Contains("UpperJaw: registered, file extra.obj", output);
            // An articulator scan on 36 gets the registered name; undone, it is back as it was (not left retyped as registered),
            // and the lower library antagonist part is taken off the upper tooth 16 again.
            string dir = Start.NewTempDir(), folder = Path.GetDirectoryName(Case("registration"));
            File.WriteAllLines(Path.Combine(dir, "arti.case"), new[] { "tooth 16 None", "part UpperScan " + Path.Combine(folder, "upper.obj"),
                "tooth 36 None", "part LowerScan " + Path.Combine(folder, "lower.obj"), "part Waxup " + Path.Combine(folder, "waxup.obj"), "part ArticulatorScan " + Path.Combine(folder, "extra_unregistered.obj"),
                "tooth 46 None", "part LibraryPartsForArticulator " + Path.Combine(folder, "lower.obj") });
            (exit, output) = Start.Run("ArticulatorRegistrationProcessor", Path.Combine(dir, "arti.case"), "--undo");
            Assert.Contains("PreGnathionApproximation: registered, file extra.obj", output);
            Assert.Contains("Undone.", output);
            Assert.Contains("Nothing changed.", output);
        }

        [Fact]
        public void RegistrationsOfAScanInOneJawAreOffered()
        {
            // The upper jaw's additional scan alone (the lower one taken off), and an unregistered articulator scan on 16.
            Scene scene = Load("registration");
            scene.Jaw.RemoveParts(ToothPartType.LowerJaw);
            scene.Jaw.Teeth.Single(t => t.ToothNumber == 16).AddPart(new ToothPart(ToothPartType.ArticulatorScan, scene) { IsUnregistered = true });
            foreach (IProcessor step in new IProcessor[] { new AdditionalScanRegistrationProcessor(), new ArticulatorRegistrationProcessor() })
            {
                int priority = 0;
                Assert.Equal(16, step.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Single().ToothNumber);
                Assert.Equal(IProcessor.HighPriority, priority);
            }
        }

        [Fact]
        public void JawRegistrationPairsTheClickedUpperScanWithTheLowerScans()
        {
            Scene scene = Load("registration");
            var processor = new JawRegistrationProcessor();
            int priority = 0;
            processor.ApplicableTeeth = processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
            Assert.Equal(4, processor.ApplicableTeeth.Count);

            // A second upper scan: the one the user clicked is the source.
            var clicked = new ToothPart(ToothPartType.UpperScan, scene);
            scene.Jaw.Teeth.Single(t => t.ToothNumber == 26).AddPart(clicked);
            processor.StartLocationInfo = new ObjectPartInfo(clicked);
            processor.PrepareAction();
            Assert.Same(clicked, processor.CurrentFromParts.Single());
            Assert.Equal(new[] { ToothPartType.LowerScan }, processor.CurrentToParts.Select(p => p.PartType).ToArray());
            Assert.True(processor.IsExtraBiteScanRegistration);
        }

        [Fact]
        public void JawRegistrationNeedsLowerScansAndTeethOfBothJaws()
        {
            var processor = new JawRegistrationProcessor();
            int priority = 0;
            Scene scene = Load("registration");
            scene.Jaw.RemoveParts(ToothPartType.LowerScan);
            Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));

            // The lower scan held by an upper tooth, and no lower teeth.
            scene = Load("registration");
            scene.Jaw.Teeth.Single(t => t.ToothNumber == 26).AddPart(Part(scene, ToothPartType.LowerScan));
            scene.Jaw.Teeth.RemoveAll(t => t.IsLower == true);
            Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
        }

        [Fact]
        public void JawRegistrationWithoutAnyPairThrows()
        {
            Scene scene = Load("registration");
            scene.Jaw.RemoveParts(ToothPartType.UpperScan);
            scene.Jaw.RemoveParts(ToothPartType.LowerScan);
            var processor = new JawRegistrationProcessor { ApplicableTeeth = scene.Jaw.Teeth.ToList() };
            var e = Assert.Throws<ToothProcessorException>(() => processor.CalculateFromToParts(true));
            Assert.Equal("NoRegistrationParts", e.Message);
        }

        [Fact]
        public void AdditionalScanRegistrationRefusesAnInvalidMatrixAndUndoesTheFlags()
        {
            Scene scene = Load("registration");
            ToothPart extra = Part(scene, ToothPartType.UpperJaw);
            var processor = new AdditionalScanRegistrationProcessor();
            int priority = 0;
            processor.ApplicableTeeth = processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
            processor.PrepareAction();
            processor.m_RegistrationMatrix = Matrix4.Zero;
            Assert.Throws<ToothProcessorException>(() => processor.FinalizeAction());
            // The source is marked before the matrix is checked; undo puts the flag back.
            Assert.False(extra.IsUnregistered);
            processor.UndoAction();
            Assert.True(extra.IsUnregistered);
        }

        [Fact]
        public void AdditionalScanRegistrationMovesTheSourceByTheMatrix()
        {
            Scene scene = Load("registration");
            ToothPart extra = Part(scene, ToothPartType.UpperJaw);
            var processor = new AdditionalScanRegistrationProcessor();
            int priority = 0;
            processor.ApplicableTeeth = processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
            processor.PrepareAction();
            processor.m_RegistrationMatrix = Matrix4.Translation(new Vec3(-2, -2, -2));
            processor.FinalizeAction();
            unsafe
            {
                Vec3 first = extra.GetMesh()->GetVertex(0);
                Assert.Equal(new Vec3(20, 0, 10).ToString(), first.ToString());
            }
        }

        [Fact]
        public void JawMovementRegistrationRegistersItsInputPart()
        {
            Scene scene = Load("registration");
            Tooth tooth = scene.Jaw.Teeth.Single(t => t.ToothNumber == 16);
            var movement = new ToothPart(ToothPartType.OtherImplanttooth, scene) { IsUnregistered = true };
            tooth.AddPart(movement);
            var processor = new JawMovementRegistrationProcessor { ApplicableTeeth = new List<Tooth> { tooth } };
            processor.PrepareAction();
            processor.m_RegistrationMatrix = Matrix4.Translation(new Vec3(1, 2, 3));
            processor.FinalizeAction();
            Assert.False(movement.IsUnregistered);
            Assert.Equal(new Vec3(1, 2, 3).ToString(), (movement.MatrixToWorld * new Vec3(0, 0, 0)).ToString());
        }

        [Fact]
        public void JawMatchDataDropsAPreAlignedBiteScanOfJawScannedTeeth()
        {
            Scene scene = Load("registration");
            Tooth tooth = scene.Jaw.Teeth.Single(t => t.ToothNumber == 16);
            var bite = new ToothPart(ToothPartType.BiteScanPreAlignedUpper, scene);
            tooth.AddPart(bite);
            Assert.Contains(bite, JawRegistrationProcessor.GetJawMatchData(scene.Jaw, true, null));
            tooth.AddPart(new ToothPart(ToothPartType.JawRegSrc, scene));
            Assert.DoesNotContain(bite, JawRegistrationProcessor.GetJawMatchData(scene.Jaw, true, null));
        }
        [Fact]
        public void StartStopsMeasuringPointsAtTheLicence()
        {
            var (exit, output) = Start.Run("MeasuringPointsProcessor", Case("measuring"));
            Assert.Equal(3, exit);
            Assert.Contains("licence module 2 is not activated", output);
        }

        [Fact]
        public void MeasuringPointsTypeTheImplantAxisPoints()
        {
            Scene scene = Load("measuring");
            ToothPart axis = Part(scene, ToothPartType.ImplantAxis);
            axis.MatrixToWorld = Matrix4.Translation(new Vec3(0, 0, 100));
            var processor = new MeasuringPointsProcessor { ApplicableTeeth = scene.Jaw.Teeth.ToList() };
            processor.PrepareAction();
            Assert.Equal(new[]
            {
                MeasuringPointType.RegistrationSphere, MeasuringPointType.RegistrationSphere, MeasuringPointType.RegistrationSphere,
                MeasuringPointType.ImplantCenter, MeasuringPointType.ImplantAxisPoint, MeasuringPointType.ImplantCenter, MeasuringPointType.ImplantAxisPoint,
            }, processor.MeasuringPoints.Select(p => p.Type).ToArray());
            // Positions are in world coordinates; numbers shown start at 1.
            Assert.Equal(108, processor.MeasuringPoints[4].Z);
            Assert.Equal(5, processor.MeasuringPoints[4].IdPlusOne);
            Assert.True(axis.GetMeshData_Matrix4("MeasuringPointsMatrixOnFileLoad").Value.isAlmostEqual(Matrix4.Identity));
        }

        [Fact]
        public void MeasuringPointsKeepRegistrationTargetsOnlyWhenPreparedAgain()
        {
            Scene scene = Load("measuring");
            var processor = new MeasuringPointsProcessor { ApplicableTeeth = scene.Jaw.Teeth.ToList() };
            processor.PrepareAction();
            processor.MeasuringPoints[0].RegistrationTarget = new Vec3(1, 2, 3);
            processor.PrepareAction();
            Assert.Equal(2, processor.MeasuringPoints[0].RegistrationTarget.y);

            var fresh = new MeasuringPointsProcessor { ApplicableTeeth = scene.Jaw.Teeth.ToList() };
            fresh.PrepareAction();
            Assert.True(fresh.MeasuringPoints[0].RegistrationTarget.isNaN_Or_Infinity);
        }
        [Fact]
        public void ModelFinishedBeforeDesignTagsTheModelBuilderResults()
        {
            Scene scene = Load("registration");
            Tooth tooth = scene.Jaw.Teeth.Single(t => t.ToothNumber == 36);
            Assert.False(ModelFinishedBeforeDesignProcessor.ModelBuilderFinishedBeforeDesignWasUsed(scene.Jaw));
            tooth.AddPart(new ToothPart(ToothPartType.ModelBuilderModel, scene));
            var processor = new ModelFinishedBeforeDesignProcessor { ApplicableTeeth = new List<Tooth> { tooth } };
            processor.MarkProcessorUsed();
            Assert.True(ModelFinishedBeforeDesignProcessor.ModelBuilderFinishedBeforeDesignWasUsed(scene.Jaw));
        }
        [Fact]
        public void TextureModeBackupPutsTheChannelModesBackOnDispose()
        {
            Scene scene = Load("measuring");
            ToothPart part = Part(scene, ToothPartType.ImplantAxis);
            part.SetTextureMaterialMode(2, TextureMaterialMode.Diffuse);
            using (new TextureModeBackup(new List<ToothPart> { part, null }, 2))
            {
                part.SetTextureMaterialMode(2, TextureMaterialMode.UsePerViewerCustomArea);
                part.SetMaterialOverrideForTextures(2, true);
            }
            Assert.Equal(TextureMaterialMode.Diffuse, part.GetTextureMaterialMode(2));
            Assert.False(part.GetMaterialOverrideForTextures(2));
        }

        [Fact]
        public void StartOffersTheMultiDieScanToRegister()
        {
            var (exit, output) = Start.Run("MultiDieRegistrationProcessor", Case("multidie"));
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 100): 15 14", output);
            Assert.Contains("Multi-die scan to register: multidie.obj, dies of teeth 14 15.", output);
            // A case without a multi-die scan is not offered the step.
            Assert.Contains("Not applicable to this case.", Start.Run("MultiDieRegistrationProcessor", Start.CrownCase).Output);
        }

        [Fact]
        public void MultiDieRegistrationWaitsForTheBiteRegistration()
        {
            Scene scene = Load("multidie");
            scene.Jaw.BiteRegistrationRequired = true;
            int priority = 0;
            Assert.Empty(new MultiDieRegistrationProcessor().GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
        }

        [Fact]
        public void StartStopsGothicArchTracerRegistrationAtTheLicence()
        {
            var (exit, output) = Start.Run("GothicArchTracerRegistrationProcessor", Case("multidie"));
            Assert.Equal(3, exit);
            Assert.Contains("licence module 9 is not activated", output);
        }

        [Fact]
        public void GothicArchTracerRegistrationBakesTheMovedPartsAndMarksThemRegistered()
        {
            Scene scene = Load("multidie");
            ToothPart scan = Part(scene, ToothPartType.UpperScan), dies = Part(scene, ToothPartType.MultiDieScan);
            scan.IsUnregistered = true;
            var processor = new GothicArchTracerRegistrationProcessor { ApplicableTeeth = scene.Jaw.Teeth.ToList() };
            processor.PrepareAction();
            Assert.True(scan.GetMeshData_Matrix4(GothicArchTracerRegistrationProcessor.AestheticPlateMatrixOnLoadMetadataName).Value.isIdentity);
            scan.MatrixToWorld = Matrix4.Translation(new Vec3(0, 0, 5));
            dies.MatrixToWorld = Matrix4.Translation(new Vec3(1, 0, 0));
            processor.Registered = true;
            processor.FinalizeAction();
            unsafe
            {
                Assert.Equal(15, scan.GetMesh()->GetVertex(0).z);
            }
            Assert.False(scan.IsUnregistered);
            Assert.True(scan.MatrixToWorld.isIdentity);
        }

        [Fact]
        public void BrushSelectionKeepsOnlyUncommonWeightsAsMetaData()
        {
            Scene scene = Load("multidie");
            ToothPart scan = Part(scene, ToothPartType.UpperScan), dies = Part(scene, ToothPartType.MultiDieScan);
            var parts = new List<ViewerObject> { scan, dies };
            var undo = new BrushSelectionUndoRedo();
            dies.SetDeformationWeights(new[] { 0.5, 1, 1, 0.25 });
            undo.StoreTempValuesBackupAsMetaData(parts);
            dies.SetDeformationWeights(new[] { 1.0, 1, 1, 1 });
            // The scan's weights were all 1: nothing was kept for it, so the list's restore fails, but the dies get theirs back.
            Assert.False(undo.RestoreTempValuesBackupAsMetaData(parts));
            Assert.Equal(new[] { 0.5, 1, 1, 0.25 }, dies.GetDeformationWeights());

            // The quick backup (id 0) is what StoreTempValuesBackupAsMetaData(parts, false) keeps.
            undo.StoreDeformWidthsOfPart(dies);
            dies.SetDeformationWeights(new[] { 1.0, 1, 1, 1 });
            undo.StoreTempValuesBackupAsMetaData(new List<ViewerObject> { dies }, false);
            Assert.Equal(RetVal.Ok, undo.RestoreTempValuesBackupAsMetaData(dies));
            Assert.Equal(0.25, dies.GetDeformationWeights()[3]);
        }

        [Fact]
        public void StartStopsTheModelToothSegmentationAtTheLicence()
        {
            var (exit, output) = Start.Run("ModelToothSegmentationProcessor", Case("segmentation"));
            Assert.Equal(3, exit);
            Assert.Contains("licence module 18 is not activated", output);
        }

        [Fact]
        public void ModelToothSegmentationOffersNoTeethWithoutAJaw()
        {
            var processor = new ModelToothSegmentationProcessor();
            int priority = 0;
            Assert.Empty(processor.GetApplicableTeeth(new List<Tooth> { new Tooth(14) }, ref priority));
        }

        [Fact]
        public void ModelToothSegmentationCutsTheDieToothOutOfTheScanOnce()
        {
            Scene scene = Load("segmentation");
            scene.Jaw.ModelBuilderSettings = new ModelBuilderSettings { TeethWithDies = new List<int> { 14 } };
            Tooth die = scene.Jaw[14], other = scene.Jaw[15];
            var processor = new ModelToothSegmentationProcessor();
            int priority = 0;
            Assert.False(processor.IsApplicableTooth(other, scene.Jaw.Teeth, ref priority));
            Assert.Null(processor.IsApplicableTooth(die, scene.Jaw.Teeth, ref priority));
            Assert.Equal(IProcessor.HighPriority, priority);

            // The segmentation runs on its own thread; finalizing waits for it.
            // The die is the scan inside the drawn margin: around the left half, the left wall only.
            processor.ApplicableTeeth = new List<Tooth> { die };
            processor.PrepareAction();
            processor.SegmentMargin = new SplineCurveDrawingInterface();
            processor.SegmentMargin.Points.AddRange(new[] { new Vec3(-11, -6, 0), new Vec3(0, -6, 0), new Vec3(0, 6, 0), new Vec3(-11, 6, 0) });
            processor.CreateMeshFromSegmentation();
            processor.FinalizeAction();
            Assert.Equal(2, die[ToothPartType.ModelWithModelDies].TriangleCount);
            Assert.Equal(-10, die[ToothPartType.ModelWithModelDies].GetCenter().x, 6);
            processor.SegmentMargin.Points[1] = new Vec3(11, -6, 0);
            processor.SegmentMargin.Points[2] = new Vec3(11, 6, 0);
            processor.CreateMeshFromSegmentation();
            processor.FinalizeAction();
            ToothPart model = die[ToothPartType.ModelWithModelDies];
            Assert.Equal(12, model.TriangleCount);
            Assert.Null(processor.CreateSegmentError);
            Assert.Null(processor.IsApplicableTooth(die, scene.Jaw.Teeth, ref priority));
            Assert.Equal(0, priority);

            // Next time the tooth not yet segmented is chosen.
            processor.ApplicableTeeth = new List<Tooth> { die, other };
            processor.PrepareAction();
            Assert.Same(other, processor.CurrentTooth);

            // A plated model has no dies.
            scene.Jaw.ModelBuilderSettings.IsPlatedType = true;
            Assert.False(processor.IsApplicableTooth(die, scene.Jaw.Teeth, ref priority));
        }

        [Fact]
        public void UndercutsAreWhatTheModelHidesFromTheInsertionAxis()
        {
            Scene scene = Load("segmentation");
            ToothPart model = Part(scene, ToothPartType.UpperScan);
            var result = UndercutVisualization.VisualizeUndercutsForTeeth(scene.Jaw.Teeth, ToothPartTypeCollection.ScanDataOfJaw, new Vec3(0, 0, 1), double.NaN);
            // The box's bottom lies 8 mm below its top; only the bottom's two triangles are wholly hidden.
            Assert.Equal(8, result.MaxUnderCutStrength, 6);
            Assert.Equal(200, result.AreaWithUnderCut, 6);
            Assert.Equal(new[] { model }, result.PartsWithUndercut);
            // No tooth sets a maximum: the colour bar runs up to the default cap, and deeper undercuts show at its end.
            Assert.Equal(0.5, result.FalseColorBarMaxValue);
            Assert.Equal(1.0, model.GetVertexAt(0).TextureCoord.x);
            Assert.Equal(0.0, model.GetVertexAt(4).TextureCoord.x);
            UndercutVisualization.UpdateUndercutDistance(scene.Jaw.Teeth, ToothPartTypeCollection.ScanDataOfJaw, 16);
            Assert.Equal(0.5, model.GetVertexAt(0).TextureCoord.x);

            UndercutVisualization.DisableUndercutVisualizationForTeeth(scene.Jaw.Teeth, ToothPartTypeCollection.ScanDataOfJaw);
            Assert.Null(model.GetTexture(UndercutVisualization.TextureChannelForUndercutVisualization));
        }

        [Fact]
        public void MergedUndercutResultsKeepEveryPartWithUndercut()
        {
            Scene scene = Load("registration");
            ToothPart upper = Part(scene, ToothPartType.UpperScan), lower = Part(scene, ToothPartType.LowerScan);
            var twoParts = new UndercutVisualization.UndercutResult(1.0, 2.0) { MaxUnderCutPart = upper };
            twoParts.PartsWithUndercut.AddRange(new[] { upper, lower });
            var merged = new UndercutVisualization.UndercutResult();
            merged.BuildMax(twoParts);
            Assert.Equal(new[] { upper, lower }, merged.PartsWithUndercut);
            Assert.Same(upper, merged.MaxUnderCutPart);
        }

        [Fact]
        public void CompareMeshToolDrawsTheScaleChangeFromTheCornerNearestTheOrigin()
        {
            Scene scene = Load("segmentation");
            ToothPart model = Part(scene, ToothPartType.UpperScan);
            model.MatrixToWorld = Matrix4.Translation(new Vec3(20, 10, 0));
            var tool = new CompareMeshToolProcessor(scene)
            {
                ViewerObjectToVisualize = model,
                VisualizationObjects = new List<ViewerObject>(),
                VisualizationObjectsScaling = new List<ViewerObject>(),
                VisualizationObjectsTranslation = new List<ViewerObject>(),
            };
            // A change of at most 0.1 on every axis is not shown.
            tool.VisualizeScaling(new Vec3(1, 1, 1), new Vec3(1.05, 0.95, 1));
            Assert.Empty(tool.VisualizationObjects);

            tool.VisualizeScaling(new Vec3(1, 1, 1), new Vec3(1.25, 1, 0.5));
            ArrowObject[] arrows = tool.VisualizationObjectsScaling.OfType<ArrowObject>().ToArray();
            Assert.Equal(3, arrows.Length);
            // The box spans x 10..30, y 5..15, z 0..8: its corner nearest the origin is (10, 5, 0).
            Assert.Equal(new Vec3(10, 5, 0), arrows[0].Axis.Start);
            Assert.Equal(new Vec3(15, 5, 0), arrows[0].Axis.End);
            Assert.Equal(new Vec3(10, 5, 4), arrows[2].Axis.End);
            Assert.Equal(new[] { "X", "Y", "Z" }, tool.VisualizationObjectsScaling.OfType<ArrowTextObject>().Select(t => t.Text).ToArray());
            Assert.Equal(6, scene.Viewer.Objects.Count);

            // A move that is zero on every axis is not shown; otherwise the whole move is drawn from the centre,
            // also one that is nowhere positive.
            tool.VisualizeTranslation(new Vec3(0, 0, 0), 2);
            Assert.Empty(tool.VisualizationObjectsTranslation);
            tool.VisualizeTranslation(new Vec3(3, 0, -2), 0);
            ArrowObject move = tool.VisualizationObjectsTranslation.OfType<ArrowObject>().Single();
            Assert.Equal(new Vec3(23, 10, 2), move.Axis.End);
            tool.VisualizeTranslation(new Vec3(-1, 0, -2), 0);
            Assert.Equal(new Vec3(19, 10, 2), tool.VisualizationObjectsTranslation.OfType<ArrowObject>().Last().Axis.End);
        }

        [Fact]
        public void StartStopsTheJawPlaneAtTheLicence()
        {
            var (exit, output) = Start.Run("JawPlaneProcessorAutomatic", Case("jawplane"));
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);
        }

        [Fact]
        public void JawPlaneKeepsTheFirstPlaneForUndoAndSetsTheIsoThreshold()
        {
            Scene scene = Load("jawplane");
            ImplantPlanningData planning = scene.Jaw.ImplantPlanningData;
            DicomScan dicom = scene.Jaw.DicomHeadScans[0];
            planning.JawPlanePosition = new Vec3(1, 2, 3);
            planning.JawAxisTop = new Vec3(0, 0, 1);
            dicom.SetDensityReferenceValue(VoxelationObject.density_t.Hu_low, 300);
            var processor = new JawPlaneProcessor { ApplicableTeeth = scene.Jaw.Teeth.ToList() };
            processor.PrepareAction();
            // Without a mid density reference the low one is the iso threshold.
            Assert.Equal(300, dicom.IsoInnerThreshold);

            planning.JawPlanePosition = new Vec3(9, 9, 9);
            dicom.SetDensityReferenceValue(VoxelationObject.density_t.Hu_mid, 500);
            processor.PrepareAction();
            Assert.Equal(500, dicom.IsoInnerThreshold);
            processor.FinalizeAction();
            Assert.True(dicom.GetProcessorUsed(typeof(JawPlaneProcessor)));

            // Undo goes back to the plane of the first preparation and centres the view on the volume (10 x 8 x 6 voxels of 1 mm).
            processor.UndoAction();
            Assert.Equal(new Vec3(1, 2, 3), planning.JawPlanePosition);
            Assert.Equal(new Vec3(4.5, 3.5, 2.5), planning.DicomCenter);
        }

        [Fact]
        public void StartStopsTheModelDigitalWaxupAtTheLicence()
        {
            var (exit, output) = Start.Run("ModelDigitalWaxupProcessorForVirtualPreparedTeeth", Case("digitalwaxup"));
            Assert.Equal(3, exit);
            Assert.Contains("licence module 18 is not activated", output);
        }

        [Fact]
        public void DigitalWaxupOfAVirtualPreparationTakesTheShapeTheTreatmentPlanAsksFor()
        {
            Scene scene = Load("digitalwaxup");
            Tooth tooth = scene.Jaw[14];
            var processor = new ModelDigitalWaxupProcessorForVirtualPreparedTeeth();
            // Without treatment plan options or a preference the crown shape comes first.
            Assert.Equal(new[] { ToothPartType.OriginalHigh }, processor.GetDigitalWaxupModelToothPartTypes(tooth).ToArray());
            // A plan with veneers prefers the inlay shape.
            scene.Jaw.TreatmentPlanOptions = new TreatmentPlanOptions { InteractiveSessionIncludeVeneer = true };
            Assert.Equal(new[] { ToothPartType.OriginalLow }, processor.GetDigitalWaxupModelToothPartTypes(tooth).ToArray());
            // With the ortho plan preferred the shapes of the ortho plan stand in; the tooth has only its reduced shape there.
            processor.PreferOrthoParts = true;
            Assert.Equal(new[] { ToothPartType.InitialSituationReducedOrtho }, processor.GetDigitalWaxupModelToothPartTypes(tooth).ToArray());
            Assert.Equal(ToothPartType.InitialSituationReducedOrtho, processor.GetDigitalWaxupModelToothParts(tooth).Single().PartType);
        }

        [Fact]
        public void ToggleDieTypesIsOfferedForDieModelsWithoutResults()
        {
            Scene scene = Load("digitalwaxup");
            var processor = new ModelToggleDieTypesProcessor();
            int priority = -1;
            Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            var modelType = new ModelType { Class = ModelType.ClassType.Full, DieStyle = ModelType.DieStyles.None };
            scene.Jaw.ModelBuilderSettings = new ModelBuilderSettings { ModelType = modelType };
            Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));

            // A full model with dies that still has to be built: offered first.
            modelType.DieStyle = ModelType.DieStyles.Die;
            scene.Jaw.ModelBuildingRequired = true;
            Assert.Single(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            Assert.Equal(IProcessor.HighPriority, priority);
            // Once used on a part, it is offered without priority.
            scene.Jaw[14].Parts[0].SetProcessorsUsed(typeof(ModelToggleDieTypesProcessor));
            Assert.Single(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            Assert.Equal(0, priority);
            // After the model was built it is no more offered.
            scene.Jaw[14].AddPart(new ToothPart(ToothPartType.ModelBuilderModel, scene));
            Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
        }

        [Fact]
        public void StartStopsTheJawSegmentationAtTheLicence()
        {
            var (exit, output) = Start.Run("JawSegmentationProcessor", Case("segmentation"));
            Assert.Equal(3, exit);
            Assert.Contains("licence module 9966 is not activated", output);
        }

        [Fact]
        public void JawSegmentationCutLineNeedsAPressAndAReleaseOverTheModel()
        {
            Scene scene = Load("segmentation");
            ToothPart model = Part(scene, ToothPartType.UpperScan);
            var processor = new JawSegmentationProcessor { ApplicableTeeth = scene.Jaw.Teeth.ToList() };
            var left = new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, 0, 0, 0);
            scene.MouseRay = new Ray(new Vec3(0, 0, 20), new Vec3(0, 0, -1));
            processor.OnMouseDown(null, left);
            // Released over empty space: no cut line, the press is kept.
            processor.OnMouseUp(null, left);
            Assert.Empty(processor.SplitLines);
            scene.ObjectsUnderCursor.Add(new ObjectUnderCursor(model));
            scene.MouseRay = new Ray(new Vec3(5, 0, 20), new Vec3(0, 0, -1));
            processor.OnMouseUp(null, left);
            Assert.Equal(new Vec3(0, 0, 20), processor.SplitLines.Single().Key.Origin);
            Assert.Equal(new Vec3(5, 0, 20), processor.SplitLines.Single().Value.Origin);
            Assert.Equal(2, scene.ViewerObjects.OfType<ArrowObject>().Count());
            // The next cut needs a new press.
            processor.OnMouseUp(null, left);
            Assert.Single(processor.SplitLines);

            // Ctrl-dragging over the model paints its vertices in the model's colour, keeping their alpha; not in mode 1.
            model.ColorDiffuse = System.Drawing.Color.Red;
            Vertex vertex = model.GetVertexAt(2);
            vertex.Color = System.Drawing.Color.FromArgb(40, 0, 0, 255);
            var drag = new ViewerMouseEventArgs(left) { ModifierKeys = System.Windows.Forms.Keys.Control, ViewerObject = model, ObjectPartInfo = new ObjectPartInfo(model) { VertexID = 2, Vertex = vertex } };
            processor.SetRadioButtonAction(1);
            processor.OnMouseMoveObject(drag);
            Assert.Equal(255, vertex.Color.B);
            processor.SetRadioButtonAction(0);
            processor.OnMouseMoveObject(drag);
            Assert.Equal(System.Drawing.Color.FromArgb(40, 255, 0, 0), vertex.Color);

            processor.Dispose();
            Assert.Empty(scene.ViewerObjects.OfType<ArrowObject>());
        }

        [Fact]
        public void StartStopsTheModelAlignmentAtTheLicence()
        {
            var (exit, output) = Start.Run("ModelAlignmentProcessor", Case("modelalignment"));
            Assert.Equal(3, exit);
            Assert.Contains("licence module 18 is not activated", output);
        }

        [Fact]
        public void ModelAlignmentHandsTheModelTypesAntagonistAndParametersToTheTeeth()
        {
            Scene scene = Load("modelalignment");
            var modelType = new ModelType
            {
                AntagonistType = AntagonistType.NoAntagonist,
                ConstructionParams = new[]
                {
                    new ModelType.ConstructionParamDefinition { Type = ConstructionParam.CementGapInsertionAxis, Value = 0.3, MinValue = 0.1 },
                    new ModelType.ConstructionParamDefinition { Type = ConstructionParam.BarCementGapInsertionAxis, MinValue = 0.2 },
                },
            };
            scene.Jaw.ModelBuilderSettings = new ModelBuilderSettings { ModelType = modelType, attachments = new List<ModelBuilderSettings.Attachment>() };
            scene.Jaw.AntagonistType = AntagonistType.RealAntagonist;
            var processor = new ModelAlignmentProcessor { ApplicableTeeth = scene.Jaw.Teeth.ToList() };
            processor.FinalizeAction();
            // A model without antagonist leaves the case's antagonist undefined.
            Assert.Equal(AntagonistType.Undefined, scene.Jaw.AntagonistType);
            Tooth tooth = scene.Jaw[36];
            Assert.Equal(0.3, tooth.GetConstructionParam(ConstructionParam.CementGapInsertionAxis));
            Assert.Equal(0.1, tooth.GetConstructionParamMinimumOrNaN(ConstructionParam.CementGapInsertionAxis));
            // A definition without a value sets no limits either.
            Assert.True(double.IsNaN(tooth.GetConstructionParamMinimumOrNaN(ConstructionParam.BarCementGapInsertionAxis)));
            Assert.Null(scene.Jaw.ModelBuilderSettings.attachments);

            modelType.AntagonistType = AntagonistType.RealAntagonist;
            scene.Jaw.AntagonistType = AntagonistType.VirtualAntagonist;
            processor.FinalizeAction();
            Assert.Equal(AntagonistType.RealAntagonist, scene.Jaw.AntagonistType);
        }

        [Fact]
        public void ModelAlignmentBottomPlanesKeepTheirSpacingToTheScans()
        {
            Scene scene = Load("modelalignment");
            ToothPart lower = Part(scene, ToothPartType.LowerScan), upper = Part(scene, ToothPartType.UpperScan);
            lower.MatrixToWorld = Matrix4.Translation(new Vec3(0, 0, -12));
            ModelType.Translation[] Along(string id) => new[] { new ModelType.Translation { ParameterId = id, Direction = new Vec3(0, 0, 1) } };
            var modelType = new ModelType
            {
                BottomPlaneLower = new ModelType.PlaneDefinition { Translations = Along("lower"), AutoExtend = true, AutoExtendScanSpacing = 2 },
                BottomPlaneUpper = new ModelType.PlaneDefinition { Translations = Along("upper"), AutoExtend = true, AutoExtendScanSpacing = 1.5 },
            };
            var parameters = new Dictionary<string, double> { { "lower", -5 }, { "upper", 20 } };
            ModelAlignmentProcessor.AutoExtendedBoundingPlaneCenters(new List<ToothPart> { lower, upper }, Matrix4.Identity, modelType, parameters, out Vec3? lowerCenter, out Vec3? upperCenter);
            // The lower plane drops to 2 mm below the scan 12 mm down; the upper one is already far enough above its scan.
            Assert.Equal(-14, lowerCenter.Value.z, 6);
            Assert.Equal(20, upperCenter.Value.z, 6);

            // The planes' centre: the occlusal plane's where there is one, else halfway between the bottom planes.
            scene.Jaw.ModelBuilderSettings = new ModelBuilderSettings { ModelType = modelType };
            var processor = new ModelAlignmentProcessor { ApplicableTeeth = scene.Jaw.Teeth.ToList(), ParameterValueSlider = parameters, RotationForSpecialCaseOnlyUpperJaw = Matrix4.Identity };
            Assert.Equal(7.5, processor.BoundingPlanesCenter().z, 6);
            modelType.OcclusalPlane = new ModelType.PlaneDefinition { Translations = Along("upper") };
            processor.RotationForSpecialCaseOnlyUpperJaw = Matrix4.Scaling(new Vec3(-1, 1, -1));
            Assert.Equal(-20, processor.BoundingPlanesCenter().z, 6);
        }

        [Fact]
        public void StartBakesTheMoveOfTheAddedScan()
        {
            var (exit, output) = Start.Run("AddRemoveMeshProcessor", Case("addremovemesh"));
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 0): 26 16", output);
            Assert.Contains("scan_gyp: 8 vertices, 12 triangles, centre (0, 0, 9)" + Environment.NewLine, output);
            Assert.Contains("Changed.", output);
            // Undo puts the scan back where the user had placed it (its unbaked mesh with its move).
            var undone = Start.Run("AddRemoveMeshProcessor", Case("addremovemesh"), "--undo");
            Assert.Contains("scan_gyp: 8 vertices, 12 triangles, centre (0, 0, 4), moved", undone.Output);
            Assert.Contains("Nothing changed.", undone.Output);
        }

        [Fact]
        public void AddRemoveMeshNeedsTheWholeJawOrOneMultiDieTooth()
        {
            Scene scene = Load("addremovemesh");
            var processor = new AddRemoveMeshProcessor();
            int priority = 0;
            Tooth first = scene.Jaw.Teeth[0];
            Assert.Empty(processor.GetApplicableTeeth(new List<Tooth> { first }, ref priority));
            processor.AllowExecuteOnLessThenAllTeethOrMultiDieTeeth = true;
            Assert.Single(processor.GetApplicableTeeth(new List<Tooth> { first }, ref priority));
            // A multi-die tooth only alone.
            first.IsMultidie = true;
            Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth.ToList(), ref priority));
            Assert.Single(processor.GetApplicableTeeth(new List<Tooth> { first }, ref priority));
            Config.ApplicationSettings.AddRemoveMeshAllowedAtAll = false;
            try
            {
                Assert.Empty(processor.GetApplicableTeeth(new List<Tooth> { first }, ref priority));
            }
            finally
            {
                Config.ApplicationSettings.AddRemoveMeshAllowedAtAll = true;
            }
        }

        [Fact]
        public void StartBakesTheTiltIntoTheScans()
        {
            var (exit, output) = Start.Run("TiltProjectProcessor", Case("tilt"));
            Assert.Equal(0, exit);
            Assert.Contains("LowerScan: 4 vertices, 2 triangles, centre (0, 0, 3)" + Environment.NewLine, output);
            Assert.Contains("Changed.", output);
        }

        [Fact]
        public void TiltTurnsScansWhoseOcclusalAxisPointsTheWrongWay()
        {
            Scene scene = Load("tilt");
            ToothPart lower = Part(scene, ToothPartType.LowerScan), upper = Part(scene, ToothPartType.UpperScan);
            // A lower jaw's occlusal axis must point up (+z): one pointing along -y is turned onto +z.
            var lowerResult = TiltProjectProcessor.VerifyScanOrientation(new List<ToothPart> { lower, upper }, new Vec3(0.1, -1, 0.2));
            Assert.True(lowerResult.Item1);
            Vec3 turned = lowerResult.Item2.MultDirMatrix(new Vec3(0, -1, 0));
            Assert.Equal(1, turned.z, 6);
            Assert.False(TiltProjectProcessor.VerifyScanOrientation(new List<ToothPart> { lower }, new Vec3(0.3, 0.2, 1)).Item1);
            // Upper scans alone must point down.
            Assert.False(TiltProjectProcessor.VerifyScanOrientation(new List<ToothPart> { upper }, new Vec3(0, 0, -1)).Item1);
            var upperResult = TiltProjectProcessor.VerifyScanOrientation(new List<ToothPart> { upper }, new Vec3(0, 0, 1));
            Assert.True(upperResult.Item1);
            Assert.Equal(-1, upperResult.Item2.MultDirMatrix(new Vec3(0, 0, 1)).z, 6);
        }

        [Fact]
        public void StartOffersTheScansToTheScanDataEditor()
        {
            var (exit, output) = Start.Run("ScanDataEditProcessor", Case("addremovemesh"));
            Assert.Equal(0, exit);
            Assert.Contains("Parts to edit: UpperScan, scan_gyp.", output);
        }

        [Fact]
        public void MeshEditorEditsThePartTypeItWasStartedOn()
        {
            Scene scene = Load("addremovemesh");
            Tooth tooth = scene.Jaw[26];
            var processor = new MeshEditProcessor();
            int priority = 0;
            // Without a part the user started on, the editor does not apply.
            Assert.False(processor.IsApplicableTooth(tooth, scene.Jaw.Teeth, ref priority));
            processor.StartLocationInfo = new ObjectPartInfo(Part(scene, ToothPartType.scan_gyp));
            Assert.Null(processor.IsApplicableTooth(tooth, scene.Jaw.Teeth, ref priority));
            Assert.Equal(new[] { ToothPartType.scan_gyp }, processor.GetModifiedParts().ToArray());
            // Any of the tooth model scans makes all four editable together.
            var model = new ToothPart(ToothPartType.ToothModelScanWithTextureCoords, scene);
            tooth.AddPart(model);
            processor.StartLocationInfo = new ObjectPartInfo(model);
            Assert.Equal(4, processor.GetModifiedParts().Count);
            Assert.Contains(ToothPartType.ToothModelUnmerged, processor.GetModifiedParts());
        }

        /// <summary>A model text whose placed orientation the test reads.</summary>
        private class PlacedModelText : ModelTextAttachment
        {
            public PlacedModelText(Matrix4 postAlignmentTransform) : base(new Scene(), postAlignmentTransform, "A1", 5, 1, "Arial")
            {
            }

            public Vec3 Up => _textUp;
            public Vec3 Dir => _textDir;
        }

        [Fact]
        public void ModelTextOnASideWallStandsAlongTheModelsOcclusalAxis()
        {
            // The model is turned about x in the scene: its occlusal axis is no longer the scene's z.
            Matrix4 turn = Matrix4.Rotation(new Vec3(1, 0, 0), Math.PI / 2);
            Vec3 occlusal = turn.MultDirMatrix(new Vec3(0, 0, 1));
            var text = new PlacedModelText(turn);
            // On a side wall (facing the model's x) the text is set upright along the occlusal axis.
            text.SetAnchorPoint(new ObjectPartInfo(null, true, new Vec3(5, 0, 0), new Vec3(1, 0, 0), -1, -1), new Vec3(0, 0, 1));
            Assert.True((text.Up - occlusal).GetLength() < 1e-9);
            Assert.True((text.Dir - occlusal.Cross(new Vec3(1, 0, 0))).GetLength() < 1e-9);
            // On the model's top (facing along the occlusal axis) it keeps the up it was given.
            text.SetAnchorPoint(new ObjectPartInfo(null, true, new Vec3(0, 0, 5), occlusal, -1, -1), new Vec3(1, 0, 0));
            Assert.Equal(new Vec3(1, 0, 0), text.Up);

            // Engraved text may cut into every surface but one; raised text is kept off more.
            text.IsSubtractive = true;
            Assert.Equal(new[] { SurfaceType.STFalse4Lower }, text.GetForbiddenSurfaceTypes().ToArray());
            text.IsSubtractive = false;
            Assert.Equal(7, text.GetForbiddenSurfaceTypes().Count);
            Assert.Contains(SurfaceType.STAntagonist, text.GetForbiddenSurfaceTypes());
        }

        /// <summary>An extraction step as a surgical guide step is one: out of the lower scan.</summary>
        private class ExtractFromLowerScan : ExtractViewerObjectFromOtherViewerObjectProcessor
        {
            public override ToothPartType GetInputToothPartType() => ToothPartType.LowerScan;
            public override ToothPartType GetOutputToothPartType() => ToothPartType.ExtractedBaseMesh;
            public override ExtractionModes GetSupportedExtractionModes() => ExtractionModes.BRUSH | ExtractionModes.SPLINE;
        }

        private static ExtractFromLowerScan PreparedExtraction(Scene scene)
        {
            var processor = new ExtractFromLowerScan { ApplicableTeeth = scene.Jaw.Teeth.Where(t => t.IsLower == true).ToList() };
            processor.PrepareAction();
            return processor;
        }

        [Fact]
        public void ExtractionFindsItsEarlierResultByTheScansChecksum()
        {
            Scene scene = Load("registration");
            ToothPart scan = Part(scene, ToothPartType.LowerScan);
            ExtractFromLowerScan processor = PreparedExtraction(scene);
            Assert.Same(scan, processor.GetInputMesh());
            Assert.False(processor.IsMeshEdited);
            scan.MatrixToWorld = Matrix4.Translation(new Vec3(0, 0, 1));
            Assert.True(processor.IsMeshEdited);

            var result = new ToothPart(ToothPartType.ExtractedBaseMesh, scene);
            scene.Jaw[36].AddPart(result);
            // Neither carries a checksum: no match.
            Assert.Null(processor.GetOutputMesh());
            result.SetMeshData_String("CurrentChecksumOfProsthesisMesh", "1234");
            scan.SetMeshData_String("CurrentChecksumOfProsthesisMesh", "1234");
            Assert.Same(result, processor.GetOutputMesh());
            scan.SetMeshData_String("CurrentChecksumOfProsthesisMesh", "5678");
            Assert.Null(processor.GetOutputMesh());

            // A part handed over replaces the scan as the input.
            processor.OverwriteInputMesh = result;
            Assert.Same(result, processor.GetInputMesh());
        }

        [Fact]
        public void ExtractionTakesOneModeAtATime()
        {
            ExtractFromLowerScan processor = PreparedExtraction(Load("registration"));
            var changed = new List<string>();
            processor.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            Assert.False(processor.SetExtractionMode(ExtractViewerObjectFromOtherViewerObjectProcessor.ExtractionModes.BRUSH | ExtractViewerObjectFromOtherViewerObjectProcessor.ExtractionModes.SPLINE));
            Assert.Empty(changed);
            Assert.True(processor.SetExtractionMode(ExtractViewerObjectFromOtherViewerObjectProcessor.ExtractionModes.SPLINE));
            Assert.True(processor.UseSplineApproach);
            Assert.False(processor.SetExtractionMode(ExtractViewerObjectFromOtherViewerObjectProcessor.ExtractionModes.SPLINE));
            Assert.Equal(new[] { "UseBrushApproach", "UseSplineApproach", "UseBrushApproach", "UseSplineApproach" }, changed);
        }

        [Fact]
        public void ExtractionMarginsCloseWithThreePointsAndADoubleClickStartsTheNext()
        {
            Scene scene = Load("registration");
            ExtractFromLowerScan processor = PreparedExtraction(scene);
            SplineCurveDrawingInterface first = processor.CreateNewMargin();
            Assert.Same(Part(scene, ToothPartType.LowerScan), first.CurrentClickTargetObjectSingle);
            Assert.Contains(first, scene.Viewer.Objects);
            first.AddControlPoint(new Vec3(0, 0, 0), new Vec3(0, 0, 1));
            first.AddControlPoint(new Vec3(1, 0, 0), new Vec3(0, 0, 1));
            // Two points cannot close the margin: a double click leaves it open for more.
            processor.OnMouseDoubleClick();
            Assert.True(processor.IsAnyMarginOpen());
            Assert.False(first.ClosedSpline);
            first.AddControlPoint(new Vec3(0, 1, 0), new Vec3(0, 0, 1));
            processor.OnMouseDoubleClick();
            Assert.True(first.ClosedSpline);
            // The next margin was started for the user, open.
            Assert.True(processor.IsAnyMarginOpen());
            Assert.Equal(2, scene.Viewer.Objects.OfType<SplineCurveDrawingInterface>().Count());
        }

        [Fact]
        public void ExtractionUndoStopsAtTheFirstBrushStepAndSavingDropsTheRedo()
        {
            Scene scene = Load("registration");
            ToothPart scan = Part(scene, ToothPartType.LowerScan);
            ExtractFromLowerScan processor = PreparedExtraction(scene);
            double[] Painted(double w) => Enumerable.Repeat(w, scan.VertexCount).ToArray();
            processor.StoreDeformationWeights(0);
            scan.SetDeformationWeights(Painted(0.5));
            processor.SaveStep();
            scan.SetDeformationWeights(Painted(0.25));
            processor.SaveStep();
            scan.SetDeformationWeights(Painted(0.125));
            processor.SaveStep();

            processor.UndoStep();
            processor.UndoStep();
            Assert.Equal(0.5, scan.GetDeformationWeights()[0]);
            processor.UndoStep();
            processor.UndoStep();
            Assert.Equal(1.0, scan.GetDeformationWeights()[0]);
            processor.RedoStep();
            Assert.Equal(0.5, scan.GetDeformationWeights()[0]);

            // Painting after an undo: the step undone can no longer be redone.
            scan.SetDeformationWeights(Painted(0.75));
            processor.SaveStep();
            processor.RedoStep();
            Assert.Equal(0.75, scan.GetDeformationWeights()[0]);
        }

        [Fact]
        public void StartOffersTheAntagonistCorrectionWhereAnAntagonistIs()
        {
            var (exit, output) = Start.Run("ReviewScanDataProcessor", Case("correctantagonist"));
            Assert.Equal(0, exit);
            Assert.Contains("Steps offered: CorrectAntagonistProcessor.", output);
            (exit, output) = Start.Run("ReviewScanDataProcessor", Case("registration"));
            Assert.Contains("Steps offered: none.", output);
        }

        [Fact]
        public void ReviewStartsTheAntagonistCorrectionOnTheAntagonistsTeeth()
        {
            Scene scene = Load("correctantagonist");
            var lone = new Tooth(47);
            scene.Jaw.AddTooth(lone);
            var review = new ReviewScanDataProcessor { ApplicableTeeth = scene.Jaw.Teeth.ToList() };
            List<Tooth> teeth = review.StartParamsForProcessor(new DentalProcessorInfo(typeof(CorrectAntagonistProcessor)), out ObjectPartInfo start);
            Assert.Equal(new[] { 46, 45 }, teeth.Select(t => t.ToothNumber).ToArray());
            Assert.Same(Part(scene, ToothPartType.Antagonist), start.ViewerObject);
            // Other steps get every tooth and no start location.
            Assert.Equal(3, review.StartParamsForProcessor(new DentalProcessorInfo(typeof(ScanDataEditProcessor)), out start).Count);
            Assert.Null(start);

            // A constructed part on a tooth lowers the review's priority.
            int priority = 100;
            scene.Jaw[46].AddPart(new ToothPart(ToothPartType.AnatomicCrown, scene));
            review.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
            Assert.Equal(0, priority);
        }
    }
}
