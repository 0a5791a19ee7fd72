using System;
using System.Collections.Generic;
using DN = DentalBaseDotNet;
using DB = DentalBase;
using DD = DentalData;
using DBO = DentalServices.DentalBaseObjectsBridges;


namespace DentalProcessors
{
	[Serializable]
	public partial class AdaptToGingiva
	{
		public static volatile int m_IgnoredFeatureLabels = 0;

		private static List<DD.ToothPartType> m_SelectedPossiblePartTypesForAdaptionToGingiva = PossiblePartTypesForAdaptionToGingiva;
		public static List<DD.ToothPartType> SelectedPossiblePartTypesForAdaptionToGingiva
		{
			get => m_SelectedPossiblePartTypesForAdaptionToGingiva;
			set => m_SelectedPossiblePartTypesForAdaptionToGingiva = value;
		}

		public static List<DD.ToothPartType> PossiblePartTypesForAdaptionToGingiva
		{
			get
			{
				var ptc = new DD.ToothPartTypeCollection(DD.ToothPartType.Preparation, DD.ToothPartType.Model, DD.ToothPartType.ModelNS,
					DD.ToothPartType.ModelAnatomic, DD.ToothPartType.ModelOpposing, DD.ToothPartType.ModelGingiva, DD.ToothPartType.ModelUnsegmentedJaw);
				if (DD.Config.ApplicationSettings.AdaptToGingiva_Include_Marker_UnsegmentedJawBlockOut)
				{
					ptc.Insert(1, DD.ToothPartType.Marker_UnsegmentedJawBlockOut);
				}
				return ptc;
			}
		}

		public static unsafe DN.RetVal FitToGingiva(DB.IMesh* pMesh, DD.ToothPart pOfMeshIfExists, DN.ViewerObject g, double distance, bool snapToGingiva,
			DD.ToothPartType pPartType, DN.Vec3 axisOcclusal, List<DD.ToothPart> bottomPartsToExcludeFromGingiva, DD.ToothPart virtualGingivaBottomMeshIfExists)
		{
			return FitToGingiva(pMesh, pOfMeshIfExists, g, distance, snapToGingiva, pPartType, axisOcclusal, bottomPartsToExcludeFromGingiva,
				virtualGingivaBottomMeshIfExists, DN.FeatureLabel.None, null);
		}

		public static DN.RetVal FitToGingiva(DD.ToothPart p, DN.ViewerObject g, double distance, bool snapToGingiva)
		{
			return FitToGingiva(p, g, distance, snapToGingiva, DN.FeatureLabel.None, null);
		}

		public static DN.ViewerObject CreateAdaptToGingivaTargetMesh(DD.ToothPart forThisToothPart, bool snapToGingiva, bool includeUnsegmentedJawEvenWhenSeparateGingivaScanExists,
			DN.FeatureLabel ignoreThisFeatureLabelsOnTargetMesh, DN.AsyncOperationWatchDog watchDog)
		{
			// Null, a tooth-less part, an empty mesh or a disposed object gives null, not an empty
			// mesh, so callers must tell "no input" from "no gingiva found".
			if (forThisToothPart == null || forThisToothPart.Tooth == null || forThisToothPart.TriangleCount == 0 || forThisToothPart.IsDisposedViewerObject)
				return null;

			// OnPreparation labels are always stripped from the target, whatever the caller
			// passes, so the margin is never fitted onto the preparation's own surface.
			ignoreThisFeatureLabelsOnTargetMesh |= DN.FeatureLabel.OnPreparation;
			// Copied into a new list because the entries are replaced in place below; a null
			// result from the lookup would throw here, since the guards above match its null cases
			// except TriangleCount.
			var gingivas = new List<DN.ViewerObject>(GetPossibleGingivasForAdaptionToGingiva(forThisToothPart, includeUnsegmentedJawEvenWhenSeparateGingivaScanExists));
			if (gingivas.Count == 0)
				return new DN.ViewerObject(forThisToothPart.Viewer);

			if (gingivas.Count == 1)
				return ExtractMeshPartWithoutIgnoredFeatureLabels(gingivas[0], ignoreThisFeatureLabelsOnTargetMesh, forThisToothPart.Scene);

			for (int i = 0; i < gingivas.Count; i++)
			{
				// Every source is replaced by its extract first, so the merge never sees the
				// ignored labels.
				gingivas[i] = ExtractMeshPartWithoutIgnoredFeatureLabels(gingivas[i], ignoreThisFeatureLabelsOnTargetMesh, forThisToothPart.Scene);
			}

			var merged = new DN.ViewerObject(forThisToothPart.Scene);
			// The merged mesh is a temporary target: kept out of the viewer and out of
			// serialization.
			merged.IsAddedToViewer = false;
			merged.SerializationDisabled = true;
			merged.SetMeshByMerging(gingivas, true);
			merged.__SaveToDebugFile("ExtractedMeshesPartWithoutIgnoredFeatureLabelsMergedTogether.eoff");
			return merged;
		}

