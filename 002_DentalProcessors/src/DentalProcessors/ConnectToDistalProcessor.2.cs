/*
 * Reuses the mesial connector logic, but the neighbor it connects to is the distal one.
 */
using DentalData;

namespace DentalProcessors
{
	public class ConnectToDistalProcessor : ConnectToMesialProcessor
	{
		public ConnectToDistalProcessor()
		{
			this.ControlTypeName = null;
		}


		protected override Tooth GetNeighbor(Tooth t)
		{
			return t.DistalNeighbor;
		}
	}
}
