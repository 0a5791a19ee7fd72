// Stand-in for the CAD host's application settings (the provider behind ConfigBase.ApplicationSettings); not the host's code.
using System;

namespace DentalConfig
{
    public class UserSettings : ApplicationSettingsProviderBase
    {
        public UserSettings()
        {
            SetValue("ForceWindowsXPFileAssociationMode", false);
        }

        /// <summary>True on Windows 9x and on Windows NT before Vista (version 6).</summary>
        public bool IsWindowsXPOrEarlier
        {
            get
            {
                OperatingSystem os = Environment.OSVersion;
                return os.Platform == PlatformID.Win32Windows
                    || (os.Platform == PlatformID.Win32NT && os.Version.Major < 6);
            }
        }

        public bool ForceWindowsXPFileAssociationMode
        {
            get { return GetValue("ForceWindowsXPFileAssociationMode") as bool? ?? false; }
            set { SetValue("ForceWindowsXPFileAssociationMode", value); }
        }
    }
}
