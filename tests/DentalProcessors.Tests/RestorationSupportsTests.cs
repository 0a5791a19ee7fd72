using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Implant type and abutment support selection, the design limit validation, bars, deleting reconstructions, endo cores and telescopes.</summary>
    public class RestorationSupportsTests
    {
        private static string AbutmentCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "abutment", "abutment.case");

        private static string SupportFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "abutment", "support.obj");

        private static Tooth LoadTooth(string caseFile, int number)
        {
            return ProcessorHost.CaseFile.Load(caseFile).Jaw.Teeth.Single(t => t.ToothNumber == number);
        }

        [Fact]
        public void SelectingNoImplantTakesTheLibraryPartsAndUndoPutsTheTypeBack()
        {
            // From the start the user has chosen no type: the step finds the abutment teeth and changes nothing.
            var (exit, output) = Start.Run("SelectImplantTypeProcessor", AbutmentCase);
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 0): 36 45", output);
            Assert.Contains("Nothing changed.", output);

            Tooth t = LoadTooth(AbutmentCase, 36);
            using (var processor = new SelectImplantTypeProcessor { ApplicableTeeth = { t } })
            {
                processor.m_SelectedImplantType = ImplantType.None;
                processor.FinalizeAction();
                Assert.Equal(ImplantType.None, t.ImplantType);
                Assert.Equal(ImplantType.CustomAbutment, t.RemovedImplantType);
                // The abutment support loaded from the implant library goes; the scan body stays.
                Assert.Null(t[ToothPartType.AbutmentSupport]);
                Assert.NotNull(t[ToothPartType.ImplantScanbody]);
                processor.UndoAction();
                Assert.Equal(ImplantType.CustomAbutment, t.ImplantType);
            }
        }

        [Fact]
        public void LoadAbutmentSupportMarksTheTitanBaseItLoadsAndUndoEmptiesTheSetup()
        {
            var (exit, output) = Start.Run("LoadAbutmentSupportForPlannedImplantsProcessor", AbutmentCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 2 is not activated", output);

            Tooth t = LoadTooth(AbutmentCase, 36);
            var config = new ImplantConfig { SelectedInterfaceFilename = SupportFile };
            using (var processor = new LoadAbutmentSupportForPlannedImplantsProcessor { ApplicableTeeth = { t } })
            {
                processor.PrepareAction();
                Assert.False(LoadAbutmentSupportForPlannedImplantsProcessor.WasImmediateLoadUsed(new List<Tooth> { t }));
                processor.CreateTitanBase(config, t);
                Assert.Same(config, t.ImplantConfigs.AbutmentInterfaceConfig);
                Assert.True(LoadAbutmentSupportForPlannedImplantsProcessor.WasImmediateLoadUsed(new List<Tooth> { t }));
                processor.UndoAction();
                Assert.Empty(t.ImplantConfigSetup.CurrentImplantConfigSetup);
            }
        }

        [Fact]
        public void ReplacingTheTitanBaseWithALockedSupportLoadsTheNewSupport()
        {
            Tooth t = LoadTooth(AbutmentCase, 36);
            var config = new ImplantConfig { SelectedAbutmentSupportFilename = SupportFile, SelectedRotationLockCount = 6 };
            using (var processor = new LoadAbutmentSupportForPlannedImplantsProcessor { ApplicableTeeth = { t } })
            {
                ToothPart old = t[ToothPartType.AbutmentSupport];
                processor.ReplaceTiBaseConfig(t, config);
                // The old support goes and a fresh one is loaded from the new configuration.
                Assert.NotNull(t[ToothPartType.AbutmentSupport]);
                Assert.NotSame(old, t[ToothPartType.AbutmentSupport]);
                Assert.Same(config, t.ImplantConfigs.AbutmentSupportConfig);
            }
        }

        [Fact]
        public void SelectAbutmentSupportForAnExistingImplantForbidsEveryPartWithoutItsLicence()
        {
            var processor = new SelectAbutmentSupportForExistingImplantProcessor();
            Assert.Equal(ToothPartTypeCollection.All.Count, processor.GetForbiddenParts().Count);
            // The refusal is kept: the check is not asked again.
            Assert.Equal(1, Module1.ImplantDongleCheckState);
            Assert.Equal(ToothPartTypeCollection.All.Count, processor.GetForbiddenParts().Count);
        }

        [Fact]
        public void ANewAbutmentSupportPutsANewMinThicknessMarkerOnTheAbutmentBottom()
        {
            Tooth t = LoadTooth(AbutmentCase, 36);
            var bottom = new ToothPart(ToothPartType.AbutmentBottom, t.Jaw.Scene);
            bottom.SetMeshFrom(t[ToothPartType.AbutmentSupport], false);
            t.AddPart(bottom);
            var marker = new ToothPart(ToothPartType.MinThicknessMarker, t.Jaw.Scene);
            t.AddPart(marker);
            using (var processor = new SelectAbutmentSupportForExistingImplantProcessor { CurrentTooth = t })
                processor.FinalizeAction();
            ToothPart made = t[ToothPartType.MinThicknessMarker];
            Assert.NotNull(made);
            Assert.NotSame(marker, made);
            Assert.Equal(bottom.TriangleCount, made.TriangleCount);
        }

        [Fact]
        public void DesignLimitValidationReportsAnAbutmentAboveItsMaximumHeight()
        {
            Tooth t = LoadTooth(AbutmentCase, 36);
            t.ImplantConfig = new ImplantConfig();
            t.SetConstructionParam(ConstructionParam.AbutmentMaxHeight, 0.01);
            string messages = "";
            List<AbutmentDesignLimitValidatorResult> results = AbutmentDesignLimitValidator.ValidateAbutmentDesignLimits(new List<Tooth> { t }, null, ref messages, new List<ToothPart>(), false);
            Assert.Contains(results, r => r.ValidatorType == AbutmentDesignLimitValidatorType.AbutmentHeight && r.Error);
            Assert.Contains("AbutmentMaxHeightLimitViolation", messages);
        }

        [Fact]
        public void BarStepTakesThePillarEditPartsOffItsTeethWhenItEnds()
        {
            var (exit, output) = Start.Run("BarProcessor", AbutmentCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 8 is not activated", output);

            var scene = new Scene();
            var t = new Tooth(36) { ReconstructionType = ReconstructionType.CROWN_ON_MERGED };
            scene.Jaw.AddTooth(t);
            var bar = new BarEditInterface { PartType = ToothPartType.BAR, IsEditEnabled = true };
            t.AddPart(bar);
            var pillar = new ToothPart(ToothPartType.BarPillardummyInsDirEdit, scene);
            t.AddPart(pillar);
            using (var processor = new BarProcessor { ApplicableTeeth = { t } })
            {
                Assert.Same(bar, processor.BarEditInterfaceCurrentOrFirst);
                processor.FinalizeAction();
                Assert.False(bar.IsEditEnabled);
                Assert.Null(t[ToothPartType.BarPillardummyInsDirEdit]);
                Assert.True(pillar.IsDisposedViewerObject);
            }
        }

        [Fact]
        public void AllowSuprastructureClearsTheBottomMarkOfAnAbutmentWithoutCrownAndUndoSetsItBack()
        {
            var scene = new Scene();
            var t = new Tooth(36) { ReconstructionType = ReconstructionType.Abutment, ImplantType = ImplantType.Local };
            scene.Jaw.AddTooth(t);
            var abutment = new ToothPart(ToothPartType.Abutment, scene);
            t.AddPart(abutment);
            abutment.SetProcessorsUsed(typeof(CrownBottomProcessor));
            using (var processor = new AllowSuprastructureProcessor())
            {
                int priority = 0;
                processor.ApplicableTeeth = processor.GetApplicableTeeth(new List<Tooth> { t }, ref priority);
                Assert.Equal(new[] { t }, processor.ApplicableTeeth);
                processor.PrepareActionForTooth(t);
                Assert.False(abutment.GetProcessorsUsed(typeof(CrownBottomProcessor)));
                AllowSuprastructureProcessor.UndoAllowedForTheseParts(processor.m_AllowedForTheseParts);
                Assert.True(abutment.GetProcessorsUsed(typeof(CrownBottomProcessor)));
            }
        }

        [Fact]
        public void DeleteReconstructionsTakesTheCrownAndKeepsThePreparationScan()
        {
            var (exit, output) = Start.Run("DeleteReconstructionsProcessor", Start.CrownCase);
            Assert.Equal(0, exit);
            Assert.Contains("Changed.", output);
            Assert.DoesNotContain("AnatomicPart", output.Substring(output.IndexOf("Applicable teeth")));

            Tooth t = LoadTooth(Start.CrownCase, 11);
            ToothPart crown = t[ToothPartType.AnatomicPart];
            // A removable pontic is switched to fixed with its part; undo makes it removable again.
            Tooth pontic = t.Jaw.Teeth.Single(o => o.ToothNumber == 12);
            pontic.SetConstructionParam(ConstructionParam.Restoration, 1.0);
            using (var processor = new DeleteReconstructionsProcessor { ApplicableTeeth = { t, pontic } })
            {
                Assert.Contains(crown, processor.GetPartsToDestroy());
                processor.PrepareAction();
                processor.FinalizeAction();
                Assert.Null(t[ToothPartType.AnatomicPart]);
                Assert.NotNull(t[ToothPartType.PreparationScan]);
                Assert.Equal(0.0, pontic.GetConstructionParam(ConstructionParam.Restoration));
                processor.UndoAction();
                Assert.Equal(1.0, pontic.GetConstructionParam(ConstructionParam.Restoration));
            }
        }

        [Fact]
        public void DeletingThePlanningTakesThePlannedImplantAndGivesTheHeadScanItsModeBack()
        {
            var (exit, output) = Start.Run("DeleteReconstructionsForImplantPlanningProcessor", Start.CrownCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);

            var scene = new Scene();
            var t = new Tooth(36);
            scene.Jaw.AddTooth(t);
            var implant = new ToothPart(ToothPartType.ImplantForImplantPlanning, scene);
            t.AddPart(implant);
            var head = new DicomScan { CurrentVisualizationMode = VoxelationObject.VisualizationMode.MIP_Transparent };
            scene.Jaw.DicomHeadScans.Add(head);
            scene.Jaw.ImplantPlanningData = new ImplantPlanningData();
            using (var processor = new DeleteReconstructionsForImplantPlanningProcessor { ApplicableTeeth = { t } })
            {
                processor.PrepareAction();
                Assert.True(head.DisableUnloadingThisObject);
                head.CurrentVisualizationMode = VoxelationObject.VisualizationMode.Axial;
                processor.FinalizeAction();
                Assert.Null(t[ToothPartType.ImplantForImplantPlanning]);
                Assert.Equal(VoxelationObject.VisualizationMode.MIP_Transparent, head.CurrentVisualizationMode);
            }
        }

        [Fact]
        public void TelescopeTopStartsWithTheSettingsFlagsAndKeepsTheAnatomicTopTheUserSets()
        {
            var scene = new Scene();
            var t = new Tooth(33) { AxisInsertion = Vec3.AxisZ };
            scene.Jaw.AddTooth(t);
            var telescope = new TelescopeEditInterface(scene, t);
            Assert.Equal(Config.ApplicationSettings.TelescopeStandardTypeFlags, telescope.TypeFlags);
            Assert.False(telescope.HasAnatomicTop);
            telescope.HasAnatomicTop = true;
            Assert.Equal(3, telescope.TypeFlags);
            Assert.Same(telescope, t[ToothPartType.InnerTelescope]);
        }

        [Fact]
        public void EndoCoreEditInterfaceKeepsItsEditInformationInTheFinishedCoreAndStartsAgainFromIt()
        {
            var (exit, output) = Start.Run("EndoCoreProcessor", Start.CrownCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 32 is not activated", output);

            var scene = new Scene();
            var t = new Tooth(21) { AxisInsertion = Vec3.AxisZ };
            scene.Jaw.AddTooth(t);
            var factory = new EndoCoreEditInterfaceFactory();
            IEndoCoreEditInterface edit = factory.Create(scene, t);
            Assert.Same(edit, factory.Get(t));
            edit.RoundEdgeSphereRadiusBottom = 0.3f;
            t.SetConstructionParam(ConstructionParam.AbutmentEdgeSphereRadiusTop, 0.7);
            edit.WriteAbutmentTopConstructionParamsFromToothToAbutmentObject(true, new ConstructionParamCollection(ConstructionParam.AbutmentEdgeSphereRadiusTop));
            edit.UpdateAbutmentTopAxis();
            Assert.Equal(1.0, edit.GetAsToothPart().AxisOcclusal.z, 6);

            ((EndoCoreEditInterface)edit).TypeFlags = 3;
            var core = new ToothPart(ToothPartType.PartAbutment, scene);
            Assert.True(edit.StoreAbutmentEditInformationInToothPart(core));
            var again = new EndoCoreEditInterface(scene, new Tooth(22) { AxisInsertion = Vec3.AxisZ });
            Assert.Equal(RetVal.SUCCESS, again.RestoreAbutmentEditInformationFromToothPart(core, true));
            Assert.Equal(0.3f, again.RoundEdgeSphereRadiusBottom);
            Assert.Equal(3, again.TypeFlags);
            Assert.Equal(0.7, again.GetAbutmentTopConstructionParam(ConstructionParam.AbutmentEdgeSphereRadiusTop));
            Assert.Equal(RetVal.INVALID_PARAMS, again.RestoreAbutmentEditInformationFromToothPart(null, true));
        }

        [Fact]
        public void EndoCoreStepStartsAgainFromTheFinishedCoreAndKeepsOneCore()
        {
            bool permitted = Config.ApplicationSettings.PermitEndoCrownDesign;
            try
            {
                Config.ApplicationSettings.PermitEndoCrownDesign = true;
                Tooth t = ProcessorHost.CaseFile.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "margin", "margin.case")).Jaw.Teeth.Single();
                ToothPart scan = t[ToothPartType.Prep];
                scan.PartType = ToothPartType.Preparation;
                var core = new ToothPart(ToothPartType.PartAbutment, scan.Scene);
                core.SetMeshFrom(scan, false);
                core.SetMeshData_Int("AbutmentEditInformationTypeFlags", 3);
                t.AddPart(core);
                using (var endo = new EndoCoreProcessor())
                {
                    endo.ApplicableTeeth = new List<Tooth> { t };
                    endo.PrepareAction();
                    var edit = (EndoCoreEditInterface)t[ToothPartType.EndoCoreEditInterface];
                    Assert.Equal(core.TriangleCount, edit.TriangleCount);
                    Assert.Equal(3, edit.TypeFlags);
                    endo.FinalizeAction();
                    Assert.Single(t.GetAllPartsByType(ToothPartType.PartAbutment));
                }
            }
            finally
            {
                Config.ApplicationSettings.PermitEndoCrownDesign = permitted;
            }
        }

        [Fact]
        public void PrimaryTelescopeForbidsEveryPartWithoutItsLicence()
        {
            var (exit, output) = Start.Run("PrimaryTelescopeProcessor", Start.CrownCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 10 is not activated", output);
            var processor = new PrimaryTelescopeProcessor();
            Assert.Equal(ToothPartTypeCollection.All.Count, processor.GetForbiddenParts().Count);
        }
    }
}
