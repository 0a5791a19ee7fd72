// Stand-in for the CAD host's DentalData.ProstheticModelAnalysisData (the model analysis of a denture case,
// kept with the mesh data of the jaw's storage part); not the host's code.
using System;
using System.Linq;
using DentalBaseDotNet;

namespace DentalData
{
    public class ProstheticModelAnalysisData : IDisposable
    {
        /// <summary>The mesh data names under which the occlusal plane is kept.</summary>
        public const string OcclusalPlaneNormalName = "OcclusalPlaneNormal";
        public const string OcclusalPlanePointName = "OcclusalPlanePoint";

        /// <summary>The analysis of the jaw's case, of its lower (true) or upper (false) jaw; null: both.</summary>
        public ProstheticModelAnalysisData(Scene scene, Jaw jaw, bool? lowerJaw)
        {
            Scene = scene;
            Jaw = jaw;
            LowerJaw = lowerJaw;
        }

        public Scene Scene { get; }

        public Jaw Jaw { get; }

        public bool? LowerJaw { get; }

        /// <summary>The occlusal plane found by the analysis; null when none is kept.</summary>
        public CPlane? OcclusalPlane { get; set; }

        /// <summary>Reads the analysis kept with the storage part's mesh data (in world coordinates).</summary>
        public void RestoreFromMeshMetaData()
        {
            ToothPart storage = GetToothPartForStorage(Jaw);
            Vec3? normal = storage?.GetMeshData_Direction(OcclusalPlaneNormalName, true);
            Vec3? point = storage?.GetMeshData_Point(OcclusalPlanePointName, true);
            OcclusalPlane = normal.HasValue && point.HasValue ? new CPlane(normal.Value, point.Value) : (CPlane?)null;
        }

        /// <summary>The part whose mesh data keeps the case's model analysis: its model analysis part, else its first jaw scan; null without.</summary>
        public static ToothPart GetToothPartForStorage(Jaw jaw)
        {
            return jaw?.AllPartsOfType(ToothPartType.UpperProstheticModelAnalysis).FirstOrDefault()
                ?? jaw?.AllPartsOfTypes(ToothPartTypeCollection.ScanDataOfJaw).FirstOrDefault();
        }

        public void Dispose()
        {
        }

        /// <summary>The median planes of the palate (raphe) found in the upper and lower jaw; null when none is kept.</summary>
        public CPlane? RapheMedianPlaneUpperJaw { get; set; }

        public CPlane? RapheMedianPlaneLowerJaw { get; set; }

        /// <summary>The stop lines (the most distal place of the teeth) on the left and right side; null when none is kept.</summary>
        public Vec3? StopLineLeft { get; set; }

        public Vec3? StopLineRight { get; set; }

        /// <summary>The plane the labial surfaces of the upper front teeth may not pass; null when none is kept.</summary>
        public CPlane? LabialSurfacesLimitUpperJawUsedForPlacement { get; set; }

        /// <summary>The first molars' places on each side of each jaw; null when none is kept.</summary>
        public Vec3? MolarPointUpperRight { get; set; }

        public Vec3? MolarPointUpperLeft { get; set; }

        public Vec3? MolarPointLowerRight { get; set; }

        public Vec3? MolarPointLowerLeft { get; set; }

        /// <summary>Whether the analysis covers the lower jaw only: it has the lower jaw's raphe plane or molar points and none of the upper jaw's.</summary>
        public bool IsModelAnalysisDataForLowerJawOnly(bool showErrors)
        {
            bool lower = RapheMedianPlaneLowerJaw.HasValue || MolarPointLowerLeft.HasValue || MolarPointLowerRight.HasValue;
            bool upper = RapheMedianPlaneUpperJaw.HasValue || MolarPointUpperLeft.HasValue || MolarPointUpperRight.HasValue;
            return lower && !upper;
        }

        /// <summary>Whether the analysis covers the upper jaw only.</summary>
        public bool IsModelAnalysisDataForUpperJawOnly(bool showErrors)
        {
            bool lower = RapheMedianPlaneLowerJaw.HasValue || MolarPointLowerLeft.HasValue || MolarPointLowerRight.HasValue;
            bool upper = RapheMedianPlaneUpperJaw.HasValue || MolarPointUpperLeft.HasValue || MolarPointUpperRight.HasValue;
            return upper && !lower;
        }
    }
}
