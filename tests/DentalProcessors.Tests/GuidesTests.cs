using System;
using System.IO;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using Xunit;
using static DentalData.ImplantPlanning;
using static DentalData.SurgicalGuideData;

namespace DentalProcessors.Tests
{
    /// <summary>
    /// Surgical guides (base mesh, top, pillars, info), fixation, master and bone
    /// reduction guides and anchor pins. Every guide step asks licence module 34 (the anchor pin
    /// step module 11), which stays refused: the start stops there, the tests drive the steps
    /// behind it as the host would.
    /// </summary>
    public partial class GuidesTests
    {
        private static string GuidesCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "guides", "guides.case");

        /// <summary>The sample case: lower teeth 46 and 36 sharing the jaw scan and the guide's bottom.</summary>
        private static Scene LoadGuides() => ProcessorHost.CaseFile.Load(GuidesCase);

        private static Tooth Tooth(Scene scene, int number) => scene.Jaw.Teeth.First(t => t.ToothNumber == number);

        /// <summary>A part with the given corners (x, y, z each) and triangles (three corner indices each) on the tooth.</summary>
        private static unsafe T Part<T>(T part, Tooth tooth, double[] corners, params int[] triangles) where T : ToothPart
        {
            IMesh* mesh = IMesh.Create(corners.Length / 3, triangles.Length / 3);
            for (int i = 0; i < corners.Length; i++)
                mesh->Vertices[i] = corners[i];
            for (int i = 0; i < triangles.Length; i++)
                mesh->Triangles[i] = triangles[i];
            part.SetMesh(mesh);
            tooth?.AddPart(part);
            return part;
        }

        private static ToothPart Plate(Scene scene, Tooth tooth, ToothPartType type) => Part(new ToothPart(type, scene), tooth, new double[] { 0, 0, 0, 4, 0, 0, 0, 4, 0 }, 0, 1, 2);

