using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalData;
using DentalHelperLib;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Jobs P18-P22: implant planning, DICOM data, bone density, anatomy and bone reduction profiles.</summary>
    public class ImplantPlanningDicomTests
    {
        private static string PlanningCase => Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cases", "implantplanning", "implantplanning.case");

        /// <summary>The sample case as the start reads it; the host's planning then works on it.</summary>
        private static Jaw LoadPlanningCase()
        {
            return ProcessorHost.CaseFile.Load(PlanningCase).Jaw;
        }

        [Fact]
        public void P18_WaitForImplantPositionRunsFromTheStart()
        {
            var (exit, output) = Start.Run("WaitForImplantPositionProcessor", PlanningCase);
            Assert.Equal(0, exit);
            // The implant sites whose positions come from outside; tooth 0 has no implant type.
            Assert.Contains("Applicable teeth (priority 0): 36 46", output);
        }

        [Fact]
        public void P18_ChangeImplantTypeStopsAtItsLicenceAndItsUndoRestoresTheTeeth()
        {
            var (exit, output) = Start.Run("ChangeImplantTypeProcessor", PlanningCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);

            Jaw jaw = LoadPlanningCase();
            using (var processor = new ChangeImplantTypeProcessor())
            {
                processor.ApplicableTeeth = jaw.Teeth.Where(t => t.ToothNumber != 0).ToList();
                processor.PrepareAction();
                Tooth t36 = jaw.Teeth.First(t => t.ToothNumber == 36);
                t36.ImplantType = ImplantType.Back;
                t36.ReconstructionType = ReconstructionType.Pontic;
                var added = new Tooth(37);
                jaw.AddTooth(added);
                processor.UndoAction();
                Assert.Equal(ImplantType.Front, t36.ImplantType);
                Assert.Equal(ReconstructionType.Implant, t36.ReconstructionType);
                Assert.DoesNotContain(added, jaw.Teeth);
            }
        }

        [Fact]
        public void P18_ChangeImplantTypeLosesPriorityOnceTheTeethHaveTheirImplantTypes()
        {
            Jaw jaw = LoadPlanningCase();
            bool mode = Config.ApplicationSettings.ImplantPlanningMode;
            Config.ApplicationSettings.ImplantPlanningMode = true;
            ImplantPlanningHelper.ImplantTypesToBeSet = new ImplantTypeCollection(ImplantType.Back);
            try
            {
                var processor = new ChangeImplantTypeProcessor();
                int priority = 5;
                Assert.Equal(new[] { 36, 46 }, processor.GetApplicableTeeth(jaw.Teeth, ref priority).Select(t => t.ToothNumber));
                Assert.Equal(0, priority);

                // In a dual-jaw planning both jaws need a tooth of the types to be set.
                jaw.ImplantPlanningData.IsDualJawPlanning = true;
                var upper = new Tooth(16) { ImplantType = ImplantType.Front, ReconstructionType = ReconstructionType.Implant };
                jaw.AddTooth(upper);
                priority = 5;
                processor.GetApplicableTeeth(jaw.Teeth, ref priority);
                Assert.Equal(IProcessor.HighPriority, priority);
                upper.ImplantType = ImplantType.Back;
                processor.GetApplicableTeeth(jaw.Teeth, ref priority);
                Assert.Equal(0, priority);

                // Without a DICOM volume the step is not offered.
                jaw.DicomHeadScans.Clear();
                Assert.Empty(processor.GetApplicableTeeth(jaw.Teeth, ref priority));
            }
            finally
            {
                Config.ApplicationSettings.ImplantPlanningMode = mode;
                ImplantPlanningHelper.ImplantTypesToBeSet = null;
            }
        }

        [Fact]
        public void P20_BoneDensityReferencesAreSetSavedForNextTimeAndUndone()
        {
            var (exit, output) = Start.Run("BoneDensityReferenceDefinitionProcessor", PlanningCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);

            Jaw jaw = LoadPlanningCase();
            string recent = Path.Combine(Start.NewTempDir(), "DensityReferencesRecent.xml");
            ImplantPlanningHelper.DensityReferencesRecentFileNameUNC = recent;
            BoneDensityReferenceDefinitionProcessor.m_loadedDensityReferences = null;
            using (var processor = new BoneDensityReferenceDefinitionProcessor())
            {
                int priority = 5;
                processor.ApplicableTeeth = processor.GetApplicableTeeth(jaw.Teeth, ref priority);
                Assert.Equal(5, priority);
                processor.PrepareAction();
                processor.TissueReferenceValue = 40;
                processor.BoneReferenceValue = 650;
                processor.ThresholdReferenceValue = 300;
                processor.FinalizeAction();
                // Written to the volume and the case's settings, and saved for the next case.
                Assert.Equal(650f, jaw.DicomHeadScans[0].GetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t.BONE));
                Assert.Equal(650f, jaw.DicomDataSettings.ReferenceForBone);
                Assert.True(processor.SavedReferencesToFile);
                Assert.Contains("650", File.ReadAllText(recent));
                // One reference (the tooth's) is still missing: the step is offered again, at priority 0.
                priority = 5;
                Assert.NotEmpty(processor.GetApplicableTeeth(jaw.Teeth, ref priority));
                Assert.Equal(0, priority);

                processor.UndoAction();
                Assert.Null(jaw.DicomDataSettings.ReferenceForBone);
                Assert.Null(processor.BoneReferenceValue);
            }

            // The automatic step takes the saved references and the default for the missing one.
            BoneDensityReferenceDefinitionProcessor.m_loadedDensityReferences = null;
            jaw = LoadPlanningCase();
            using (var automatic = new BoneDensityReferenceDefinitionProcessorAutomatic())
            {
                automatic.ApplicableTeeth = jaw.Teeth.Where(t => t.ToothNumber != 0).ToList();
                automatic.FinalizeAction();
                Assert.Equal(650f, automatic.BoneReferenceValue);
                Assert.Equal(2000f, automatic.ToothReferenceValue);
            }
        }

        [Fact]
        public void P20_DensityReferencesOutOfOrderAreFlagged()
        {
            Jaw jaw = LoadPlanningCase();
            using (var processor = new BoneDensityReferenceDefinitionProcessor())
            {
                processor.ApplicableTeeth = jaw.Teeth.Where(t => t.ToothNumber != 0).ToList();
                Assert.Equal(0, processor.CheckReferences());
                processor.TissueReferenceValue = 500;
                processor.BoneReferenceValue = 300;
                Assert.Equal(8, processor.CheckReferences());
                processor.ToothReferenceValue = 200;
                Assert.Equal(8 + 16 + 32, processor.CheckReferences());
                // Equal values are in order.
                processor.BoneReferenceValue = 500;
                processor.ToothReferenceValue = 500;
                Assert.Equal(0, processor.CheckReferences());
            }
        }

        [Fact]
        public void P20_DensityThresholdStepStopsAtItsLicence()
        {
            var (exit, output) = Start.Run("DensityThresholdDefinitionProcessor", PlanningCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 11 is not activated", output);
            int priority = 0;
            Assert.Empty(new DensityThresholdDefinitionProcessor().GetApplicableTeeth(LoadPlanningCase().Teeth, ref priority));
        }
    }
}
