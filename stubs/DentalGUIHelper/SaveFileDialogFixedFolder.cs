// Stand-in for the CAD host's save-file dialog (DentalGUIHelper.SaveFileDialogFixedFolder); not the host's code.
// Shows nothing: prints the question and answers as its default button does (save under the proposed name).
using System;

namespace DentalGUIHelper
{
    public class SaveFileDialogFixedFolder
    {
        public string InitialDirectory { get; set; }

        public string FileName { get; set; }

        public string DefaultExt { get; set; }

        public string Filter { get; set; }

        public bool AddExtension { get; set; }

        public bool OverwritePrompt { get; set; }

        public string Title { get; set; }

        public bool ShowDialog()
        {
            Console.WriteLine($"{Title}: {System.IO.Path.Combine(InitialDirectory ?? "", FileName ?? "")}");
            return true;
        }
    }
}
