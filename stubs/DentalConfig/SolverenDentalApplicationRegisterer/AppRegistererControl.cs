// Stand-in for the CAD host's DentalConfig.SolverenDentalApplicationRegisterer.AppRegistererControl
// (file associations, Windows XP style); not the host's code. WPF: built, not run here.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Microsoft.Win32;

namespace DentalConfig.SolverenDentalApplicationRegisterer
{
    public class AppRegistererControl : UserControl
    {
        public string ProgramGroupName { get; set; }

        /// <summary>The open command: executable path with parameters, e.g. "{exe}" "%1".</summary>
        public string ExecutablePath { get; set; }

        public List<string> Extensions { get; set; }

        public bool IsActionsPanelVisible { get; set; }

        /// <summary>
        /// Associates each extension with ProgramGroupName and its open command with
        /// ExecutablePath, in the current user's file classes. Unless silent, prints each
        /// association made.
        /// </summary>
        public void Apply(bool silent)
        {
            if (Extensions == null || string.IsNullOrWhiteSpace(ProgramGroupName) || string.IsNullOrWhiteSpace(ExecutablePath))
                return;

            using (RegistryKey command = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgramGroupName + @"\shell\open\command"))
                command.SetValue("", ExecutablePath);

            foreach (string extension in Extensions)
            {
                string ext = extension.StartsWith(".") ? extension : "." + extension;
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ext))
                    key.SetValue("", ProgramGroupName);
                if (!silent)
                    Console.WriteLine(ext + " -> " + ProgramGroupName + ": " + ExecutablePath);
            }
        }
    }
}
