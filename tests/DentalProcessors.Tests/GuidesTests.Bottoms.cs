using System;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>The guide bottom and the undercuts against its insertion direction.</summary>
    public partial class GuidesTests
    {
        [Fact]
        public void GuideBottomStopsAtItsLicenceCheck()
        {
            foreach (string step in new[] { "SurgicalGuideBottomProcessor", "FixationGuideBottomProcessor", "MasterGuideBottomProcessor" })
            {
                var (exit, output) = Start.Run(step, GuidesCase);
                Assert.Equal(3, exit);
                Assert.Contains("licence module 34 is not activated", output);
            }
        }

        [Fact]
        public void GuideBottomShowsTheUndercutsAgainstTheInsertionDirection()
        {
            Scene scene = LoadGuides();
            Jaw jaw = scene.Jaw;
            ToothPart scan = jaw.AllPartsOfType(ToothPartType.LowerJawScan)[0];
            ToothPart bottom = jaw.AllPartsOfType(ToothPartType.SurgicalGuideBottom)[0];
            jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[JawType.Lower] = new SurgicalGuideDesignInformation { PartUsedForGuideDesign = scan };
            Func<double[]> marks = () => scan.GetMeshData_DoubleArray(SurgicalGuideBottomProcessor.MetaDataKeyForUndercutTextureCoordinates);

            using (var step = new SurgicalGuideBottomProcessor())
            {
                step.ApplicableTeeth = jaw.Teeth.ToList();
                step.PrepareAction();
                Assert.Same(scan, step.SelectedBottomBaseMesh);

                // Put on from above, the flat scan has no undercut; from below, all of it is one.
                step.InsertionDirection = new Vec3(0, 0, 1);
                Assert.Equal(new double[] { 0, 0, 0, 0 }, marks());
                Assert.NotNull(scan.GetTexture(2));
                // A new direction makes the designed bottom out of date: it is hidden.
                Assert.False(bottom.Visible);
                step.InsertionDirection = new Vec3(0, 0, -1);
                Assert.Equal(new double[] { 1, 1, 1, 1 }, marks());

                step.HideUndercuts();
                Assert.Null(scan.GetTexture(2));
                step.InsertionDirection = null;
                Assert.Null(marks());
            }
        }
    }
}
