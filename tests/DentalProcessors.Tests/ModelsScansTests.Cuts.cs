using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>The model implant step and the model segmentation's cuts.</summary>
    public partial class ModelsScansTests
    {
        /// <summary>The jaw curve of the case modelcuts: the x axis from x 200 (parameter 0) to x 0 (parameter 1).</summary>
        private class LineJawCurve : JawCutPlacementController.IJawCurve
        {
            public override unsafe DentalBase.yv* eval(DentalBase.yv* p0, float t)
            {
                *p0 = new DentalBase.yv { x = 200f * (1f - t) };
                return p0;
            }

            public override unsafe DentalBase.yv* evald(DentalBase.yv* p0, float t)
            {
                *p0 = new DentalBase.yv { x = -200f };
                return p0;
            }

            public override unsafe float find_nearest_point(DentalBase.yv* pt)
            {
                return Math.Max(0f, Math.Min(1f, 1f - pt->x / 200f));
            }

            public override unsafe DentalBase.yv* project_onto_curve(DentalBase.yv* p0, DentalBase.yv* pt)
            {
                return eval(p0, find_nearest_point(pt));
            }
        }

        /// <summary>Where the rectangle of the cut between the teeth stands along the jaw (x).</summary>
        private static double CutX(Viewer viewer, int tooth1, int tooth2)
        {
            return viewer.Objects.Single(o => o.Name == "Cut " + tooth1 + "-" + tooth2).GetCenter().x;
        }

        [Fact]
        public void StartStopsTheModelImplantStepAtTheLicence()
        {
            var (exit, output) = Start.Run("ModelImplantProcessor", Case("modelimplant"));
            Assert.Equal(3, exit);
            Assert.Contains("licence module 18 is not activated", output);
        }

        [Fact]
        public void ModelImplantStepIsDoneOnAToothOnceMarkedAndItsGingivaShapeIsThere()
        {
            Scene scene = Load("modelimplant");
            Tooth implant = scene.Jaw[36], crown = scene.Jaw[46];
            // Without an implant-supported model nothing is to be done.
            Assert.True(ModelImplantProcessor.DoneOnTooth(implant));
            scene.Jaw.ModelBuilderSettings = new ModelBuilderSettings { ModelType = new ModelType { ImplantSupport = true } };
            Assert.True(ModelImplantProcessor.DoneOnTooth(crown));
            Assert.False(ModelImplantProcessor.DoneOnTooth(implant));
            implant[ToothPartType.Implant].SetProcessorsUsed(typeof(ModelImplantProcessor));
            Assert.True(ModelImplantProcessor.DoneOnTooth(implant));

            Assert.False(ModelImplantProcessor.RequiredGingivaShapePartsPresent(implant));
            implant.AddPart(new ToothPart(ToothPartType.GingivaShape, scene));
            Assert.True(ModelImplantProcessor.RequiredGingivaShapePartsPresent(implant));
            // A preconditioned gingiva needs its transition zone instead.
            implant.PreconditionedGingiva = true;
            Assert.False(ModelImplantProcessor.RequiredGingivaShapePartsPresent(implant));
        }

        [Fact]
        public void ModelImplantResetDropsTheResultsOfTheTeethOnly()
        {
            Scene scene = Load("modelimplant");
            Tooth implant = scene.Jaw[36];
            scene.Jaw.ModelBuilderSettings = new ModelBuilderSettings
            {
                LabAnalogs = new List<ModelBuilderSettings.LabAnalogInfo> { new ModelBuilderSettings.LabAnalogInfo { ToothNumber = 36 }, new ModelBuilderSettings.LabAnalogInfo { ToothNumber = 46 } }
            };
            implant.AddPart(new ToothPart(ToothPartType.Emergence, scene));
            implant.AddPart(new ToothPart(ToothPartType.Vestibular, scene));
            implant[ToothPartType.Implant].SetProcessorsUsed(typeof(ModelImplantProcessor));

            ModelImplantProcessor.Reset(implant);
            Assert.Null(implant[ToothPartType.Emergence]);
            Assert.Null(implant[ToothPartType.Vestibular]);
            Assert.False(implant[ToothPartType.Implant].GetProcessorsUsed(typeof(ModelImplantProcessor)));
            Assert.Equal(new[] { 46 }, scene.Jaw.ModelBuilderSettings.LabAnalogs.Select(a => a.ToothNumber).ToArray());
            // The jaw's reset drops every lab analog.
            ModelImplantProcessor.Reset(scene.Jaw);
            Assert.Empty(scene.Jaw.ModelBuilderSettings.LabAnalogs);
        }

        [Fact]
        public void ModelImplantResetClearsTheMarkOnAMesostructureToo()
        {
            Scene scene = Load("modelimplant");
            Tooth meso = scene.Jaw[36];
            meso.ImplantType = ImplantType.Mesostructure;
            meso.AddPart(new ToothPart(ToothPartType.Mesostructure, scene));
            scene.Jaw.ModelBuilderSettings = new ModelBuilderSettings { ModelType = new ModelType { ImplantSupport = true } };
            meso[ToothPartType.Mesostructure].SetProcessorsUsed(typeof(ModelImplantProcessor));
            Assert.True(ModelImplantProcessor.DoneOnTooth(meso));

            ModelImplantProcessor.Reset(meso);
            Assert.False(ModelImplantProcessor.DoneOnTooth(meso));
            meso[ToothPartType.Mesostructure].SetProcessorsUsed(typeof(ModelImplantProcessor));
            ModelImplantProcessor.Reset(scene.Jaw);
            Assert.False(ModelImplantProcessor.DoneOnTooth(meso));
        }

        [Fact]
        public void ModelImplantStepForbidsEveryPartWithoutItsLicenceAndAsksOnce()
        {
            try
            {
                var processor = new ModelImplantProcessor();
                Assert.Equal(ToothPartTypeCollection.All.Count, processor.GetForbiddenParts().Count);
                Assert.Equal(1, Module1.DongleModule18CheckState);
                Assert.Equal(ToothPartTypeCollection.All.Count, processor.GetForbiddenParts().Count);
                Assert.Equal(1, Module1.DongleModule18CheckState);
                // So no tooth is applicable, even the implant tooth of an implant-supported model.
                Scene scene = Load("modelimplant");
                scene.Jaw.ModelBuilderSettings = new ModelBuilderSettings { ModelType = new ModelType { ImplantSupport = true } };
                int priority = 0;
                Assert.Empty(processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            }
            finally
            {
                Module1.DongleModule18CheckState = 0;
            }
        }

        [Fact]
        public void CutsGoBetweenGingivaPartsAtALonePartOrWhereTheCutsAroundSuggest()
        {
            Scene scene = Load("modelcuts");
            var viewer = new Viewer();
            using (var cuts = new ModelSegmentationCutController(viewer, scene.Jaw, new LineJawCurve()) { RectangleHeight = 10, DefaultRectangleWidth = 20 })
            {
                // Both teeth have their gingiva (x 57-63 and 67-73): midway between them.
                cuts.SetCut(13, 12);
                Assert.Equal(65, CutX(viewer, 13, 12), 3);
                // Only tooth 22 has it (x 97-103): at its end facing tooth 23.
                cuts.SetCut(22, 23);
                Assert.Equal(103, CutX(viewer, 22, 23), 3);
                // Neither: between the cuts around it by tooth position (12 and 22 hold them, 11 and 21 lie 1.5/3 of the way).
                cuts.SetCut(11, 21);
                Assert.Equal(200 * (1 - (0.485 + 0.19 * 0.5)), CutX(viewer, 11, 21), 3);

                Assert.True(cuts.ContainsCut(12, 13));
                cuts.RemoveCut(12, 13);
                Assert.False(cuts.ContainsCut(13, 12));
                Assert.Equal(2, viewer.Objects.Count);
                cuts.ClearCuts();
                Assert.Empty(viewer.Objects);
            }
        }

        [Fact]
        public void OuterCutsGoAtTheEndsOfTheScan()
        {
            Scene scene = Load("modelcuts");
            var viewer = new Viewer();
            using (var cuts = new ModelSegmentationCutController(viewer, scene.Jaw, new LineJawCurve()))
            {
                // Past tooth 23 (extended number 11), towards 24: the scan ends at x 130.
                cuts.SetOuterCut(6, 11, true, scene.Jaw.AllPartsOfType(ToothPartType.UpperScan).ToList());
                Assert.Equal(130, CutX(viewer, 23, 24), 3);
                // Before tooth 13 (6), towards 14: the scan begins at x 40.
                cuts.SetOuterCut(6, 11, false, scene.Jaw.AllPartsOfType(ToothPartType.UpperScan).ToList());
                Assert.Equal(40, CutX(viewer, 13, 14), 3);
            }
        }

        [Fact]
        public void ADraggedCutFollowsTheJawCurveWhileCutChangesAreAllowed()
        {
            Scene scene = Load("modelcuts");
            var viewer = new Viewer();
            using (var cuts = new ModelSegmentationCutController(viewer, scene.Jaw, new LineJawCurve()) { RectangleZOffset = 4 })
            {
                int moved = 0;
                cuts.OnCutWasMoved += () => moved++;
                cuts.SetCut(13, 12);
                ViewerObject rectangle = viewer.Objects.Single();
                // Dragged 5 mm along the jaw and 3 mm off it: back onto the curve, 5 mm on.
                viewer.FreeformMoveObject(rectangle, Matrix4.Translation(new Vec3(5, 3, 0)));
                Assert.Equal(70, CutX(viewer, 13, 12), 3);
                Assert.Equal(0, rectangle.GetCenter().y, 3);
                Assert.Equal(4, rectangle.GetCenter().z, 3);
                Assert.Equal(1, moved);

                cuts.CutChangesAllowed = false;
                viewer.FreeformMoveObject(rectangle, Matrix4.Translation(new Vec3(5, 0, 0)));
                Assert.Equal(1, moved);

                // Tilting the cuts can be switched off (and reads back so).
                cuts.CutTiltingAllowed = false;
                Assert.False(cuts.CutTiltingAllowed);
                cuts.CutTiltingAllowed = true;
                Assert.True(cuts.CutTiltingAllowed);
            }
            // Disposed, the viewer's free-form settings are back.
            Assert.Equal(default(FreeformSettings).type, viewer.FreeformSettings.type);
        }

        private static ModelBuilderSettings UnplatedModel(ModelType.ClassType modelClass)
        {
            return new ModelBuilderSettings { ModelType = new ModelType { Class = modelClass }, TeethWithDies = new List<int> { 12, 11 } };
        }

        [Fact]
        public void StartStopsTheQuickDieWithBoreAtTheLicence()
        {
            var (exit, output) = Start.Run("ModelQuickDieWithBoreProcessor", Case("diewithbore"));
            Assert.Equal(3, exit);
            Assert.Contains("licence module 18 is not activated", output);
        }

        [Fact]
        public void DiesWithBoresApplyToUnplatedModelsOfTheirClass()
        {
            Scene scene = Load("diewithbore");
            int priority = 0;
            var quick = new ModelQuickDieWithBoreProcessor();
            var preop = new ModelDieWithBorePreopProcessor();
            Assert.Empty(quick.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            scene.Jaw.ModelBuilderSettings = UnplatedModel(ModelType.ClassType.ModelQuick);
            // Each for the teeth with its input: the dies of 12 and 11, the original part of 21.
            Assert.Equal(2, quick.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Count);
            Assert.Empty(preop.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            scene.Jaw.ModelBuilderSettings.ModelType.Class = ModelType.ClassType.PreOp;
            Assert.Empty(quick.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            Assert.Equal(21, preop.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Single().ToothNumber);
            // Not for a plated model, one whose alignment must be done again, or in the study model mode.
            scene.Jaw.ModelBuilderSettings.IsPlatedType = true;
            Assert.Empty(preop.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            scene.Jaw.ModelBuilderSettings = UnplatedModel(ModelType.ClassType.PreOp);
            scene.Jaw.ModelBuilderSettings.alignment_is_invalid = true;
            Assert.Empty(preop.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            scene.Jaw.ModelBuilderSettings.alignment_is_invalid = null;
            try
            {
                Config.ApplicationSettings.StudyModelMode = true;
                Assert.Empty(preop.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
            }
            finally
            {
                Config.ApplicationSettings.StudyModelMode = false;
            }
        }

        [Fact]
        public void DiesGetTheirBoresAlongTheInsertionAxisAndTheQuickOnesNoDirectionEdit()
        {
            Scene scene = Load("diewithbore");
            scene.Jaw.ModelBuilderSettings = UnplatedModel(ModelType.ClassType.ModelQuick);
            int priority = 0;
            var quick = new ModelQuickDieWithBoreProcessor();
            quick.ApplicableTeeth = quick.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
            quick.PrepareAction();
            quick.Run();
            Assert.Equal(new[] { 12, 11 }, quick.Dies.Select(d => d.Tooth.ToothNumber).ToArray());
            Assert.Equal(70, quick.Dies[0].Origin.x, 6);
            Assert.Equal(Vec3.AxisZ, quick.Dies[0].Direction);
            Assert.Equal(Math.Sqrt(0.5), quick.Dies[1].Direction.x, 6);
            Assert.Empty(scene.ViewerObjects.OfType<ArrowObject>());
            // Accepting gives each die tooth its die with the bore.
            quick.FinalizeAction();
            ToothPart bored = scene.Jaw[11][ToothPartType.ModelDieWithBoreModification];
            Assert.Equal(80, bored.GetCenter().x, 6);
            Assert.Equal(Math.Sqrt(0.5), bored.GetMeshData_Direction("BoreDirection", true).Value.x, 6);
            Assert.Null(scene.Jaw[21][ToothPartType.ModelDieWithBoreModification]);

            // The base step shows each bore's direction for editing; undo takes the dies back.
            var step = new ModelDieWithBoreProcessor { ApplicableTeeth = quick.ApplicableTeeth };
            step.PrepareAction();
            step.Run();
            Assert.Equal(2, scene.ViewerObjects.OfType<ArrowObject>().Count());
            step.UndoAction();
            Assert.Empty(step.Dies);
            Assert.Empty(scene.ViewerObjects.OfType<ArrowObject>());
        }

        [Fact]
        public void PreOpDiesGetTheirBoresOnTheOriginalTeeth()
        {
            Scene scene = Load("diewithbore");
            scene.Jaw.ModelBuilderSettings = UnplatedModel(ModelType.ClassType.PreOp);
            // Before the preparation the teeth are their original meshes, no dies: 12's stands at x 75.
            foreach (Tooth t in scene.Jaw.Teeth.Where(t => t[ToothPartType.Die] != null))
            {
                var original = new ToothPart(ToothPartType.TOOTH_PART_ORIGINAL_MESH, scene);
                original.SetMeshFrom(t[ToothPartType.Die], false);
                original.MatrixToWorld = t[ToothPartType.Die].MatrixToWorld;
                t.RemovePart(t[ToothPartType.Die]);
                t.AddPart(original);
            }
            scene.Jaw.Teeth.Single(t => t.ToothNumber == 12)[ToothPartType.TOOTH_PART_ORIGINAL_MESH].MatrixToWorld = Matrix4.Translation(new Vec3(75, 0, 0));
            int priority = 0;
            var preop = new ModelDieWithBorePreopProcessor();
            preop.ApplicableTeeth = preop.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
            preop.PrepareAction();
            preop.Run();
            Assert.Equal(new[] { 12, 11 }, preop.Dies.Select(d => d.Tooth.ToothNumber).ToArray());
            Assert.Equal(75, preop.Dies[0].Origin.x, 6);
        }

        [Fact]
        public void AlignmentPlanesAreShownUntilUndone()
        {
            Scene scene = Load("modelalignment");
            scene.Jaw.ModelBuilderSettings = new ModelBuilderSettings();
            scene.Jaw.ModelBuilderSettings.SetCurrentAlignmentPlanes(null, new CPlane(Vec3.AxisZ, new Vec3(0, 0, 10)), null);
            var processor = new ModelAlignmentPlaneVisualizerProcessor { ApplicableTeeth = scene.Jaw.Teeth.ToList() };
            processor.DoNonInteractivePrepareAndFinalizeAction();
            // Only the upper plane is set: it is labelled at its point.
            TextObject label = scene.ViewerObjects.OfType<TextObject>().Single();
            Assert.Equal("Upper", label.Text);
            Assert.Equal(10, label.Location.z, 6);
            processor.UndoAction();
            Assert.True(label.IsDisposedViewerObject);
        }
    }
}
