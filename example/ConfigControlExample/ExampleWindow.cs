using System;
using System.Collections.Generic;
using System.Windows;
using DentalConfig;
using DentalConfigControl;

namespace ConfigControlExample
{
    /// <summary>A window with a ConfigControl showing one setting of each kind.</summary>
    public class ExampleWindow : Window
    {
        [STAThread]
        static void Main()
        {
            new Application().Run(new ExampleWindow());
        }

        public ExampleWindow()
        {
            Title = "ConfigControl example";
            Width = 600;
            Height = 500;

            // Current values of the running application; a value in the user settings file wins.
            ApplicationSettingsProviderBase provider = ConfigBase.ApplicationSettings;
            provider.SetValue("ShowGrid", true);
            provider.SetValue("CheckForUpdates", true);
            provider.SetValue("UserName", "");
            provider.SetValue("ServerPassword", "");
            provider.SetValue("MinimalThickness", 0.5);
            provider.SetValue("Material", "Zirconia");
            provider.SetValue("ExportQuality", 2);
            provider.SetValue("ExportDir", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            provider.SetValue("DentalNotation", DentalNotation.FDI);

            List<Setting> settings = new List<Setting>();
            settings.Add(Setting.FromBoolean("ShowGrid"));
            settings.Add(Setting.FromBoolean("CheckForUpdates", true, false, -1));
            settings.Add(Setting.FromString("UserName"));
            settings.Add(Setting.FromPassword("ServerPassword"));
            settings.Add(Setting.FromNumberRange("MinimalThickness", 0.1, 2.0, 0.05, 2, "mm"));
            settings.Add(Setting.FromStringList("Material", new[] { "Zirconia", "Titanium", "Wax" }));
            settings.Add(Setting.FromKeyValueList("ExportQuality", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("Low", 1),
                new KeyValuePair<string, object>("High", 2),
            }));
            settings.Add(Setting.FromIOPathDirectory("ExportDir"));
            settings.Add(Setting.GenerateDentalNotationSettings());
            Setting language = Setting.GenerateLanguageSettings();
            if (language != null)
                settings.Add(language);

            ConfigControl control = new ConfigControl();
            control.SetUp(settings);
            // File associations (applied with the settings): this program opens .stl and .case files.
            control.ConfigureAndShowApplicationRegisterer(new List<string> { ".stl", ".case" });
            control.SettingsApplied += ctrl =>
            {
                foreach (Setting s in ctrl.Settings)
                    Console.WriteLine(s.ApplicationSettingName + " = " + provider.GetValue(s.ApplicationSettingName));
                Close();
            };
            control.SettingsEditCanceled += ctrl => Close();
            Content = control;
        }
    }
}
