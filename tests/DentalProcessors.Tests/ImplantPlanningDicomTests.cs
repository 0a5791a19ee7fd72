using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalData;
using DentalHelperLib;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Implant planning, DICOM data, bone density, anatomy and bone reduction profiles.</summary>
    public class ImplantPlanningDicomTests
    {
        private static string PlanningCase => Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cases", "implantplanning", "implantplanning.case");

        /// <summary>A box part from (0, 0, 0) to (size, size, size) on the tooth (corners 0-3 at z = 0, 4-7 at z = size).</summary>
        private static unsafe ToothPart Box(Tooth tooth, ToothPartType type, double size)
        {
            var part = new ToothPart(type, tooth.Jaw.Scene);
            DentalBase.IMesh* mesh = DentalBase.IMesh.Create(8, 12);
            for (int i = 0; i < 8; i++)
                mesh->SetVertex(i, new DentalBaseDotNet.Vec3(i % 4 == 1 || i % 4 == 2 ? size : 0, i % 4 >= 2 ? size : 0, i >= 4 ? size : 0));
            int[] triangles = { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };
            for (int i = 0; i < triangles.Length; i++)
                mesh->Triangles[i] = triangles[i];
            part.SetMesh(mesh);
            tooth.AddPart(part);
            return part;
        }

        /// <summary>The sample case as the start reads it; the host's planning then works on it.</summary>
        private static Jaw LoadPlanningCase()
        {
            return ProcessorHost.CaseFile.Load(PlanningCase).Jaw;
        }

        [Fact]
        public void WaitForImplantPositionRunsFromTheStart()
        {
            var (exit, output) = Start.Run("WaitForImplantPositionProcessor", PlanningCase);
            Assert.Equal(0, exit);
            // The implant sites whose positions come from outside; tooth 0 has no implant type.
            Assert.Contains("Applicable teeth (priority 0): 36 46", output);
        }

        [Fact]
        public void ChangeImplantTypeStopsAtItsLicenceAndItsUndoRestoresTheTeeth()
        {
            var (exit, output) = Start.Run("ChangeImplantTypeProcessor", PlanningCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);

            Jaw jaw = LoadPlanningCase();
            using (var processor = new ChangeImplantTypeProcessor())
            {
                processor.ApplicableTeeth = jaw.Teeth.Where(t => t.ToothNumber != 0).ToList();
                processor.PrepareAction();
                Tooth t36 = jaw.Teeth.First(t => t.ToothNumber == 36);
                t36.ImplantType = ImplantType.Back;
                t36.ReconstructionType = ReconstructionType.Pontic;
                var added = new Tooth(37);
                jaw.AddTooth(added);
                processor.UndoAction();
                Assert.Equal(ImplantType.Front, t36.ImplantType);
                Assert.Equal(ReconstructionType.Implant, t36.ReconstructionType);
                Assert.DoesNotContain(added, jaw.Teeth);
            }
        }

        [Fact]
        public void ChangeImplantTypeLosesPriorityOnceTheTeethHaveTheirImplantTypes()
        {
            Jaw jaw = LoadPlanningCase();
            bool mode = Config.ApplicationSettings.ImplantPlanningMode;
            Config.ApplicationSettings.ImplantPlanningMode = true;
            ImplantPlanningHelper.ImplantTypesToBeSet = new ImplantTypeCollection(ImplantType.Back);
            try
            {
                var processor = new ChangeImplantTypeProcessor();
                int priority = 5;
                Assert.Equal(new[] { 36, 46 }, processor.GetApplicableTeeth(jaw.Teeth, ref priority).Select(t => t.ToothNumber));
                Assert.Equal(0, priority);

                // In a dual-jaw planning both jaws need a tooth of the types to be set.
                jaw.ImplantPlanningData.IsDualJawPlanning = true;
                var upper = new Tooth(16) { ImplantType = ImplantType.Front, ReconstructionType = ReconstructionType.Implant };
                jaw.AddTooth(upper);
                priority = 5;
                processor.GetApplicableTeeth(jaw.Teeth, ref priority);
                Assert.Equal(IProcessor.HighPriority, priority);
                upper.ImplantType = ImplantType.Back;
                processor.GetApplicableTeeth(jaw.Teeth, ref priority);
                Assert.Equal(0, priority);

                // Without a DICOM volume the step is not offered.
                jaw.DicomHeadScans.Clear();
                Assert.Empty(processor.GetApplicableTeeth(jaw.Teeth, ref priority));
            }
            finally
            {
                Config.ApplicationSettings.ImplantPlanningMode = mode;
                ImplantPlanningHelper.ImplantTypesToBeSet = null;
            }
        }

        [Fact]
        public void BoneDensityReferencesAreSetSavedForNextTimeAndUndone()
        {
            var (exit, output) = Start.Run("BoneDensityReferenceDefinitionProcessor", PlanningCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);

            Jaw jaw = LoadPlanningCase();
            string recent = Path.Combine(Start.NewTempDir(), "DensityReferencesRecent.xml");
            ImplantPlanningHelper.DensityReferencesRecentFileNameUNC = recent;
            BoneDensityReferenceDefinitionProcessor.m_loadedDensityReferences = null;
            using (var processor = new BoneDensityReferenceDefinitionProcessor())
            {
                int priority = 5;
                processor.ApplicableTeeth = processor.GetApplicableTeeth(jaw.Teeth, ref priority);
                Assert.Equal(5, priority);
                processor.PrepareAction();
                processor.TissueReferenceValue = 40;
                processor.BoneReferenceValue = 650;
                processor.ThresholdReferenceValue = 300;
                processor.FinalizeAction();
                // Written to the volume and the case's settings, and saved for the next case.
                Assert.Equal(650f, jaw.DicomHeadScans[0].GetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t.BONE));
                Assert.Equal(650f, jaw.DicomDataSettings.ReferenceForBone);
                Assert.True(processor.SavedReferencesToFile);
                Assert.Contains("650", File.ReadAllText(recent));
                // One reference (the tooth's) is still missing: the step is offered again, at priority 0.
                priority = 5;
                Assert.NotEmpty(processor.GetApplicableTeeth(jaw.Teeth, ref priority));
                Assert.Equal(0, priority);

                processor.UndoAction();
                Assert.Null(jaw.DicomDataSettings.ReferenceForBone);
                Assert.Null(processor.BoneReferenceValue);
            }

            // The automatic step takes the saved references and the default for the missing one.
            BoneDensityReferenceDefinitionProcessor.m_loadedDensityReferences = null;
            jaw = LoadPlanningCase();
            using (var automatic = new BoneDensityReferenceDefinitionProcessorAutomatic())
            {
                automatic.ApplicableTeeth = jaw.Teeth.Where(t => t.ToothNumber != 0).ToList();
                automatic.FinalizeAction();
                Assert.Equal(650f, automatic.BoneReferenceValue);
                Assert.Equal(2000f, automatic.ToothReferenceValue);
            }
        }

        [Fact]
        public void BoneDensityStepOnAJawWithoutDicomSettingsIsOfferedAgainAndUndone()
        {
            Jaw jaw = LoadPlanningCase();
            jaw.DicomDataSettings = null;
            using (var processor = new BoneDensityReferenceDefinitionProcessor())
            {
                processor.ApplicableTeeth = jaw.Teeth.Where(t => t.ToothNumber != 0).ToList();
                processor.PrepareAction();
                processor.FinalizeAction();
                Assert.Equal(1, jaw.DicomHeadScans[0].GetProcessorUseCount(typeof(BoneDensityReferenceDefinitionProcessor)));
                processor.UndoAction();
            }
        }

        [Fact]
        public void DensityReferencesOutOfOrderAreFlagged()
        {
            Jaw jaw = LoadPlanningCase();
            using (var processor = new BoneDensityReferenceDefinitionProcessor())
            {
                processor.ApplicableTeeth = jaw.Teeth.Where(t => t.ToothNumber != 0).ToList();
                Assert.Equal(0, processor.CheckReferences());
                processor.TissueReferenceValue = 500;
                processor.BoneReferenceValue = 300;
                Assert.Equal(8, processor.CheckReferences());
                processor.ToothReferenceValue = 200;
                Assert.Equal(8 + 16 + 32, processor.CheckReferences());
                // Equal values are in order.
                processor.BoneReferenceValue = 500;
                processor.ToothReferenceValue = 500;
                Assert.Equal(0, processor.CheckReferences());
            }
        }

        [Fact]
        public void DensityThresholdStepStopsAtItsLicence()
        {
            var (exit, output) = Start.Run("DensityThresholdDefinitionProcessor", PlanningCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);
            int priority = 0;
            Assert.Empty(new DensityThresholdDefinitionProcessor().GetApplicableTeeth(LoadPlanningCase().Teeth, ref priority));
        }

        [Fact]
        public unsafe void EditedPlanningMeshesAreMarkedAndTheRegistrationMeshFlagged()
        {
            var (exit, output) = Start.Run("EditMeshForImplantPlanningProcessor", PlanningCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);

            Jaw jaw = LoadPlanningCase();
            ToothPart jawScan = jaw.AllPartsOfType(ToothPartType.LowerJawScan)[0];
            ToothPart intraOral = jaw.AllPartsOfType(ToothPartType.IntraOralScanScan)[0];
            jaw.ImplantPlanningData.RegistrationInformation = new DicomRegistrationInformation
            {
                SelectedRegistrationObject = new ImplantPlanning.RegisterDicomProcessorRegistrationObject { RegistrationObjectInPrimaryView = jawScan },
            };
            using (var processor = new EditMeshForImplantPlanningProcessor())
            {
                int priority = 0;
                // The jaw's scans are on tooth 0, which this step takes.
                processor.ApplicableTeeth = processor.GetApplicableTeeth(jaw.Teeth, ref priority);
                Assert.Contains(jaw.Teeth[0], processor.ApplicableTeeth);
                processor.PrepareAction();
                // The user moves a corner of the jaw scan.
                jawScan.GetMesh()->Vertices[2] += 1.5;
                processor.FinalizeAction();
            }
            Assert.Equal(1, jawScan.GetMeshData_Int("EditMeshForImplantPlanningProcessorWasApplied"));
            Assert.Null(intraOral.GetMeshData_Int("EditMeshForImplantPlanningProcessorWasApplied"));
            Assert.True(jaw.ImplantPlanningData.RegistrationInformation.DicomRegistrationMeshWasEditedAfterRegistration);
        }

        [Fact]
        public unsafe void BoneIsReducedInsideTheDrawnMaskAndTheReductionReverted()
        {
            var (exit, output) = Start.Run("BoneReductionProfileProcessor", PlanningCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);

            Jaw jaw = LoadPlanningCase();
            Tooth t36 = jaw.Teeth.First(t => t.ToothNumber == 36);
            ToothPart bone = Box(t36, ToothPartType.ImplantPlanningRidgeCurveSplineToothPart, 8);
            using (var processor = new BoneReductionProfileProcessor())
            {
                processor.ApplicableTeeth = new List<Tooth> { t36 };
                processor.PrepareAction();
                ReductionProfileController profiles = processor.ProfileController;
                int placed = 0;
                profiles.MaskCubePlacementFinished += mask => placed++;
                // Lower the bone by 2 mm: the user looks down on the bone and draws the outline.
                profiles.SetReductionMaskOffsets(2, 1);
                profiles.AddBoneReductionMask(bone, new DentalBaseDotNet.Vec3(0, 0, -1), new DentalBaseDotNet.Vec3(4, 4, 8));
                Assert.True(profiles.pending());
                jaw.Scene.FinishPolygonSelection(new List<DentalBaseDotNet.Vec3> { new DentalBaseDotNet.Vec3(-1, -1, 10), new DentalBaseDotNet.Vec3(9, -1, 10), new DentalBaseDotNet.Vec3(9, 4, 10), new DentalBaseDotNet.Vec3(-1, 4, 10) });
                Assert.False(profiles.pending());
                Assert.Equal(1, placed);
                ReductionMaskCube placedMask = profiles.ReductionMasks.Single();
                Assert.True(placedMask.is_valid());
                // The mask's bottom plane, 2 mm below the crest, facing out of the bone.
                DentalBaseDotNet.CPlane bottom = profiles.CreatePlanesFromReductionMasks(true).Single();
                Assert.Equal(6, bottom.Point.z, 6);
                Assert.Equal(1, bottom.Normal.z, 6);

                Assert.Equal(DentalBaseDotNet.RetVal.OK, processor.RunReduction(bone, true, new DentalBaseDotNet.AsyncOperationWatchDog()));
                ToothPart pillar = t36[ToothPartType.ImplantPlanningBonePillarObject];
                Assert.NotNull(pillar);
                // The top corners inside the outline (y = 0) are lowered to 6, the others keep their place.
                DentalBase.IMesh* reduced = pillar.GetMesh();
                Assert.Equal(6, reduced->GetVertex(4).z, 6);
                Assert.Equal(6, reduced->GetVertex(5).z, 6);
                Assert.Equal(8, reduced->GetVertex(6).z, 6);
                Assert.Equal(0, reduced->GetVertex(0).z, 6);
                Assert.Equal(8, bone.GetMesh()->GetVertex(4).z, 6);

                processor.RevertReduction(JawType.Lower);
                Assert.Null(t36[ToothPartType.ImplantPlanningBonePillarObject]);
                processor.FinalizeAction();
                Assert.Empty(profiles.ReductionMasks);
            }
        }

        [Fact]
        public void OutlinesOfTooFewCornersPlaceNoMaskAndFlatMasksAreInvalid()
        {
            Jaw jaw = LoadPlanningCase();
            using (var processor = new BoneReductionProfileProcessor())
            {
                processor.ApplicableTeeth = jaw.Teeth.Where(t => t.ToothNumber == 36).ToList();
                processor.PrepareAction();
                ReductionProfileController profiles = processor.ProfileController;
                profiles.AddBoneReductionMask(null, new DentalBaseDotNet.Vec3(0, 0, -1), DentalBaseDotNet.Vec3.Zero);
                jaw.Scene.FinishPolygonSelection(new List<DentalBaseDotNet.Vec3> { new DentalBaseDotNet.Vec3(0, 0, 0), new DentalBaseDotNet.Vec3(1, 0, 0) });
                Assert.Empty(profiles.ReductionMasks);
                // Without offsets and a part to work on, the mask has no depth: it stays, marked invalid.
                profiles.AddBoneReductionMask(null, new DentalBaseDotNet.Vec3(0, 0, -1), DentalBaseDotNet.Vec3.Zero);
                jaw.Scene.FinishPolygonSelection(new List<DentalBaseDotNet.Vec3> { new DentalBaseDotNet.Vec3(0, 0, 0), new DentalBaseDotNet.Vec3(1, 0, 0), new DentalBaseDotNet.Vec3(0, 1, 0) });
                ReductionMaskCube mask = profiles.ReductionMasks.Single();
                Assert.True(mask.IsInvalid);
                Assert.StartsWith("\u26a0", mask.Description);
                // Without a mask there is nothing to reduce.
                profiles.RemoveMask(mask);
                Assert.Equal(DentalBaseDotNet.RetVal.Aborted, processor.RunReduction(Box(jaw.Teeth[1], ToothPartType.ImplantPlanningRidgeCurveSplineToothPart, 4), true, null));
            }
        }

        [Fact]
        public unsafe void JawboneIsSegmentedAtTheThresholdAndTheToolBoxFiltersIt()
        {
            var (exit, output) = Start.Run("JawboneSegmentationProcessor", PlanningCase);
            Assert.Equal(0, exit);
            // Its licence check is in its applicable teeth: module 11 refuses, so no tooth is offered.
            Assert.Contains("Not applicable to this case.", output);

            Jaw jaw = LoadPlanningCase();
            DicomScan volume = jaw.DicomHeadScans[0];
            using (var processor = new JawboneSegmentationProcessor())
            {
                processor.ApplicableTeeth = jaw.Teeth.Where(t => t.ToothNumber == 36).ToList();
                processor.PrepareAction();
                // The critical colours show only the segmentation while the step runs.
                Assert.Equal(System.Drawing.Color.Transparent, volume.CriticalColors[0]);
                processor.CreateSegmentation(new[] { new System.ReadOnlyMemory<byte>(System.BitConverter.GetBytes(0.5f)) }, 300);
                VoxelationDicomSegmentationDataManager data = processor.GetVoxelationDicomSegmentationDataManager();
                DentalBase.VoxelationDicomSegmentation* segmentation = data.GetSegmentation();
                // The block of bone: 8 x 8 x 5 voxels at 700 HU.
                Assert.Equal(320, segmentation->CountSegmented());
                Assert.True(data.IsCreatedAutomatically);
                Assert.Equal(300f, data.IsosurfaceThresholdUsedForAutomaticJawboneSegmentation);

                var toolBox = new CTSegmentationToolBoxProcessor(processor, ToothPartType.JawBoneSegmentation, false);
                // A stray voxel brushed in the air goes with an opening; the block stays.
                segmentation->Mask[segmentation->Index(9, 9, 9)] = 1;
                toolBox.MorhologicalOpening(1);
                Assert.Equal(320, segmentation->CountSegmented());
                toolBox.UndoLastBrush();
                Assert.Equal(321, segmentation->CountSegmented());
                toolBox.ClearSegmentation();
                Assert.Equal(0, segmentation->CountSegmented());
                Assert.False(data.IsCreatedAutomatically);

                processor.FinalizeAction();
                Assert.False(processor.HasSegmentation());
            }
            // The volume's colours are as they were before the step.
            Assert.Equal(System.Drawing.Color.Empty, volume.CriticalColors[0]);
        }

        [Fact]
        public unsafe void SinusSegmentationMarksEditedSinusMeshesAndTheVolume()
        {
            var (exit, output) = Start.Run("DicomSinusSegmentationProcessor", PlanningCase);
            Assert.Equal(0, exit);
            Assert.Contains("Not applicable to this case.", output);

            Jaw jaw = LoadPlanningCase();
            var t16 = new Tooth(16) { ReconstructionType = ReconstructionType.Implant, ImplantType = ImplantType.Front };
            jaw.AddTooth(t16);
            ToothPart edited = Box(t16, ToothPartType.SinusSegmentation, 4);
            ToothPart kept = Box(t16, ToothPartType.SinusSegmentation, 2);
            using (var processor = new DicomSinusSegmentationProcessor())
            {
                processor.ApplicableTeeth = new List<Tooth> { t16 };
                processor.PrepareAction();
                Assert.True(processor.HasValidSegmentationMesh());
                processor.AddBox(new DentalBaseDotNet.OBox3(new DentalBaseDotNet.Vec3(5, 5, 5), DentalBaseDotNet.Vec3.AxisX, DentalBaseDotNet.Vec3.AxisY, DentalBaseDotNet.Vec3.AxisZ));
                Assert.Equal(8, jaw.Scene.ViewerObjects.OfType<DentalBaseDotNet.BoxObject>().Single().VertexCount);
                edited.GetMesh()->Vertices[0] -= 1;
                processor.FinalizeAction();
            }
            Assert.Equal(1, edited.GetMeshData_Int("WasManuelEdited"));
            Assert.Null(kept.GetMeshData_Int("WasManuelEdited"));
            Assert.Equal(1, jaw.DicomHeadScans[0].GetProcessorUseCount(typeof(DicomSinusSegmentationProcessor)));
            Assert.True(ImplantPlanningData.SinusDefinitionRequired(jaw.UpperTeeth));
        }

        [Fact]
        public void ReferenceDirectionsAreCylindersBetweenTheirHandlesAndUndoRestoresThem()
        {
            var (exit, output) = Start.Run("DefineReferenceObjectsForImplantPlanningProcessor", PlanningCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);

            Jaw jaw = LoadPlanningCase();
            Tooth t36 = jaw.Teeth.First(t => t.ToothNumber == 36);
            var start = new DentalBaseDotNet.Vec3(0, 0, 0);
            var end = new DentalBaseDotNet.Vec3(0, 0, 10);
            ImplantPlanningReferenceDirectionObject direction = DefineReferenceObjectsForImplantPlanningProcessor.AddReferenceObject(1.0, start, end, System.Drawing.Color.Red);
            // A cylinder of 16 corners around, two rings and the cap centres; the factory's copy left the viewer.
            Assert.Equal(34, direction.VertexCount);
            Assert.Empty(jaw.Scene.Viewer.Objects);
            Assert.Contains(direction, jaw.ImplantPlanningData.ReferenceDirectionObjects);
            direction.ReferenceDirectionName = "occlusal";
            // The step's control shows the direction's axis, as the undo does for the one it makes.
            direction.axis.Add(ImplantPlanningHelper.CreateDirectionAxis(direction, start, end));
            t36.AddPart(direction);
            using (var processor = new DefineReferenceObjectsForImplantPlanningProcessor())
            {
                processor.ApplicableTeeth = new List<Tooth> { t36 };
                processor.PrepareAction();
                // The user drags the end handle; undo puts a direction between the old handles in its place.
                direction.Handles = new KeyValuePair<DentalBaseDotNet.Vec3, DentalBaseDotNet.Vec3>(start, new DentalBaseDotNet.Vec3(0, 0, 20));
                processor.UndoAction();
            }
            var restored = (ImplantPlanningReferenceDirectionObject)t36[ToothPartType.ImplantPlanningSlicingPlane];
            Assert.NotSame(direction, restored);
            Assert.Equal(10, restored.Handles.Value.z);
            Assert.Equal("occlusal", restored.ReferenceDirectionName);
            Assert.Contains(restored, jaw.ImplantPlanningData.ReferenceDirectionObjects);
            Assert.False(direction.axis[0].IsAddedToViewer);
        }

        /// <summary>The sample case's lower teeth (the implant sites), on which the DICOM registration steps work.</summary>
        private static List<Tooth> LowerImplantSites(Jaw jaw)
        {
            return jaw.Teeth.Where(t => t.ToothNumber == 36 || t.ToothNumber == 46).ToList();
        }

        [Fact]
        public void RegisterDicomStopsAtItsLicenceAndItsUndoPutsTheVolumeTheNerveAndTheMatricesBack()
        {
            var (exit, output) = Start.Run("RegisterDicomProcessor", PlanningCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);

            Jaw jaw = LoadPlanningCase();
            DicomRegistrationInformation regInfo = jaw.ImplantPlanningData.RegistrationInformation;
            DicomScan volume = jaw.DicomHeadScans[0];
            Assert.Same(volume, regInfo.DicomScan);
            ToothPart nerve = Box(jaw.Teeth.First(t => t.ToothNumber == 36), ToothPartType.MandibularNerveLeft, 2);
            // An earlier three-point alignment that the step starts from.
            DentalBaseDotNet.Matrix4 earlier = DentalBaseDotNet.Matrix4.Translation(new DentalBaseDotNet.Vec3(0, 0, 1));
            regInfo.ThreePointRegistrationMatrix = earlier;
            using (var processor = new RegisterDicomProcessor())
            {
                processor.ApplicableTeeth = LowerImplantSites(jaw);
                processor.PrepareAction();
                processor.CurrentProcessorState = RegisterDicomProcessorState.ThreePointRegistrationDone;
                // The user aligns the volume by three points: it and the nerve found in it move 3 mm.
                DentalBaseDotNet.Matrix4 step = DentalBaseDotNet.Matrix4.Translation(new DentalBaseDotNet.Vec3(3, 0, 0));
                regInfo.UpdateAlignmentByType(DicomRegistrationInformation.AlignmentType.ThreePoint, step, false);
                processor.ApplyDicomTransformationToOtherParts(step, regInfo, jaw, jaw.Scene);
                Assert.Equal(3, volume.MatrixToWorld.Mult(DentalBaseDotNet.Vec3.Zero).x, 9);
                Assert.Equal(5, nerve.BoundingBox.Max.x, 9);

                processor.UndoAction();
                Assert.True(volume.MatrixToWorld.isAlmostEqual(DentalBaseDotNet.Matrix4.Identity));
                Assert.Equal(2, nerve.BoundingBox.Max.x, 9);
                Assert.True(regInfo.ThreePointRegistrationMatrix.isAlmostEqual(earlier));
                // Undoing leaves the step's state as it was.
                Assert.Equal(RegisterDicomProcessorState.ThreePointRegistrationDone, processor.CurrentProcessorState);
            }
        }

        [Fact]
        public void RegisterDicomMarksTheVolumeUsedAndClearsTheBestFitLabelsWhenAccepted()
        {
            Jaw jaw = LoadPlanningCase();
            ToothPart scan = jaw.AllPartsOfType(ToothPartType.LowerJawScan)[0];
            scan.SetVertexFeatureLabel(0, DentalBaseDotNet.FeatureLabel.IgnoreForBestFitRegistration);
            using (var processor = new RegisterDicomProcessor())
            {
                processor.ApplicableTeeth = LowerImplantSites(jaw);
                processor.PrepareAction();
                processor.FinalizeAction();
            }
            Assert.True(jaw.DicomHeadScans[0].GetProcessorUsed(typeof(RegisterDicomProcessor)));
            Assert.Equal(DentalBaseDotNet.FeatureLabel.None, scan.GetVertexFeatureLabel(0));
            Assert.Equal(DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.RegisterDicomSeriesWithModel,
                jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser);
        }

        [Fact]
        public void RegisterDicomTakesOnlyTheTeethOfTheJawChosenForPlanning()
        {
            Jaw jaw = LoadPlanningCase();
            var upper = new Tooth(16);
            jaw.AddTooth(upper);
            Tooth lower = jaw.Teeth.First(t => t.ToothNumber == 36);
            var processor = new RegisterDicomProcessor();
            int priority = 0;
            Assert.NotEqual(false, processor.IsApplicableTooth(lower, new List<Tooth>(), ref priority));
            Assert.False(processor.IsApplicableTooth(upper, new List<Tooth>(), ref priority));
            // Planning the whole mouth is neither of the two jaws.
            jaw.ImplantPlanningData.SelectedJawForPlanning = JawType.FullMouth;
            Assert.False(processor.IsApplicableTooth(lower, new List<Tooth>(), ref priority));
            // Behind the refused licence no tooth is applicable.
            Assert.Empty(processor.GetApplicableTeeth(jaw.Teeth, ref priority));
        }

        [Fact]
        public void GoingBackToTheThreePointResultMovesThePartsBackUnlessTheBestFitIsKept()
        {
            foreach (bool keep in new[] { false, true })
            {
                Jaw jaw = LoadPlanningCase();
                DicomRegistrationInformation regInfo = jaw.ImplantPlanningData.RegistrationInformation;
                ToothPart nerve = Box(jaw.Teeth.First(t => t.ToothNumber == 36), ToothPartType.MandibularNerveLeft, 2);
                using (var processor = new RegisterDicomProcessor())
                {
                    processor.ApplicableTeeth = LowerImplantSites(jaw);
                    processor.PrepareAction();
                    // The best fit moved the volume and the nerve 1 mm up.
                    DentalBaseDotNet.Matrix4 bestFit = DentalBaseDotNet.Matrix4.Translation(new DentalBaseDotNet.Vec3(0, 0, 1));
                    regInfo.BestFitRegistrationMatrix = bestFit;
                    processor.ApplyDicomTransformationToOtherParts(bestFit, regInfo, jaw, jaw.Scene);

                    processor.RestoreToThreePointRegistrationState(regInfo, jaw, jaw.Scene, keep);
                    Assert.Equal(keep ? 3 : 2, nerve.BoundingBox.Max.z, 9);
                    Assert.Equal(RegisterDicomProcessorState.BeforeBestFitRegistration, processor.CurrentProcessorState);
                }
            }
        }

        [Fact]
        public void TheRegistrationMeshIsTakenFromTheBoneOfTheVolumeWhereTheVolumeStands()
        {
            Jaw jaw = LoadPlanningCase();
            DicomScan volume = jaw.DicomHeadScans[0];
            volume.MatrixToWorld = DentalBaseDotNet.Matrix4.Translation(new DentalBaseDotNet.Vec3(10, 0, 0));
            using (var processor = new RegisterDicomProcessor())
            {
                processor.ApplicableTeeth = LowerImplantSites(jaw);
                var roi = new DentalBaseDotNet.OBox3(new DentalBaseDotNet.Vec3(4.5, 4.5, 4.5), new DentalBaseDotNet.Vec3(5, 0, 0), new DentalBaseDotNet.Vec3(0, 5, 0), new DentalBaseDotNet.Vec3(0, 0, 5));
                Assert.Equal(DentalBaseDotNet.RetVal.OK, processor.ExtractDicomRegistrationMesh(roi, new DentalBaseDotNet.AsyncOperationWatchDog()));
                DicomRegistrationInformation regInfo = processor.RegInfo;
                ToothPart mesh = regInfo.DicomRegistrationMesh;
                Assert.Equal(ToothPartType.XXRegistrationMesh, mesh.PartType);
                // The bone block (voxels 1-8, 1-8, 1-5 of 1 mm at 700 HU) at the volume's place, 10 mm on in x.
                DentalBaseDotNet.ABox3 box = mesh.BoundingBox;
                Assert.Equal(10.5, box.Min.x, 9);
                Assert.Equal(18.5, box.Max.x, 9);
                Assert.Equal(5.5, box.Max.z, 9);
                Assert.Equal(300, regInfo.DicomRegistrationMeshIsoThreshold, 9);
                Assert.Equal(300, regInfo.ThreePointAlignmentInfo.IsoThreshold, 9);
                Assert.Equal(mesh.VertexCount, processor.DicomRegistrationMeshVertexCountUnprocessed);

                // A region holding only 4 mm of the bone in x gives too small a mesh: an error, and no mesh is left.
                var narrow = new DentalBaseDotNet.OBox3(new DentalBaseDotNet.Vec3(2.5, 4.5, 4.5), new DentalBaseDotNet.Vec3(2, 0, 0), new DentalBaseDotNet.Vec3(0, 5, 0), new DentalBaseDotNet.Vec3(0, 0, 5));
                Assert.NotEqual(DentalBaseDotNet.RetVal.OK, processor.ExtractDicomRegistrationMesh(narrow, new DentalBaseDotNet.AsyncOperationWatchDog()));
                Assert.Null(regInfo.DicomRegistrationMesh);
            }
        }

        [Fact]
        public void TheStaticJawsRegistrationMovesTheMovingJawsPartsOnlyOnceThatJawIsRegistered()
        {
            var (exit, output) = Start.Run("RegisterDicomToMeshForStaticJawProcessor", PlanningCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);

            foreach (bool movingJawRegistered in new[] { false, true })
            {
                Jaw jaw = LoadPlanningCase();
                var upper = new Tooth(16);
                jaw.AddTooth(upper);
                ToothPart upperNerve = Box(upper, ToothPartType.MandibularNerveRight, 2);
                ToothPart alignmentObject = Box(upper, ToothPartType.ExtractedProsthesisMesh, 2);
                var moving = new DicomRegistrationInformationForMovingJaw(new DicomScan(2, 2, 2, 1, DentalBaseDotNet.Vec3.Zero)) { MovingAlignmentObject = alignmentObject };
                if (movingJawRegistered)
                    moving.UpdateAlignmentByType(DicomRegistrationInformation.AlignmentType.Initial, DentalBaseDotNet.Matrix4.Translation(new DentalBaseDotNet.Vec3(0, 1, 0)), false);
                jaw.ImplantPlanningData.RegistrationInformationForMovingJaw = moving;
                using (var processor = new RegisterDicomToMeshForStaticJawProcessor())
                {
                    processor.ApplicableTeeth = LowerImplantSites(jaw);
                    DentalBaseDotNet.Matrix4 step = DentalBaseDotNet.Matrix4.Translation(new DentalBaseDotNet.Vec3(0, 0, 4));
                    processor.ApplyDicomTransformationToOtherParts(step, jaw.ImplantPlanningData.RegistrationInformation, jaw, jaw.Scene);
                }
                Assert.Equal(movingJawRegistered ? 6 : 2, upperNerve.BoundingBox.Max.z, 9);
                // The part the moving jaw is aligned with keeps the place its own registration gave it.
                Assert.Equal(2, alignmentObject.BoundingBox.Max.z, 9);
                Assert.Equal(movingJawRegistered ? ImplantPlanningHelper.GetChecksumOfMesh(alignmentObject) : null, moving.ChecksumOfRegistrationObject);
            }
        }


        /// <summary>
        /// The sample case with a second volume, a scan of the prosthesis (1 mm voxels, a block of edge voxels
        /// 1 to <paramref name="edge"/> in x and y, 1 to 6 in z, at 2000 HU), chosen as series "prosthesis" and
        /// shown in a second 3D view of the planning.
        /// </summary>
        private static Jaw PlanningCaseWithProsthesisVolume(int edge)
        {
            Jaw jaw = LoadPlanningCase();
            var prosthesis = new DicomScan(12, 12, 8, 1, DentalBaseDotNet.Vec3.Zero);
            for (int i = 0; i < prosthesis.Densities.Length; i++)
                prosthesis.Densities[i] = -1000;
            for (int k = 1; k <= 6; k++)
                for (int j = 1; j <= edge; j++)
                    for (int i = 1; i <= edge; i++)
                        prosthesis[i, j, k] = 2000;
            jaw.ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw = new SecondDICOMObjectInformation
            {
                DicomScan = prosthesis,
                DicomInfo = new DentalBaseDotNet.DicomInfo(jaw.ProjectDir, new List<string> { "prosthesis.dcm" }),
                SelectedDicomSeriesUID = "prosthesis",
            };
            ImplantPlanningHelper.Second3DViewControlWithDICOMData = new ImplantPlanningView(ImplantPlanningViewType.Viewer);
            return jaw;
        }

        [Fact]
        public void TheProsthesisMeshIsExtractedFromTheSecondVolumeAndKeptWhenAcceptedAndDroppedOnUndo()
        {
            var (exit, output) = Start.Run("LoadSecondDicomDatasetAndExtractMeshProcessor", PlanningCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);

            try
            {
                Jaw jaw = PlanningCaseWithProsthesisVolume(10);
                Tooth t36 = jaw.Teeth.First(t => t.ToothNumber == 36);
                using (var processor = new LoadSecondDicomDatasetAndExtractMeshProcessor())
                {
                    processor.ApplicableTeeth = LowerImplantSites(jaw);
                    processor.PrepareAction();
                    Assert.Equal(-1000, processor.MinDataValue);
                    Assert.Equal(2000, processor.MaxDataValue);
                    ToothPart extracted = processor.ExtractProsthesisMeshFromSecondaryDicomScan(new DentalBaseDotNet.AsyncOperationWatchDog());
                    Assert.NotNull(extracted);
                    Assert.Same(extracted, processor.ExtractedProsthesisMeshInSceneSecondary);
                    processor.FinalizeAction();

                    ToothPart kept = t36[ToothPartType.DualScanExtractedProsthesis];
                    Assert.NotNull(kept);
                    Assert.Same(kept, jaw.Teeth.First(t => t.ToothNumber == 46)[ToothPartType.DualScanExtractedProsthesis]);
                    // The block's faces: voxels 1 to 10 of 1 mm.
                    Assert.Equal(0.5, kept.BoundingBox.Min.x, 9);
                    Assert.Equal(10.5, kept.BoundingBox.Max.x, 9);
                    Assert.Equal(0, kept.GetMeshData_Int("ExtractedProsthesisMeshWasManuallyEdited"));
                    Assert.Equal(300, kept.GetMeshData_Double("ExtractedProsthesisMeshUsedIsoThreshold"));
                    Assert.True(kept.GetProcessorsUsed(typeof(LoadSecondDicomDatasetAndExtractMeshProcessor)));
                    Assert.Contains("prosthesis", jaw.ImplantPlanningData.UsedDicomSeriesUID);
                    Assert.Equal(DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.SecondScanLoadedMeshExtracted,
                        jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser);
                    // The box around the prosthesis' voxels (their centres), in world coordinates.
                    Assert.Equal(new DentalBaseDotNet.Vec3(5.5, 5.5, 3.5), processor.MinimalEnclosingOBoxOfThresholdedSecondaryDicomData.Center);
                    // The working copy in the second view is gone.
                    Assert.Null(processor.ExtractedProsthesisMeshInSceneSecondary);
                    // The static (lower) jaw's DICOM-to-DICOM registration offers the kept mesh.
                    using (var registration = new RegisterDicomToDicomForStaticJawProcessor { ApplicableTeeth = LowerImplantSites(jaw) })
                        Assert.Equal(new[] { kept }, registration.GetRegistrationObjects().Select(o => o.RegistrationObjectInPrimaryView).Distinct());

                    processor.UndoAction();
                    Assert.Null(t36[ToothPartType.DualScanExtractedProsthesis]);
                    // The series chosen at the start stays loaded: nothing is to be loaded again.
                    Assert.False(processor.IsReloadOfSecondaryDICOMDataRequired);
                    Assert.NotNull(jaw.ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw);
                }
            }
            finally
            {
                ImplantPlanningHelper.Second3DViewControlWithDICOMData = null;
            }
        }

        [Fact]
        public void AProsthesisThinnerThanFiveMillimetresGivesNoMeshAndAReattachedStepUnloadsTheVolumeOnUndo()
        {
            try
            {
                Jaw jaw = PlanningCaseWithProsthesisVolume(3);
                jaw.ImplantPlanningData.UsedDicomSeriesUID.Add("prosthesis");
                using (var processor = new LoadSecondDicomDatasetAndExtractMeshProcessor { ProcessorWasReattached = true })
                {
                    processor.ApplicableTeeth = LowerImplantSites(jaw);
                    processor.PrepareAction();
                    Assert.Null(processor.ExtractProsthesisMeshFromSecondaryDicomScan(new DentalBaseDotNet.AsyncOperationWatchDog()));
                    Assert.Equal(LoadSecondaryDicomDatasetAndExtractMeshState.FailedMeshExtraction, processor.CurrentProcessorState);

                    processor.UndoAction();
                    Assert.Null(jaw.ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw);
                    Assert.DoesNotContain("prosthesis", jaw.ImplantPlanningData.UsedDicomSeriesUID);
                }
            }
            finally
            {
                ImplantPlanningHelper.Second3DViewControlWithDICOMData = null;
            }
        }

        [Fact]
        public void TheMovingJawsDicomToDicomRegistrationMovesOnlyItsUpperPartsAndIsUndone()
        {
            var (exit, output) = Start.Run("RegisterDicomToDicomForMovingJawProcessor", PlanningCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);

            Jaw jaw = LoadPlanningCase();
            var upper = new Tooth(16);
            jaw.AddTooth(upper);
            ToothPart upperNerve = Box(upper, ToothPartType.MandibularNerveRight, 2);
            ToothPart alignmentObject = Box(upper, ToothPartType.ExtractedProsthesisMesh, 2);
            ToothPart lowerNerve = Box(jaw.Teeth.First(t => t.ToothNumber == 36), ToothPartType.MandibularNerveLeft, 2);
            var moving = new DicomRegistrationInformationForMovingJaw(new DicomScan(2, 2, 2, 1, DentalBaseDotNet.Vec3.Zero)) { MovingAlignmentObject = alignmentObject };
            DentalBaseDotNet.Matrix4 accumulated = DentalBaseDotNet.Matrix4.Translation(new DentalBaseDotNet.Vec3(1, 0, 0));
            moving.AccumulatedSubsequentPatientDicomScanTransformationMatrix = accumulated;
            jaw.ImplantPlanningData.RegistrationInformationForMovingJaw = moving;
            using (var processor = new RegisterDicomToDicomForMovingJawProcessor())
            {
                processor.ApplicableTeeth = new List<Tooth> { upper };
                processor.PrepareAction();
                DentalBaseDotNet.Matrix4 step = DentalBaseDotNet.Matrix4.Translation(new DentalBaseDotNet.Vec3(0, 0, 4));
                moving.UpdateAlignmentByType(DicomRegistrationInformation.AlignmentType.MeshShapeBased, step, false);
                processor.ApplyDicomTransformationToOtherParts(step, moving, jaw, jaw.Scene);
                Assert.Equal(6, upperNerve.BoundingBox.Max.z, 9);
                Assert.Equal(2, lowerNerve.BoundingBox.Max.z, 9);
                Assert.Equal(2, alignmentObject.BoundingBox.Max.z, 9);
                moving.AccumulatedSubsequentPatientDicomScanTransformationMatrix = step;

                processor.UndoAction();
                Assert.Equal(2, upperNerve.BoundingBox.Max.z, 9);
                Assert.True(moving.DicomScan.MatrixToWorld.isAlmostEqual(DentalBaseDotNet.Matrix4.Identity));
                Assert.True(moving.AccumulatedSubsequentPatientDicomScanTransformationMatrix.isAlmostEqual(accumulated));
            }
        }

        [Fact]
        public void AcceptingADicomToDicomRegistrationMarksThePatientsVolumeUsedByIt()
        {
            Jaw jaw = LoadPlanningCase();
            using (var processor = new RegisterDicomToDicomForStaticJawProcessor())
            {
                processor.ApplicableTeeth = LowerImplantSites(jaw);
                processor.PrepareAction();
                processor.FinalizeAction();
            }
            Assert.True(jaw.DicomHeadScans[0].GetProcessorUsed(typeof(RegisterDicomToDicomForStaticJawProcessor)));
        }


        [Fact]
        public void ChoosingTheAlignmentWorkflowStopsAtItsLicenceAndItsUndoPutsTheFirstChoicesBack()
        {
            var (exit, output) = Start.Run("SelectDICOMAlignmentWorkflowProcessor", PlanningCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);

            Jaw jaw = LoadPlanningCase();
            DicomRegistrationInformation staticJaw = jaw.ImplantPlanningData.RegistrationInformation;
            staticJaw.SelectedDICOMAlignmentWorkflowByUser = DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.ShapeAlign;
            var movingJaw = new DicomRegistrationInformationForMovingJaw(jaw.DicomHeadScans[0]) { SelectedDICOMAlignmentWorkflowByUser = DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.Bypass };
            jaw.ImplantPlanningData.RegistrationInformationForMovingJaw = movingJaw;
            using (var processor = new SelectDICOMAlignmentWorkflowProcessor())
            {
                processor.ApplicableTeeth = LowerImplantSites(jaw);
                processor.PrepareAction();
                processor.SelectedWorflowOptionForStaticJaw = DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.ThreePointAlignment;
                processor.SelectedWorflowOptionForMovingJaw = DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.StaticJawRegistrationOnly;
                // Preparing again keeps the choices of the first start.
                processor.PrepareAction();
                processor.FinalizeAction();
                Assert.Equal(DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.ThreePointAlignment, staticJaw.SelectedDICOMAlignmentWorkflowByUser);

                processor.UndoAction();
                Assert.Equal(DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.ShapeAlign, staticJaw.SelectedDICOMAlignmentWorkflowByUser);
                Assert.Equal(DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.Bypass, movingJaw.SelectedDICOMAlignmentWorkflowByUser);
            }
        }


        /// <summary>The sample case's left mandibular canal: a curve of the points at 36 (radius 1 mm).</summary>
        private static ImplantPlanningNerveObject LeftCanal(Jaw jaw, params DentalBaseDotNet.Vec3[] points)
        {
            var nerve = new ImplantPlanningNerveObject(ToothPartType.MandibularNerveLeft, jaw.Scene) { NerveSplineCurve = new DentalBaseDotNet.SplineCurveDrawingInterface(jaw.Scene, false, false, 3) };
            nerve.NerveSplineCurve.ControlPoints.AddRange(points);
            jaw.Teeth.First(t => t.ToothNumber == 36).AddPart(nerve);
            return nerve;
        }

        [Fact]
        public void TheMandibularCanalStopsAtItsLicenceAndItsUndoPutsTheCurveAndTheRadiusBack()
        {
            var (exit, output) = Start.Run("MandibularCanalDefinitionProcessor", PlanningCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);

            Jaw jaw = LoadPlanningCase();
            ImplantPlanningNerveObject canal = LeftCanal(jaw, new DentalBaseDotNet.Vec3(0, 0, 0), new DentalBaseDotNet.Vec3(10, 0, 0), new DentalBaseDotNet.Vec3(20, 0, 0));
            using (var processor = new MandibularCanalDefinitionProcessor())
            {
                processor.ApplicableTeeth = LowerImplantSites(jaw);
                processor.PrepareAction();
                // The user draws the canal on and makes it 2 mm wide: its mesh is a tube of that radius.
                canal.NerveSplineCurve.AddControlPointManually(new DentalBaseDotNet.Vec3(30, 0, 0), DentalBaseDotNet.Vec3.AxisZ);
                processor.UpdateNerveMesh(canal, 2, false);
                Assert.Equal(30, canal.BoundingBox.Max.x, 9);
                Assert.Equal(2, canal.BoundingBox.Max.y, 9);
                Assert.Equal(-2, canal.BoundingBox.Min.z, 9);

                processor.UndoAction();
                ImplantPlanningNerveObject restored = ImplantPlanningHelper.LeftNerve;
                Assert.Same(canal, restored);
                Assert.Equal(3, restored.NerveSplineCurve.ControlPoints.Count);
                Assert.Equal(1, restored.Radius, 9);
                Assert.Equal(20, restored.BoundingBox.Max.x, 9);
                Assert.Equal(1, restored.BoundingBox.Max.y, 9);
            }
        }

        [Fact]
        public void TheMandibularCanalAsksForItsOwnLicenceAfterAnotherStepsCheckHasRun()
        {
            // The scan-abutment marker's check (module 2) has run and refused; the canal step still
            // asks for its own module, and refuses.
            int checkState = DongleModule.CheckState, markerCheckState = DongleModule.DongleCheckState;
            DongleModule.CheckState = 0;
            TextWriter error = System.Console.Error;
            var report = new StringWriter();
            System.Console.SetError(report);
            try
            {
                new AbutmentMarkerProcessor().GetForbiddenParts();
                using (var processor = new MandibularCanalDefinitionProcessor())
                    Assert.Equal(ToothPartTypeCollection.All.Count, processor.GetForbiddenParts().Count);
            }
            finally
            {
                System.Console.SetError(error);
                DongleModule.CheckState = checkState;
                DongleModule.DongleCheckState = markerCheckState;
            }
            Assert.Contains("not activated", report.ToString());
        }

        [Fact]
        public void AcceptingTheMandibularCanalKeepsItsCurveAndMarksTheCanalAndTheVolume()
        {
            Jaw jaw = LoadPlanningCase();
            ImplantPlanningNerveObject canal = LeftCanal(jaw, new DentalBaseDotNet.Vec3(0, 0, 0), new DentalBaseDotNet.Vec3(10, 5, 0));
            using (var processor = new MandibularCanalDefinitionProcessor())
            {
                processor.ApplicableTeeth = LowerImplantSites(jaw);
                processor.PrepareAction();
                canal.NerveSplineCurve.AddControlPointManually(new DentalBaseDotNet.Vec3(20, 5, 0), DentalBaseDotNet.Vec3.AxisZ);
                processor.FinalizeAction();
            }
            Assert.Equal(new[] { 0.0, 10, 20 }, canal.NerveSplineCurve.ControlPoints.Select(p => p.x));
            // The canal's tube follows the accepted curve.
            Assert.Equal(20, canal.BoundingBox.Max.x, 9);
            Assert.Equal(6, canal.BoundingBox.Max.y, 9);
            Assert.True(canal.GetProcessorsUsed(typeof(MandibularCanalDefinitionProcessor)));
            Assert.True(jaw.DicomHeadScans[0].GetProcessorUsed(typeof(MandibularCanalDefinitionProcessor)));
        }

        [Fact]
        public void TheCanalsMeshIsRebuiltOnlyWhenOutOfDateOrGivenANewRadiusAndTheCanalCanBeDeleted()
        {
            Jaw jaw = LoadPlanningCase();
            ImplantPlanningNerveObject canal = LeftCanal(jaw, new DentalBaseDotNet.Vec3(0, 0, 0), new DentalBaseDotNet.Vec3(10, 0, 0));
            using (var processor = new MandibularCanalDefinitionProcessor())
            {
                processor.ApplicableTeeth = LowerImplantSites(jaw);
                processor.PrepareAction();
                processor.UpdateNerveMesh(canal, -1, true);
                Assert.Equal(10, canal.BoundingBox.Max.x, 9);
                // An up-to-date mesh is kept when no new radius is given.
                canal.NerveSplineCurve.AddControlPointManually(new DentalBaseDotNet.Vec3(20, 0, 0), DentalBaseDotNet.Vec3.AxisZ);
                processor.UpdateNerveMesh(canal, -1, true);
                Assert.Equal(10, canal.BoundingBox.Max.x, 9);
                processor.UpdateNerveMesh(canal, 1.5, true);
                Assert.Equal(20, canal.BoundingBox.Max.x, 9);
                Assert.Equal(1.5, canal.BoundingBox.Max.y, 9);

                processor.DeleteMandibularNerve(true);
                Assert.Null(ImplantPlanningHelper.LeftNerve);
                Assert.Null(canal.NerveSplineCurve);
            }
        }


        [Fact]
        public void TheNextStepChoiceMarksThePlannedImplantsAndItsUndoTakesTheMarkBack()
        {
            Jaw jaw = LoadPlanningCase();
            ToothPart implant = Box(jaw.Teeth.First(t => t.ToothNumber == 36), ToothPartType.ImplantForImplantPlanning, 2);
            using (var processor = new SelectNextStepImplantPlanningProcessor())
            {
                processor.ApplicableTeeth = LowerImplantSites(jaw);
                processor.PrepareAction();
                processor.FinalizeAction();
                Assert.True(implant.GetProcessorsUsed(typeof(SelectNextStepImplantPlanningProcessor)));
                processor.UndoAction();
                Assert.False(implant.GetProcessorsUsed(typeof(SelectNextStepImplantPlanningProcessor)));
            }
        }

        [Fact]
        public void TheDicomSurfaceMeshEditRunsFromTheStartOnTheScans()
        {
            var (exit, output) = Start.Run("DicomSurfaceMeshEditProcessor", PlanningCase);
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 0): 0 36 46", output);
            Assert.Contains("Parts to edit: LowerJawScan, IntraOralScanScan.", output);
        }

        [Fact]
        public void TheDicomSurfaceMeshEditWithATypeFilterTakesThoseTypesFromTheWholeSceneOnce()
        {
            Jaw jaw = LoadPlanningCase();
            Tooth t36 = jaw.Teeth.First(t => t.ToothNumber == 36);
            Tooth t46 = jaw.Teeth.First(t => t.ToothNumber == 46);
            using (var processor = new DicomSurfaceMeshEditProcessor())
            {
                processor.ApplicableTeeth = new List<Tooth> { t36 };
                processor.WorkOnlyOnTheseToothPartTypes = new ToothPartTypeCollection(ToothPartType.TOOTH_PART_ORIGINAL_MESH);
                // Tooth 46's part too, though 46 is not applicable; each part once.
                var parts = processor.GetAllPartsToModify(true);
                Assert.Equal(new[] { t36, t46 }, parts.Select(p => p.Teeth.Single()));
                Assert.Equal(parts.Count, parts.Distinct().Count());
                // An empty filter is no filter: the scans of the applicable teeth.
                processor.WorkOnlyOnTheseToothPartTypes = new ToothPartTypeCollection();
                processor.ApplicableTeeth = jaw.Teeth;
                Assert.Equal(new[] { ToothPartType.LowerJawScan, ToothPartType.IntraOralScanScan }, processor.GetAllPartsToModify(false).Select(p => p.PartType).ToArray());
            }
        }

        private sealed class LibraryEntry : IImplantLibraryEntry
        {
            public ImplantLibraryType LibraryType => default(ImplantLibraryType);

            public string DisplayInformation => "post 4 x 10";
        }

        /// <summary>The implant of the sample case's library (a 4 x 10 mm post, its top at its origin).</summary>
        private static ImplantConfig LibraryImplant()
        {
            return new ImplantConfig
            {
                SelectedLibraryEntry = new LibraryEntry(),
                SelectedImplantForImplantPlanningFilename = Path.Combine(Path.GetDirectoryName(PlanningCase), "implant.obj"),
            };
        }

        [Fact]
        public void ImplantPositioningStopsAtItsLicenceAndItsUndoTakesTheImplantItPlacedAway()
        {
            var (exit, output) = Start.Run("ImplantPositioningProcessor", PlanningCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);

            Jaw jaw = LoadPlanningCase();
            Tooth t36 = jaw.Teeth.First(t => t.ToothNumber == 36);
            using (var processor = new ImplantPositioningProcessor())
            {
                processor.ApplicableTeeth = LowerImplantSites(jaw);
                processor.PrepareAction();
                processor.CurrentTooth = t36;
                var location = new DentalBaseDotNet.Vec3(5, 5, 3);
                ImplantPlanning.PlanningImplant implant = processor.CreateImplantAndAdditionalParts(t36, location, DentalBaseDotNet.Matrix4.Identity, LibraryImplant());
                Assert.Same(implant, t36[ToothPartType.ImplantForImplantPlanning]);
                Assert.Equal(0, implant.GetCenter().distanceTo(location), 9);
                // The drilling channel hangs on the implant and its direction arrow runs up along its axis.
                ToothPart channel = t36[ToothPartType.DrillingChannel];
                Assert.Contains(channel, implant.AttachedObjects);
                DentalBaseDotNet.CanvasObject direction = jaw.ImplantPlanningData.ImplantDirectionObjects[implant];
                Assert.Equal(0, direction.MatrixToWorld.Mult(direction.Lines[0].Start).distanceTo(new DentalBaseDotNet.Vec3(5, 5, 8)), 9);
                Assert.Equal(0, direction.MatrixToWorld.Mult(direction.Lines[0].End).distanceTo(new DentalBaseDotNet.Vec3(5, 5, 18)), 9);
                Assert.Equal(0, channel.GetCenter().distanceTo(new DentalBaseDotNet.Vec3(5, 5, 8)), 9);

                processor.FinalizeActionForTooth(t36);
                Assert.True(implant.GetProcessorsUsed(typeof(ImplantPositioningProcessor)));

                // The tooth had no implant when the step began: undo deletes it with its channel, arrow and configuration.
                processor.UndoAction();
                Assert.Null(t36[ToothPartType.ImplantForImplantPlanning]);
                Assert.Null(t36[ToothPartType.DrillingChannel]);
                Assert.Empty(jaw.ImplantPlanningData.ImplantDirectionObjects);
                Assert.Null(t36.ImplantConfigs.ImplantForImplantPlanningConfig);
            }
        }

        [Fact]
        public void AligningAnImplantToAnAxisTurnsItAboutItsReferencePointAndMovesWhatHangsOnIt()
        {
            Jaw jaw = LoadPlanningCase();
            Tooth t36 = jaw.Teeth.First(t => t.ToothNumber == 36);
            using (var processor = new ImplantPositioningProcessor())
            {
                processor.ApplicableTeeth = LowerImplantSites(jaw);
                processor.CurrentTooth = t36;
                // A configuration without a library implant places nothing.
                Assert.Null(processor.CreateImplantAndAdditionalParts(t36, new DentalBaseDotNet.Vec3(0, 0, 0), DentalBaseDotNet.Matrix4.Identity, new ImplantConfig()));
                var implant = processor.CreateImplantAndAdditionalParts(t36, new DentalBaseDotNet.Vec3(0, 0, 0), DentalBaseDotNet.Matrix4.Identity, LibraryImplant());
                DentalBaseDotNet.Vec3 top = new DentalBaseDotNet.Vec3(0, 0, 5);
                var target = new DentalBaseDotNet.Vec3(0, 1, 1).GetNormalized();
                var implants = new Dictionary<ImplantPlanning.PlanningImplant, ImplantAlignmentType> { { implant, ImplantAlignmentType.ParallelizeImplantAxisToGivenAxis } };
                processor.AlignImplants(new ImplantAlignmentParameterSet(ImplantAlignmentTypeParameter.PivotPointIsReferencePoint, null, implants) { AlignmentAxis = target });

                Assert.Equal(0, implant.AxisUp.distanceTo(target), 9);
                // The reference point (the implant's top) stays; the channel turned with the implant.
                Assert.Equal(0, implant.MatrixToWorld.Mult(DentalBaseDotNet.Vec3.Zero).distanceTo(top), 9);
                Assert.Equal(0, t36[ToothPartType.DrillingChannel].MatrixToWorld.MultDirMatrix(DentalBaseDotNet.Vec3.AxisZ).distanceTo(target), 9);
            }
        }

        [Fact]
        public void TwoOverlappingPlannedImplantsAreACollisionAndAreNotAcceptedOnClose()
        {
            Jaw jaw = LoadPlanningCase();
            jaw.ImplantPlanningData = jaw.ImplantPlanningData ?? new ImplantPlanningData();
            Tooth t36 = jaw.Teeth.First(t => t.ToothNumber == 36), t46 = jaw.Teeth.First(t => t.ToothNumber == 46);
            using (var processor = new ImplantPositioningProcessor())
            {
                processor.ApplicableTeeth = LowerImplantSites(jaw);
                processor.CurrentTooth = t36;
                var first = processor.CreateImplantAndAdditionalParts(t36, new DentalBaseDotNet.Vec3(-3, 2, 1), DentalBaseDotNet.Matrix4.Identity, LibraryImplant());
                processor.CurrentTooth = t46;
                var second = processor.CreateImplantAndAdditionalParts(t46, new DentalBaseDotNet.Vec3(-1, 2, 1), DentalBaseDotNet.Matrix4.Identity, LibraryImplant());
                Assert.NotEqual(CollisionDetectionService.ImplantPlanningCollisionDetectionResult.NoCollision,
                    CollisionDetectionService.GetCollisionDetectionResult(jaw, jaw.Scene, ToothPartTypeCollection.TestForCollisionsInImplantPlanning));
                Assert.False(processor.GetAutoAcceptOnWizardClose());
                // Far apart they are clear.
                second.MatrixToWorld = DentalBaseDotNet.Matrix4.Translation(new DentalBaseDotNet.Vec3(30, 2, 1));
                Assert.Equal(CollisionDetectionService.ImplantPlanningCollisionDetectionResult.NoCollision,
                    CollisionDetectionService.GetCollisionDetectionResult(jaw, jaw.Scene, ToothPartTypeCollection.TestForCollisionsInImplantPlanning));
            }
        }

        [Fact]
        public void DeletingTheFocusedImplantHandsTheFocusOnAndTakesItsPartsAndConfigurationOffTheTooth()
        {
            Jaw jaw = LoadPlanningCase();
            Tooth t36 = jaw.Teeth.First(t => t.ToothNumber == 36), t46 = jaw.Teeth.First(t => t.ToothNumber == 46);
            using (var processor = new ImplantPositioningProcessor())
            using (var manager = new DeleteImplantManager(jaw, jaw.Scene))
            {
                processor.ApplicableTeeth = LowerImplantSites(jaw);
                processor.CurrentTooth = t36;
                var first = processor.CreateImplantAndAdditionalParts(t36, new DentalBaseDotNet.Vec3(-10, 0, 0), DentalBaseDotNet.Matrix4.Identity, LibraryImplant());
                processor.CurrentTooth = t46;
                var second = processor.CreateImplantAndAdditionalParts(t46, new DentalBaseDotNet.Vec3(10, 0, 0), DentalBaseDotNet.Matrix4.Identity, LibraryImplant());
                ImplantPlanningHelper.FocusedImplant = first;
                try
                {
                    manager.DeleteImplant(first);
                    Assert.Same(second, ImplantPlanningHelper.FocusedImplant);
                    Assert.Null(t36[ToothPartType.ImplantForImplantPlanning]);
                    Assert.Null(t36[ToothPartType.DrillingChannel]);
                    Assert.Null(t36.ImplantConfigs.ImplantForImplantPlanningConfig);
                    Assert.DoesNotContain(first, jaw.Scene.ViewerObjects);
                    Assert.Equal(new[] { second }, jaw.ImplantPlanningData.ImplantDirectionObjects.Keys.ToArray());
                    Assert.Same(second, t46[ToothPartType.ImplantForImplantPlanning]);
                }
                finally
                {
                    ImplantPlanningHelper.FocusedImplant = null;
                }
            }
        }

        [Fact]
        public void TheJawRidgeStepStopsAtItsLicenceAndItsUndoPutsTheCurveBackOrDeletesACurveItMade()
        {
            var (exit, output) = Start.Run("JawRidgeDefinitionProcessor", PlanningCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);

            Jaw jaw = LoadPlanningCase();
            using (var processor = new JawRidgeDefinitionProcessor())
            {
                processor.ApplicableTeeth = LowerImplantSites(jaw);
                processor.PrepareAction();
                // No curve when the step began: the curve drawn in it is deleted on undo.
                var curve = new DentalBaseDotNet.SplineCurveDrawingInterface(jaw.Scene, true, false, 0);
                jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve = curve;
                curve.AddControlPoint(new DentalBaseDotNet.Vec3(-20, 0, 0), DentalBaseDotNet.Vec3.AxisZ);
                processor.UndoAction();
                Assert.Null(jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve);
            }
            using (var processor = new JawRidgeDefinitionProcessor())
            {
                var curve = new DentalBaseDotNet.SplineCurveDrawingInterface(jaw.Scene, true, false, 0);
                curve.AddControlPoint(new DentalBaseDotNet.Vec3(-20, 0, 0), DentalBaseDotNet.Vec3.AxisZ);
                curve.AddControlPoint(new DentalBaseDotNet.Vec3(20, 0, 0), DentalBaseDotNet.Vec3.AxisZ);
                jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve = curve;
                processor.ApplicableTeeth = LowerImplantSites(jaw);
                processor.PrepareAction();
                curve.AddControlPoint(new DentalBaseDotNet.Vec3(0, 15, 0), DentalBaseDotNet.Vec3.AxisZ);
                processor.UndoAction();
                Assert.Same(curve, jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve);
                Assert.Equal(new[] { new DentalBaseDotNet.Vec3(-20, 0, 0), new DentalBaseDotNet.Vec3(20, 0, 0) }, curve.ControlPoints.ToArray());
            }
        }
}
}
