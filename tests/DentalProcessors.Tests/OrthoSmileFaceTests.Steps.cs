using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using Xunit;
using static DentalData.Config;

namespace DentalProcessors.Tests
{
    /// <summary>The segmentation, virtual setup, alignment and next-step choice of ortho; face placement and editing.</summary>
    public partial class OrthoSmileFaceTests
    {
        /// <summary>Runs the test on a loaded case; every setting is put back to its default afterwards.</summary>
        private static void WithCase(string file, Action<Jaw> test)
        {
            try
            {
                test(ProcessorHost.CaseFile.Load(file).Jaw);
            }
            finally
            {
                ProcessorHost.CaseFile.ResetSettings();
            }
        }

        private static Vec3 Centre(ToothPart part) => part.GetVerticesInWorld().Aggregate(Vec3.Zero, (s, v) => s + v) / part.VertexCount;

        [Fact]
        public void OrthoSegmentationStopsAtItsLicenceAndTakesTeethOnlyInOrthoModes() => WithCase(OrthoCase, jaw =>
        {
            var (exit, output) = Start.Run("OrthoToothSegmentationProcessor", OrthoCase);
            Assert.Equal(3, exit);
            Assert.Contains("the processor's licence check refuses it", output);

            using (var segmentation = new OrthoToothSegmentationProcessor())
            {
                int priority = 0;
                // The ortho licence flags refuse as well.
                Assert.Empty(segmentation.GetApplicableTeeth(jaw.Teeth, ref priority));

                Tooth t11 = jaw[11];
                t11.ReconstructionType = ReconstructionType.AnatomicCrown;
                Assert.Null(segmentation.IsApplicableTooth(t11, jaw.Teeth, ref priority));
                // Already segmented: it stays, without priority.
                priority = 100;
                segmentation.IsApplicableTooth(t11, jaw.Teeth, ref priority);
                Assert.Equal(0, priority);

                // A missing tooth marked for pre-prosthetics only with virtual extraction in the wizard; a negative mode excludes any tooth.
                t11.ReconstructionType = ReconstructionType.RT_MissingToothMarkedForPreProsthetics;
                Assert.False(segmentation.IsApplicableTooth(t11, jaw.Teeth, ref priority));
                t11.SetConstructionParam(ConstructionParam.VirtualExtractionInWizardMode, 3);
                Assert.Null(segmentation.IsApplicableTooth(t11, jaw.Teeth, ref priority));
                t11.SetConstructionParam(ConstructionParam.VirtualExtractionOrCopyInWizardMode, -1);
                Assert.False(segmentation.IsApplicableTooth(t11, jaw.Teeth, ref priority));

                ApplicationSettings.OrthoMode = false;
                Assert.False(segmentation.IsApplicableTooth(jaw[21], jaw.Teeth, ref priority));
            }
        });

        [Fact]
        public void OrthoSegmentationMakesTheGingivaTheSettingAsksFor()
        {
            using (var segmentation = new OrthoToothSegmentationProcessor())
            {
                try
                {
                    Assert.Null(segmentation.GenerateGingivaAfterSegmentationPartType(null));
                    var made = new List<ToothPartType?>();
                    foreach (int setting in new[] { 1, 2, 3, 7 })
                    {
                        ApplicationSettings.OrthoSegmentationCreateGingiva = setting;
                        made.Add(segmentation.GenerateGingivaAfterSegmentationPartType(null));
                    }
                    Assert.Equal(new ToothPartType?[] { ToothPartType.TT_Gingiva, ToothPartType.TT_CrownSegment, ToothPartType.TT_OrthoSegmentedToothGingiva, ToothPartType.TT_OrthoSegmentedToothGingiva }, made);
                    // Whatever it makes is among the parts it modifies.
                    Assert.All(made, type => Assert.Contains(type.Value, segmentation.GetModifiedParts()));
                }
                finally
                {
                    ApplicationSettings.OrthoSegmentationCreateGingiva = 0;
                }
            }
        }

