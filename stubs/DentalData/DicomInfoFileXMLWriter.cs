// Stand-in for the CAD host's DentalData.DicomInfoFileXMLWriter (where a case keeps its DICOM info file, and
// writing and deleting it); not the host's code.
using System.IO;
using System.Xml.Serialization;

namespace DentalData
{
    public static class DicomInfoFileXMLWriter
    {
        /// <summary>
        /// The info file of the case: beside the case, named after the project (the file name given, when one is);
        /// in the temporary folder for a case without a folder.
        /// </summary>
        public static string GetFullPathOfDicomInfoFile(Jaw jaw, string fileName)
        {
            string dir = string.IsNullOrEmpty(jaw?.ProjectDir) ? Path.GetTempPath() : jaw.ProjectDir;
            return Path.Combine(dir, string.IsNullOrEmpty(fileName) ? (jaw?.ProjectName ?? "case") + ".dicominfo.xml" : fileName);
        }

        public static void SaveDicomInfoToFile(string fileName, DicomInfoFileXML.DicomInfo info)
        {
            using (var stream = File.Create(fileName))
                new XmlSerializer(typeof(DicomInfoFileXML.DicomInfo)).Serialize(stream, info);
        }

        public static void DeleteDicomInfoFile(string fileName)
        {
            if (File.Exists(fileName))
                File.Delete(fileName);
        }
    }
}
