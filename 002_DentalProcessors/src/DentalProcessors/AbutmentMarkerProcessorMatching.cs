using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors;

/// <summary>
/// The scan-abutment matching of the abutment marker step: registering the library geometry of the
/// scan abutment on its scan, undoing the extracted reference object, and the markers of which
/// scan-abutment scans were used.
/// </summary>
public partial class AbutmentMarkerProcessor
{
    private const string ReferenceObjectCreatedKey = "ImplantReferenceObjectForRegistration_CreatedByAbutmentMarkerProcessor";

    /// <summary>
    /// Registers the library geometry (geom) on the scan of the scan abutment: the translation that
    /// best fits the geometry's points to the nearest points of the scan's surface (iterative closest
    /// points, starting with the geometry's centre on the centre of the scan within the geometry's
    /// size of the click position, or where the geometry is with matchExactGeometry). The geometry's lower part, below the height
    /// factor of its extent along its occlusal axis (the upper part with invertGeometryDiscardFactor),
    /// is left out, as the scan does not show it; edges longer than refineMaxEdgeLength add points.
    /// out_matrix is the geometry's new placement; the result is the remaining root mean square
    /// distance (NaN when there is nothing to register).
    /// </summary>
    public static double Register(Tooth t, ToothPart scan, ToothPart geom, double geomDiscardHeightFactor, Vec3 clickPos, ref Matrix4 out_matrix, bool invertGeometryDiscardFactor, float refineMaxEdgeLength, bool matchExactGeometry)
    {
        Vec3[] target = scan?.GetVerticesInWorld() ?? new Vec3[0];
        List<Vec3> points = GetPointsToMatch(geom, geomDiscardHeightFactor, invertGeometryDiscardFactor, refineMaxEdgeLength);
        if (target.Length == 0 || points.Count == 0)
            return double.NaN;
        Vec3 centre = Centre(points);
        Vec3 shift = Vec3.Zero;
        if (!matchExactGeometry && !clickPos.isNaN_Or_Infinity)
        {
            double reach = points.Max(p => p.distanceTo(centre));
            List<Vec3> near = target.Where(q => q.distanceTo(clickPos) <= 2 * reach).ToList();
            shift = (near.Count > 0 ? Centre(near) : clickPos) - centre;
        }
        for (int iteration = 0; iteration < 50; iteration++)
        {
            Vec3 step = Vec3.Zero;
            foreach (Vec3 p in points)
                step = step + (Nearest(scan, target, p + shift) - (p + shift));
            step = step / points.Count;
            shift = shift + step;
            if (step.GetLength() < 1e-9)
                break;
        }
        out_matrix = geom.MatrixToWorld * Matrix4.Translation(shift);
        double squares = 0;
        foreach (Vec3 p in points)
        {
            double d = Nearest(scan, target, p + shift).distanceTo(p + shift);
            squares += d * d;
        }
        return Math.Sqrt(squares / points.Count);
    }

    /// <summary>The geometry's vertices (world coordinates) that take part in the matching, with the points added on long edges.</summary>
    private static unsafe List<Vec3> GetPointsToMatch(ToothPart geom, double discardHeightFactor, bool invert, float refineMaxEdgeLength)
    {
        Vec3[] vertices = geom?.GetVerticesInWorld() ?? new Vec3[0];
        var points = new List<Vec3>(vertices);
        if (refineMaxEdgeLength > 1.1920929e-07f && geom.GetMesh() != null)
        {
            DentalBase.IMesh* mesh = geom.GetMesh();
            for (int i = 0; i < mesh->TriangleCount; i++)
                for (int c = 0; c < 3; c++)
                {
                    Vec3 a = vertices[mesh->Triangles[3 * i + c]], b = vertices[mesh->Triangles[3 * i + (c + 1) % 3]];
                    int pieces = (int)Math.Ceiling(a.distanceTo(b) / refineMaxEdgeLength);
                    for (int k = 1; k < pieces; k++)
                        points.Add(a + (b - a) * ((double)k / pieces));
                }
        }
        Vec3 axis = geom == null ? Vec3.NaN : geom.AxisOcclusal.GetNormalized();
        if (points.Count == 0 || discardHeightFactor <= 0 || axis.isNaN_Or_Infinity || axis.isZeroVector)
            return points;
        double low = points.Min(p => p.Dot(axis)), high = points.Max(p => p.Dot(axis));
        double border = low + discardHeightFactor * (high - low);
        return points.Where(p => invert ? p.Dot(axis) <= border : p.Dot(axis) >= border).ToList();
    }

    private static Vec3 Centre(IEnumerable<Vec3> points)
    {
        Vec3 sum = Vec3.Zero;
        int count = 0;
        foreach (Vec3 p in points)
        {
            sum = sum + p;
            count++;
        }
        return sum / count;
    }

    /// <summary>The point of the scan (its vertices in world coordinates, candidates) nearest to p, on its triangles too.</summary>
    private static unsafe Vec3 Nearest(ToothPart scan, Vec3[] candidates, Vec3 p)
    {
        Vec3 best = candidates[0];
        foreach (Vec3 q in candidates)
            if (q.distanceTo(p) < best.distanceTo(p))
                best = q;
        DentalBase.IMesh* mesh = scan.GetMesh();
        for (int i = 0; i < mesh->TriangleCount; i++)
        {
            Vec3 q = CollisionDetectionService.ClosestPointOnTriangle(p, new[] { candidates[mesh->Triangles[3 * i]], candidates[mesh->Triangles[3 * i + 1]], candidates[mesh->Triangles[3 * i + 2]] });
            if (q.distanceTo(p) < best.distanceTo(p))
                best = q;
        }
        return best;
    }

    /// <summary>
    /// Takes the tooth off the implant reference object that the matching extracted for the arch
    /// (the DevSimple part made by this step); an object no tooth holds any more is emptied. With
    /// keepExtractedParts the object stays but is no longer this step's, so it is not rebuilt.
    /// </summary>
    public static void UndoMarkerExtraction(Tooth t, bool keepExtractedParts)
    {
        ToothPart reference = t?.GetAllPartsByType(ToothPartType.DevSimple).FirstOrDefault(p => p.GetMeshData_Int(ReferenceObjectCreatedKey).GetValueOrDefault() > 0);
        if (reference == null)
            return;
        if (keepExtractedParts)
        {
            reference.SetMeshData_Int(ReferenceObjectCreatedKey, null);
            return;
        }
        t.RemovePart(reference);
        if (reference.Teeth.Count == 0)
            reference.ClearMesh();
    }

    /// <summary>
    /// Marks on each tooth's scan of the scan abutment (Pref) whether it was used for a support of
    /// the type (mesh data ScanAbutmentScanUsed 1 or 0); with replaceScanAbutment the used scan is
    /// hidden, as the support takes its place. Teeth without such a support are marked unused only
    /// with alsoTeethWithoutSupport (and shown again).
    /// </summary>
    public static void UpdateScanAbutmentScanUsedMarkers(List<Tooth> onlyUpdateTheseTeeth, ToothPartType supportType, bool replaceScanAbutment, bool alsoTeethWithoutSupport)
    {
        foreach (Tooth tooth in onlyUpdateTheseTeeth ?? new List<Tooth>())
        {
            ToothPart scan = tooth?[ToothPartType.Pref];
            if (scan == null)
                continue;
            bool used = tooth[supportType] != null;
            if (!used && !alsoTeethWithoutSupport)
                continue;
            scan.SetMeshData_Int("ScanAbutmentScanUsed", used ? 1 : 0);
            scan.Visible = !(used && replaceScanAbutment);
        }
    }
}