		public static DN.ViewerObject CreateAdaptToGingivaTargetMesh(DD.ToothPart forThisToothPart, bool snapToGingiva, DN.AsyncOperationWatchDog watchDog)
		{
			return CreateAdaptToGingivaTargetMesh(forThisToothPart, snapToGingiva, false, watchDog);
		}

		public static int GetOrUpdateOnPreparationFeatureLabelsOnScanData(DD.Jaw forWholeJaw, bool forceUpdateNowEvenWhenCacheExists, DN.AsyncOperationWatchDog watchDog)
		{
			if (forWholeJaw == null)
				return 0;
			if (watchDog != null && watchDog.CancellationPending)
				return 0;

			var scanDataParts = new List<DD.ToothPart>();
			foreach (var part in forWholeJaw.GetAllPartsByTypeOrderedByTypeList(new DD.ToothPartTypeCollection(DD.ToothPartType.ModelGingiva, DD.ToothPartType.ModelOpposing)))
			{
				// A part can be listed under both scan types; the check keeps it from being
				// processed twice.
				if (scanDataParts.Contains(part))
					continue;
				scanDataParts.Add(part);
				if (forceUpdateNowEvenWhenCacheExists)
				{
					// Clearing this mesh-data flag is what makes the per-part overload recompute
					// instead of reusing its cached labels.
					part.SetMeshData_Int("UpdateOnPreparationFeatureLabelsOnScanDataDone", null);
				}
			}

			int labelCount = 0;
			foreach (var part in scanDataParts)
			{
				int partLabelCount = GetOrUpdateOnPreparationFeatureLabelsOnScanData(part, forceUpdateNowEvenWhenCacheExists, watchDog);
				// Negative per-part results are left out of the sum, so the total counts only
				// parts that reported labels.
				if (partLabelCount >= 0)
					labelCount += partLabelCount;
				// Cancellation is checked after each part, so the part already started still
				// finishes.
				if (watchDog != null && watchDog.CancellationPending)
					break;
			}
			return labelCount;
		}

		public static int GetOrUpdateOnPreparationFeatureLabelsOnScanData(DD.ToothPart forThisScanDataToothPart, DN.AsyncOperationWatchDog watchDog)
		{
			return GetOrUpdateOnPreparationFeatureLabelsOnScanData(forThisScanDataToothPart, false, watchDog);
		}

		public static void ClearCache()
		{
			// The cache list is its own lock; every access to it should take the same lock.
			lock (m_JawPreparationExtractionCache)
			{
				for (int i = 0; i < m_JawPreparationExtractionCache.Count; i++)
				{
					var entry = m_JawPreparationExtractionCache[i];
					if (entry != null)
						entry.Dispose();
				}
				m_JawPreparationExtractionCache.Clear();
			}
		}

