/*
 * The construction of the endo core edit interface, which no file declared (its service-taking constructor
 * chains to it): the part is made for the tooth from the tooth's endo core part, as the other edit interfaces
 * are made from the part they replace.
 */
using DentalData;

namespace DentalProcessors
{
	public partial class EndoCoreEditInterface
	{
		public EndoCoreEditInterface(Scene sc, Tooth t)
			: base(sc, t, GetEditInterfaceToothPartType(), t[GetAbutmentToothPartType()], 1, 1)
		{
		}
	}
}
