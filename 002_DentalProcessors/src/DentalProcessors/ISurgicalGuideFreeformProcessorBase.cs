namespace DentalProcessors;

/// <summary>
/// The guide freeform steps as the freeform control sees them: whether the guide was adapted to the model (the steps
/// keep it and never read it themselves).
/// </summary>
public interface ISurgicalGuideFreeformProcessorBase
{
    bool WasAdaptToModel { get; set; }
}
