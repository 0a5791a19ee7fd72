namespace DentalConstruction.ProvisionalCrown;

using System;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

/// <summary>
/// The geometry of provisional crowns and pontics: a pontic's bottom set onto the tissue below it,
/// and the top of a mesh taken off along a direction.
/// </summary>
public class ProvisionalCrownService : IProvisionalCrownService
{
    /// <summary>The service the processors use.</summary>
    public static ProvisionalCrownService DefaultInstance { get; } = new ProvisionalCrownService();

    /// <summary>The settings of the pontic adjoin for a tooth of a duplicate denture.</summary>
    public AdjoinPonticSettings CreateSettingsForDuplicateDenture(Tooth tooth, bool crownMode)
    {
        return new AdjoinPonticSettings();
    }

    /// <summary>As the native form, on the objects' meshes placed in the world.</summary>
    public unsafe void AdjoinPonticBottom(ViewerObject inout_crownViewerObject, ViewerObject compareMesh, Vec3 direction, Vec3 lingualDirection, AdjoinPonticSettings settings)
    {
        IMesh* compare = IMesh.Copy(compareMesh.GetMesh());
        if (compare == null || inout_crownViewerObject.GetMesh() == null)
        {
            IMesh.Release(compare);
            return;
        }
        Matrix4 toCrown = compareMesh.MatrixToWorld * inout_crownViewerObject.MatrixToWorld.Inverse();
        IMesh.Transform(compare, toCrown);
        AdjoinPonticBottom_native(inout_crownViewerObject.GetMesh(), compare, inout_crownViewerObject.MatrixToWorld.Inverse().MultDirMatrix(direction), lingualDirection, settings);
        IMesh.Release(compare);
    }

    /// <summary>
    /// Moves the crown against the direction (its occlusal direction) until its lowest point
    /// rests on the highest point of the compare mesh below it (the corners that lie within the
    /// crown's outline seen along the direction); nothing moves without such corners.
    /// </summary>
    public unsafe void AdjoinPonticBottom_native(IMesh* crownMesh, IMesh* compareMesh, Vec3 direction, Vec3 lingualDirection, AdjoinPonticSettings settings)
    {
        if (crownMesh == null || compareMesh == null || crownMesh->VertexCount == 0 || direction.isZeroVector || direction.isNaN_Or_Infinity)
            return;
        Vec3 d = direction.GetNormalized();
        Vec3[] crown = Enumerable.Range(0, crownMesh->VertexCount).Select(i => crownMesh->GetVertex(i)).ToArray();
        Vec3 centre = crown.Aggregate(Vec3.Zero, (s, p) => s + p) / crown.Length;
        double radius = crown.Max(p => Flat(p - centre, d).GetLength());
        double[] below = Enumerable.Range(0, compareMesh->VertexCount).Select(i => compareMesh->GetVertex(i))
            .Where(p => Flat(p - centre, d).GetLength() <= radius).Select(p => p.Dot(d)).ToArray();
        if (below.Length == 0)
            return;
        IMesh.Transform(crownMesh, Matrix4.Translation(d * (below.Max() - crown.Min(p => p.Dot(d)))));
    }

    /// <summary>As the native form, on the object's mesh with the direction in the world.</summary>
    public unsafe void RemoveFromTopMesh(ViewerObject viewerObject, float length, Vec3 direction)
    {
        RemoveFromTopMesh_native(viewerObject.GetMesh(), length, viewerObject.MatrixToWorld.Inverse().MultDirMatrix(direction));
    }

    /// <summary>Takes the length off the top of the mesh along the direction: the corners above that level come down onto it.</summary>
    public unsafe void RemoveFromTopMesh_native(IMesh* mesh, float length, Vec3 direction)
    {
        if (mesh == null || mesh->VertexCount == 0 || length <= 0 || direction.isZeroVector || direction.isNaN_Or_Infinity)
            return;
        Vec3 d = direction.GetNormalized();
        double top = Enumerable.Range(0, mesh->VertexCount).Max(i => mesh->GetVertex(i).Dot(d));
        double level = top - length;
        for (int i = 0; i < mesh->VertexCount; i++)
        {
            Vec3 p = mesh->GetVertex(i);
            double h = p.Dot(d);
            if (h > level)
                mesh->SetVertex(i, p - d * (h - level));
        }
    }

    /// <summary>The part of the vector across the direction.</summary>
    private static Vec3 Flat(Vec3 v, Vec3 d)
    {
        return v - d * v.Dot(d);
    }
}
