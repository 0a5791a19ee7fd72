// Stand-in for the CAD host's preset of a full denture's teeth (DentalData.ProstheticToothPreset); not the host's code.
// A preset is the named set of the jaw's prosthetic teeth (number, tooth set, position), saved as XML.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DentalData
{
    public class ProstheticToothPreset
    {
        private readonly Jaw m_Jaw;

        public ProstheticToothPreset(string name, Jaw jaw)
        {
            Name = name;
            m_Jaw = jaw;
        }

        public string Name { get; }

        /// <summary>The folder of the user's presets.</summary>
        public static string LibraryUserFullDirectoryName { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProstheticToothPresets");

        public string PreviewImage { get; set; }

        public string ToolTipPreviewImage { get; set; }

        /// <summary>Whether a preset can be made: it needs a name and at least one prosthetic tooth.</summary>
        public ValidateResult Validate()
        {
            if (string.IsNullOrWhiteSpace(Name))
                return new ValidateResult("The preset has no name.");
            if (!m_Jaw.AllPartsOfType(ToothPartType.TOOTH_PART_PROSTHETIC_TOOTH).Any())
                return new ValidateResult("The case has no prosthetic teeth.");
            return new ValidateResult(null);
        }

        public static string ValidateResultToString(ValidateResult result)
        {
            return result.Reason ?? "The preset is valid.";
        }

        /// <summary>The preset's file in the folder: its name with the XML extension when asked.</summary>
        public string GenerateFilename(string directory, bool unique, bool withExtension)
        {
            return Path.Combine(directory ?? "", Name + (withExtension ? ".xml" : ""));
        }

        public void SaveToFile(string fileName)
        {
            var teeth = m_Jaw.AllPartsOfType(ToothPartType.TOOTH_PART_PROSTHETIC_TOOTH).Select(p => new XElement("Tooth",
                new XAttribute("Number", p.Tooth?.ToothNumber ?? 0), new XAttribute("ToothSet", p.ToothSetName ?? ""),
                new XAttribute("MatrixToWorld", p.MatrixToWorld.ToString())));
            new XElement("ProstheticToothPreset", new XAttribute("Name", Name), new XAttribute("PreviewImage", PreviewImage ?? ""), teeth).Save(fileName);
        }

        /// <summary>The stand-in keeps no cache of the library: there is nothing to clear.</summary>
        public static void ClearLibraryCache()
        {
        }

        /// <summary>A validation's answer: false with the reason, or true.</summary>
        public class ValidateResult
        {
            public ValidateResult(string reason)
            {
                Reason = reason;
            }

            public string Reason { get; }

            public static bool operator !(ValidateResult result)
            {
                return result.Reason != null;
            }
        }

        /// <summary>The alignment of a preset's production blank (the host's helpers for it).</summary>
        public static class ProductionBlankAlignment
        {
            /// <summary>A licence question: handed on to the licence, which refuses; a refusal is reported when asked to.</summary>
            public static bool? IsProductionBlankAlignmentAllowedByLicense(bool reportWhenMissing)
            {
                return License.IsProducionBlankAlignmentAggregateAllowedByLicense(reportWhenMissing);
            }

            /// <summary>Places the other production blank alignment parts of the aggregate's jaw as the aggregate is placed.</summary>
            public static void PlacePresetProductionBlankAlignmentPartsAccordingToAlignmentObject(ToothPart alignmentObject)
            {
                if (alignmentObject?.Jaw == null)
                    return;
                foreach (ToothPart part in alignmentObject.Jaw.AllPartsOfType(ToothPartTypeCollection.ProstheticProductionBlankAlignmentParts, alignmentObject.IsUpper))
                {
                    if (part != alignmentObject)
                        part.MatrixToWorld = alignmentObject.MatrixToWorld;
                }
            }

            /// <summary>A licence question (digital rights of the production blanks): the licence requires them to be
            /// locked to a library, which none is here.</summary>
            public static bool IsProductionBlankDRMRequiredToBeLockedToLibrary(out bool isLockedToLibrary)
            {
                isLockedToLibrary = false;
                return true;
            }
        }

        /// <summary>Whether a preset with the mode loads a production blank: every mode but None does.</summary>
        public static bool ShouldLoadProductionBlank(DenturePresetProductionBlankAlignmentMode mode)
        {
            return mode != DenturePresetProductionBlankAlignmentMode.None;
        }
    }
}
