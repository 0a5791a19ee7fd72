/*
 * Reuses the whole mesial connection flow and changes only which neighbour is chosen. Because
 * GetNeighbor returns the distal neighbour, the applicability checks, start-location checks and
 * preparation all act on the tooth and its distal neighbour.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	/// <summary>
	/// Processor for connecting a tooth to its distal neighbor via connectors.
	/// </summary>
	public class ConnectToDistalProcessor : ConnectToMesialProcessor
	{
		/// <summary>
		/// Initializes a new instance of the ConnectToDistalProcessor class.
		/// </summary>
		public ConnectToDistalProcessor()
		{
			ControlTypeName = null;
		}

		/// <summary>
		/// Retrieves the neighbor tooth for the specified tooth.
		/// </summary>
		/// <param name="t">The tooth for which to retrieve the neighbor.</param>
		/// <returns>The neighbor tooth.</returns>
		protected override Tooth GetNeighbor(Tooth t)
		{
			Tooth returnNeighbor = t.DistalNeighbor;
			return returnNeighbor;
		}
	}
}
