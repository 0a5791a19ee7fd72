// Stand-in for the CAD host's DentalConfig.SolverenDentalApplicationRegisterer.FileAssociationsWin7ViewModel
// (file associations from Windows 7 on); not the host's code.
using System.Collections.Generic;
using GalaSoft.MvvmLight;

namespace DentalConfig.SolverenDentalApplicationRegisterer
{
    public class FileAssociationsWin7ViewModel : ViewModelBase
    {
        public FileAssociationsWin7ViewModel(List<string> extensions, string programGroupName, string executablePath)
        {
            Extensions = extensions;
            ProgramGroupName = programGroupName;
            ExecutablePath = executablePath;
        }

        public List<string> Extensions { get; private set; }
        public string ProgramGroupName { get; private set; }
        public string ExecutablePath { get; private set; }
    }
}