		public static List<DN.ViewerObject> GetPossibleGingivasForAdaptionToGingiva(DD.ToothPart forThisToothPart, bool includeUnsegmentedJawEvenWhenSeparateGingivaScanExists)
		{
			if (forThisToothPart == null || forThisToothPart.Tooth == null || forThisToothPart.IsDisposedViewerObject)
				return null;

			var gingivas = new List<DN.ViewerObject>();
			var teeth = new List<DD.Tooth>(forThisToothPart.Teeth);

			if (forThisToothPart.TriangleCount > 0 || forThisToothPart.PartType == DD.ToothPartType.Bar)
			{
				var tooth = forThisToothPart.Tooth;
				// Only a numbered, single-die tooth that belongs to a jaw gets a side; otherwise
				// no neighbours are searched by box.
				bool? isUpper = tooth.ToothNumber != 0 && !tooth.IsMultidie && tooth.Jaw != null ? forThisToothPart.IsUpper : null;
				if (isUpper.HasValue)
				{
					// The part's oriented box grown by 3 on each axis is the search region for
					// nearby teeth.
					DN.OBox3 box = forThisToothPart.BoundingBoxO.GetExtendedAxisLengthOffset(3d);
					if (forThisToothPart.PartType == DD.ToothPartType.Bar)
					{
						var barParts = new List<DN.ViewerObject>();
						foreach (var barTooth in forThisToothPart.Teeth)
						{
							var partTypes = DD.ToothPartTypeCollection.AnatomicParts
								.Join(DD.ToothPartTypeCollection.ReducedParts)
								.Join(DD.ToothPartTypeCollection.AbutmentParts)
								.Join(DD.ToothPartTypeCollection.Telescopes);
							foreach (var part in barTooth.GetPartsOfTypes(partTypes))
							{
								if (!barParts.Contains(part))
									barParts.Add(part);
							}
						}
						if (forThisToothPart.TriangleCount > 0)
							barParts.Add(forThisToothPart);
						// For a bar the box spans all connected crowns, abutments and telescopes,
						// grown by 3, 3 and 10 along its three axes.
						box = new DN.OBox3(barParts, tooth.AxisOcclusal).GetExtendedAxisLengthOffset(3d, 3d, 10d);
					}

					foreach (var otherTooth in tooth.Jaw.TeethOfSameJaw(isUpper))
					{
						// Teeth with their own preparation are skipped; they are handled by their
						// own adaptation.
						if (teeth.Contains(otherTooth) || otherTooth[DD.ToothPartType.Preparation] != null)
							continue;

						bool intersects = false;
						var model = otherTooth[DD.ToothPartType.Model];
						if (model != null)
						{
							intersects = model.BoundingBoxO.Intersect(box);
							// With a segmented model that misses the box, scans are only checked
							// when the caller asked for the unsegmented jaw too.
							if (!intersects && !includeUnsegmentedJawEvenWhenSeparateGingivaScanExists)
								continue;
						}

						if (!intersects)
						{
							foreach (var scanType in new[] { DD.ToothPartType.ModelGingiva, DD.ToothPartType.ModelOpposing, DD.ToothPartType.ModelUnsegmentedJaw })
							{
								var scan = otherTooth[scanType];
								if (scan != null && scan.BoundingBoxO.Intersect(box))
								{
									intersects = true;
									break;
								}
							}
						}

						if (intersects)
							teeth.Add(otherTooth);
					}
				}
			}

			// Runs backwards over a list that grows, so only the teeth present before the loop are
			// widened by their direct neighbours; added neighbours are not expanded again.
			for (int i = teeth.Count - 1; i >= 0; i--)
			{
				var t = teeth[i];
				if (t.MesialNeighbor != null && !teeth.Contains(t.MesialNeighbor))
					teeth.Add(t.MesialNeighbor);
				if (t.DistalNeighbor != null && !teeth.Contains(t.DistalNeighbor))
					teeth.Add(t.DistalNeighbor);
			}

			if (teeth.Count == 0)
				return null;

			foreach (var t in teeth)
			{
				DD.ToothPart gingiva = null;
				// Order of preference: preparation, then block-out marker, then the first selected
				// model or scan type.
				if (m_SelectedPossiblePartTypesForAdaptionToGingiva.Contains(DD.ToothPartType.Preparation))
				{
					gingiva = t[DD.ToothPartType.Preparation];
					if (gingiva != null)
						includeUnsegmentedJawEvenWhenSeparateGingivaScanExists = false;
				}
				if (gingiva == null && m_SelectedPossiblePartTypesForAdaptionToGingiva.Contains(DD.ToothPartType.Marker_UnsegmentedJawBlockOut))
				{
					gingiva = t[DD.ToothPartType.Marker_UnsegmentedJawBlockOut];
					if (gingiva != null && DD.Config.ApplicationSettings.AdaptToGingiva_Include_Marker_UnsegmentedJawBlockOutIgnoreScanDataThen)
						includeUnsegmentedJawEvenWhenSeparateGingivaScanExists = false;
				}
				if (gingiva == null)
				{
					foreach (var partType in new[] { DD.ToothPartType.Model, DD.ToothPartType.ModelNS, DD.ToothPartType.ModelAnatomic,
						DD.ToothPartType.ModelOpposing, DD.ToothPartType.ModelGingiva, DD.ToothPartType.ModelUnsegmentedJaw })
					{
						if (m_SelectedPossiblePartTypesForAdaptionToGingiva.Contains(partType))
							gingiva = t[partType];
						if (gingiva != null)
							break;
					}
				}
				if (gingiva == null)
					continue;

				if (!gingivas.Contains(gingiva))
					gingivas.Add(gingiva);
			}

			if (includeUnsegmentedJawEvenWhenSeparateGingivaScanExists)
			{
				foreach (var t in teeth)
				{
					DD.ToothPart scan = null;
					foreach (var partType in new[] { DD.ToothPartType.ModelGingiva, DD.ToothPartType.ModelOpposing, DD.ToothPartType.ModelUnsegmentedJaw })
					{
						if (m_SelectedPossiblePartTypesForAdaptionToGingiva.Contains(partType))
							scan = t[partType];
						if (scan != null)
							break;
					}
					if (scan == null)
						continue;

					if (!gingivas.Contains(scan))
						gingivas.Add(scan);
				}
			}

			return gingivas;
		}

