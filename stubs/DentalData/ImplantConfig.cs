// Stand-in for the CAD host's implant configuration of a tooth (DentalData.ImplantConfig): the implant
// and abutment chosen from the implant library, with its limits; not the host's code.
namespace DentalData
{
    public class ImplantConfig
    {
        /// <summary>The smallest screw channel angle (degrees) the user may choose; null when not limited.</summary>
        public double? SelectedAxisScrewChannelMinUserAngle { get; set; }

        /// <summary>The largest screw channel angle (degrees) the user may choose; null when not limited.</summary>
        public double? SelectedAxisScrewChannelMaxUserAngle { get; set; }

        /// <summary>Whether the chosen abutment is milled from a premilled blank.</summary>
        public bool SelectedContainsPremill { get; set; }

        /// <summary>The library entry chosen (the innermost one of a nested choice); null when none is.</summary>
        public IImplantLibraryEntry SelectedLibraryEntry { get; set; }

        /// <summary>Chooses the entry (with its nested choices, which the stand-in's entries do not have).</summary>
        public void SetSelectedRecursive(IImplantLibraryEntry entry)
        {
            SelectedLibraryEntry = entry;
        }

        /// <summary>The implant type chosen (the library level above the entry); null when none is.</summary>
        public IImplantLibraryEntry SelectedType { get; set; }

        /// <summary>The implant subtype chosen; null when none is.</summary>
        public IImplantLibraryEntry SelectedSubtype { get; set; }

        /// <summary>Whether the chosen implant has an interface (a prefabricated base) for the abutment.</summary>
        public bool SelectedIsWithInterface { get; set; }

        /// <summary>The angle (degrees) from the implant's rotation marker to its reference; NaN when the implant has no marker.</summary>
        public double SelectedRotationMarkerToReferenceOffset { get; set; } = double.NaN;

        /// <summary>The direction of the rotation marker in the implant's file (STL) coordinates.</summary>
        public DentalBaseDotNet.Vec3 SelectedRotationMarkerDirectionInSTLCoordinateSystem { get; set; }

        /// <summary>How many rotation locks (flats of the connection) the implant has.</summary>
        public int? SelectedRotationLockCount { get; set; }

        /// <summary>The implant's orientation axis (across its axis) in its file coordinates.</summary>
        public DentalBaseDotNet.Vec3 SelectedAxisImplantOrientation { get; set; }

        /// <summary>The implant's occlusal axis as its library gives it (file coordinates); null when the library gives none.</summary>
        public DentalBaseDotNet.Vec3? SelectedAxisOcclusalFromLibrary { get; set; }

        /// <summary>The placement of a secondary connection (e.g. a multi-unit abutment) on the implant; null without one.</summary>
        public DentalBaseDotNet.Matrix4? SelectedMatrixToSecondaryConnection { get; set; }

        /// <summary>Whether the chosen stock abutment is a multi-unit abutment (a bar or bridge is built on it).</summary>
        public bool IsMultiUnitAbutment { get; set; }

        /// <summary>The angle (degrees) by which the implant's reference is turned against the library's; 0 when not turned.</summary>
        public double SelectedReferenceRotationOffset { get; set; }

        /// <summary>The library file of the implant for the implant planning; null when none is chosen.</summary>
        public string SelectedImplantForImplantPlanningFilename { get; set; }

        /// <summary>The library file of the implant's dummy (the space it takes with its drill); null when the library has none.</summary>
        public string SelectedDummyForImplantPlanningFilename { get; set; }

        /// <summary>The library file of the stock abutment; null when none is chosen.</summary>
        public string SelectedStockAbutmentFileName { get; set; }

        /// <summary>The library file of the abutment's interface (titanium base); null when none is chosen.</summary>
        public string SelectedInterfaceFilename { get; set; }

        /// <summary>The library file of the abutment support; null when none is chosen.</summary>
        public string SelectedAbutmentSupportFilename { get; set; }

        /// <summary>The library file the configuration names for a part of the type (ImplantLibraryManager.FileOf).</summary>
        public string GetFilenameOfTheMeshUsedFor(ToothPartType type)
        {
            return ImplantLibraryManager.FileOf(this, type);
        }

        /// <summary>The implant's reference point chosen (world coordinates); NaN until set.</summary>
        public DentalBaseDotNet.Vec3 SelectedReferencePoint { get; set; } = DentalBaseDotNet.Vec3.NaN;

        /// <summary>The compatibility IDs of the chosen implant's connection (which abutment supports fit it); none until set.</summary>
        public System.Collections.Generic.List<string> SelectedImplantConnectionIDs { get; set; } = new System.Collections.Generic.List<string>();

        /// <summary>How far (mm) the implant's bone level lies along its occlusal axis from its reference; null when the library does not say.</summary>
        public double? SelectedBoneHeightOffset { get; set; }

        /// <summary>The implant's occlusal axis in its file's coordinates: the library's, else the z axis.</summary>
        public DentalBaseDotNet.Vec3 SelectedAxisOcclusal => SelectedAxisOcclusalFromLibrary ?? DentalBaseDotNet.Vec3.AxisZ;

