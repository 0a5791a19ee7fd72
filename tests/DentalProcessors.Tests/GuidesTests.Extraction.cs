using System.Drawing;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using Xunit;
using static DentalData.SurgicalGuideData;

namespace DentalProcessors.Tests
{
    /// <summary>The extraction of the guide's bottom surface and the gingiva contact surface.</summary>
    public partial class GuidesTests
    {
        [Fact]
        public void GuideSurfaceExtractionStopsAtItsLicenceCheck()
        {
            foreach (string step in new[] { "ExtractSurgicalGuideBottomProcessor", "SurgicalGuideExtractGingivaContactSurfaceForStaticJawProcessor", "SurgicalGuideExtractGingivaContactSurfaceForMovingJawProcessor", "FixationGuideExtractGingivaContactSurfaceProcessor" })
            {
                var (exit, output) = Start.Run(step, GuidesCase);
                Assert.Equal(3, exit);
                Assert.Contains("licence module 34 is not activated", output);
            }
            // Behind the start's question the step asks module 11 itself and refuses.
            int priority = 0;
            using (var step = new ExtractSurgicalGuideBottomProcessor())
                Assert.Empty(step.GetApplicableTeeth(LoadGuides().Jaw.Teeth, ref priority));
        }

        [Fact]
        public void GuideSurfaceIsExtractedFromTheGuidesBaseMesh()
        {
            Scene scene = LoadGuides();
            Jaw jaw = scene.Jaw;
            ToothPart scan = jaw.AllPartsOfType(ToothPartType.LowerJawScan)[0];
            var ridge = new ImplantJawRidgeSplineCurveController();
            ImplantPlanningHelper.ImplantJawRidgeSplineCurveController = ridge;
            using (var step = new ExtractSurgicalGuideBottomProcessor())
            {
                step.ApplicableTeeth = jaw.Teeth.ToList();
                // Before a base mesh was chosen it takes the first base mesh type the teeth hold.
                Assert.Equal(ToothPartType.BaseMesh, step.GetInputToothPartType());
                ToothPart precision = Plate(scene, Tooth(scene, 36), ToothPartType.PrecisionBaseMesh);
                Assert.Same(precision, step.GetInputMesh());

                jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[JawType.Lower] = new SurgicalGuideDesignInformation { PartUsedForGuideDesign = scan };
                step.PrepareAction();
                Assert.Same(scan, step.GetInputMesh());
                // The jaw ridge's edit handle of the planning is let go.
                Assert.True(ridge.IsDisposed);
                Assert.Null(ImplantPlanningHelper.ImplantJawRidgeSplineCurveController);
                Assert.True(step.SetExtractionMode(step.GetSupportedExtractionModes()));

                // The brush marks go with the step.
                scan.SetTexture(step.BrushTextureId, true, ITexture.CreateDiscreteColorTexture1D(scene, true, new[] { Color.Red }));
                step.FinalizeAction();
                Assert.Null(scan.GetTexture(step.BrushTextureId));
            }
        }

        [Fact]
        public void ExtractedSurfaceTypeFollowsThePlanning()
        {
            Scene scene = LoadGuides();
            Jaw jaw = scene.Jaw;
            ToothPart scan = jaw.AllPartsOfType(ToothPartType.LowerJawScan)[0];
            using (var step = new ExtractSurgicalGuideBottomProcessor())
            {
                Assert.Equal(ToothPartType.ExtractedBaseMesh, step.GetOutputToothPartType());
                step.ApplicableTeeth = jaw.Teeth.ToList();
                // A plan not yet approved and not registered precisely: the gingiva surface.
                Assert.Equal(ToothPartType.ExtractedGingivaSurface, step.GetOutputToothPartType());
                jaw.HasImportedImplantPlanningInformationWithPreciseRegistration = true;
                Assert.Equal(ToothPartType.ExtractedBaseMesh, step.GetOutputToothPartType());
                jaw.HasImportedImplantPlanningInformationWithPreciseRegistration = null;
                jaw.ImplantPlanningData.PlanningIsApproved = true;
                Assert.Equal(ToothPartType.ExtractedBaseMesh, step.GetOutputToothPartType());

                // A gingiva surface already cut out of the base mesh keeps its type.
                jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[JawType.Lower] = new SurgicalGuideDesignInformation { PartUsedForGuideDesign = scan };
                Plate(scene, scan.Tooth, ToothPartType.ExtractedGingivaSurface);
                Assert.Equal(ToothPartType.ExtractedGingivaSurface, step.GetOutputToothPartType());
            }
            // The fixation guide's step reads the fixation guide's design, which has none.
            using (var fixation = new FixationGuideExtractGingivaContactSurfaceProcessor())
            {
                fixation.ApplicableTeeth = jaw.Teeth.ToList();
                Assert.Equal(ToothPartType.ExtractedBaseMesh, fixation.GetOutputToothPartType());
                Assert.True(fixation.IsFixationGuideProcessor());
            }
        }

        [Fact]
        public void GingivaContactSurfaceStepsKeepToTheirJaw()
        {
            Scene scene = LoadGuides();
            Jaw jaw = scene.Jaw;
            var t16 = new Tooth(16);
            jaw.AddTooth(t16);
            Tooth t36 = Tooth(scene, 36);
            int priority = 0;
            using (var moving = new SurgicalGuideExtractGingivaContactSurfaceForMovingJawProcessor())
            using (var @static = new SurgicalGuideExtractGingivaContactSurfaceForStaticJawProcessor())
            using (var both = new ExtractSurgicalGuideBottomProcessor())
            {
                Assert.Null(moving.IsApplicableTooth(t16, jaw.Teeth, ref priority));
                Assert.False(moving.IsApplicableTooth(t36, jaw.Teeth, ref priority));
                Assert.Null(@static.IsApplicableTooth(t36, jaw.Teeth, ref priority));
                Assert.False(@static.IsApplicableTooth(t16, jaw.Teeth, ref priority));
                // The guide bottom's own step (on a tooth with its base mesh) is not for a planning of both jaws.
                t36.AddPart(new ToothPart(ToothPartType.BaseMesh, scene));
                Assert.NotEqual(false, both.IsApplicableTooth(t36, jaw.Teeth, ref priority));
                jaw.ImplantPlanningData.SelectedJawForPlanning = JawType.UpperAndLower;
                Assert.False(both.IsApplicableTooth(t36, jaw.Teeth, ref priority));

                // The moving jaw keeps its own workflow.
                moving.ApplicableTeeth = new[] { t16 }.ToList();
                @static.ApplicableTeeth = new[] { t36 }.ToList();
                moving.SetSurgicalGuideWorkflowMode(SurgicalGuideWorkflows.CombinationalWorkflow);
                @static.SetSurgicalGuideWorkflowMode(SurgicalGuideWorkflows.SGStandaloneWorkflow);
                Assert.Equal(SurgicalGuideWorkflows.CombinationalWorkflow, moving.GetSurgicalGuideWorkflowMode());
                moving.ResetSurgicalGuideWorkflowMode();
                Assert.Null(moving.GetSurgicalGuideWorkflowMode());
                Assert.Equal(SurgicalGuideWorkflows.SGStandaloneWorkflow, @static.GetSurgicalGuideWorkflowMode());

                // The moving jaw's step cuts the surface out of the moving jaw's guide base mesh.
                ToothPart upperBase = Plate(scene, t16, ToothPartType.BaseMeshUpperGingiva);
                jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[JawType.Upper] = new SurgicalGuideDesignInformation { PartUsedForGuideDesign = upperBase };
                Assert.Same(upperBase, moving.GetInputMesh());
            }
        }
    }
}
