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
    }
}
