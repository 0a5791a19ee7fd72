// Stand-in for the CAD host's DentalProcessors.Models.Interface.IDeprecatedProcessor (the base of a processor
// that is kept only so that older scenes naming it still load); not the host's code.
using DentalHelperLib;

namespace DentalProcessors.Models.Interface
{
    public class IDeprecatedProcessor : IProcessor
    {
    }
}
