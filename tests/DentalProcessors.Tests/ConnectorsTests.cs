using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Connectors between bridge members.</summary>
    public class ConnectorsTests
    {
        private static string BridgeCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "bridge", "bridge.case");

        private static Jaw LoadJaw()
        {
            return ProcessorHost.CaseFile.Load(BridgeCase).Jaw;
        }

        [Fact]
        public void ConnectorJoinsTheBridgeByATubeBetweenTheCrownFronts()
        {
            // The connector step asks no licence: the start runs it; both teeth hold the one connector.
            var (exit, output) = Start.Run("ConnectorProcessor", BridgeCase);
            Assert.Equal(0, exit);
            Assert.Contains("Applicable teeth (priority 100): 45 46", output);
            Assert.Equal(2, output.Split('\n').Count(l => l.Contains("Connector: 34 vertices, 64 triangles, centre (7, 3, 3)")));

            Jaw jaw = LoadJaw();
            Tooth t45 = jaw.Teeth.Single(t => t.ToothNumber == 45), t46 = jaw.Teeth.Single(t => t.ToothNumber == 46);
            using (var processor = new ConnectorProcessor())
            {
                int priority = 0;
                processor.ApplicableTeeth = processor.GetApplicableTeeth(jaw.Teeth.ToList(), ref priority);
                Assert.Equal(new[] { 45, 46 }, processor.ApplicableTeeth.Select(t => t.ToothNumber).OrderBy(n => n));
                processor.PrepareAction();
                processor.FinalizeAction();

                ConnectorPart connector = ConnectorPart.GetConnector(t45, t46);
                Assert.NotNull(connector);
                Assert.False(connector.IsBadConnector);
                // From the middle of 45's distal face to that of 46's mesial face; half the crowns' height thick.
                Assert.Equal(new[] { "(6, 3, 3)", "(8, 3, 3)" }, new[] { connector.Center1OfLastUpdate, connector.Center2OfLastUpdate }.Select(c => c.ToString()).OrderBy(c => c));
                ConnectorPart.ConnectorSize size = connector.CalculateThickness(false);
                Assert.Equal(3.0, size.minWidth, 6);
                Assert.Equal(3.0, size.minHeight, 6);
                Assert.Equal(Math.PI / 4 * 9, size.minArea, 6);

                processor.UndoAction();
                Assert.Null(ConnectorPart.GetConnector(t45, t46));
            }
        }

        [Fact]
        public void ConnectorThinnerThanTheBridgeMinimumIsReported()
        {
            Jaw jaw = LoadJaw();
            Tooth t45 = jaw.Teeth.Single(t => t.ToothNumber == 45), t46 = jaw.Teeth.Single(t => t.ToothNumber == 46);
            var connector = new ConnectorPart(t45.PartOfHighestLevel.Scene, t45, t46, true, null, false);
            t45.SetConstructionParamMinimum(ConstructionParam.Bridge_AreaMaximum, 9.0);
            var violations = ConnectorProcessor.CheckConnectorSizeConstraints(jaw.Teeth.ToList(), false, null);
            Assert.Equal(ConstructionParam.Bridge_AreaMaximum, Assert.Single(violations[connector]));
        }

        [Fact]
        public void ConnectorSizeCheckPassesOverAToothOnTheGingivaWithoutAPartToConnect()
        {
            Jaw jaw = LoadJaw();
            Tooth t45 = jaw.Teeth.Single(t => t.ToothNumber == 45), t46 = jaw.Teeth.Single(t => t.ToothNumber == 46);
            var gingiva = new ToothPart(ToothPartType.Gingiva, t45.PartOfHighestLevel.Scene);
            t45.AddPart(gingiva);
            t46.AddPart(gingiva);
            // 45 keeps its stump but has no crown yet: the pair is not joined through the gingiva.
            t45.RemovePart(t45[ToothPartType.RetentionCrown]);
            Assert.Empty(ConnectorProcessor.CheckConnectorSizeConstraints(jaw.Teeth.ToList(), false, null));
        }

        [Fact]
        public void ConnectorIsMeasuredInsideItsTubeFollowsItsPartsAndToothToToothHasASize()
        {
            Jaw jaw = LoadJaw();
            Tooth t45 = jaw.Teeth.Single(t => t.ToothNumber == 45), t46 = jaw.Teeth.Single(t => t.ToothNumber == 46);
            ToothPart crown46 = t46[ToothPartType.RetentionCrown];
            // 46's crown a little lower, nearer and to the side: a short slanting 3.5 x 2.5 connector.
            crown46.MatrixToWorld = Matrix4.Translation(new Vec3(-0.5, 0.7, -0.3));
            t45.SetConstructionParam(ConstructionParam.ConnectorSizeType, (double)ConnectorSizeType.WidthAndHeightOnly);
            t45.SetConstructionParam(ConstructionParam.ConnectorWidth, 3.5);
            t45.SetConstructionParam(ConstructionParam.ConnectorHeight, 2.5);
            var connector = new ConnectorPart(t45.PartOfHighestLevel.Scene, t45, t46, true, null, false);
            ConnectorPart.ConnectorSize size = connector.CalculateThickness(false);
            Assert.Equal(3.5, size.minWidth, 6);
            Assert.Equal(2.5, size.minHeight, 6);

            // The placement step bakes the crown's move into its mesh: the centre on it stays. Then the crown moved on
            // by 1.5 mm: the connector's centre on it goes along, the one on 45 stays.
            Vec3 centre1 = connector.Center1OfLastUpdate, centre2 = connector.Center2OfLastUpdate;
            CorrectPlacementProcessorNew.FinalizeActionForChangedToothLibraryModelParts(new List<ToothPart> { crown46 }, null, null);
            Assert.Equal(0.0, connector.Center2OfLastUpdate.distanceTo(centre2), 9);
            crown46.MatrixToWorld = Matrix4.Translation(new Vec3(1.5, 0, 0));
            connector.UpdateConnector(false, false, true, null);
            Assert.Equal(0.0, connector.Center1OfLastUpdate.distanceTo(centre1), 9);
            Assert.Equal(0.0, connector.Center2OfLastUpdate.distanceTo(centre2 + new Vec3(1.5, 0, 0)), 9);

            // Joined tooth to tooth across a gap of 0.2 mm, the connection is as large as the crowns' faces.
            // (unbake takes the move baked into the crown above back.)
            Matrix4 unbake = Matrix4.Translation(new Vec3(0.5, -0.7, 0.3));
            crown46.MatrixToWorld = unbake * Matrix4.Translation(new Vec3(-1.8, 0, 0));
            connector.IsToothToTooth = true;
            connector.UpdateConnector(true, false, true, null);
            Assert.Equal(36.0, connector.GetMeshData_Double("ConnectorPart_ConnectorSizeReachedWidth") * connector.GetMeshData_Double("ConnectorPart_ConnectorSizeReachedHeight"));
            // Both crowns turned 45 degrees about z overlap edge on by 6 sqrt 2 - 8 mm: so wide is the joint.
            t45[ToothPartType.RetentionCrown].MatrixToWorld = Matrix4.Rotation(new Vec3(0, 0, 1), Math.PI / 4, new Vec3(3, 3, 3));
            crown46.MatrixToWorld = unbake * Matrix4.Rotation(new Vec3(0, 0, 1), Math.PI / 4, new Vec3(11, 3, 3));
            connector.UpdateConnector(true, false, true, null);
            Assert.Equal(6 * Math.Sqrt(2) - 8, connector.GetMeshData_Double("ConnectorPart_ConnectorSizeReachedWidth").Value, 6);
            // Crowns with faces 8.4 wide and 4.8 high overlapping by 0.2 mm: the joint is measured across its whole width.
            t45[ToothPartType.RetentionCrown].MatrixToWorld = Matrix4.Scaling(new Vec3(1, 1.4, 0.8));
            crown46.MatrixToWorld = unbake * Matrix4.Translation(new Vec3(-2.2, 0, 0)) * Matrix4.Scaling(new Vec3(1, 1.4, 0.8));
            connector.UpdateConnector(true, false, true, null);
            Assert.Equal(new[] { 8.4, 4.8 }, new[] { "Width", "Height" }.Select(s => Math.Round(connector.GetMeshData_Double("ConnectorPart_ConnectorSizeReached" + s).Value, 6)));
            // Rounded (octagonal) crowns 2 mm across, the second turned by 22.5 degrees, overlapping by 0.12 mm: the joint is
            // cut in the middle of the overlap, not at the pair of their corners nearest to each other (which lies deeper).
            string rounded = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "emergence", "crown.obj");
            t45[ToothPartType.RetentionCrown].LoadMeshFromFile(rounded);
            crown46.LoadMeshFromFile(rounded);
            t45[ToothPartType.RetentionCrown].MatrixToWorld = Matrix4.Scaling(0.2, Vec3.Zero);
            crown46.MatrixToWorld = Matrix4.Scaling(0.2, Vec3.Zero) * Matrix4.Rotation(new Vec3(0, 0, 1), Math.PI / 8) * Matrix4.Translation(new Vec3(1.8, 0, 0));
            connector.UpdateConnector(true, false, true, null);
            double depth = (Math.Cos(Math.PI / 8) - 0.8) / 2;
            Assert.Equal(new[] { 2 * depth * (1 + Math.Sqrt(2)), 0.2 + 2 * depth }.Select(v => Math.Round(v, 4)), new[] { "Width", "Height" }.Select(s => Math.Round(connector.GetMeshData_Double("ConnectorPart_ConnectorSizeReached" + s).Value, 4)));
        }
    }
}
