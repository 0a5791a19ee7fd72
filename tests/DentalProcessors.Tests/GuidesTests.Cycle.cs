using System.Linq;
using DentalData;
using DentalHelperLib;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Job P23, the guide merge and freeform steps (built with the cross-part cycle).</summary>
    public partial class GuidesTests
    {
        [Fact]
        public void P23_GuideMergeStopsAtItsLicenceAndBehindItRecordsTheMergedGuides()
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
    }
}