		public static bool? IsSpecialAllPonticCaseWithVirtualWaxupBottom(DD.ToothPart possiblePartToAdapt, DD.ToothPart virtualGingivaBottomMeshIfExists)
		{
			// Null means "cannot decide": no usable virtual bottom mesh was given.
			if (virtualGingivaBottomMeshIfExists == null || virtualGingivaBottomMeshIfExists.Tooth == null || virtualGingivaBottomMeshIfExists.TriangleCount == 0)
				return null;

			bool hasToothOutsideBottom = false;
			if (possiblePartToAdapt.Tooth != null)
			{
				foreach (var t in possiblePartToAdapt.Teeth)
				{
					if (!virtualGingivaBottomMeshIfExists.Teeth.Contains(t))
						hasToothOutsideBottom = true;
				}
			}
			else
			{
				hasToothOutsideBottom = true;
			}

			foreach (var t in virtualGingivaBottomMeshIfExists.Teeth)
			{
				// Any other bottom part, preparation or abutment support, or a real implant, rules
				// out the all-pontic case.
				if (t.GetPartByType(DD.ToothPartTypeCollection.Bottoms.Minus(DD.ToothPartType.Preparation)) != null
					|| t.GetPartByType(DD.ToothPartTypeCollection.PreparationsOrAbutmentSupports) != null
					|| (t.ImplantType != DD.ImplantType.None && t.ImplantType != DD.ImplantType.Undefined))
					return false;
			}

			return !hasToothOutsideBottom;
		}

		private static DN.ViewerObject ExtractMeshPartWithoutIgnoredFeatureLabels(DN.ViewerObject tp, DN.FeatureLabel ignoreThisFeatureLabelsOnTargetMesh, DD.Scene scene)
		{
			if (tp == null)
				return null;
			// With no labels to ignore, the original object is returned, not a copy, so callers
			// must not dispose it as a temporary.
			if (ignoreThisFeatureLabelsOnTargetMesh == DN.FeatureLabel.None)
				return tp;

			var extracted = tp.ExtractMeshPart(ignoreThisFeatureLabelsOnTargetMesh, DN.FeatureLabel.None);
			if (extracted != null)
			{
				extracted.__SaveToDebugFile("ExtractedMeshPartWithoutIgnoredFeatureLabels.eoff");
				extracted.IsAddedToViewer = false;
				extracted.SerializationDisabled = true;
			}
			return extracted;
		}

		private static readonly List<CacheEntry> m_JawPreparationExtractionCache = new List<CacheEntry>();

		private class CacheEntry : IDisposable
		{
			public readonly List<KeyValuePair<DN.WeakReferenceT<DN.ViewerObject>, DN.ViewerObjectChangeNumbers>> SouceParts = new List<KeyValuePair<DN.WeakReferenceT<DN.ViewerObject>, DN.ViewerObjectChangeNumbers>>();
			public DD.ToothPart tempMesh;

			~CacheEntry()
			{
				Dispose(false);
			}

			protected virtual void Dispose(bool disposing)
			{
				if (tempMesh != null) tempMesh.Dispose();
				tempMesh = null;
				SouceParts.Clear();

				// Keeps the object reachable until cleanup has run, so the finalizer cannot start
				// during an explicit Dispose.
				GC.KeepAlive(this);
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
		}
	}
}
