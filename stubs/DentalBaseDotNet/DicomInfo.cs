// Stand-in for the CAD host's DentalBaseDotNet.DicomInfo (the DICOM files of a folder and the series they hold);
// not the host's code. DICOM files are not parsed here: each file stands for a series named by the file's name
// without its extension.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DentalBaseDotNet
{
    public class DicomInfo
    {
        public DicomInfo(string rootDirectory, List<string> filenames)
        {
            RootDirectory = rootDirectory;
            Filenames = filenames ?? new List<string>();
        }

        public string RootDirectory { get; }

        /// <summary>The files, relative to RootDirectory.</summary>
        public List<string> Filenames { get; }

        /// <summary>The series found by ReadInfo.</summary>
        public List<DicomSeries> Series { get; } = new List<DicomSeries>();

        /// <summary>Finds the files' series; false when a file is missing.</summary>
        public bool ReadInfo()
        {
            Series.Clear();
            if (Filenames.Any(f => !File.Exists(Path.Combine(RootDirectory ?? "", f))))
                return false;
            Series.AddRange(Filenames.Select(f => new DicomSeries { SeriesUID = Path.GetFileNameWithoutExtension(f) }));
            return true;
        }

        /// <summary>The series of the UID, or null.</summary>
        public DicomSeries FindSeriesByUID(string seriesUID)
        {
            return Series.FirstOrDefault(s => s.SeriesUID == seriesUID);
        }
    }
}
