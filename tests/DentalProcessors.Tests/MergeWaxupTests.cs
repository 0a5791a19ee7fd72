using System;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Merging, the wax-up, over-press and the bridge split.</summary>
    public class MergeWaxupTests
    {
        private static string WaxupCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "waxup", "waxup.case");

        private static Tooth Tooth(Jaw jaw, int number) => jaw.Teeth.Single(t => t.ToothNumber == number);

        [Fact]
        public void MergeFindsTheWaxupBridgeAndMergesASingleCrownWithTheRecordOfItsSource()
        {
            var (exit, output) = Start.Run("MergePartsProcessor", WaxupCase);
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 100): 21 11 22", output);
            Assert.Contains("Bridge to merge: 11 21.", output);
            Assert.Contains("MergedCrownsAndAppliances: 8 vertices, 12 triangles, centre (4, 4, 4)", output);
            // Undo leaves nothing merged.
            Assert.Contains("Nothing changed.", Start.Run("MergePartsProcessor", WaxupCase, "--undo").Output);

            Jaw jaw = ProcessorHost.CaseFile.Load(WaxupCase).Jaw;
            Tooth t22 = Tooth(jaw, 22);
            using (var merge = new MergePartsProcessor())
            {
                merge.ApplicableTeeth = new[] { Tooth(jaw, 21), Tooth(jaw, 11), t22 }.ToList();
                Assert.Equal(new[] { 11, 21 }, merge.FindBridgesToMerge(merge.ApplicableTeeth, false).Single().Select(t => t.ToothNumber));
                merge.InvokeRunInternalOnSingleTooth(t22);
                // The anatomic crown (not the framework under it) is merged.
                ToothPart merged = t22[ToothPartType.MergedCrownsAndAppliances];
                Assert.Equal(new Vec3(4, 4, 4), merged.GetCenter());
                Assert.Equal("Anatomic", merged.GetMeshData_String("SubObject_TypeString_0"));
                Assert.Equal(22, merged.GetMeshData_Int("SubObject_ToothNumber_0"));
                Assert.True(merged.GetProcessorsUsed(typeof(MergePartsProcessor)));
            }
        }

        [Fact]
        public void WaxUpStopsAtItsLicenceAndBehindItSplitsTheWaxupIntoTheTeethsAnatomicParts()
        {
            var (exit, output) = Start.Run("WaxUpProcessor", WaxupCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 10 is not activated", output);

            Jaw jaw = ProcessorHost.CaseFile.Load(WaxupCase).Jaw;
            Tooth t11 = Tooth(jaw, 11), t21 = Tooth(jaw, 21);
            using (var waxup = new WaxUpProcessor())
            {
                waxup.ApplicableTeeth = new[] { t11, t21 }.ToList();
                waxup.FinalizeAction();
                Assert.Equal(2, waxup.CurrentResults.Count);
                // Each tooth gets the block over its own stump.
                Assert.Equal(12, t11[ToothPartType.Anatomic].TriangleCount);
                Assert.True(t11[ToothPartType.Anatomic].GetCenter().x < 6);
                Assert.True(t21[ToothPartType.Anatomic].GetCenter().x > 10);
            }
        }

        [Fact]
        public void WaxupBottomStopsAtItsLicenceAndBehindItTakesGapsOfItsOwnStartingFromTheCrowns()
        {
            var (exit, output) = Start.Run("WaxupBottomProcessor", WaxupCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 5 is not activated", output);

            Tooth t11 = Tooth(ProcessorHost.CaseFile.Load(WaxupCase).Jaw, 11);
            t11.SetConstructionParam(ConstructionParam.CementGapMargin, 0.05);
            // A wax-up spacing of its own on the tooth asks for the wax-up's own gap parameters.
            t11.SetConstructionParam(ConstructionParam.WaxupBottomAdditionalSpacingMarginFromMinThickness, 0.2);
            using (var bottom = new WaxupBottomProcessor())
            {
                bottom.DerivedProcessorGenerateMissingConstructionParams(new[] { t11 }.ToList());
                Assert.Equal(ConstructionParam.WaxupBottomCementGapMarginFromMinThickness, bottom.DerivedProcessorConstructionParamDictionary[ConstructionParam.CementGapMargin]);
                Assert.Equal(0.05, t11.GetConstructionParam(ConstructionParam.WaxupBottomCementGapMarginFromMinThickness, false));
            }
        }

        [Fact]
        public void ResnapTakesTheWaxupOffATeethThatIsNoLongerUnderIt()
        {
            Jaw jaw = ProcessorHost.CaseFile.Load(WaxupCase).Jaw;
            Tooth t11 = Tooth(jaw, 11), t21 = Tooth(jaw, 21);
            ToothPart waxup = t11[ToothPartType.Waxup];
            // The user moved the stump of 21 away, out from under the waxup.
            t21[ToothPartType.Preparation].MatrixToWorld = Matrix4.Translation(new Vec3(30, 0, 0));
            Assert.Equal(new[] { t21 }, WaxUpProcessor.ResnapWaxup(waxup, (Tooth)null, null));
            Assert.Equal(new[] { t11 }, waxup.Teeth);
        }

        [Fact]
        public void OverPressStopsAtItsLicenceAndBehindItMakesThePartThatNeedsNoUpdateUntilItsSourceMoves()
        {
            var (exit, output) = Start.Run("OverPressProcessor", WaxupCase);
            Assert.Equal(3, exit);

            Tooth t22 = Tooth(ProcessorHost.CaseFile.Load(WaxupCase).Jaw, 22);
            using (var overpress = new OverPressProcessor())
            {
                overpress.ApplicableTeeth = new[] { t22 }.ToList();
                overpress.PrepareAction();
                overpress.UpdateActionForTooth(t22);
                // FinalizeAction's merge data update (its warning display needs WPF, which Mono lacks).
                ToothPart part = t22[ToothPartType.OverPressed];
                OverPressProcessor.UpdateOverpressMergeData(t22, part);
                Assert.Equal(12, part.TriangleCount);
                Assert.Equal(new Vec3(0, 0, 1), part.AxisOcclusal);
                Assert.False(OverPressProcessor.DoesOverpressPartRequireUpdate(part));
                t22[ToothPartType.Anatomic].ApplyTransformationToMeshRelative(Matrix4.Translation(new Vec3(0, 0, 1)));
                Assert.True(OverPressProcessor.DoesOverpressPartRequireUpdate(part));
            }
        }

        [Fact]
        public void BridgeSplitStartsOnTheMiddleToothOfAThreeUnitBridge()
        {
            Jaw jaw = ProcessorHost.CaseFile.Load(WaxupCase).Jaw;
            using (var split = new BridgeSplitProcessor { AcceptsNonSLMPart = true })
            {
                // The user starts the step on the bridge.
                int priority = 0;
                split.ApplicableTeeth = split.GetApplicableTeeth(Tooth(jaw, 23)[ToothPartType.CrownZirconia].Teeth, ref priority);
                Assert.Equal(new[] { 23, 24, 25 }, split.ApplicableTeeth.Select(t => t.ToothNumber));
                split.PrepareAction();
                Assert.Same(Tooth(jaw, 23)[ToothPartType.CrownZirconia], split.CurrentBridge);
                Assert.Equal(24, split.CurrentTooth.ToothNumber);
            }
        }

        [Fact]
        public void BridgeSplitIsOfferedOnAnSLMBridgeUnlessOneOfItsTeethForbidsIt()
        {
            Jaw jaw = ProcessorHost.CaseFile.Load(WaxupCase).Jaw;
            Tooth(jaw, 23)[ToothPartType.CrownZirconia].PartType = ToothPartType.CrownSiO2;
            using (var split = new BridgeSplitProcessor())
            {
                int priority = 0;
                Assert.Equal(new[] { 23, 24, 25 }, split.GetApplicableTeeth(Tooth(jaw, 23)[ToothPartType.CrownSiO2].Teeth, ref priority).Select(t => t.ToothNumber));
                Tooth(jaw, 24).SetConstructionParam(ConstructionParam.BridgeSplitDisabledForThisTooth, 1);
                Assert.Empty(split.GetApplicableTeeth(Tooth(jaw, 23)[ToothPartType.CrownSiO2].Teeth, ref priority));
            }
        }
    }
}
