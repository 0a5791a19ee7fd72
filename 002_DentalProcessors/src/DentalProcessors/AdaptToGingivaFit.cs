/*
 * The fitting half of AdaptToGingiva: a mesh is fitted to the gingiva along the occlusal axis. Its
 * vertices nearer to the gingiva than the distance (or under it) are moved along the axis to the
 * distance above it, or onto it when snapping. The gingiva is the target surface without the
 * ignored feature labels, or the virtual gingiva bottom where every tooth of the part lies under it;
 * gingiva under the bottom parts to exclude is passed over. The scan's preparation labels are the
 * scan vertices inside a tooth's margin line, seen along its occlusal axis.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
	public partial class AdaptToGingiva
	{
		/// <summary>How far above a vertex the ray that looks for the gingiva under it starts.</summary>
		private const double RayStartAboveVertex = 50;

		public static unsafe RetVal FitToGingiva(DentalBase.IMesh* pMesh, ToothPart pOfMeshIfExists, ViewerObject g, double distance, bool snapToGingiva, ToothPartType pPartType, Vec3 axisOcclusal, List<ToothPart> bottomPartsToExcludeFromGingiva, ToothPart virtualGingivaBottomMeshIfExists, FeatureLabel ignoreThisFeatureLabelsOnTargetMesh, AsyncOperationWatchDog watchDog)
		{
			if (pMesh == null || g == null || axisOcclusal.isZeroVector || axisOcclusal.isNaN_Or_Infinity)
				return RetVal.InvalidParameter;
			if (pOfMeshIfExists != null && IsSpecialAllPonticCaseWithVirtualWaxupBottom(pOfMeshIfExists, virtualGingivaBottomMeshIfExists) == true)
				g = virtualGingivaBottomMeshIfExists;
			ViewerObject target = ExtractMeshPartWithoutIgnoredFeatureLabels(g, ignoreThisFeatureLabelsOnTargetMesh, pOfMeshIfExists?.Scene);
			if (target == null || target.TriangleCount == 0)
				return RetVal.DependantObjectMissing;

			Vec3 axis = axisOcclusal.GetNormalized();
			Matrix4 toWorld = pOfMeshIfExists?.MatrixToWorld ?? Matrix4.Identity;
			Matrix4 toMesh = toWorld.Inverse();
			double gap = snapToGingiva ? 0 : distance;
			for (int i = 0; i < pMesh->VertexCount; i++)
			{
				if (watchDog != null && watchDog.CancellationPending)
					return RetVal.Aborted;
				Vec3 v = toWorld.Mult(pMesh->GetVertex(i));
				ObjectPartInfo hit = target.findRayIntersection(new Ray(v + axis * RayStartAboveVertex, -axis));
				if (hit == null || IsUnderExcludedBottom(hit.LocationGlobal, bottomPartsToExcludeFromGingiva))
					continue;
				double height = (v - hit.LocationGlobal).Dot(axis);
				if (height < distance)
					pMesh->SetVertex(i, toMesh.Mult(hit.LocationGlobal + axis * gap));
			}
			if (target != g)
				target.Dispose();
			return RetVal.OK;
		}

		public static unsafe RetVal FitToGingiva(ToothPart p, ViewerObject g, double distance, bool snapToGingiva, FeatureLabel ignoreThisFeatureLabelsOnTargetMesh, AsyncOperationWatchDog watchDog)
		{
			if (p == null || p.Tooth == null)
				return RetVal.InvalidParameter;
			RetVal result = FitToGingiva(p.GetMesh(), p, g, distance, snapToGingiva, p.PartType, p.Tooth.AxisOcclusal, null, p.Tooth[ToothPartType.VirtualGingivaBottom], ignoreThisFeatureLabelsOnTargetMesh, watchDog);
			if (result == RetVal.OK)
				p.Refresh(true, false, true, false);
			return result;
		}

		public static ViewerObject CreateAdaptToGingivaTargetMesh(ToothPart forThisToothPart, bool snapToGingiva, bool includeUnsegmentedJawEvenWhenSeparateGingivaScanExists, AsyncOperationWatchDog watchDog)
		{
			return CreateAdaptToGingivaTargetMesh(forThisToothPart, snapToGingiva, includeUnsegmentedJawEvenWhenSeparateGingivaScanExists, (FeatureLabel)m_IgnoredFeatureLabels, watchDog);
		}

		/// <summary>
		/// Labels the scan's vertices inside a margin line of its teeth OnPreparation and returns how many there are (the
		/// count is kept in the scan's mesh data until forced again); -1 for a scan that cannot be labelled.
		/// </summary>
		public static int GetOrUpdateOnPreparationFeatureLabelsOnScanData(ToothPart forThisScanDataToothPart, bool forceUpdateNowEvenWhenCacheExists, AsyncOperationWatchDog watchDog)
		{
			if (forThisScanDataToothPart == null || forThisScanDataToothPart.IsDisposedViewerObject || forThisScanDataToothPart.VertexCount == 0)
				return -1;
			int? done = forThisScanDataToothPart.GetMeshData_Int("UpdateOnPreparationFeatureLabelsOnScanDataDone");
			if (done.HasValue && !forceUpdateNowEvenWhenCacheExists)
				return done.Value;

			Vec3[] vertices = forThisScanDataToothPart.GetVerticesInWorld();
			int labelCount = 0;
			for (int i = 0; i < vertices.Length; i++)
			{
				if (watchDog != null && watchDog.CancellationPending)
					return -1;
				FeatureLabel label = forThisScanDataToothPart.GetVertexFeatureLabel(i) & ~FeatureLabel.OnPreparation;
				foreach (Tooth tooth in forThisScanDataToothPart.Teeth)
				{
					ToothPart margin = tooth[ToothPartType.MarginLine];
					if (margin != null && margin.VertexCount >= 3 && !tooth.AxisOcclusal.isZeroVector
						&& GenerateCopyAndPasteModelService.IsInsideMargin(margin, tooth.AxisOcclusal, vertices[i]))
					{
						label |= FeatureLabel.OnPreparation;
						labelCount++;
						break;
					}
				}
				forThisScanDataToothPart.SetVertexFeatureLabel(i, label);
			}
			forThisScanDataToothPart.SetMeshData_Int("UpdateOnPreparationFeatureLabelsOnScanDataDone", labelCount);
			return labelCount;
		}

		private static bool IsUnderExcludedBottom(Vec3 gingivaPoint, List<ToothPart> bottomPartsToExcludeFromGingiva)
		{
			if (bottomPartsToExcludeFromGingiva == null)
				return false;
			foreach (ToothPart bottom in bottomPartsToExcludeFromGingiva)
			{
				if (bottom != null && bottom.TriangleCount > 0 && bottom.BoundingBoxO.Contains(gingivaPoint))
					return true;
			}
			return false;
		}
	}
}
