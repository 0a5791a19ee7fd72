using System;
using DentalData;
using DentalHelperLib;
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace DentalProcessors
{
	/// <summary>
	/// Delete connectors between 2 teeth
	/// </summary>
	public class DeleteConnectorProcessor : IProcessor
	{
		/// <summary>
		/// constructor for DeleteConnectorProcessor
		/// </summary>
		public DeleteConnectorProcessor()
		{
			try
			{
				ControlTypeName = null;
				// No control is shown for this step, and it changes at most one part per run.
				ModifiesOnlyOnePart = true;
			}
			catch
			{
				Dispose(true);
				throw;
			}
		}

		/// <summary>
		/// defines the forbidden parts of the processor
		/// </summary>
		/// <returns>tooth parts that must not exist</returns>
		public override ToothPartTypeCollection GetForbiddenParts()
		{
			var forbiddenParts = new ToothPartTypeCollection();
			var bridgeAndWaxup = ToothPartTypeCollection.MergedBridgesOrWaxups;
			// Teeth with a merged bridge, merged waxup or simple representation may not have their
			// connector deleted.
			forbiddenParts.AddRange(bridgeAndWaxup.Join(ToothPartType.SimpleRepresentation));
			GC.KeepAlive(this);
			return forbiddenParts;
		}

		/// <summary>
		/// defines the modified parts of the processor
		/// </summary>
		/// <returns>tooth parts modified</returns>
		public override ToothPartTypeCollection GetModifiedParts()
		{
			return ToothPartType.Connector;
		}

		/// <summary>
		/// Finalize deletes connector between two teeth
		/// see description of <cref>DentalHelperLib.IProcessor.FinalizeAction</cref>
		/// </summary>
		public override void FinalizeAction()
		{
			ConnectorPart connectorPartToDelete = null;
			// One tooth means cleaning up connectors without a valid end; two teeth means removing
			// the connector they share.
			if (ApplicableTeeth.Count == 1)
			{
				var connectors = GetConnectorsThatAreHangingInAir(ApplicableTeeth[0]);
				foreach (var connector in connectors)
				{
					DeleteConnector(connector);
				}
			}
			else
			{
				try
				{
					var p1 = ApplicableTeeth[1];
					// If the common connector is not a ConnectorPart, the cast fails and nothing
					// is deleted; a null result is passed on and ignored by DeleteConnector.
					connectorPartToDelete = (ConnectorPart)ConnectorProcessor.GetCommonConnector(ApplicableTeeth[0], p1);
				}
				catch (InvalidCastException)
				{
					GC.KeepAlive(this);
					return;
				}
				DeleteConnector(connectorPartToDelete);
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// point decayed - is no longer exist 
		/// </summary>
		/// <param name="t">tooth to check</param>
		/// <returns>list of Connectors</returns>
		public static List<ConnectorPart> GetConnectorsThatAreHangingInAir(Tooth t)
		{
			var result = new List<ConnectorPart>();
			if (t == null) return result;
			var connectors = t.GetAllPartsByType(ToothPartType.Connector);
			foreach (var connector in connectors)
			{
				if (connector == null) continue;
				if (connector is ConnectorPart connectorPartX)
				{
					// A connector is left without a valid end if it does not list this tooth, does
					// not join exactly two teeth, or either end part is missing or has no
					// triangles.
					if (!connectorPartX.Teeth.Contains(t) || connectorPartX.Teeth.Count != 2 || connectorPartX.Part1 == null
						|| connectorPartX.Part1.TriangleCount == 0 || connectorPartX.Part2 == null
						|| connectorPartX.Part2.TriangleCount == 0)
					{
						result.Add(connectorPartX);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// defines the correct order of processor objects
		/// </summary>
		/// <param name="tryTeeth">teeth to process</param>
		/// <param name="priority">priority value to display behind GUI</param>
		/// <returns>a list of teeth to process</returns>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if (tryTeeth == null || tryTeeth.Count == 0)
			{
				GC.KeepAlive(this);
				return tryTeeth;
			}
			// A single tooth with at least one such connector is offered at high priority.
			if (tryTeeth.Count == 1 && GetConnectorsThatAreHangingInAir(tryTeeth[0]).Count > 0)
			{
				priority = HighPriority;
				return tryTeeth;
			}
			// Apart from that case, exactly two teeth are needed; any other count gives an empty
			// list.
			if (tryTeeth.Count != 2)
			{
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			Tooth p2 = tryTeeth[1];
			var common = ConnectorProcessor.GetCommonConnector(tryTeeth[0], p2);
			// Two teeth without a shared connector give nothing to delete.
			if (common == null)
			{
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			return base.GetApplicableTeeth(tryTeeth, ref priority);
		}

		/// <summary>
		/// this method function unregister MeshModified events and set  <cref>ToothPart.RemovePart()</cref> to mark this part as no longer valid
		/// see description of <cref>DentalHelperLib.IProcessor.FinalizeAction</cref>
		/// </summary>
		/// <param name="connector">connector to delete</param>
		public static void DeleteConnector(ConnectorPart connector)
		{
			if (connector != null)
			{
				//only if fix bridge we must delete Tooth.ConnectToMesialNeighbor
				if (connector.Teeth.Count == 2)
				{
					Tooth mesialNeighbor = connector.Teeth[1].MesialNeighbor;
					// The tooth whose mesial neighbour is the other one holds the connection flag,
					// so only that tooth's flag is cleared.
					if (ReferenceEquals(connector.Teeth[0], mesialNeighbor))
					{
						connector.Teeth[1].ConnectToMesialNeighbor = false;
					}
					else
					{
						connector.Teeth[0].ConnectToMesialNeighbor = false;
					}
				}

				//set this part as no longer valid and unregister mesh changed events
				connector.RemovePart();
				// The part is first marked as no longer valid, then its mesh change events are
				// dropped.
				connector.UnregisterMeshModifiedEvents();
			}
		}
	}
}
