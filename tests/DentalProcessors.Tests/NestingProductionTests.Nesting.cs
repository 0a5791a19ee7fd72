using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalData;
using DentalHelperLib;
using DentalNesting;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>The nesting steps (NestingProcessor and NestingQueueProcessor) behind their licence.</summary>
    public partial class NestingProductionTests
    {
        [Fact]
        public void NestingAnswersItsOwnLicenceQuestionAndStops()
        {
            foreach (string processor in new[] { "NestingProcessor", "NestingQueueProcessor" })
            {
                var (exit, output) = Start.Run(processor, NestingCase);
                Assert.Equal(3, exit);
                Assert.Contains("Refused: the processor's licence check refuses it.", output);
            }
        }

        /// <summary>The nesting step as its control drives it behind the licence: a nesting and a queue for this session.</summary>
        private static NestingProcessor NestingOf(Scene scene, Nesting nesting)
        {
            return new NestingProcessor
            {
                ApplicableTeeth = scene.Jaw.Teeth.ToList(),
                // The check asks the user about unsaved parts in a WPF dialog.
                m_CheckMergedPartsProcessorUsedForAllIfNotAskUserDisabled = true,
                m_NestingObject = nesting,
                m_TemporaryNestingQueue = new NestingQueue(Path.GetTempPath()),
            };
        }

        [Fact]
        public void NestingPlacesEachNestablePartIntoTheBlankByItsBoundingBox()
        {
            var scene = ProcessorHost.CaseFile.Load(NestingCase);
            var nesting = new Nesting();
            using (NestingProcessor processor = NestingOf(scene, nesting))
            {
                List<Reconstruction> nested = processor.AddReconstructions(false);
                // The bridge and the coping; the abutment is no nesting part.
                Assert.Equal(new[] { "nesting_14-15-16_MergedBridge", "nesting_21_WaxupMerged" }, nested.Select(r => r.Name));
                Assert.Equal(nested, nesting.Reconstructions);
                Reconstruction bridge = nested[0], coping = nested[1];
                Assert.Equal(26, bridge.Size.x);
                Assert.Equal(11, bridge.Size.y);
                // Side by side in the first row, the blank's spacing between them.
                Assert.Equal(bridge.NestedPosition.Value.y, coping.NestedPosition.Value.y);
                Assert.Equal(bridge.NestedPosition.Value.x + 26 + nesting.Spacing, coping.NestedPosition.Value.x, 9);
                Assert.Empty(((NestingQueue)processor.m_TemporaryNestingQueue).Entries);

                // Nested parts are not nested twice.
                Assert.Empty(processor.AddReconstructions(false));
            }
        }

        [Fact]
        public void EnqueueOnlyQueuesWithoutNestingAndNeedsAQueue()
        {
            var scene = ProcessorHost.CaseFile.Load(NestingCase);
            var nesting = new Nesting();
            using (NestingProcessor processor = NestingOf(scene, nesting))
            {
                List<Reconstruction> queued = processor.AddReconstructions(true);
                Assert.Equal(2, ((NestingQueue)processor.m_TemporaryNestingQueue).Entries.Count);
                Assert.Empty(nesting.Reconstructions);
                Assert.Equal("nesting_14-15-16_MergedBridge.1.nestingqueue", queued[0].SaveFileNameForDisplay);
            }
            // Without the queue (no licence for it) and without a current nesting nothing can be enqueued.
            using (var processor = new NestingProcessor { ApplicableTeeth = scene.Jaw.Teeth.ToList(), m_CheckMergedPartsProcessorUsedForAllIfNotAskUserDisabled = true })
            {
                var e = Assert.Throws<Exception>(() => processor.AddReconstructions(true));
                Assert.Equal("Missing current nesting (queue deactivated)", e.Message);
            }
        }

        [Fact]
        public void APartThatDoesNotFitIntoTheBlankIsNotNested()
        {
            var scene = ProcessorHost.CaseFile.Load(NestingCase);
            var nesting = new Nesting(30, 20);
            using (NestingProcessor processor = NestingOf(scene, nesting))
            {
                // The 26 mm bridge is wider than the usable square of a 30 mm blank; the coping fits.
                Assert.Equal(new[] { "nesting_21_WaxupMerged" }, processor.AddReconstructions(false).Select(r => r.Name));
            }
        }

        [Fact]
        public void PartsOfThe3DPrintMaterialAreNestedOnlyWhenClickedDirectly()
        {
            var scene = ProcessorHost.CaseFile.Load(NestingCase);
            ToothPart coping = ToothOf(scene, 21)[ToothPartType.WaxupMerged];
            coping.Material = "Resin print";
            Config.ApplicationSettings.Material3DPrintRegex = "print";
            Config.ApplicationSettings.NestingNeverEnqueuePartsWhereMaterialMatchesMaterial3DPrintRegex = true;
            Config.ApplicationSettings.NestingNeverEnqueuePartsWhereMaterialMatchesMaterial3DPrintRegexUnlessClickedDirectly = true;
            try
            {
                var teeth = scene.Jaw.Teeth;
                Assert.DoesNotContain(coping, NestingProcessor.FindPossiblePartsForNesting(teeth));
                Assert.Contains(coping, NestingProcessor.FindPossiblePartsForNesting(teeth, null, new DentalBaseDotNet.ObjectPartInfo(coping)));

                // A tooth set with nothing nestable gets no priority.
                int priority = IProcessor.HighPriority;
                var processor = new NestingProcessor();
                Assert.Single(processor.GetApplicableTeeth(new List<Tooth> { ToothOf(scene, 21) }, ref priority));
                Assert.Equal(0, priority);
            }
            finally
            {
                Config.ApplicationSettings.Material3DPrintRegex = null;
                Config.ApplicationSettings.NestingNeverEnqueuePartsWhereMaterialMatchesMaterial3DPrintRegex = false;
                Config.ApplicationSettings.NestingNeverEnqueuePartsWhereMaterialMatchesMaterial3DPrintRegexUnlessClickedDirectly = false;
            }
        }

        [Fact]
        public unsafe void LargeScansArePagedOutWhileNestingAndComeBackOnDispose()
        {
            var scene = ProcessorHost.CaseFile.Load(NestingCase);
            Tooth tooth0 = new Tooth(0);
            scene.Jaw.AddTooth(tooth0);
            var scan = new ToothPart(ToothPartType.JawScan, scene);
            scan.SetMesh(DentalBase.IMesh.Create(3, 1001));
            tooth0.AddPart(scan);
            var processor = NestingOf(scene, new Nesting());
            processor.NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation = new UndoRedoControlInformation();
            processor.AddReconstructions(false);
            Assert.Equal(0, scan.TriangleCount);
            // The nested parts stay.
            Assert.Equal(12, ToothOf(scene, 21)[ToothPartType.WaxupMerged].TriangleCount);
            processor.Dispose();
            Assert.Equal(1001, scan.TriangleCount);
        }

        [Fact]
        public void TheNestingQueueIsOffWithoutItsLicence()
        {
            Config.ApplicationSettings.NestingQueueDir = Path.GetTempPath();
            Assert.False(NestingQueueProcessor.UseNestingQueue());
            // The directory is forgotten, so later questions stop early.
            Assert.Equal("", Config.ApplicationSettings.NestingQueueDir);
            Assert.Equal(ReconstructionTypeCollection.All.Count, new NestingQueueProcessor().GetForbiddenReconstructionType().Count);
        }
    }
}
