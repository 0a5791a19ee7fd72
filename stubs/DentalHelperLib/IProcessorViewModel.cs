// Stand-in for the CAD host's view model of a processor's control (DentalHelperLib.IProcessorViewModel);
// not the host's code. It holds the processor the control works on; no control is shown here.
namespace DentalHelperLib
{
    public class IProcessorViewModel
    {
        public IProcessorViewModel(IProcessor processor)
        {
            Processor = processor;
        }

        public IProcessor Processor { get; }
    }
}