        /// <summary>Whether the other configuration chose the same entry and files.</summary>
        public bool ConfigurationEquals(ImplantConfig other)
        {
            return other != null && other.SelectedLibraryEntry == SelectedLibraryEntry && other.SelectedImplantForImplantPlanningFilename == SelectedImplantForImplantPlanningFilename
                && other.SelectedStockAbutmentFileName == SelectedStockAbutmentFileName && other.SelectedInterfaceFilename == SelectedInterfaceFilename;
        }

        public ImplantConfig Clone()
        {
            return (ImplantConfig)MemberwiseClone();
        }

        /// <summary>The chosen entry as shown to the user (its name; empty when none is chosen).</summary>
        public string DisplayInformationDescriptorForSelectedWithoutKeywords => SelectedLibraryEntry?.DisplayInformation ?? "";

        public string DisplayInformationDescriptorForSelectedWithoutKeywordsWithLineBreak => DisplayInformationDescriptorForSelectedWithoutKeywords + System.Environment.NewLine;

        /// <summary>The implant's reference point in world coordinates: the origin of its library file, carried through the matrix of its loading and its placement.</summary>
        public DentalBaseDotNet.Vec3 CalculateReferencePointForImplant(DentalBaseDotNet.ViewerObject implant)
        {
            DentalBaseDotNet.Matrix4 onLoad = implant.GetMeshData_Matrix4("ImplantMatrixOnFileLoad") ?? DentalBaseDotNet.Matrix4.Identity;
            return (onLoad * implant.MatrixToWorld).Mult(DentalBaseDotNet.Vec3.Zero);
        }

        /// <summary>
        /// The part of the type that the configuration's library gives for the implant (the dummy: its dummy file), placed
        /// where the reference part stands; null when the configuration has no file for the type.
        /// </summary>
        public ToothPart LoadImplantPartFromCompatibleImplantConfig(Scene scene, ToothPartType type, ImplantConfig config, ToothPart reference)
        {
            string file = config == null ? null : ImplantLibraryManager.FileOf(config, type);
            if (string.IsNullOrEmpty(file))
                return null;
            var part = new ToothPart(type, scene, file);
            if (reference != null)
                part.MatrixToWorld = reference.MatrixToWorld;
            return part;
        }

        /// <summary>The chosen entry as shown to the user, or "" when none is chosen.</summary>
        public string DisplayInformationDescriptorForSelected => SelectedLibraryEntry?.DisplayInformation ?? "";

        /// <summary>The library's range for the emergence profile's diameter at the gingival margin (mm); null: none.</summary>
        public MinMaxDoubleNullable? SelectedGingivalMarginDiameterLimit { get; set; }

        /// <summary>The library's range for the gingival margin's height above the implant (mm); null: none.</summary>
        public MinMaxDoubleNullable? SelectedGingivalMarginHeightLimit { get; set; }

        /// <summary>The library's range for the abutment post's height (mm); null: none.</summary>
        public MinMaxDoubleNullable? SelectedHeightAbutmentPostLimit { get; set; }

        /// <summary>The library's range for the abutment's height above the implant (mm); null: none.</summary>
        public MinMaxDoubleNullable? SelectedHeightAbutmentLimit { get; set; }

        /// <summary>The library's range for the length of a bridge on the implant (teeth); null: none.</summary>
        public MinMaxDoubleNullable? SelectedBridgeLengthLimit { get; set; }

        /// <summary>The library's range for the abutment's angulation (degrees); null: none.</summary>
        public MinMaxDoubleNullable? SelectedAngulationAbutmentLimit { get; set; }

        /// <summary>
        /// The point the abutment limits are measured from: where the abutment support sits on the
        /// implant, the centre of its face that lies furthest against its occlusal axis; NaN without a
        /// support mesh or axis.
        /// </summary>
        public DentalBaseDotNet.Vec3 CalculateReferencePointForAbutmentLimits(ToothPart abutmentSupport)
        {
            DentalBaseDotNet.Vec3 axis = abutmentSupport == null ? DentalBaseDotNet.Vec3.NaN : abutmentSupport.AxisOcclusal;
            if (abutmentSupport == null || abutmentSupport.VertexCount == 0 || axis.isNaN_Or_Infinity || axis.isZeroVector)
                return DentalBaseDotNet.Vec3.NaN;
            DentalBaseDotNet.OBox3 box = abutmentSupport.GetBoundingBoxO_XY(axis);
            return box.GetPlane(-axis).projectPoint(box.Center);
        }

        /// <summary>The bridge length range (mm) the selected implant system allows overall; null: no limit.</summary>
        public MinMaxDoubleNullable? SelectedBridgeLengthOverallLimit { get; set; }

        /// <summary>The free-hanging extension length range (mm) the selected implant system allows, for a bridge and for a single unit; null: no limit.</summary>
        public MinMaxDoubleNullable? SelectedBridgeExtensionLengthLimit { get; set; }

        public MinMaxDoubleNullable? SelectedBridgeExtensionLengthSingleUnitLimit { get; set; }
    }
}