        [Fact]
        public void VirtualSetupStopsAtItsLicenceAndTakesThePlannedAxesFromTheMetaData() => WithCase(OrthoCase, jaw =>
        {
            var (exit, output) = Start.Run("OrthoVirtualSetupProcessor", OrthoCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 36 is not activated", output);

            ToothPart planned = jaw[21][ToothPartType.OrthoPlanModel];
            var occlusal = new Vec3(0, 0.6, 0.8);
            planned.SetMeshData_Direction("OcclusalDirection", occlusal, true, true);
            using (var setup = new OrthoVirtualSetupProcessor())
            {
                int priority = 0;
                Assert.Empty(setup.GetApplicableTeeth(jaw.Teeth, ref priority));
                setup.ApplicableTeeth = new List<Tooth> { jaw[11], jaw[21] };
                setup.PrepareAction();
                setup.FinalizeAction();
            }
            Assert.True((planned.AxisOcclusal - occlusal).Length < 1e-9);
            // Without such data the axis stays.
            Assert.Equal(new Vec3(1, 0, 0), jaw[11][ToothPartType.OrthoPlanModel].AxisMesial);
            Assert.True(DentalHelperLib.Ortho.DataManager.HasOrthoToothBeenMoved(planned));
            Assert.False(DentalHelperLib.Ortho.DataManager.HasOrthoToothBeenMoved(jaw[11][ToothPartType.OrthoPlanModel]));
        });

        [Fact]
        public void OrthoPlanRestorationsAreCopiedIntoThePlanAndBack() => WithCase(OrthoCase, jaw =>
        {
            // The conversion of the library models asks with a WPF dialog: the start cannot load it; its work is this call.
            var (exit, output) = Start.Run("OrthoConvertLibraryModelToOrthoLibraryModelProcessor", OrthoCase);
            Assert.Equal(2, exit);
            Assert.Contains("cannot be loaded here (it needs WPF)", output);
            Dictionary<ToothPart, ToothPart> made = OrthoVirtualSetupProcessor.CreateOrthoPlanRestorativeToothModels(jaw.Teeth.ToList(), true, null, false, true, new AsyncOperationWatchDog());
            Tooth t11 = jaw[11], t21 = jaw[21];
            ToothPart restoration = t11[ToothPartType.RestorativeModel];
            ToothPart planRestoration = t11[ToothPartType.OrthoPlanRestorativeModel];
            Assert.NotNull(planRestoration);
            Assert.NotSame(restoration, planRestoration);
            Assert.Same(planRestoration, made[restoration]);
            Assert.Equal(restoration.VertexCount, planRestoration.VertexCount);
            // A pontic becomes the plan's pontic; teeth without a restoration get nothing.
            Assert.Same(made[t21[ToothPartType.PonticModel]], t21[ToothPartType.OrthoPlanRestorativePonticModel]);
            Assert.Null(t21[ToothPartType.OrthoPlanRestorativeModel]);
            Assert.Equal(2, made.Count);
            Assert.Null(jaw[31].GetPartByType(ToothPartTypeCollection.OrthoPlanRestorativeToothModels));

            // The user changed the plan's restoration; back to the initial situation it replaces the restoration's mesh, in the same part.
            planRestoration.MatrixToWorld = Matrix4.Translation(new Vec3(0, 0, 2));
            planRestoration.ApplyTransformationToMesh();
            Vec3 changed = Centre(planRestoration);
            OrthoVirtualSetupProcessor.CreateOrthoPlanRestorativeToothModels(new List<Tooth> { t11 }, true, null, true, true, new AsyncOperationWatchDog());
            Assert.Same(restoration, t11[ToothPartType.RestorativeModel]);
            Assert.True((Centre(restoration) - changed).Length < 1e-9);
        });

        [Fact]
        public void NoOrthoPlanRestorationsWithoutAPlanUnlessForced() => WithCase(OrthoCase, jaw =>
        {
            foreach (ToothPart planned in jaw.AllPartsOfType(ToothPartType.OrthoPlanModel))
                planned.RemovePart();
            Assert.Empty(OrthoVirtualSetupProcessor.CreateOrthoPlanRestorativeToothModels(jaw.Teeth.ToList(), false, null, false, true, null));
            Assert.Empty(OrthoVirtualSetupProcessor.CreateOrthoPlanRestorativeToothModels(new List<Tooth>(), true, null, false, true, null));
            // Only moved teeth count when the setting says so.
            try
            {
                ApplicationSettings.OrthoVirtualToothSetupGenerateOrthoPlanRestorativeToothModelsOnlyIfToothMoved = true;
                Tooth t11 = jaw[11];
                t11.AddPart(new ToothPart(ToothPartType.OrthoPlanModel, jaw.Scene));
                Assert.Empty(OrthoVirtualSetupProcessor.CreateOrthoPlanRestorativeToothModels(jaw.Teeth.ToList(), false, null, false, true, null));
                t11[ToothPartType.OrthoPlanModel].MatrixToWorld = Matrix4.Translation(new Vec3(0, 1, 0));
                Assert.Equal(2, OrthoVirtualSetupProcessor.CreateOrthoPlanRestorativeToothModels(jaw.Teeth.ToList(), false, null, false, true, null).Count);
            }
            finally
            {
                ApplicationSettings.OrthoVirtualToothSetupGenerateOrthoPlanRestorativeToothModelsOnlyIfToothMoved = false;
            }
        });

        [Fact]
        public void AlignmentStopsAtItsLicenceAndPutsTheAntagonistTypeBackOnUndo() => WithCase(OrthoCase, jaw =>
        {
            var (exit, output) = Start.Run("OrthoModelAlignmentProcessor", OrthoCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 31 is not activated", output);

            DentalConfig.Ioc.DependencyLocator.Register<DentalProcessors.Models.Interface.Services.IDentalProcessorFactoryService>(new DentalProcessors.Models.Interface.Services.DentalProcessorFactoryService());
            jaw.AntagonistType = AntagonistType.None;
            int changes = 0;
            jaw.OnAntagonistTypeChanged += (s, e) => changes++;
            using (var alignment = new StudyModelAlignmentProcessor())
            {
                int priority = 0;
                Assert.Empty(alignment.GetApplicableTeeth(jaw.Teeth, ref priority));
                alignment.ApplicableTeeth = jaw.Teeth.ToList();
                alignment.PrepareAction();
                alignment.FinalizeAction();
                Assert.Equal(AntagonistType.Unknown, jaw.AntagonistType);
                alignment.UndoAction();
            }
            Assert.Equal(AntagonistType.None, jaw.AntagonistType);
            Assert.Equal(2, changes);
            // The design steps need both study model licence flags.
            using (var design = new StudyModelDesignProcessor())
            {
                int priority = 0;
                Assert.Empty(design.GetApplicableTeeth(jaw.Teeth, ref priority));
            }
        });

        [Fact]
        public void OrthoNextStepIsOfferedInTheDedicatedExoOrthoModeOnly() => WithCase(OrthoCase, jaw =>
        {
            var (exit, output) = Start.Run("OrthoSelectNextStepProcessor", OrthoCase);
            Assert.Equal(0, exit);
            Assert.Contains("Not applicable to this case.", output);

            using (var next = new OrthoSelectNextStepProcessor())
            {
                ApplicationSettings.ExoOrthoMode = true;
                ApplicationSettings.ExoOrthoModeDedicatedSelectNextStep = true;
                // Smile design and the tooth setup are not licensed: they count as done, so the step is offered without priority.
                int priority = 50;
                Assert.Equal(4, next.GetApplicableTeeth(jaw.Teeth, ref priority).Count);
                Assert.Equal(0, priority);

                // With the submission check, a case whose setup is not done is not submitted: the step gets the priority the setting names ...
                ApplicationSettings.ExoOrthoModeDedicatedSelectNextStepCheckSubmission = true;
                ApplicationSettings.ExoOrthoModeDedicatedSelectNextStepCheckSubmissionPriority = 30;
                next.GetApplicableTeeth(jaw.Teeth, ref priority);
                Assert.Equal(30, priority);
                // ... and none once the setup's slices exist and the backend knows the planning.
                var slices = new ToothPart(ToothPartType.OrthoVirtualSetupFibonacciPolishedOcclusalPlanSlices, jaw.Scene);
                jaw[11].AddPart(slices);
                jaw.PlanningIdAndPatientForBackendIsAvailable = true;
                next.GetApplicableTeeth(jaw.Teeth, ref priority);
                Assert.Equal(0, priority);
            }
        });

        [Fact]
        public void OrthoPlanPreparationStopsAtItsLicenceAndShrinksThePlannedCrownBase() => WithCase(OrthoCase, jaw =>
        {
            var (exit, output) = Start.Run("OrthoVirtualPreparationForOrthoPlanCrownProcessor", OrthoCase);
            Assert.Equal(3, exit);
            Assert.Contains("the processor's licence check refuses it", output);

            Tooth t11 = jaw[11];
            var crownBase = new ToothPart(ToothPartType.OrthoVirtualPreparationBaseForCrown, jaw.Scene);
            crownBase.CopyMeshAndAllDataAndAllMetaDataAndRenderPropertiesFrom(t11[ToothPartType.RestorativeModel]);
            crownBase.PartType = ToothPartType.OrthoVirtualPreparationBaseForCrown;
            t11.AddPart(crownBase);
            using (var preparation = new OrthoVirtualPreparationForOrthoPlanCrownProcessor())
            {
                int priority = 0;
                // Only a tooth the ortho plan restores (here not yet: it has no ortho plan restoration).
                Assert.False(preparation.IsApplicableTooth(t11, jaw.Teeth, ref priority));
                OrthoVirtualSetupProcessor.CreateOrthoPlanRestorativeToothModels(new List<Tooth> { t11 }, true, null, false, true, null);
                Assert.True(preparation.IsApplicableTooth(t11, jaw.Teeth, ref priority));
                Assert.False(preparation.IsApplicableTooth(jaw[21], jaw.Teeth, ref priority));
                // A session without crowns leaves the crown preparations out.
                jaw.TreatmentPlanOptions = new TreatmentPlanOptions { InteractiveSessionIncludeCrown = false };
                Assert.False(preparation.IsApplicableTooth(t11, jaw.Teeth, ref priority));
                jaw.TreatmentPlanOptions = null;

                // The insertion axis is kept with the crown base, read back first from there.
                var axis = new Vec3(0, 0.6, 0.8);
                preparation.SetAxisInsertionForTooth(t11, axis);
                Assert.True((preparation.GetAxisInsertionForTooth(t11) - axis).Length < 1e-9);
                Assert.True(preparation.GetAxisInsertionForTooth(jaw[21]).isNaN_Or_Infinity);

                preparation.ApplicableTeeth = new List<Tooth> { t11 };
                preparation.PrepareAction();
                preparation.FinalizeAction();
            }
            ToothPart prepared = t11[ToothPartType.OrthoVirtualPreparationForCrown];
            Assert.NotNull(prepared);
            Assert.True(prepared.VertexCount > 0);
        });

        [Fact]
        public void FaceScanEditorRunsFromTheStartOnTheFaceScan()
        {
            var (exit, output) = Start.Run("FaceScanEditProcessor", SmileCase);
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 0): 11 21", output);
            Assert.Contains("Parts to edit: FaceScan.", output);

            WithCase(SmileCase, jaw =>
            {
                ApplicationSettings.FaceScanEditProcessorIsDisabled = true;
                using (var edit = new FaceScanEditProcessor { StartLocationInfo = new ObjectPartInfo(jaw[11][ToothPartType.FaceScan]) })
                {
                    int priority = 0;
                    Assert.Empty(edit.GetApplicableTeeth(jaw.Teeth, ref priority));
                }
            });
        }

        [Fact]
        public void FacePlacementStopsAtItsLicenceAndKeepsWhereTheUserMovedTheFace() => WithCase(SmileCase, jaw =>
        {
            var (exit, output) = Start.Run("FaceCorrectPlacementProcessor", SmileCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 35 is not activated", output);

            ToothPart face = jaw[11][ToothPartType.Face];
            face.SetMeshData_Direction("OcclusalDirection", new Vec3(0, 0, 1), true, true);
            Vec3 placed = Centre(face);
            using (var placement = new FaceCorrectPlacementProcessor())
            {
                placement.ApplicableTeeth = new List<Tooth> { jaw[11], jaw[21] };
                placement.PrepareAction();
                // The user moves the face once more while the step is open.
                face.MatrixToWorld = Matrix4.Translation(new Vec3(1, 0, 0));
                placement.FinalizeAction();
            }
            Assert.Equal(Matrix4.Identity.ToString(), face.MatrixToWorld.ToString());
            Assert.True((Centre(face) - (placed + new Vec3(1, 0, 0))).Length < 1e-9);
            Assert.True(face.GetProcessorsUsed(typeof(FaceCorrectPlacementProcessor)));
            Assert.Null(face.GetMeshData_Direction("OcclusalDirection", true));
            // The face scan of the same teeth is no part of this step.
            Assert.False(jaw[11][ToothPartType.FaceScan].GetProcessorsUsed(typeof(FaceCorrectPlacementProcessor)));
        });

        [Fact]
        public void SmileDesignSegmentationStopsAtItsLicenceAndTakesAnAntagonistOnlyWhenAllowed() => WithCase(SmileCase, jaw =>
        {
            var (exit, output) = Start.Run("SmileDesignMultiToothSegmentationProcessor", SmileCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 35 is not activated", output);

            using (var segmentation = new SmileDesignMultiToothSegmentationProcessor())
            {
                // Nothing is segmented yet: the teeth on the scan are offered and ranked.
                int priority = 0;
                Assert.Equal(new[] { 12, 11, 21, 22 }, segmentation.GetApplicableTeeth(jaw.Teeth, ref priority).Select(t => t.ToothNumber));
                Assert.True(priority > 0);

                // A tooth is ranked by itself only where smile design alone is asked for.
                int toothPriority = 50;
                Assert.Null(segmentation.IsApplicableTooth(jaw[11], jaw.Teeth, ref toothPriority));
                Assert.Equal(0, toothPriority);
                ApplicationSettings.SmileDesignOnlyModeAllowMultiToothSegmentationInWizard = true;
                jaw.SmileDesignOnlyModeRequested = true;
                toothPriority = 50;
                segmentation.IsApplicableTooth(jaw[11], jaw.Teeth, ref toothPriority);
                Assert.Equal(50, toothPriority);

                // Two teeth whose only input is the antagonist (a scan of several teeth).
                var t13 = new Tooth(13) { ReconstructionType = ReconstructionType.AnatomicCrown };
                var t14 = new Tooth(14) { ReconstructionType = ReconstructionType.AnatomicCrown };
                var antagonist = new ToothPart(ToothPartType.Antagonist, jaw.Scene);
                antagonist.CopyMeshAndAllDataAndAllMetaDataAndRenderPropertiesFrom(jaw[11][ToothPartType.Scan]);
                antagonist.PartType = ToothPartType.Antagonist;
                foreach (Tooth t in new[] { t13, t14 })
                {
                    jaw.AddTooth(t);
                    t.AddPart(antagonist);
                }
                Assert.False(segmentation.IsApplicableTooth(t13, jaw.Teeth, ref toothPriority));
                ApplicationSettings.SmileDesignMultiToothSegmentationAllowedAntagonistAllowed = true;
                ApplicationSettings.SmileDesignMultiToothSegmentationAllowedAntagonistHasZeroPriority = true;
                Assert.Null(segmentation.IsApplicableTooth(t13, jaw.Teeth, ref toothPriority));
                Assert.Equal(0, toothPriority);

                ApplicationSettings.SmileDesignMultiToothSegmentationAllowed = false;
                Assert.Empty(segmentation.GetApplicableTeeth(jaw.Teeth, ref priority));
            }
        });
    }
}
