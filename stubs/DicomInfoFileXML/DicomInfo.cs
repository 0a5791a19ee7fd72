// Stand-in for the CAD host's DicomInfoFileXML.DicomInfo (the contents of a case's DICOM info file: the DICOM
// datasets loaded for the case); not the host's code. The file is XML; a dataset is named by its series UID.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace DicomInfoFileXML
{
    public class DicomInfo
    {
        /// <summary>The series UIDs of the datasets the file lists.</summary>
        public List<string> SeriesUIDs { get; set; } = new List<string>();

        /// <summary>Reads the info file; null when there is none.</summary>
        public static Task<DicomInfo> Load(string fileName)
        {
            if (!File.Exists(fileName))
                return Task.FromResult<DicomInfo>(null);
            using (var stream = File.OpenRead(fileName))
                return Task.FromResult((DicomInfo)new XmlSerializer(typeof(DicomInfo)).Deserialize(stream));
        }

        /// <summary>Takes the dataset of the series out of the info (a null info is ignored).</summary>
        public static void RemoveDicomDatasetInformationBySeriesUID(DicomInfo info, string seriesUID)
        {
            info?.SeriesUIDs.Remove(seriesUID);
        }
    }
}
