// Stand-in for the CAD host's DentalConfig.ConfigBase (global configuration access); not the host's code.
namespace DentalConfig
{
    public static class ConfigBase
    {
        /// <summary>The translation table of the current language.</summary>
        public static Translation Translation { get; } = new Translation();

        /// <summary>The running application's settings provider.</summary>
        public static UserSettings ApplicationSettings { get; } = new UserSettings();
    

        /// <summary>Set once the application is being shut down hard; never here.</summary>
        public static bool HasHardShutdownStarted => false;

        /// <summary>The icons by name.</summary>
        public static IconTable Icon { get; } = new IconTable();

        /// <summary>An XML serializer for the type.</summary>
        public static System.Xml.Serialization.XmlSerializer GetXmlSerializer(System.Type type)
        {
            return new System.Xml.Serialization.XmlSerializer(type);
        }
}
}
