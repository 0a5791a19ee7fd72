using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Loading tooth models from the library, adapting them.</summary>
    public class ToothmodelsLoadingTests
    {
        private static string Case(string name) => Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cases", name, name + ".case");

        /// <summary>
        /// Points LibDir at a copy of the case's library std in dir. The loading names the library file with Windows
        /// separators: without Mono's path mapping the file stands under that name, with it (MONO_IOMAP=all, as CI
        /// runs) in the folders.
        /// </summary>
        private static void UseLibraryCopyIn(string dir)
        {
            string model = Path.Combine(Config.ApplicationSettings.LibDir, "teeth", "std", "upperjaw", "1.eoff");
            Config.ApplicationSettings.LibDir = Path.Combine(dir, "lib");
            Directory.CreateDirectory(Path.Combine(dir, "lib", "teeth", "std", "upperjaw"));
            File.Copy(model, Config.ApplicationSettings.LibDir + "\\teeth\\std\\upperjaw\\1.eoff");
        }

        [Theory]
        [InlineData(typeof(LoadSingleToothmodelProcessor), ToothPartType.PreparationScan)]
        [InlineData(typeof(LoadSingleToothmodelProcessorNew), ToothPartType.Preparation)]
        public void SingleToothLoadTakesTheJawsLibraryModelOfTheToothKind(System.Type step, ToothPartType preparation)
        {
            string dir = Start.NewTempDir();
            try
            {
                Scene scene = ProcessorHost.CaseFile.Load(Case("toothlibrary"));
                UseLibraryCopyIn(dir);
                Tooth tooth = scene.Jaw.Teeth.Single(t => t.ToothNumber == 11);
                // The case's preparation scan stands as the preparation type the step names as its input.
                tooth[ToothPartType.PreparationScan].PartType = preparation;
                using (var processor = (LoadToothmodelProcessor)System.Activator.CreateInstance(step))
                {
                    int priority = 0;
                    processor.ApplicableTeeth = processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
                    Assert.Equal(new[] { tooth }, processor.ApplicableTeeth);
                    processor.PrepareAction();
                    // FinalizeAction asks its questions through WPF: the test starts behind them, with the jaw's teeth.
                    processor.FinalizeActionForJaw(new List<Tooth> { tooth });
                    Assert.False(processor.ProcessorException.Error);
                }
                ToothPart loaded = tooth[ToothPartType.ToothLibraryModelAsProvisional];
                Assert.Equal(8, loaded.VertexCount);
                Assert.Equal(12, loaded.TriangleCount);
                Assert.EndsWith("1.eoff", loaded.FileName);
                // Registered onto the step's input, the preparation: the model's bottom on the preparation's, centred.
                Assert.Equal(new[] { 3, 2.5, 0 }, new[] { loaded.GetCenter().x, loaded.GetCenter().y, loaded.GetVerticesInWorld().Min(v => v.z) });
            }
            finally
            {
                ProcessorHost.CaseFile.ResetSettings();
            }
        }

        [Fact]
        public void BiteSplintModelLoadKeepsTheScannedCrown()
        {
            string dir = Start.NewTempDir();
            try
            {
                Scene scene = ProcessorHost.CaseFile.Load(Case("splintmodels"));
                UseLibraryCopyIn(dir);
                Tooth tooth = scene.Jaw.Teeth.Single(t => t.ToothNumber == 11);
                ToothPart crown = tooth[ToothPartType.ScanPreparationCrown];
                using (var processor = new LoadBiteSplintModelsProcessor())
                {
                    int priority = 0;
                    processor.ApplicableTeeth = processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority);
                    processor.PrepareAction();
                    processor.FinalizeActionForTooth(tooth);
                    Assert.False(processor.ProcessorException.Error);
                }
                // The model is loaded beside the scanned crown, which stays.
                Assert.Equal(8, tooth[ToothPartType.ToothLibraryModelAsProvisional].VertexCount);
                Assert.Same(crown, tooth[ToothPartType.ScanPreparationCrown]);
            }
            finally
            {
                ProcessorHost.CaseFile.ResetSettings();
            }
        }

        [Fact]
        public void AdaptationSetsTheLibraryModelOntoThePreparationsMargin()
        {
            // The virtual preparation steps ask the licence's DentalCAD feature for their input types: refused, not applicable.
            var (exit, output) = Start.Run("AdaptToothmodelToVirtualPreparationForCrownProcessor", Case("adapt"));
            Assert.Equal(0, exit);
            Assert.Contains("Not applicable to this case.", output);

            Scene scene = ProcessorHost.CaseFile.Load(Case("adapt"));
            Tooth tooth = scene.Jaw.Teeth.Single(t => t.ToothNumber == 11);
            ToothPart model = tooth[ToothPartType.LibraryModel];
            model.MatrixToWorld = DentalBaseDotNet.Matrix4.Translation(new DentalBaseDotNet.Vec3(2, -1, 3));
            using (var processor = new AdaptToothmodelProcessor())
            {
                int priority = 0;
                Assert.Contains(tooth, processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority));
                // FinalizeActionForTooth(tooth) can show a WPF notification: the test starts behind it, with the model it picks.
                Assert.Same(model, processor.GetToothLibraryModelPartBeforeAdaptationIfPossible(tooth));
                processor.FinalizeActionForTooth(tooth, model);
            }
            // The model stood 7 above the preparation's margin (z = 0) and off its centre (3, 2.5); it is set onto it,
            // centred, unchanged in size, along its placement's z axis (neither it nor the tooth has an occlusal axis).
            Assert.Equal(0, model.GetVerticesInWorld().Min(v => v.z), 6);
            Assert.Equal(8, model.GetVerticesInWorld().Max(v => v.z), 6);
            Assert.Equal(new[] { 3, 2.5 }, new[] { model.GetCenter().x, model.GetCenter().y });
        }
    }
}
