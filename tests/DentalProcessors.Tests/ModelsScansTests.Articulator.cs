using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>The articulator teeth's selection (by click or brush) and its backups.</summary>
    public partial class ModelsScansTests
    {
        private static List<ToothPart> Gingivas(Scene scene) => scene.Jaw.AllPartsOfType(ToothPartType.Gingiva).ToList();

        [Fact]
        public void ArticulatorTeethAreMarkedWholeByClickAndClearedByTheNextClick()
        {
            Scene scene = Load("modelcuts");
            List<ToothPart> parts = Gingivas(scene);
            var selection = new ArticulatorToothSelectionWithBrush(parts, false, 1);
            selection.EnableMarkTeethByClick(parts, scene, ClickSelectionMode.SelectByTeeth);
            Assert.False(scene.ShowBrushOnMeshes);

            parts[0].MouseDownOnObject(parts[0].GetCenter());
            Assert.True(OcclusionsSelectionWithBrush.IsCompletelyMarkedTooth(parts[0]));
            Assert.False(OcclusionsSelectionWithBrush.IsSomethingMarked(parts[1]));
            parts[0].MouseDownOnObject(parts[0].GetCenter());
            Assert.False(OcclusionsSelectionWithBrush.IsSomethingMarked(parts[0]));

            // Clicks no longer mark once the brush is back.
            selection.DisableMarkTeethByClick(parts, scene);
            Assert.True(scene.ShowBrushOnMeshes);
            parts[1].MouseDownOnObject(parts[1].GetCenter());
            Assert.False(OcclusionsSelectionWithBrush.IsCompletelyMarkedTooth(parts[1]));
        }

        [Fact]
        public void ArticulatorMarkingsComeBackFromTheirPointsWhenTheWeightsNoLongerFit()
        {
            Scene scene = Load("modelcuts");
            List<ToothPart> parts = Gingivas(scene);
            Assert.False(ArticulatorToothSelectionWithBrush.IsBackupExists(parts));
            ArticulatorToothSelectionWithBrush.SelectToothPart(parts[0], true);
            Assert.False(ArticulatorToothSelectionWithBrush.StoreOrRestoreTempValuesBackups(parts, true, 1));
            Assert.True(ArticulatorToothSelectionWithBrush.IsBackupExists(parts));

            ArticulatorToothSelectionWithBrush.SelectToothPart(parts[0], false);
            Assert.True(ArticulatorToothSelectionWithBrush.StoreOrRestoreTempValuesBackups(parts, false, 1));
            Assert.True(OcclusionsSelectionWithBrush.IsCompletelyMarkedTooth(parts[0]));

            // The kept weights do not fit the mesh any more: the marked points find the marks.
            ArticulatorToothSelectionWithBrush.SelectToothPart(parts[0], false);
            parts[0].SetMeshData_DoubleArray("ArticulatorToothSelectionWithBrushBackup", new double[3]);
            Assert.True(ArticulatorToothSelectionWithBrush.StoreOrRestoreTempValuesBackups(parts, false, 1));
            Assert.True(OcclusionsSelectionWithBrush.IsCompletelyMarkedTooth(parts[0]));
            Assert.Equal((FeatureLabel)OcclusionsSelectionWithBrush.GetBrushSelectionFeatureLabelMarker(), parts[0].GetVertexFeatureLabel(0));
            Assert.False(OcclusionsSelectionWithBrush.IsSomethingMarked(parts[1]));
        }
    }
}
