using System.IO;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>The correct-placement steps: the user's placement of a tooth model baked into its mesh.</summary>
    public class PlacementTests
    {
        private static string PlacementCase => Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cases", "placement", "placement.case");

        [Fact]
        public void CorrectPlacementBakesTheMovedLoadedModelIntoItsMesh()
        {
            var (exit, output) = Start.Run("CorrectPlacementProcessorNew", PlacementCase);
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 0): 11 21", output);
            // 11's loaded model stays where the user moved it, its matrix now in its mesh; its restorative model is no input.
            Assert.Contains("LoadedModel: 8 vertices, 12 triangles, centre (5, 2.5, 4)\n", output);
            Assert.Contains("RestorativeModel: 8 vertices, 12 triangles, centre (3, 2.5, 4), moved\n", output);
            // No tooth of the crown case holds the step's input (a loaded or restorative model).
            Assert.Contains("Not applicable to this case.", Start.Run("CorrectPlacementProcessorNew", Start.CrownCase).Output);
        }

        [Fact]
        public void OrthoRestorativesPlacementBakesTheRestorativeModelsOnly()
        {
            var (exit, output) = Start.Run("OrthoRestorativesCorrectInitialToothPlacementProcessor", PlacementCase);
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 0): 11 21", output);
            Assert.Contains("RestorativeModel: 8 vertices, 12 triangles, centre (3, 3.5, 4)\n", output);
            Assert.Contains("LoadedModel: 8 vertices, 12 triangles, centre (3, 2.5, 4), moved\n", output);
            // The resized models' step waits for the licence's ortho virtual setup.
            Assert.Contains("Not applicable to this case.", Start.Run("OrthoCorrectPlacementProcessor", PlacementCase).Output);
        }
    }
}