        [Fact]
        public void SurgicalGuideStepsStopAtTheirLicenceCheck()
        {
            foreach (string step in new[] { "SurgicalGuideTopProcessor", "SurgicalGuideSelectBaseMeshProcessor", "SurgicalGuidePillarsProcessor", "SurgicalGuideInfoGenerationProcessor", "SurgicalGuideManufacturingParametersProcessor", "SelectNextStepSurgicalGuideProcessor" })
            {
                var (exit, output) = Start.Run(step, GuidesCase);
                Assert.Equal(3, exit);
                Assert.Contains("licence module 34 is not activated", output);
            }

            // Behind the start's question the steps ask the licence themselves and refuse as well.
            Scene scene = LoadGuides();
            int priority = 0;
            using (var top = new SurgicalGuideTopProcessor())
            {
                Assert.Empty(top.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                Assert.Equal(ToothPartTypeCollection.All.Count, top.GetForbiddenParts().Count);
            }
            using (var select = new SurgicalGuideSelectBaseMeshProcessor())
                Assert.Empty(select.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
        }

        [Fact]
        public void FixationMasterBoneReductionAndAnchorPinStepsStopAtTheirLicenceCheck()
        {
            var pin = Start.Run("AnchorPinPositioningProcessor", GuidesCase);
            Assert.Equal(3, pin.Exit);
            Assert.Contains("licence module 11 is not activated", pin.Output);
            foreach (string step in new[] { "FixationGuideTopForStaticJawProcessor", "FixationGuideSelectBaseMeshProcessor", "MasterGuideTopProcessor", "BoneReductionGuideTopForMovingJawProcessor" })
            {
                var (exit, output) = Start.Run(step, GuidesCase);
                Assert.Equal(3, exit);
                Assert.Contains("licence module 34 is not activated", output);
            }
            using (var anchorPins = new AnchorPinPositioningProcessor())
            {
                int priority = 0;
                Assert.Empty(anchorPins.GetApplicableTeeth(LoadGuides().Jaw.Teeth, ref priority));
            }
        }

        [Fact]
        public void BaseMeshChoiceIsTakenBackOnUndo()
        {
            Scene scene = LoadGuides();
            Jaw jaw = scene.Jaw;
            ToothPart scan = jaw.AllPartsOfType(ToothPartType.LowerJawScan)[0];
            ToothPart bottom = jaw.AllPartsOfType(ToothPartType.SurgicalGuideBottom)[0];
            jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[JawType.Lower] = new SurgicalGuideDesignInformation
            {
                SelectedGuideType = GuideTypes.ToothSupported,
                PartUsedForGuideDesign = scan,
                SurgicalGuideWorkflowMode = SurgicalGuideWorkflows.SGStandaloneWorkflow,
            };
            using (var select = new SurgicalGuideSelectBaseMeshProcessor())
            {
                select.ApplicableTeeth = jaw.Teeth.ToList();
                select.PrepareAction();
                // The user picks another base mesh and workflow for the lower jaw and designs the upper jaw too.
                SurgicalGuideDesignInformation lower = select.GuideDesignInformation.GetForJaw(JawType.Lower);
                lower.PartUsedForGuideDesign = bottom;
                lower.SelectedGuideType = GuideTypes.GingivaSupported;
                select.SetSurgicalGuideWorkflowMode(SurgicalGuideWorkflows.CombinationalWorkflow, JawType.Lower);
                select.GuideDesignInformation.SetForJaw(JawType.Upper, new SurgicalGuideDesignInformation { PartUsedForGuideDesign = scan });
                select.UndoAction();
            }
            SurgicalGuideDesignInformation restored = jaw.SurgicalGuideData.SurgicalGuideDesignInformation.GetForJaw(JawType.Lower);
            Assert.Same(scan, restored.PartUsedForGuideDesign);
            Assert.Equal(GuideTypes.ToothSupported, restored.SelectedGuideType);
            Assert.Equal(SurgicalGuideWorkflows.SGStandaloneWorkflow, restored.SurgicalGuideWorkflowMode);
            // The upper jaw had no design before the step: the undo removes the one made in it.
            Assert.Null(jaw.SurgicalGuideData.SurgicalGuideDesignInformation.GetForJaw(JawType.Upper));
            // The fixation guide's design is kept apart from the surgical guide's.
            Assert.Null(jaw.SurgicalGuideData.FixationGuideDesignInformation.GetForJaw(JawType.Lower));
        }

        [Fact]
        public void AJawDesignedAfterAnUndoneRunIsTakenBackToThatDesignOnTheNextUndo()
        {
            Scene scene = LoadGuides();
            Jaw jaw = scene.Jaw;
            ToothPart scan = jaw.AllPartsOfType(ToothPartType.LowerJawScan)[0];
            ToothPart bottom = jaw.AllPartsOfType(ToothPartType.SurgicalGuideBottom)[0];
            using (var select = new SurgicalGuideSelectBaseMeshProcessor())
            {
                select.ApplicableTeeth = jaw.Teeth.ToList();
                // The upper jaw has no design yet: a first run designs it and is undone.
                select.PrepareAction();
                select.GuideDesignInformation.SetForJaw(JawType.Upper, new SurgicalGuideDesignInformation { PartUsedForGuideDesign = bottom });
                select.UndoAction();
                // The user designs the upper jaw; a later run changes it and is undone.
                select.GuideDesignInformation.SetForJaw(JawType.Upper, new SurgicalGuideDesignInformation { PartUsedForGuideDesign = scan });
                select.PrepareAction();
                select.GuideDesignInformation.GetForJaw(JawType.Upper).PartUsedForGuideDesign = bottom;
                select.UndoAction();
            }
            // The undo puts back the design from before that run instead of removing it.
            Assert.Same(scan, jaw.SurgicalGuideData.SurgicalGuideDesignInformation.GetForJaw(JawType.Upper)?.PartUsedForGuideDesign);
        }

        [Fact]
        public void BaseMeshesOfferedDependOnTheGuideTypeAndTheJaw()
        {
            Scene scene = LoadGuides();
            Jaw jaw = scene.Jaw;
            Tooth t36 = Tooth(scene, 36), t46 = Tooth(scene, 46);
            var t16 = new Tooth(16);
            jaw.AddTooth(t16);
            ToothPart teethMesh = Plate(scene, t36, ToothPartType.BaseMesh);
            ToothPart gingiva = Plate(scene, t36, ToothPartType.BaseMeshLowerGingiva);
            ToothPart bone = Plate(scene, t46, ToothPartType.BaseMeshBone2);
            ToothPart upper = Plate(scene, t16, ToothPartType.BaseMesh);
            ToothPart bothJaws = Plate(scene, t16, ToothPartType.BaseMesh);
            t36.AddPart(bothJaws);

            using (var select = new SurgicalGuideSelectBaseMeshProcessor())
            {
                Func<GuideTypes, ToothPart[]> offered = type => SurgicalGuideSelectBaseMeshProcessor.GetAllGuideDesignBaseMeshes(jaw, select, JawType.Lower, type).ToArray();
                // In the jaw's order of teeth: 46, then 36.
                Assert.Equal(new[] { bone, teethMesh, gingiva }, offered(GuideTypes.Undefined));
                Assert.Equal(new[] { teethMesh, gingiva }, offered(GuideTypes.ToothSupported));
                Assert.Equal(new[] { gingiva }, offered(GuideTypes.GingivaSupported));
                Assert.Equal(new[] { bone }, offered(GuideTypes.BoneSupported));
                Assert.Empty(offered(GuideTypes.Mastermodel));
                Assert.Equal(new[] { upper }, SurgicalGuideSelectBaseMeshProcessor.GetAllGuideDesignBaseMeshes(jaw, select, JawType.Upper, GuideTypes.Undefined));
                Assert.Empty(SurgicalGuideSelectBaseMeshProcessor.GetAllGuideDesignBaseMeshes(jaw, select, JawType.Both, GuideTypes.Undefined));
            }
            // The bone mesh got its place in the project directory when it was offered.
            Assert.Equal(Path.Combine(jaw.ProjectDir, "BaseMeshBone2.stl"), bone.FileName);
            // A fixation guide is not designed on the gingiva.
            using (var fixation = new FixationGuideSelectBaseMeshProcessor())
                Assert.Equal(new[] { bone, teethMesh }, SurgicalGuideSelectBaseMeshProcessor.GetAllGuideDesignBaseMeshes(jaw, fixation, JawType.Lower, GuideTypes.Undefined));
        }

        [Fact]
        public void FixationGuideIsDesignedOnTheJawItWasRequestedFor()
        {
            Scene scene = LoadGuides();
            Jaw jaw = scene.Jaw;
            using (var fixation = new FixationGuideSelectBaseMeshProcessor())
            {
                fixation.ApplicableTeeth = jaw.Teeth.ToList();
                Assert.Equal(JawType.None, fixation.SelectedJawForGuideDesign);
                jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw = true;
                Assert.Equal(JawType.Lower, fixation.SelectedJawForGuideDesign);
                jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw = true;
                Assert.Equal(JawType.Both, fixation.SelectedJawForGuideDesign);
                jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw = false;
                Assert.Equal(JawType.Upper, fixation.SelectedJawForGuideDesign);
                // In a case that plans the upper jaw alone, the upper jaw is the static one.
                jaw.ImplantPlanningData.SelectedJawForPlanning = JawType.Upper;
                jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw = true;
                jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw = false;
                Assert.Equal(JawType.Upper, fixation.SelectedJawForGuideDesign);
                // It reads and writes the fixation guide's design, not the surgical guide's.
                fixation.GuideDesignInformation.SetForJaw(JawType.Upper, new SurgicalGuideDesignInformation());
                Assert.NotNull(jaw.SurgicalGuideData.FixationGuideDesignInformation.GetForJaw(JawType.Upper));
                Assert.Null(jaw.SurgicalGuideData.SurgicalGuideDesignInformation.GetForJaw(JawType.Upper));
            }
        }

        [Fact]
        public void GuideTopRestoresItsMarginsAndKeepsOneOpen()
        {
            Func<bool[], (Scene Scene, ToothPart Top)> guideWithMargins = closed =>
            {
                Scene scene = LoadGuides();
                ToothPart top = Plate(scene, Tooth(scene, 46), ToothPartType.SurgicalGuideTop);
                for (int i = 0; i < closed.Length; i++)
                {
                    var margin = new SplineCurveDrawingInterface { ClosedSpline = closed[i] };
                    margin.Points.AddRange(new[] { new Vec3(i, 0, 1), new Vec3(i, 3, 1), new Vec3(i + 3, 3, 1) });
                    margin.StoreSplineCurveToMeshMetaData(top, SurgicalGuideTopProcessor.MetaDataKeyPrefixForMargins + i);
                }
                top.SetMeshData_Int(SurgicalGuideTopProcessor.MetaDataKeyForMarginCount, closed.Length);
                return (scene, top);
            };

            // Both stored margins are closed: a new open one is made ready for drawing.
            var closedCase = guideWithMargins(new[] { true, true });
            using (var step = new SurgicalGuideTopProcessor())
            {
                step.ApplicableTeeth = closedCase.Scene.Jaw.Teeth.ToList();
                step.PrepareAction();
                Assert.Equal(new[] { true, true, false }, step.Margins.Select(m => m.ClosedSpline));
                Assert.Equal(new Vec3(1, 3, 1).ToString(), step.Margins[1].Points[1].ToString());
                Assert.Equal(0, step.Margins[2].ControlPointCount);
                Assert.NotNull(step.ProfileController);

                // Clearing the output leaves one empty margin and an empty top.
                step.ClearOutput();
                Assert.Single(step.Margins);
                Assert.Equal(0, step.Margins[0].ControlPointCount);
                Assert.Equal(0, closedCase.Top.VertexCount);

                step.FinalizeAction();
                Assert.Null(step.Margins);
            }

            // One stored margin is still open: the user goes on with it, and editing it counts as a change.
            var openCase = guideWithMargins(new[] { true, false });
            using (var step = new SurgicalGuideTopProcessor())
            {
                step.ApplicableTeeth = openCase.Scene.Jaw.Teeth.ToList();
                step.PrepareAction();
                Assert.Equal(2, step.Margins.Count);
                Assert.False(step.HasAnyMarginChangedSinceLastUpdate());
                step.Margins[1].Points.Add(new Vec3(5, 5, 1));
                Assert.True(step.HasAnyMarginChangedSinceLastUpdate());
            }
        }

        [Fact]
        public unsafe void AnchorPinStepTakesBackTheSafetyDistanceAndThePinsParts()
        {
            Scene scene = LoadGuides();
            Jaw jaw = scene.Jaw;
            Tooth t46 = Tooth(scene, 46);
            var pin = Part(new AnchorPin(ToothPartType.LoadedAnchorPin, scene), t46, new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, 0, 1, 2);
            ToothPart hull = Plate(scene, t46, ToothPartType.AnchorPinMeshForCollisionDetection_InOneProcessor);
            pin.AttachViewerObject(hull);
            pin.SafetyDistanceObject = new AnchorPinSafetyDistanceObject(scene);
            jaw.ImplantPlanningData.SafetyDistanceAnchorPins = 0.5;

            using (var step = new AnchorPinPositioningProcessor())
            {
                step.ApplicableTeeth = jaw.Teeth.ToList();
                step.PrepareAction();
                // The step's pins take the new distance, and the case keeps it for the pins.
                step.SetSafetyDistance(1.25);
                Assert.Equal(1.25, jaw.ImplantPlanningData.SafetyDistanceAnchorPins);
                scene.Jaw.AllPartsOfType(ToothPartType.LowerJawScan)[0].AttachViewerObject(hull);
                step.UndoAction();
            }
            Assert.Equal(0.5, jaw.ImplantPlanningData.SafetyDistanceAnchorPins);
            Assert.Same(pin, hull.ChildObjectParent);

            // Accepted, the pin's placement goes into its mesh and the host is told the pin changed.
            using (var step = new AnchorPinPositioningProcessor())
            {
                step.ApplicableTeeth = jaw.Teeth.ToList();
                step.PrepareAction();
                pin.MatrixToWorld = Matrix4.Translation(new Vec3(0, 0, 2));
                step.FinalizeAction();
                Assert.Equal(2, pin.GetMesh()->GetVertex(1).z, 9);
                Assert.Equal(Matrix4.Identity.ToString(), pin.MatrixToWorld.ToString());
                Assert.Contains(step.QueuedToothPartMeshModifiedEvents, e => e.Key == pin);
                Assert.True(pin.GetProcessorsUsed(typeof(AnchorPinPositioningProcessor)));
            }
        }

        [Fact]
        public void ManufacturingParametersTakeAToothWhosePlannedImplantHasItsOutput()
        {
            Scene scene = LoadGuides();
            Tooth t36 = Tooth(scene, 36);
            var implant = new PlanningImplant(new ToothPart(ToothPartType.ImplantForImplantPlanning, scene), scene);
            t36.AddPart(implant);
            using (var step = new SurgicalGuideManufacturingParametersProcessor())
            {
                int priority = 0;
                Assert.Equal(false, step.IsApplicableTooth(t36, new[] { t36 }.ToList(), ref priority));
                implant.IsOutputDataGeneratedForMe = true;
                Assert.Null(step.IsApplicableTooth(t36, new[] { t36 }.ToList(), ref priority));
            }
        }

        [Fact]
        public void PillarDataReachesTheCaseOnlyWhenThePillarStepIsDone()
        {
            Scene scene = LoadGuides();
            Jaw jaw = scene.Jaw;
            Tooth t36 = Tooth(scene, 36);
            Vec3 axis = new Vec3(0, 0, 1), point = new Vec3(1, 2, 0);

            using (var step = new SurgicalGuidePillarsProcessor())
            {
                // Without a sleeve support the tooth cannot get a pillar.
                step.ApplicableTeeth = new[] { t36 }.ToList();
                step.PrepareAction();
                Assert.Contains("Missing Sleeve Support", step.ProcessorException.Reasons);
            }

            Plate(scene, t36, ToothPartType.ImplantPlanningSleeveSupportStructure);
            using (var step = new SurgicalGuidePillarsProcessor())
            {
                step.ApplicableTeeth = new[] { t36 }.ToList();
                step.PrepareAction();
                step.WriteSurgicalGuideDataForPillar(jaw, t36, axis, point, 2f, 5f, 0.5f);
                Assert.Empty(jaw.SurgicalGuideData.PillarDataForTooths);
                step.FinalizeAction();
            }
            Assert.Equal(2f, jaw.SurgicalGuideData.PillarDataForTooths[t36].pillarThickness);

            using (var step = new SurgicalGuidePillarsProcessor())
            {
                step.ApplicableTeeth = new[] { t36 }.ToList();
                step.PrepareAction();
                step.WriteSurgicalGuideDataForPillar(jaw, t36, axis, point, 3f, 5f, 0.5f);
                step.UndoAction();
            }
            Assert.Equal(2f, jaw.SurgicalGuideData.PillarDataForTooths[t36].pillarThickness);
        }

        [Fact]
        public unsafe void AnchorPinPillarIsATubeAroundThePinThatKeepsItsValues()
        {
            Scene scene = LoadGuides();
            Tooth t46 = Tooth(scene, 46);
            var pin = new AnchorPin(ToothPartType.LoadedAnchorPin, scene);
            t46.AddPart(pin);
            // The pin's body: a square rod along z (corners at radius √2), from z = -2 to z = 2.
            ToothPart body = Part(new ToothPart(ToothPartType.ImplantPlanningAnchorPin, scene), null,
                new double[] { 1, 1, -2, -1, 1, -2, -1, -1, -2, 1, -1, -2, 1, 1, 2, -1, 1, 2, -1, -1, 2, 1, -1, 2 }, 0, 1, 2, 4, 5, 6);
            body.AxisOcclusal = new Vec3(0, 0, 1);
            pin.AttachViewerObject(body);
            foreach (var (param, value) in new[] { (ConstructionParam.ANCHOR_PIN_PILLAR_THICKNESS, 2.0), (ConstructionParam.ANCHOR_PIN_PILLAR_HEIGHT, 4.0), (ConstructionParam.ANCHOR_PIN_PILLAR_OFFSET_RADIUS, 0.5) })
                t46.SetConstructionParam(param, value);

            Func<ToothPart, (double Inner, double Outer, double Top)> measure = pillar =>
            {
                IMesh* mesh = pillar.GetMesh();
                var radii = Enumerable.Range(0, mesh->VertexCount).Select(i => mesh->GetVertex(i)).Select(v => Math.Sqrt(v.x * v.x + v.y * v.y)).ToList();
                double top = Enumerable.Range(0, mesh->VertexCount).Max(i => mesh->GetVertex(i).z);
                return (radii.Min(), radii.Max(), top);
            };

            using (var step = new SurgicalGuidePillarsProcessor())
            {
                step.ApplicableTeeth = new[] { t46 }.ToList();
                step.UpdateAnchorPinPillars();
                ToothPart pillar = pin.GetAssociatedPartOfType(ToothPartType.ImplantPlanningAnchorPinPillarStructure);
                Assert.Same(body, pillar.ChildObjectParent);
                Assert.Same(pillar, t46[ToothPartType.ImplantPlanningAnchorPinPillarStructure]);
                var (inner, outer, top) = measure(pillar);
                Assert.Equal(Math.Sqrt(2) + 0.5, inner, 6);
                Assert.Equal(Math.Sqrt(2) + 2.5, outer, 6);
                Assert.Equal(4, top, 6);

                // A thinner wall for the selected pins; a pillar then keeps its own value even when the
                // teeth's common value changes.
                step.SetCommonParameterForAnchorPinPillars(ConstructionParam.ANCHOR_PIN_PILLAR_THICKNESS, 1.0);
                t46.SetConstructionParam(ConstructionParam.ANCHOR_PIN_PILLAR_THICKNESS, 3.0);
                step.UpdateAnchorPinPillars();
                Assert.Same(pillar, pin.GetAssociatedPartOfType(ToothPartType.ImplantPlanningAnchorPinPillarStructure));
                Assert.Equal(Math.Sqrt(2) + 1.5, measure(pillar).Outer, 6);
            }
        }

        [Fact]
        public void GuideInfoUndoKeepsTheOutputFlagsWhileGuideFilesExist()
        {
            Scene scene = LoadGuides();
            Jaw jaw = scene.Jaw;
            jaw.ProjectDir = Start.NewTempDir();
            Tooth t36 = Tooth(scene, 36);
            var implant = new PlanningImplant(scene) { IsSurgicalGuideOutputDataGeneratedForMe = true };
            t36.AddPart(implant);
            ToothPart guide = Plate(scene, t36, ToothPartType.SurgicalGuide);

            using (var step = new SurgicalGuideInfoGenerationProcessor())
            {
                step.ApplicableTeeth = jaw.Teeth.ToList();
                step.PrepareAction();
                step.FinalizeAction();
                Assert.True(guide.GetProcessorsUsed(typeof(SurgicalGuideInfoGenerationProcessor)));
                step.ResetProcessorUsedCountFromExternal(jaw, new ToothPartTypeCollection(ToothPartType.SurgicalGuide));
                Assert.False(guide.GetProcessorsUsed(typeof(SurgicalGuideInfoGenerationProcessor)));

                // The guide files are still in the project directory: the implant keeps its output.
                File.WriteAllText(Path.Combine(jaw.ProjectDir, "SurgicalGuide_36.stl"), "solid guide");
                step.UndoAction();
                Assert.True(implant.IsSurgicalGuideOutputDataGeneratedForMe);
                File.Delete(Path.Combine(jaw.ProjectDir, "SurgicalGuide_36.stl"));
                step.UndoAction();
                Assert.False(implant.IsSurgicalGuideOutputDataGeneratedForMe);
            }
        }
    }
}
