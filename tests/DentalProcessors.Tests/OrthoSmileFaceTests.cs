using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using Xunit;
using static DentalData.Config;

namespace DentalProcessors.Tests
{
    /// <summary>Orthodontics and study models; smile design, face scans.</summary>
    public partial class OrthoSmileFaceTests
    {
        private static string OrthoCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "ortho", "ortho.case");

        private static string SmileCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "smile", "smile.case");

        /// <summary>Loads the ortho case; its OrthoMode setting is put back afterwards, since settings are shared.</summary>
        private static void WithOrthoCase(Action<Jaw> test)
        {
            try
            {
                test(ProcessorHost.CaseFile.Load(OrthoCase).Jaw);
            }
            finally
            {
                ApplicationSettings.OrthoMode = false;
                ApplicationSettings.StudyModelMode = false;
            }
        }

        [Fact]
        public void ArchiverNextStepRunsFromTheStartOnlyInOrthoOrStudyModelMode()
        {
            try
            {
                var (exit, output) = Start.Run("OrthoArchiverSelectNextStepProcessor", OrthoCase);
                Assert.Equal(0, exit);
                Assert.Contains("Applicable teeth (priority 0): 11 21 31 41", output);

                var jaw = ProcessorHost.CaseFile.Load(OrthoCase).Jaw;
                var archiver = new StudyModelSelectNextStepProcessor();
                int priority = 0;
                ApplicationSettings.OrthoMode = false;
                Assert.Empty(archiver.GetApplicableTeeth(jaw.Teeth, ref priority));
                ApplicationSettings.StudyModelMode = true;
                Assert.Equal(4, archiver.GetApplicableTeeth(jaw.Teeth, ref priority).Count);
            }
            finally
            {
                ApplicationSettings.OrthoMode = false;
                ApplicationSettings.StudyModelMode = false;
            }
        }

        [Fact]
        public void ArchAnimationStopsAtItsLicenceAndMarksThePlannedParts() => WithOrthoCase(jaw =>
        {
            var (exit, output) = Start.Run("OrthoArchAnimationProcessor", OrthoCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 36 is not activated", output);

            // Behind the licence, as the host drives it: the ortho licence flags refuse in
            // GetApplicableTeeth and PrepareAction too.
            using (var animation = new OrthoArchAnimationProcessor())
            {
                int priority = 0;
                Assert.Empty(animation.GetApplicableTeeth(jaw.Teeth, ref priority));
                animation.ApplicableTeeth = jaw.Teeth.ToList();
                Assert.ThrowsAny<Exception>(() => animation.PrepareAction());
                animation.FinalizeAction();
            }
            // The planned teeth (the intermediate steps) were marked; the segmented teeth and other parts were not.
            foreach (ToothPart part in jaw.AllParts)
            {
                bool input = part.PartType == ToothPartType.TT_OrthoIntermediateStepToothGingiva || part.PartType == ToothPartType.TT_OrthoIntermediateStepTooth;
                Assert.Equal(input, part.GetProcessorsUsed(typeof(OrthoArchAnimationProcessor)));
            }
        });

        [Fact]
        public void ArchAnimationPrefersThePlannedTooth() => WithOrthoCase(jaw =>
        {
            Tooth t11 = jaw[11], t31 = jaw[31];
            Assert.Same(t11[ToothPartType.TT_OrthoIntermediateStepToothGingiva], DentalHelperLib.Ortho.DataManager.GetPlannedToothPartIfExistsOtherwiseSegmentedToothPart(t11));
            Assert.Same(t31[ToothPartType.TT_OrthoSegmentedTooth], DentalHelperLib.Ortho.DataManager.GetPlannedToothPartIfExistsOtherwiseSegmentedToothPart(t31));
        });

        [Fact]
        public void TextAttachmentStopsAtItsLicenceAndRecalculatesTheOrthoModelOnly() => WithOrthoCase(jaw =>
        {
            var (exit, output) = Start.Run("StudyModelTextAttachmentProcessor", OrthoCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 31 is not activated", output);

            Tooth t21 = jaw[21];
            ToothPart model = t21[ToothPartType.OrthoToothModel];
            ToothPart jawModel = t21[ToothPartType.FullJawModel];
            var moved = new Vec3(0, 0, 1);
            for (int i = 0; i < model.VertexCount; i++)
            {
                model.GetVertexAt(i).DeformationVector = moved;
                jawModel.GetVertexAt(i).DeformationVector = moved;
            }
            using (var attachment = new OrthoTextAttachmentProcessor())
            {
                int priority = 0;
                ApplicationSettings.StudyModelMode = true;
                // The study model licence flags refuse.
                Assert.Empty(attachment.GetApplicableTeeth(jaw.Teeth, ref priority));
                attachment.ApplicableTeeth = new List<Tooth> { t21 };
                attachment.PrepareAction();
                attachment.FinalizeAction();
            }
            // The labelled ortho model is the new undeformed state; the jaw model keeps its data.
            Assert.All(Enumerable.Range(0, model.VertexCount), i => Assert.Equal(Vec3.Zero, model.GetVertexAt(i).DeformationVector));
            Assert.All(Enumerable.Range(0, jawModel.VertexCount), i => Assert.Equal(moved, jawModel.GetVertexAt(i).DeformationVector));
        });

        [Fact]
        public void SmileDesignStartStopsAtItsLicence()
        {
            var (exit, output) = Start.Run("StartSmileDesignProcessor", SmileCase);
            Assert.Equal(3, exit);
            Assert.Contains("licence module 35 is not activated", output);

            // Its own licence question (module 35) refuses too: no teeth, and every part forbidden.
            var jaw = ProcessorHost.CaseFile.Load(SmileCase).Jaw;
            using (var start = new StartSmileDesignProcessor())
            {
                int priority = 0;
                Assert.Empty(start.GetApplicableTeeth(jaw.Teeth, ref priority));
                Assert.Equal(ToothPartTypeCollection.All.Count, start.GetForbiddenParts().Count);
                Assert.Empty(start.GetApplicableTeeth(jaw.Teeth, ref priority));
            }
        }

        [Fact]
        public void SmileDesignNeedsAScanWithTrianglesAndSuitableTeeth()
        {
            var jaw = ProcessorHost.CaseFile.Load(SmileCase).Jaw;
            Assert.True(StartSmileDesignProcessor.IsSmileDesignApplicable(jaw));

            // A tooth whose jaw side is unknown (tooth 0, the whole jaw) makes the jaw unsuitable.
            var whole = new Tooth(0);
            jaw.AddTooth(whole);
            Assert.False(StartSmileDesignProcessor.IsSmileDesignApplicable(jaw));
            jaw.RemoveTooth(whole);

            // Without the scan only photo-only smile design is possible.
            ToothPart scan = jaw[22][ToothPartType.Scan];
            foreach (Tooth t in scan.Teeth.ToList())
                t.RemovePart(scan);
            Assert.False(StartSmileDesignProcessor.IsSmileDesignApplicable(jaw));
            try
            {
                ApplicationSettings.SmileDesignEnabledAllowPhotoOnly = true;
                Assert.True(StartSmileDesignProcessor.IsSmileDesignApplicable(jaw));
            }
            finally
            {
                ApplicationSettings.SmileDesignEnabledAllowPhotoOnly = false;
            }
            Assert.False(StartSmileDesignProcessor.IsSmileDesignApplicable(null));
        }

        [Fact]
        public void TeethWithAGapAreSeveralGroups()
        {
            var jaw = ProcessorHost.CaseFile.Load(SmileCase).Jaw;
            // Across the midline 11 and 21 are neighbours; the order of the list does not matter.
            Assert.False(StartSmileDesignProcessor.ContainsMultipleToothGroups(new List<Tooth> { jaw[21], jaw[12], jaw[22], jaw[11] }));
            Assert.True(StartSmileDesignProcessor.ContainsMultipleToothGroups(new List<Tooth> { jaw[12], jaw[21] }));

            try
            {
                ApplicationSettings.SmileDesignShowInWizardOnlyIfSingleGroup = true;
                Assert.False(StartSmileDesignProcessor.ToothGroupingIsNotWizardCompatible(jaw));
                // Tooth 11 loses its crown: 12 stands apart from 21 22.
                jaw[11].ReconstructionType = ReconstructionType.None;
                Assert.True(StartSmileDesignProcessor.ToothGroupingIsNotWizardCompatible(jaw));
                // The upper jaw counts first: a single lower group does not help.
                var t41 = new Tooth(41) { ReconstructionType = ReconstructionType.AnatomicCrown };
                jaw.AddTooth(t41);
                Assert.True(StartSmileDesignProcessor.ToothGroupingIsNotWizardCompatible(jaw));
            }
            finally
            {
                ApplicationSettings.SmileDesignShowInWizardOnlyIfSingleGroup = false;
            }
            Assert.False(StartSmileDesignProcessor.ToothGroupingIsNotWizardCompatible(jaw));
        }
    }
}
