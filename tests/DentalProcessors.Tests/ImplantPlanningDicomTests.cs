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
    }
}
