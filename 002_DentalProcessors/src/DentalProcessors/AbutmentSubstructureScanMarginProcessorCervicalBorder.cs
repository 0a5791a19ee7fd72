/*
 * The margin of a rescanned abutment restored from the abutment top's cervical border: the border
 * of its scan at the foot, laid onto the surface the margin is searched on.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class AbutmentSubstructureScanMarginProcessor
    {
        /// <summary>
        /// The abutment top's border (its longest open border loop) with each point moved to the
        /// nearest point of the search part, in the search part's coordinates. How far the farthest
        /// point had to move is kept with the search part's mesh data (under the tooth's number when
        /// the top belongs to a tooth), where AllowAutoAcceptImportedMargin reads it. Null when the
        /// top has no border.
        /// </summary>
        private MeshCurveObjectDotNet RestoreMarginLineFromCervicalBorder(ToothPart partAbutmentTop, ToothPart searchPart)
        {
            using (MeshCurveObjectDotNet border = m_Detector.DetectMargin(partAbutmentTop, new List<Vec3>()))
            {
                if (border == null)
                {
                    return null;
                }
                if (searchPart == null || searchPart.TriangleCount == 0)
                {
                    return new MeshCurveObjectDotNet(border.PointsLocal) { MatrixToWorld = border.MatrixToWorld };
                }
                Matrix4 toSearchPart = searchPart.MatrixToWorld.Inverse();
                List<Vec3> projected = new List<Vec3>();
                double farthest = 0;
                foreach (Vec3 p in border.PointsGlobal)
                {
                    Vec3 nearest = searchPart.findNearestPoint(p).LocationGlobal;
                    farthest = Math.Max(farthest, nearest.distanceTo(p));
                    projected.Add(toSearchPart.Mult(nearest));
                }
                string key = "AbutmentTopRestoreMarginLineFromCervicalBorder_MaxProjectionDistance";
                searchPart.SetMeshData_Double(partAbutmentTop.Tooth == null ? key : key + "_" + partAbutmentTop.Tooth.ToothNumber, farthest);
                return new MeshCurveObjectDotNet(projected) { MatrixToWorld = searchPart.MatrixToWorld };
            }
        }
    }
}
