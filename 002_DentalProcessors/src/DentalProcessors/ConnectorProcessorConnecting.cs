/*
 * The connector step's work on each tooth, which no file declared: each applicable tooth is joined to its
 * applicable mesial neighbour when it asks for that (ConnectToMesialNeighbor, or the connector was deleted in
 * this run, or the presets are overridden). A new connector is recorded as added in this run (UndoAction takes
 * it away again); one that exists is made again. The update of a tooth makes its connectors again.
 */
using System.Linq;
using DentalData;

namespace DentalProcessors
{
    public partial class ConnectorProcessor
    {
        /// <summary>Joins the tooth to its mesial neighbour (both applicable) by a connector, or makes the existing one again.</summary>
        public override void PrepareActionForTooth(Tooth t)
        {
            Tooth mesial = t.MesialNeighbor;
            if (mesial == null || !ApplicableTeeth.Contains(mesial))
                return;
            ConnectorPart existing = ConnectorPart.GetConnector(t, mesial);
            if (existing != null)
            {
                existing.UpdateConnector(false, true, false, WatchDog);
                return;
            }
            if (!t.ConnectToMesialNeighbor && !OverrideConnectorPresets && !WasDeletedByThisProcessorDuringItsRuntime(t, mesial))
                return;
            var connector = (ConnectorPart)ConnectTheseTeeth(t, mesial, true, WatchDog);
            t.ConnectToMesialNeighbor = true;
            AddToAddedConnectors(connector);
        }

        /// <summary>Makes again the connectors whose update goes through this tooth (GetToothThatIsUsedForUpdateConnectors).</summary>
        public override void UpdateActionForTooth(Tooth t)
        {
            foreach (ConnectorPart connector in t.GetAllPartsByType(ToothPartType.Connector).OfType<ConnectorPart>())
                if (!connector.IsToothToTooth && ReferenceEquals(GetToothThatIsUsedForUpdateConnectors(connector), t))
                    connector.UpdateConnector(false, true, false, WatchDog);
        }
    }
}
