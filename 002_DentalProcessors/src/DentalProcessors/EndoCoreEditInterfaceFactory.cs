/*
 * The endo core step's maker of its edit interfaces, which no file declared (EndoCoreProcessor makes one when it is
 * given none): the EndoCoreEditInterface of a tooth, made with the minimum thickness marker service, or found on it.
 */
using DentalData;
using DentalProcessors.Service;

namespace DentalProcessors
{
	public class EndoCoreEditInterfaceFactory : IEndoCoreEditInterfaceFactory
	{
		public ToothPartType GetEditInterfaceToothPartType()
		{
			return EndoCoreEditInterface.GetEditInterfaceToothPartType();
		}

		public ToothPartType GetAbutmentToothPartType()
		{
			return EndoCoreEditInterface.GetAbutmentToothPartType();
		}

		public IEndoCoreEditInterface Create(Scene scene, Tooth tooth)
		{
			return new EndoCoreEditInterface(scene, tooth, new MinThicknessMarkerMakerService());
		}

		public IEndoCoreEditInterface Get(Tooth tooth)
		{
			return tooth?[GetEditInterfaceToothPartType()] as IEndoCoreEditInterface;
		}
	}
}
