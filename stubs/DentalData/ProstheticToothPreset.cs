// Stand-in for the CAD host's preset of a full denture's teeth (DentalData.ProstheticToothPreset); not the host's code.
// A preset is the named set of the jaw's prosthetic teeth (number, tooth set, position), saved as XML.
using System;
using System.Collections.Generic;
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

        /// <summary>How the preset's teeth go into a production blank: the blank's file, its placement and the files shown with it.</summary>
        public class ProductionBlankAlignmentDefinition
        {
            public string Name { get; set; }

            public string Filename { get; set; }

            public bool FilenameSpecified => !string.IsNullOrEmpty(Filename);

            public DentalBaseDotNet.Matrix4? Matrix { get; set; }

            public bool MatrixSpecified => Matrix.HasValue;

            public string VisualizationFilename { get; set; }

            public bool VisualizationFilenameSpecified => !string.IsNullOrEmpty(VisualizationFilename);

            public string TransitionAndLimitFilename { get; set; }

            public bool TransitionAndLimitFilenameSpecified => !string.IsNullOrEmpty(TransitionAndLimitFilename);
        }

        public ProductionBlankAlignmentDefinition ProductionBlankAlignmentUpper { get; set; }

        public bool ProductionBlankAlignmentUpperSpecified => ProductionBlankAlignmentUpper != null;

        public ProductionBlankAlignmentDefinition ProductionBlankAlignmentLower { get; set; }

        public bool ProductionBlankAlignmentLowerSpecified => ProductionBlankAlignmentLower != null;

        /// <summary>One tooth of the preset: its number, the tooth set it comes from and where it sits.</summary>
        public class PresetTooth
        {
            public int Number { get; set; }

            public string ToothSetName { get; set; }

            public DentalBaseDotNet.Matrix4 Placement { get; set; } = DentalBaseDotNet.Matrix4.Identity;
        }

        public List<PresetTooth> Teeth { get; } = new List<PresetTooth>();

        /// <summary>Puts the part where the preset keeps the tooth of its number; false when the preset has no such tooth.</summary>
        public bool RestorePresetPosition(ToothPart part)
        {
            PresetTooth tooth = part?.Tooth == null ? null : Teeth.Find(t => t.Number == part.Tooth.ToothNumber);
            if (tooth == null)
                return false;
            part.MatrixToWorld = tooth.Placement;
            return true;
        }

        /// <summary>A tooth set the preset's teeth come from, known by its name.</summary>
        public class ToothSetReference
        {
            public ToothSetReference(string name, List<PresetTooth> teeth)
            {
                Name = name;
                m_Teeth = teeth;
            }

            private readonly List<PresetTooth> m_Teeth;

            public string Name { get; }

            /// <summary>The set when its file (the name with ".xml") is in the folder (else the library's set folder); null when it is not installed.</summary>
            public ProstheticToothSet GetToothSetIfAvailable(bool showErrors, bool loadMeshes, string overwriteLibraryDir)
            {
                string dir = overwriteLibraryDir ?? Path.Combine(Config.ApplicationSettings.LibDir ?? "", ProstheticToothSet.LibraryDirectoryName);
                string file = Path.Combine(dir, Name + ".xml");
                if (!File.Exists(file))
                    return null;
                var set = new ProstheticToothSet { FileName = file };
                foreach (PresetTooth t in m_Teeth)
                    set.Teeth.Add(new ProstheticToothSet.Tooth(t.Number));
                return set;
            }
        }

        /// <summary>The tooth sets the preset's teeth come from.</summary>
        public List<ToothSetReference> GetProstheticToothSetReferences()
        {
            return Teeth.Where(t => t.ToothSetName != null).GroupBy(t => t.ToothSetName)
                .Select(g => new ToothSetReference(g.Key, g.ToList())).ToList();
        }

        /// <summary>The preset's tooth sets that are installed.</summary>
        public List<ProstheticToothSet> AllToothSetsThatAreAvailable =>
            GetProstheticToothSetReferences().Select(r => r.GetToothSetIfAvailable(false, false, null)).Where(s => s != null).ToList();

        /// <summary>The preset's occlusal plane, the median plane of its upper jaw and the plane of its most labial surfaces (not valid until set).</summary>
        public DentalBaseDotNet.CPlane OcclusalPlane { get; set; } = DentalBaseDotNet.CPlane.NaN;

        public DentalBaseDotNet.CPlane RapheMedianPlaneUpperJaw { get; set; } = DentalBaseDotNet.CPlane.NaN;

        public DentalBaseDotNet.CPlane MostLabialSurfaceLimit { get; set; } = DentalBaseDotNet.CPlane.NaN;

        public DentalBaseDotNet.Vec3 MostLabialSurfaceLimitCenter { get; set; } = DentalBaseDotNet.Vec3.NaN;

        public DentalBaseDotNet.Vec3 LabialSurfaceLimitCenterUpperJaw { get; set; } = DentalBaseDotNet.Vec3.NaN;

        public DentalBaseDotNet.Vec3 LabialSurfaceLimitCenterLowerJaw { get; set; } = DentalBaseDotNet.Vec3.NaN;

        /// <summary>How far (mm) the lower jaw's labial limit lies behind the upper jaw's.</summary>
        public double LabialSurfaceLimitDistanceBetweenLowerAndUpper { get; set; }

        /// <summary>The distance (mm) from the labial limit to the most distal tooth (second molar, or first molar without it).</summary>
        public double BowDimensionDistalToLabial { get; set; }

        public double BowDimensionDistalToLabialWithoutSecondMolar { get; set; }

        public double BowDimensionDistalToLabialBasedOnFirstMolarPositionUpper { get; set; }

        public double BowDimensionDistalToLabialBasedOnFirstMolarPositionLower { get; set; }

        /// <summary>The preset tooth's place moved by the matrix; null when the preset has no such tooth.</summary>
        private DentalBaseDotNet.Vec3? PlacedTooth(int number, DentalBaseDotNet.Matrix4 m)
        {
            PresetTooth t = Teeth.Find(x => x.Number == number);
            return t == null ? (DentalBaseDotNet.Vec3?)null : m.Mult(t.Placement.Mult(DentalBaseDotNet.Vec3.Zero));
        }

        /// <summary>
        /// The larger distance between the preset's most distal upper tooth on a side (second molar, else
        /// first molar), placed by the matrix, and the stop line point of that side; NaN without such teeth.
        /// </summary>
        public double GetMaxBowWidthDifferenceFromModelAnalysis(DentalBaseDotNet.Matrix4 m, DentalBaseDotNet.Vec3 stopLineLeft, DentalBaseDotNet.Vec3 stopLineRight, bool secondMolarWillBePlaced)
        {
            int position = secondMolarWillBePlaced ? 7 : 6;
            DentalBaseDotNet.Vec3? left = PlacedTooth(20 + position, m), right = PlacedTooth(10 + position, m);
            if (!left.HasValue || !right.HasValue)
                return double.NaN;
            return Math.Max(left.Value.distanceTo(stopLineLeft), right.Value.distanceTo(stopLineRight));
        }

        /// <summary>As GetMaxBowWidthDifferenceFromModelAnalysis for one arch, with the first molars against the molar points.</summary>
        public double GetMaxBowWidthDifferenceFromModelAnalysisForSingleArch(DentalBaseDotNet.Matrix4 m, DentalBaseDotNet.Vec3 molarPointLeft, DentalBaseDotNet.Vec3 molarPointRight, bool isUpper, bool showErrors)
        {
            DentalBaseDotNet.Vec3? left = PlacedTooth(isUpper ? 26 : 36, m), right = PlacedTooth(isUpper ? 16 : 46, m);
            if (!left.HasValue || !right.HasValue)
                return double.NaN;
            return Math.Max(left.Value.distanceTo(molarPointLeft), right.Value.distanceTo(molarPointRight));
        }
    }
}
