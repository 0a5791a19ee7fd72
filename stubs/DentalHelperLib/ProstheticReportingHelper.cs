// Stand-in for the CAD host's DentalHelperLib.ProstheticReportingHelper (the denture report of the case); not the host's code.
// The report is a text file beside the case, one section a tooth set; the images are not written.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DentalData;

namespace DentalHelperLib
{
    public static class ProstheticReportingHelper
    {
        /// <summary>The tooth sets a denture report has a section for.</summary>
        public enum TypeOfSet
        {
            PosteriorLeft,
            PosteriorRight,
            AnteriorUpper,
            AnteriorLower,
        }

        /// <summary>The file the report of the case goes to: beside the case, named after it.</summary>
        public static string GetReportFileName(Jaw jaw)
        {
            return Path.Combine(jaw.ProjectDir ?? Path.GetTempPath(), (jaw.ProjectName ?? "case") + ".prosthetic-report.txt");
        }

        /// <summary>Writes the report: each set's text (and whether it has an image).</summary>
        public static void CreateReport(Jaw jaw, IEnumerable<Tuple<TypeOfSet, string, Image>> content, bool saveWithImages)
        {
            File.WriteAllLines(GetReportFileName(jaw), content.Where(c => c != null).Select(c =>
                c.Item2 + (saveWithImages && c.Item3 != null ? $"[image {c.Item3.Width} x {c.Item3.Height}]" + Environment.NewLine : "")));
        }
    }
}
