namespace DentalProcessors;

public interface IFreeformModelGingivaMaskProcessor : IFreeformProcessor
{
}
