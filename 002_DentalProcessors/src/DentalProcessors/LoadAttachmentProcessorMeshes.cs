/*
 * The attachment meshes' own work: the triangulation made ready for the mesh booleans (oriented
 * outwards and closed), an attachment's triangles that clash with the implant tooth's other meshes
 * taken off, the attachment merged into a part (added, or cut out for a bolt, with the merged
 * attachment recorded), and the release of the meshes the step and its cache hold.
 * The booleans here keep or drop whole triangles by whether their centre lies inside the other
 * closed mesh (a ray along the attachment's axis crosses it an odd number of times); the cut edges
 * are not stitched.
 */
namespace DentalProcessors;

using System;
using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

public partial class LoadAttachmentProcessor
{
	/// <summary>Releases the meshes the undo information of both jaws keeps.</summary>
	private void ReleaseNativeResources()
	{
		m_UndoRedoControlInformationUpperJaw?.RemoveBackupsAfterUndoRedoControlInformationUsage();
		m_UndoRedoControlInformationLowerJaw?.RemoveBackupsAfterUndoRedoControlInformationUsage();
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Orients the mesh outwards (its signed volume positive) and, unless orientOnly, closes its
	/// open borders, so that the booleans see a closed solid. The attachment matrix is not needed
	/// for either. InvalidArguments without a mesh.
	/// </summary>
	public static unsafe RetVal PreparareAttachmentTriangulation(IMesh* pMesh, NativeMatrix4* pAttachmentMatrixIfAvailable, bool orientOnly)
	{
		if (pMesh == null)
			return RetVal.InvalidArguments;
		double volume = 0;
		for (int i = 0; i < pMesh->TriangleCount; i++)
			volume += pMesh->GetVertex(pMesh->Triangles[3 * i]).Dot(pMesh->GetVertex(pMesh->Triangles[3 * i + 1]).Cross(pMesh->GetVertex(pMesh->Triangles[3 * i + 2])));
		if (volume < 0)
		{
			for (int i = 0; i < pMesh->TriangleCount; i++)
			{
				int second = pMesh->Triangles[3 * i + 1];
				pMesh->Triangles[3 * i + 1] = pMesh->Triangles[3 * i + 2];
				pMesh->Triangles[3 * i + 2] = second;
			}
		}
		if (!orientOnly)
		{
			using var closed = new ToothPart((Scene)null);
			closed.SetMesh(IMesh.Copy(pMesh));
			closed.CloseHoles(FeatureLabel.None, FeatureLabel.None, CloseHoleType.chtAll, FeatureLabel.ClosedHole, float.MaxValue);
			// The closed mesh's contents go into the caller's mesh; the part frees the old ones.
			IMesh* filled = closed.GetMesh();
			IMesh old = *pMesh;
			pMesh->VertexCount = filled->VertexCount;
			pMesh->TriangleCount = filled->TriangleCount;
			pMesh->Vertices = filled->Vertices;
			pMesh->Triangles = filled->Triangles;
			filled->VertexCount = old.VertexCount;
			filled->TriangleCount = old.TriangleCount;
			filled->Vertices = old.Vertices;
			filled->Triangles = old.Triangles;
		}
		return RetVal.OK;
	}

	/// <summary>The attachment's mesh made ready as PreparareAttachmentTriangulation of a mesh; InvalidArguments without one.</summary>
	public static unsafe RetVal PreparareAttachmentTriangulation(ViewerObject attachment, bool orientOnly)
	{
		if (attachment == null || attachment.GetMesh() == null)
			return RetVal.InvalidArguments;
		return PreparareAttachmentTriangulation(attachment.GetMesh(), null, orientOnly);
	}

	/// <summary>
	/// Takes off the attachment's triangles that lie inside another closed mesh of the implant
	/// tooth, so that it only reaches into the gingiva: the screw channel alone with
	/// screwChannelTopOnly, else every part but the gingiva and the attachments (the tooth's other
	/// attachments too with includeAttachmentsOfTooth). Bolts are treated alike. A cancelled watch
	/// dog stops it with UserBreakException; InvalidArguments without tooth or mesh.
	/// </summary>
	public static unsafe RetVal RemoveIntersectionsForImplant(Tooth toothWithImplant, IMesh* pAttachmentMesh, bool isBoltType, Vec3 attachmentAxis, bool screwChannelTopOnly, bool includeAttachmentsOfTooth, AsyncOperationWatchDog wd, Cache? cacheOrNull)
	{
		if (wd != null && wd.CancellationPending)
			throw new UserBreakException();
		if (toothWithImplant == null || pAttachmentMesh == null)
			return RetVal.InvalidArguments;
		var clashing = new List<ToothPart>();
		foreach (ToothPart part in toothWithImplant.Parts)
		{
			if (part.GetMesh() == null || part.GetMesh() == pAttachmentMesh)
				continue;
			if (screwChannelTopOnly ? part.PartType == ToothPartType.ScrewChannel
				: !ToothPartTypeCollection.GingivasSegmentedOrOrthoPlanSegmentedOrGingivaDesign.Contains(part.PartType) && (includeAttachmentsOfTooth || part.PartType != ToothPartType.Attachment))
				clashing.Add(part);
		}
		int kept = 0;
		for (int i = 0; i < pAttachmentMesh->TriangleCount; i++)
		{
			Vec3 centre = (pAttachmentMesh->GetVertex(pAttachmentMesh->Triangles[3 * i]) + pAttachmentMesh->GetVertex(pAttachmentMesh->Triangles[3 * i + 1]) + pAttachmentMesh->GetVertex(pAttachmentMesh->Triangles[3 * i + 2])) / 3;
			if (clashing.Exists(part => IsInside(part.GetVerticesInWorld(), part.GetMesh(), centre, attachmentAxis)))
				continue;
			for (int c = 0; c < 3; c++)
				pAttachmentMesh->Triangles[3 * kept + c] = pAttachmentMesh->Triangles[3 * i + c];
			kept++;
		}
		pAttachmentMesh->TriangleCount = kept;
		return RetVal.OK;
	}

	/// <summary>
	/// Merges the attachment into the part: an attachment is added (its triangles outside the part
	/// join the part's triangles outside it), a bolt is cut out (the part keeps its triangles
	/// outside the bolt); then the part records the merged attachment. With keepAttachmentInside
	/// an added attachment keeps its triangles inside the part too. The preparation for minimum
	/// thickness and gingiva distance (the cache's markers) is not done here. InvalidArguments
	/// without both parts.
	/// </summary>
	public static unsafe RetVal MergeAttachmentWithPreprocessingForMinimumThicknessGingivaAndInsertion(List<Tooth> teethToCheck, ToothPart attachment, ToothPart partToMergeTo, bool isBoltType, double gingivaDistance, AsyncOperationWatchDog wd, Cache? cacheOrNull, bool keepAttachmentInside)
	{
		if (wd != null && wd.CancellationPending)
			throw new UserBreakException();
		if (attachment == null || partToMergeTo == null || attachment.GetMesh() == null)
			return RetVal.InvalidArguments;
		Vec3 axis = attachment.AxisOcclusal.isNaN_Or_Infinity || attachment.AxisOcclusal.isZeroVector ? new Vec3(0, 0, 1) : attachment.AxisOcclusal;
		using var outside = new ToothPart((Scene)null);
		if (!isBoltType)
		{
			outside.SetMesh(IMesh.Copy(attachment.GetMesh()));
			outside.MatrixToWorld = attachment.MatrixToWorld;
			if (!keepAttachmentInside && partToMergeTo.GetMesh() != null)
				KeepTrianglesOutside(outside, partToMergeTo, axis);
		}
		if (partToMergeTo.GetMesh() != null)
			KeepTrianglesOutside(partToMergeTo, attachment, axis);
		if (!isBoltType)
			partToMergeTo.CopyIntoMesh(outside, true, FeatureLabel.None, FeatureLabel.None);
		return StoreMergedAttachmentInformationIntoMetaData(partToMergeTo, attachment, true, isBoltType);
	}

	/// <summary>Drops the part's triangles whose centre lies inside the other (closed) part.</summary>
	protected static unsafe void KeepTrianglesOutside(ToothPart part, ToothPart other, Vec3 axis)
	{
		IMesh* mesh = part.GetMesh();
		Vec3[] corners = part.GetVerticesInWorld(), otherCorners = other.GetVerticesInWorld();
		int kept = 0;
		for (int i = 0; i < mesh->TriangleCount; i++)
		{
			Vec3 centre = (corners[mesh->Triangles[3 * i]] + corners[mesh->Triangles[3 * i + 1]] + corners[mesh->Triangles[3 * i + 2]]) / 3;
			if (IsInside(otherCorners, other.GetMesh(), centre, axis))
				continue;
			for (int c = 0; c < 3; c++)
				mesh->Triangles[3 * kept + c] = mesh->Triangles[3 * i + c];
			kept++;
		}
		mesh->TriangleCount = kept;
	}

	/// <summary>Whether the point lies inside the closed mesh (corners in world): the ray from it along the direction crosses an odd number of its triangles.</summary>
	internal static unsafe bool IsInside(Vec3[] corners, IMesh* mesh, Vec3 point, Vec3 direction)
	{
		if (mesh == null || direction.isNaN_Or_Infinity || direction.isZeroVector)
			return false;
		int crossings = 0;
		for (int i = 0; i < mesh->TriangleCount; i++)
		{
			Vec3 a = corners[mesh->Triangles[3 * i]], e1 = corners[mesh->Triangles[3 * i + 1]] - a, e2 = corners[mesh->Triangles[3 * i + 2]] - a;
			Vec3 p = direction.Cross(e2);
			double det = e1.Dot(p);
			if (Math.Abs(det) < 1e-12)
				continue;
			Vec3 s = point - a;
			double u = s.Dot(p) / det;
			Vec3 q = s.Cross(e1);
			double v = direction.Dot(q) / det;
			if (u >= 0 && v >= 0 && u + v <= 1 && e2.Dot(q) / det > 0)
				crossings++;
		}
		return crossings % 2 == 1;
	}

	public partial class Cache
	{
		/// <summary>Disposes the meshes kept per part and releases the bite splint's cut-out.</summary>
		private unsafe void ReleaseNativeResources()
		{
			foreach (var kept in new[] { specialMinThicknessMarkerCache_union, specialMinThicknessTubus_union, adaptToGingivaMesh_union,
				specialMinThicknessMarkerCache_difference, specialMinThicknessTubus_difference, adaptToGingivaMesh_difference })
			{
				foreach (ViewerObject mesh in kept.Values)
					mesh?.Dispose();
				kept.Clear();
			}
			IMesh.Release(biteSplintBottomCutOut);
			biteSplintBottomCutOut = null;
			GC.KeepAlive(this);
		}
	}
}
