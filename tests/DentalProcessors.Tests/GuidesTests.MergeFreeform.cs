using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using Xunit;
using static DentalData.SurgicalGuideData;

namespace DentalProcessors.Tests
{
    /// <summary>The guide merge and freeform steps.</summary>
    public partial class GuidesTests
    {
        [Fact]
        public void GuideMergeStopsAtItsLicenceAndBehindItRecordsTheMergedGuides()
        {
            foreach (string step in new[] { "SurgicalGuideMergePartsProcessor", "SurgicalGuideMergeFixationGuideProcessor", "SurgicalGuideFreeformMergedProcessor", "SurgicalGuideFreeformMergedFixationGuideProcessor" })
            {
                var (exit, output) = Start.Run(step, GuidesCase);
                Assert.Equal(3, exit);
                Assert.Contains("licence module 34 is not activated", output);
            }

            Scene scene = LoadGuides();
            ToothPart guide = Plate(scene, Tooth(scene, 46), ToothPartType.SurgicalGuideMergedTrayAndFixationGuide);
            ToothPart scan = scene.Jaw.AllPartsOfType(ToothPartType.LowerJawScan)[0];
            using (var merge = new SurgicalGuideMergePartsProcessor())
            {
                merge.ApplicableTeeth = scene.Jaw.Teeth.ToList();
                merge.PrepareAction();
                // A merge replaces the merged guides and keeps every other part.
                Assert.False(merge.AlwaysKeepThisExistingMergedPart(guide));
                Assert.True(merge.AlwaysKeepThisExistingMergedPart(scan));
                merge.FinalizeAction();
            }
            Assert.Equal(ImplantPlanningHelper.GetChecksumOfMesh(guide), scene.Jaw.SurgicalGuideData.ChecksumsOfMergedParts[guide]);
            Assert.True(guide.GetProcessorsUsed(typeof(SurgicalGuideMergePartsProcessor)));
        }

        [Fact]
        public void GuideMergesMakeThePartTheyNameFromTheGuidesParts()
        {
            Scene scene = LoadGuides();
            Tooth t46 = Tooth(scene, 46), t36 = Tooth(scene, 36);
            // The guide's top on both sites, its bottom (from the case) on 46, a sleeve support on each site.
            ToothPart top = Plate(scene, t46, ToothPartType.SurgicalGuideTop);
            t36.AddPart(top);
            Plate(scene, t46, ToothPartType.SurgicalGuideSleeveSupport);
            Plate(scene, t36, ToothPartType.SurgicalGuideSleeveSupport);
            // The fixation guide's top and bottom on 36.
            Plate(scene, t36, ToothPartType.FixationGuideTop);
            Plate(scene, t36, ToothPartType.DesignedFixationGuide);
            using (var merge = new SurgicalGuideMergePartsProcessor { ApplicableTeeth = { t46, t36 } })
            using (var fixation = new SurgicalGuideMergeFixationGuideProcessor { ApplicableTeeth = { t36 } })
            {
                merge.InvokeRunInternalOnSingleTooth(t46);
                merge.InvokeRunInternalOnSingleTooth(t36);
                ToothPart guide = Assert.Single(merge.currentResults);
                Assert.Equal(ToothPartType.SurgicalGuideMergedTrayAndFixationGuide, guide.PartType);
                Assert.Same(guide, t36[ToothPartType.SurgicalGuideMergedTrayAndFixationGuide]);
                // Top, bottom (2 triangles), both sleeve supports and the fixation guide's top and bottom.
                Assert.Equal(7, guide.TriangleCount);
                Assert.Null(t46[ToothPartType.MergedCrownsAndAppliances]);

                fixation.InvokeRunInternalOnSingleTooth(t36);
                fixation.InvokeRunInternalOnSingleTooth(t46);
                // The fixation guide's top and bottom, no sleeve support; 46 holds no fixation guide: nothing.
                Assert.Equal(2, t36[ToothPartType.ConstructionBasePreview].TriangleCount);
                Assert.Null(t46[ToothPartType.ConstructionBasePreview]);
            }
        }

        [Fact]
        public void GuideFreeformTellsWhetherStackedGuidesIntersect()
        {
            Scene scene = LoadGuides();
            ToothPart baseGuide = Plate(scene, Tooth(scene, 46), ToothPartType.SurgicalGuideMergedGuideRoot);
            ToothPart stackedGuide = Plate(scene, Tooth(scene, 46), ToothPartType.SurgicalGuideMergedTrayAndFixationGuide);
            // Tilted through the base guide.
            stackedGuide.MatrixToWorld = Matrix4.Rotation(Vec3.AxisX, 0.5, new Vec3(0, 1, 0));
            var baseLayer = new SurgicalGuideLayerInformation { JawType = JawType.Lower, IsBaseLayer = true, MergedSurgicalGuide = baseGuide };
            scene.Jaw.SurgicalGuideData.AddSurgicalGuideLayer(baseLayer);
            scene.Jaw.SurgicalGuideData.AddSurgicalGuideLayer(new SurgicalGuideLayerInformation { JawType = JawType.Lower, IsUsedAsStackableLayer = true, MergedSurgicalGuide = stackedGuide });
            using (var step = new SurgicalGuideFreeformMergedProcessor())
            {
                step.ApplicableTeeth = scene.Jaw.Teeth.ToList();
                step.PrepareAction();
                Assert.True(step.HasIntersectionWithStackedGuides(baseLayer));
                stackedGuide.MatrixToWorld = Matrix4.Translation(new Vec3(0, 0, 5));
                step.UpdateIntersectionStateOfAllStackedGuideLayers();
                Assert.False(step.HasIntersectionWithStackedGuides(baseLayer));
                step.FinalizeAction();
            }
        }
    }
}
