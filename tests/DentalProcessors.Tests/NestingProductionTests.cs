using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Nesting parts into blanks, production blanks.</summary>
    public partial class NestingProductionTests
    {
        private static string NestingCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "nesting", "nesting.case");

        private static string ProductionCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "production", "production.case");

        private static string Names(IEnumerable<ToothPartType> types) => string.Join(" ", types);

        private static Tooth ToothOf(Scene scene, int number) => scene.Jaw.Teeth.Single(t => t.ToothNumber == number);

        private static unsafe ToothPart AddPart(Scene scene, Tooth tooth, ToothPartType type)
        {
            var part = new ToothPart(type, scene);
            part.SetMesh(DentalBase.IMesh.Create(3, 1));
            tooth.AddPart(part);
            return part;
        }

        [Fact]
        public void ImportOfExternalFilesForNestingStopsAtItsLicence()
        {
            var (exit, output) = Start.Run("NestingImportExternalFilesProcessor", NestingCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 3 is not activated", output);
        }

        [Fact]
        public void ProductionBlanksGetOneUnitPerBridgeAndPerSingleCrown()
        {
            var (exit, output) = Start.Run("ProductionBlankProcessor", ProductionCase);
            Assert.Equal(0, exit);
            Assert.Contains("Production unit: AnatomicPart of tooth 16, MergedBridge of tooth 14/15/16, AnatomicPart of tooth 14", output);
            Assert.Contains("Production unit: AnatomicPart of tooth 21" + Environment.NewLine, output);
            // Standard blanks only: the abutment gets none.
            Assert.DoesNotContain("SelectedAbutment of tooth 36", output);
        }

        [Fact]
        public void NestingProductionStopsAtItsLicence()
        {
            var (exit, output) = Start.Run("NestingProductionProcessor", ProductionCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 3 is not activated", output);
        }

        [Fact]
        public void AbutmentModeMakesOneUnitPerAbutmentUnlessItIsAPremillCase()
        {
            var scene = ProcessorHost.CaseFile.Load(ProductionCase);
            var teeth = scene.Jaw.Teeth;
            var units = AbutmentProductionBlankProcessor.GetProductionUnits(teeth, false);
            Assert.Equal("SelectedAbutment", Names(units.Select(u => u.Single().PartType)));

            // Both modes: the bridge and crown units first, then the abutment.
            Assert.Equal(3, ProductionBlankProcessor.GetProductionUnits(teeth, false, ProductionBlankTypeMode.All).Count);

            ToothOf(scene, 36).ImplantConfig = new ImplantConfig { SelectedContainsPremill = true };
            Config.ApplicationSettings.ProductionBlankProcessorIgnorePremillAbutments = true;
            try
            {
                Assert.Empty(AbutmentProductionBlankProcessor.GetProductionUnits(teeth, false));
            }
            finally
            {
                Config.ApplicationSettings.ProductionBlankProcessorIgnorePremillAbutments = false;
            }
        }

        [Fact]
        public void ForbiddenMaterialDropsTheWholeUnit()
        {
            var scene = ProcessorHost.CaseFile.Load(ProductionCase);
            ToothOf(scene, 14)[ToothPartType.AnatomicPart].Material = "Wax red";
            ToothOf(scene, 21)[ToothPartType.AnatomicPart].Material = "Zirconia";
            Config.ApplicationSettings.ProductionBlankProcessorMaterialForbiddenRegEx = "^wax";
            try
            {
                Assert.False(ProductionBlankProcessor.IsProductionBlankAllowedOrForbiddenMaterial("Wax red"));
                Assert.True(ProductionBlankProcessor.IsProductionBlankAllowedOrForbiddenMaterial("Zirconia"));
                var units = ProductionBlankProcessor.GetProductionUnits(scene.Jaw.Teeth, false, ProductionBlankTypeMode.Standard);
                // The bridge holds the wax crown of 14: the whole bridge gets no blank.
                Assert.Equal(new[] { 21 }, units.Select(u => u.Single().Tooth.ToothNumber));
            }
            finally
            {
                Config.ApplicationSettings.ProductionBlankProcessorMaterialForbiddenRegEx = null;
            }
            Assert.Null(ProductionBlankProcessor.IsProductionBlankAllowedOrForbiddenMaterial("Wax red"));
        }

        [Fact]
        public void BlankModeChoosesTheInputPartsAndModifiedBlankTypes()
        {
            Assert.Equal(NestingProductionProcessor.GetInputPartsDependingOnProduceAbutmentsOnlyMode(ProductionBlankTypeMode.Standard).ToArray(), NestingProductionProcessor.GetInputPartsDependingOnProduceAbutmentsOnlyMode(null).ToArray());
            Assert.Empty(NestingProductionProcessor.GetInputPartsDependingOnProduceAbutmentsOnlyMode(ProductionBlankTypeMode.None));
            Assert.Equal(4, NestingProductionProcessor.GetInputPartsDependingOnProduceAbutmentsOnlyMode(ProductionBlankTypeMode.All).Count);
            Assert.Equal("ProductionBlankAbutment ProductionSupportAbutment ProductionDecorationAbutment", Names(ProductionBlankProcessor.GetModifiedParts(ProductionBlankTypeMode.Abutments)));
            Assert.Throws<ArgumentException>(() => ProductionBlankProcessor.GetProductionBlankSupportTypeForBlankType(ToothPartType.AnatomicPart));
        }

        [Fact]
        public void UndoOfProductionBlanksRestoresTheFinishedMarks()
        {
            var scene = ProcessorHost.CaseFile.Load(ProductionCase);
            using (var processor = new ProductionBlankProcessor { ApplicableTeeth = scene.Jaw.Teeth.ToList() })
            {
                processor.PrepareAction();
                ToothPart crown = ToothOf(scene, 21)[ToothPartType.AnatomicPart];
                crown.SetMeshData_Int("ProductionBlankFinishedWithBlank", 1);
                crown.SetProcessorsUsed(typeof(ProductionBlankProcessor));
                processor.UndoAction();
                Assert.Null(crown.GetMeshData_Int("ProductionBlankFinishedWithBlank"));
                Assert.Equal(0, crown.GetProcessorsUsedCount(typeof(ProductionBlankProcessor)));
            }
            // A part the step had already worked on before gets its earlier count back.
            scene = ProcessorHost.CaseFile.Load(ProductionCase);
            using (var processor = new ProductionBlankProcessor { ApplicableTeeth = scene.Jaw.Teeth.ToList() })
            {
                ToothPart crown = ToothOf(scene, 21)[ToothPartType.AnatomicPart];
                crown.SetProcessorsUsed(typeof(ProductionBlankProcessor));
                processor.PrepareAction();
                crown.SetProcessorsUsed(typeof(ProductionBlankProcessor));
                processor.UndoAction();
                Assert.Equal(1, crown.GetProcessorsUsedCount(typeof(ProductionBlankProcessor)));
            }
        }

        [Fact]
        public void BlankAlignmentHoldsTheAggregateInAFrameAlongItsOcclusalAxisAndUndoRepairsIt()
        {
            var scene = new Scene();
            var tooth = new Tooth(11);
            scene.Jaw.AddTooth(tooth);
            ToothPart aggregate = AddPart(scene, tooth, ToothPartType.ProstheticProductionBlankAlignmentPartAggregateUpper);
            aggregate.SetMeshData_Direction("OcclusalDirection", new Vec3(0, 1, 0), true, true);
            aggregate.SetMeshData_Matrix4("ProstheticToothPresetMatrixSinceModelAnalysisPlacement", Matrix4.Identity);
            using (var processor = new ProstheticProductionBlankAlignmentProcessor { ApplicableTeeth = new List<Tooth> { tooth } })
            {
                processor.UndoActionStoreBackup(true);
                processor.PrepareAction();
                processor.FinalizeAction();
                // Held by the edit frame along its occlusal axis and not turned, the blank keeps its place.
                Assert.True(aggregate.MatrixToWorld.isIdentity);
                // A placement gone NaN is not "equal" to the backup: undo puts the backup back.
                aggregate.MatrixToWorld = Matrix4.Translation(new Vec3(double.NaN, 0, 0));
                processor.UndoAction();
                Assert.True(aggregate.MatrixToWorld.isIdentity);
            }
        }

        /// <summary>A premilled crown on the tooth, nested in a filled blank (with its support) through the tooth's merged crown: the merged crown (the part produced) and the blank.</summary>
        private static (ToothPart Crown, ToothPart Blank) AddNestedPremillCrown(Scene scene, int number)
        {
            var tooth = new Tooth(number) { ImplantConfig = new ImplantConfig { SelectedContainsPremill = true } };
            scene.Jaw.AddTooth(tooth);
            // A premill abutment case needs its basal adaption offset set (unset reads as NaN).
            tooth.SetConstructionParam(ConstructionParam.CrownFanBasalAdaptionOffset, 0);
            AddPart(scene, tooth, ToothPartType.FullAnatomyCrown);
            AddPart(scene, tooth, ToothPartType.Stumpf);
            ToothPart merged = AddPart(scene, tooth, ToothPartType.MergedCrownsAndAppliances);
            ToothPart blank = AddPart(scene, tooth, ToothPartType.ProductionBlank);
            AddPart(scene, tooth, ToothPartType.ProductionSupport);
            blank.MergedPartSourceToothPartAdd(merged);
            return (merged, blank);
        }

        [Fact]
        public void NextPartToProduceSkipsDisabledAndAlreadyProducedParts()
        {
            var scene = new Scene();
            var (crown21, blank21) = AddNestedPremillCrown(scene, 21);
            var (crown22, blank22) = AddNestedPremillCrown(scene, 22);
            var teeth = scene.Jaw.Teeth;
            var mode = ProductionBlankTypeMode.AllForReportGeneration;
            bool allowInWizard = false;
            Config.ApplicationSettings.NestingProductionProcessorAllowPremillAbutments = true;
            try
            {
                Assert.Same(blank21, NestingProductionProcessor.GetProductionBlankOfPartToProduce(crown21, mode));
                Assert.Same(crown21, NestingProductionProcessor.GetNextSuggestedPartToProduce(teeth, mode, false, ref allowInWizard));
                Assert.Same(crown21, NestingProductionProcessor.GetNextSuggestedPartToProduce(teeth, ProductionBlankTypeMode.Standard, false, ref allowInWizard));

                // A produced part waits behind the untouched one.
                crown21.SetProcessorsUsed(typeof(NestingProductionFinishedProcessor));
                Assert.Same(crown22, NestingProductionProcessor.GetNextSuggestedPartToProduce(teeth, mode, false, ref allowInWizard));

                // Production switched off for 22: only the produced 21 is left.
                teeth[1].SetConstructionParam(ConstructionParam.NestingProductionMode, (double)NestingProductionMode.DISABLED);
                Assert.Same(crown21, NestingProductionProcessor.GetNextSuggestedPartToProduce(teeth, mode, false, ref allowInWizard));

                // The wizard offers only parts that were produced or whose blank is marked to be produced again.
                teeth[1].SetConstructionParam(ConstructionParam.NestingProductionMode, (double)NestingProductionMode.NONE);
                Config.ApplicationSettings.NestingProductionModeAllowWizardForAlreadyProducedPartsThatMustBeProducedAgain = true;
                Assert.Same(crown21, NestingProductionProcessor.GetNextSuggestedPartToProduce(teeth, mode, true, ref allowInWizard));
                NestingProductionProcessor.MarkBlanksToBeProducedAgainInWizard(new List<ToothPart> { blank22 });
                Assert.Same(crown22, NestingProductionProcessor.GetNextSuggestedPartToProduce(teeth, mode, true, ref allowInWizard));
            }
            finally
            {
                Config.ApplicationSettings.NestingProductionProcessorAllowPremillAbutments = false;
                Config.ApplicationSettings.NestingProductionModeAllowWizardForAlreadyProducedPartsThatMustBeProducedAgain = false;
            }
        }

        [Fact]
        public void AMergedPartIsFinishedWithItsBlankOnlyWhenAllItsSourcesAre()
        {
            var scene = new Scene();
            var tooth = new Tooth(21);
            scene.Jaw.AddTooth(tooth);
            ToothPart anatomic = AddPart(scene, tooth, ToothPartType.AnatomicPart);
            ToothPart reduced = AddPart(scene, tooth, ToothPartType.ReducedWaxup);
            ToothPart merged = AddPart(scene, tooth, ToothPartType.MergedCrownsAndAppliances);
            ToothPart blank = AddPart(scene, tooth, ToothPartType.ProductionBlank);
            foreach (ToothPart source in new[] { anatomic, reduced })
            {
                merged.MergedPartSourceToothPartAdd(source);
                blank.MergedPartSourceToothPartAdd(source);
            }
            anatomic.SetMeshData_Int("ProductionBlankFinishedWithBlank", 1);
            ProductionBlankProcessor.MergePartsOnExistingBlanksTransferMergedSourcePartInfoFromUnmergedSourceToMergedParts(merged);
            Assert.Null(merged.GetMeshData_Int("ProductionBlankFinishedWithBlank"));

            reduced.SetMeshData_Int("ProductionBlankFinishedWithBlank", 1);
            ProductionBlankProcessor.MergePartsOnExistingBlanksTransferMergedSourcePartInfoFromUnmergedSourceToMergedParts(merged);
            Assert.Equal(1, merged.GetMeshData_Int("ProductionBlankFinishedWithBlank"));
            Assert.Contains(merged, blank.MergedPartSourceToothParts);
        }
    }
}
