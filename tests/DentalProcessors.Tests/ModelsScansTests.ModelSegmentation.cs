using System.Linq;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>The model segmentation step.</summary>
    public partial class ModelsScansTests
    {
        [Fact]
        public void ModelSegmentationWorksOnTheFirstJawWithoutModelAndOnPlatedModelsOnly()
        {
            Scene scene = Load("modelcuts");
            var lower = new Tooth(46) { ReconstructionType = ReconstructionType.FullCrown };
            scene.Jaw.AddTooth(lower);
            foreach (Tooth t in scene.Jaw.Teeth)
                t.AddPart(new ToothPart(ToothPartType.JawScanFine, scene));
            scene.Jaw.ModelBuilderSettings = new ModelBuilderSettings { ModelType = new ModelType(), IsPlatedType = true };
            scene.Jaw.ModelBuildingRequired = true;
            var processor = new ModelSegmentationProcessor();
            int priority = 0;
            System.Func<int[]> applicable = () => processor.GetApplicableTeeth(scene.Jaw.Teeth, ref priority).Select(t => t.ToothNumber).ToArray();

            // Both jaws have restorations: the upper jaw first.
            Assert.Equal(new[] { 13, 12, 11, 21, 22, 23 }, applicable());
            Assert.Equal(100, priority);
            // Once the upper jaw has its model, the lower jaw.
            scene.Jaw[13].AddPart(new ToothPart(ToothPartType.ModelBuilderModel, scene));
            Assert.Equal(new[] { 46 }, applicable());
            scene.Jaw.ModelBuilderSettings.IsPlatedType = false;
            Assert.Empty(applicable());
        }
    }
}
