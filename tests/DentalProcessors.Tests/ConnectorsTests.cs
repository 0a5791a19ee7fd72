using System;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalProcessors.Tests
{
    /// <summary>Job P9: connectors between bridge members (built with the cross-part cycle).</summary>
    public class ConnectorsTests
    {
        private static string BridgeCase => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cases", "bridge", "bridge.case");

        private static Jaw LoadJaw()
        {
            return ProcessorHost.CaseFile.Load(BridgeCase).Jaw;
        }

        [Fact]
        public void P9_ConnectorJoinsTheBridgeByATubeBetweenTheCrownFronts()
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
        public void P9_ConnectorThinnerThanTheBridgeMinimumIsReported()
        {
            Jaw jaw = LoadJaw();
            Tooth t45 = jaw.Teeth.Single(t => t.ToothNumber == 45), t46 = jaw.Teeth.Single(t => t.ToothNumber == 46);
            var connector = new ConnectorPart(t45.PartOfHighestLevel.Scene, t45, t46, true, null, false);
            t45.SetConstructionParamMinimum(ConstructionParam.Bridge_AreaMaximum, 9.0);
            var violations = ConnectorProcessor.CheckConnectorSizeConstraints(jaw.Teeth.ToList(), false, null);
            Assert.Equal(ConstructionParam.Bridge_AreaMaximum, Assert.Single(violations[connector]));
        }
    }
}
