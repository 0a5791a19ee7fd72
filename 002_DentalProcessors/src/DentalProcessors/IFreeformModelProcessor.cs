namespace DentalProcessors;

public interface IFreeformModelProcessor : IFreeformProcessor
{
    bool FixPreparations { set; }
}
