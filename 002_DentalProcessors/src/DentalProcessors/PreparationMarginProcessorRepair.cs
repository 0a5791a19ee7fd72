/*
 * The margin step on a repaired scan and the unsegmented jaw, as the duplicate denture margin step
 * uses them: GenerateToothPartRepaired makes the tooth's part from the original scan inside the
 * margin the marker part traces, on the side the occlusal axis points to; CreateUnsegmentedJaw
 * copies the scan of the teeth in work, whole, into the part type the step changes indirectly.
 */
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class PreparationMarginProcessor
    {
        /// <summary>The object the user edits the scan's repair with while it is shown, or null.</summary>
        public ViewerObject m_RepairEditObject;

        /// <summary>Whether FinalizeAction exports the scan information (when the user wants it); null: yes.</summary>
        public bool? ExportScanInfoIfDesiredOnFinalizeAction;

        /// <summary>
        /// Makes the tooth's part from the original scan: the margin is the marker part's points in
        /// order (at least three), the occlusal side is the one the axis points to. Null (and nothing
        /// changed) without them.
        /// </summary>
        public virtual unsafe ToothPart GenerateToothPartRepaired(Tooth t, ToothPart OriginalScanData, ToothPart MarkerPart, Vec3 OcclusalAxis, bool writePreprataionFeatureToScanData)
        {
            if (OriginalScanData == null || OriginalScanData.TriangleCount == 0 || MarkerPart == null || MarkerPart.VertexCount < 3
                || OcclusalAxis.isNaN_Or_Infinity || OcclusalAxis.isZeroVector)
                return null;
            // The marker's points in the scan's coordinates: the marker's placement first, then back from the world into the scan.
            Matrix4 toScan = MarkerPart.MatrixToWorld * OriginalScanData.MatrixToWorld.Inverse();
            DentalBase.IMesh* marker = MarkerPart.GetMesh();
            var margin = new List<Vec3>();
            for (int i = 0; i < marker->VertexCount; i++)
                margin.Add(toScan.Mult(marker->GetVertex(i)));
            Vec3 axis = OriginalScanData.MatrixToWorld.Inverse().MultDirMatrix(OcclusalAxis).GetNormalized();
            return GenerateToothPartFrom(t, OriginalScanData, margin, axis);
        }

        /// <summary>
        /// The jaw in one piece: each scan the applicable teeth are made from is copied whole into
        /// the first part type the step changes indirectly, shared by those teeth (made anew each
        /// time). Nothing when the step changes no part indirectly.
        /// </summary>
        public void CreateUnsegmentedJaw()
        {
            ToothPartType? type = GetModifiedPartsIndirectly().Cast<ToothPartType?>().FirstOrDefault();
            if (type == null)
                return;
            foreach (IGrouping<ToothPart, Tooth> scan in ApplicableTeeth.Where(t => GetPartForInput(t) != null).GroupBy(GetPartForInput))
            {
                var whole = new ToothPart(type.Value, scan.Key.Scene);
                whole.CopyMeshFrom(scan.Key);
                foreach (Tooth t in scan)
                {
                    t.RemovePartByType(type.Value);
                    t.AddPart(whole);
                }
            }
        }
    }
}
