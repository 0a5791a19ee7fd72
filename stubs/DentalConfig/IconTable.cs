// Stand-in for the CAD host's icon table (DentalConfig.ConfigBase.Icon); not the host's code.
// No image resources are loaded here: every key gives no icon (null).
namespace DentalConfig
{
    public class IconTable
    {
        public object this[string key] => null;
    }
}
