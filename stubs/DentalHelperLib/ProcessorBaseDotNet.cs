// Stand-in for the CAD host's processor constants under the name ProcessorBaseDotNet; not the
// host's code. A thin name: it hands on to IProcessor.
namespace DentalHelperLib
{
    public static class ProcessorBaseDotNet
    {
        public const int HighPriority = IProcessor.HighPriority;
    }
}
