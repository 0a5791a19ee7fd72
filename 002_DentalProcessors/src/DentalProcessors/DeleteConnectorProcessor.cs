/*
 * Removes connector parts between teeth. With one selected tooth it deletes every dangling
 * connector on it; with two teeth it deletes the single connector they share. GetApplicableTeeth
 * gates these two cases and FinalizeAction repeats the same split. Both rely on
 * GetConnectorsThatAreHangingInAir and DeleteConnector, which also clears a tooth's
 * connect-to-mesial flag.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	public class DeleteConnectorProcessor : IProcessor
	{
		public DeleteConnectorProcessor()
		{
			bool constructed = false;
			try
			{
				ControlTypeName = null;
				ModifiesOnlyOnePart = true;
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					base.Dispose(true);
				}
			}
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection();
			ToothPartTypeCollection mergedBridgesOrWaxups = ToothPartTypeCollection.MergedBridgesOrWaxups;
			toothPartTypeCollection.AddRange(mergedBridgesOrWaxups.Join(ToothPartType.SimpleRepresentation));
			return toothPartTypeCollection;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return ToothPartType.Connector;
		}

		public override void FinalizeAction()
		{
			ConnectorPart connectorPart = null;
			// With one tooth, every dangling connector on it is deleted, and no shared connector
			// is looked up.
			if (ApplicableTeeth.Count == 1)
			{
				foreach (ConnectorPart item in GetConnectorsThatAreHangingInAir(ApplicableTeeth[0]))
				{
					DeleteConnector(item);
				}
				return;
			}
			try
			{
				Tooth tooth = ApplicableTeeth[1];
				// If the shared part is not a ConnectorPart, the cast throws and the action ends
				// without deleting anything; a null result casts to null, which DeleteConnector
				// ignores.
				connectorPart = (ConnectorPart)ConnectorProcessor.GetCommonConnector(ApplicableTeeth[0], tooth);
			}
			catch (InvalidCastException)
			{
				return;
			}
			DeleteConnector(connectorPart);
		}

		public static List<ConnectorPart> GetConnectorsThatAreHangingInAir(Tooth t)
		{
			List<ConnectorPart> hangingConnectors = new List<ConnectorPart>();
			if (t == null)
			{
				return hangingConnectors;
			}
			foreach (ToothPart item in t.GetAllPartsByType(ToothPartType.Connector))
			{
				if (item == null)
				{
					continue;
				}
				// Parts of Connector type that are not ConnectorPart objects are skipped.
				if (item is ConnectorPart connectorPart)
				{
					// A connector counts as dangling when it does not list t, is not tied to
					// exactly two teeth, or either end part is null or has no triangles; for
					// example, a connector whose Part2 has 0 triangles is returned.
					if (!connectorPart.Teeth.Contains(t) || connectorPart.Teeth.Count != 2 || connectorPart.Part1 == null || connectorPart.Part1.TriangleCount == 0 || connectorPart.Part2 == null || connectorPart.Part2.TriangleCount == 0)
					{
						hangingConnectors.Add(connectorPart);
					}
				}
			}
			return hangingConnectors;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if (tryTeeth == null || tryTeeth.Count == 0)
			{
				return tryTeeth;
			}
			// A single tooth with dangling connectors is accepted at HighPriority without the base
			// checks.
			if (tryTeeth.Count == 1 && GetConnectorsThatAreHangingInAir(tryTeeth[0]).Count > 0)
			{
				priority = HighPriority;
				return tryTeeth;
			}
			// Three or more teeth, or one tooth with no dangling connectors, give an empty list.
			if (tryTeeth.Count != 2)
			{
				return new List<Tooth>();
			}
			Tooth b = tryTeeth[1];
			if (ConnectorProcessor.GetCommonConnector(tryTeeth[0], b) == null)
			{
				return new List<Tooth>();
			}
			return base.GetApplicableTeeth(tryTeeth, ref priority);
		}

		public static void DeleteConnector(ConnectorPart connector)
		{
			if (connector != null)
			{
				// If Teeth[0] is the mesial neighbour of Teeth[1], the flag is cleared on
				// Teeth[1]; otherwise it is cleared on Teeth[0]. Connectors without exactly two
				// teeth skip this step.
				if (connector.Teeth.Count == 2)
				{
					Tooth mesialNeighbor = connector.Teeth[1].MesialNeighbor;
					if (object.ReferenceEquals(connector.Teeth[0], mesialNeighbor))
					{
						connector.Teeth[1].ConnectToMesialNeighbor = false;
					}
					else
					{
						connector.Teeth[0].ConnectToMesialNeighbor = false;
					}
				}
				connector.RemovePart();
				connector.UnregisterMeshModifiedEvents();
			}
		}
	}
}
