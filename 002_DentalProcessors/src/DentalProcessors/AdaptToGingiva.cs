/*
 * Gathers the meshes a tooth part can be fitted against when it is adapted to the gingiva, and
 * merges them into one target mesh with unwanted feature-labelled regions cut out.
 * GetPossibleGingivasForAdaptionToGingiva picks the candidate teeth and one gingiva-like part per
 * tooth in a fixed priority order, limited by the shared static list of selected part types.
 * CreateAdaptToGingivaTargetMesh strips the ignored labels from each candidate and merges them if
 * there are several. A jaw-wide helper refreshes preparation feature labels on every scan part. A
 * lock-guarded static cache of disposable extraction results can be emptied with ClearCache.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

namespace DentalProcessors
{
	[Serializable]
	public partial class AdaptToGingiva
	{
		public volatile static int m_IgnoredFeatureLabels = 0;

		/// <summary>
		/// Set once, when the type is initialised, from the getter below, so a later change to the
		/// marker setting only takes effect after the setter assigns a new list.
		/// </summary>
		private static List<ToothPartType> m_SelectedPossiblePartTypesForAdaptionToGingiva = PossiblePartTypesForAdaptionToGingiva;


		public static unsafe RetVal FitToGingiva( DentalBase.IMesh* pMesh, ToothPart pOfMeshIfExists, ViewerObject g, double distance, bool snapToGingiva, ToothPartType pPartType, Vec3 axisOcclusal, List<ToothPart> bottomPartsToExcludeFromGingiva, ToothPart virtualGingivaBottomMeshIfExists )
		{
			return FitToGingiva(pMesh, pOfMeshIfExists, g, distance, snapToGingiva, pPartType, axisOcclusal, bottomPartsToExcludeFromGingiva, virtualGingivaBottomMeshIfExists, FeatureLabel.None, null);
		}

		public static RetVal FitToGingiva( ToothPart p, ViewerObject g, double distance, bool snapToGingiva  )
		{
			return FitToGingiva(p, g, distance, snapToGingiva, FeatureLabel.None, null);
		}

		public static ViewerObject CreateAdaptToGingivaTargetMesh( ToothPart forThisToothPart, bool snapToGingiva,  bool includeUnsegmentedJawEvenWhenSeparateGingivaScanExists, FeatureLabel ignoreThisFeatureLabelsOnTargetMesh, AsyncOperationWatchDog watchDog )
		{
			
			// A null, tooth-less, empty or disposed part gets null, whereas a valid part with no
			// candidates gets an empty object.
			if (forThisToothPart != null && forThisToothPart.Tooth != null && forThisToothPart.TriangleCount != 0 && !forThisToothPart.IsDisposedViewerObject )
			{
				// Bridge gingiva is always added, so the flags are never None here and each
				// fragment below is really extracted rather than passed through.
				ignoreThisFeatureLabelsOnTargetMesh |= FeatureLabel.Bridgegingiva;

				List<ViewerObject> meshFragmentsWhereUnifiedNormalWillGive90Degree =
	new List<ViewerObject>(GetPossibleGingivasForAdaptionToGingiva(forThisToothPart, includeUnsegmentedJawEvenWhenSeparateGingivaScanExists));

				if (meshFragmentsWhereUnifiedNormalWillGive90Degree.Count == 0)
				{
					return new ViewerObject( forThisToothPart.Viewer );
				}
				else if (meshFragmentsWhereUnifiedNormalWillGive90Degree.Count == 1)
				{
					Scene scene = forThisToothPart.Scene;
					// A single candidate is returned as its extracted part without merging.
					return ExtractMeshPartWithoutIgnoredFeatureLabels(meshFragmentsWhereUnifiedNormalWillGive90Degree[0], ignoreThisFeatureLabelsOnTargetMesh, scene);
				}
				else
				{
					for (int m = 0; m < meshFragmentsWhereUnifiedNormalWillGive90Degree.Count; m++ )
					{
						// Each candidate is replaced in the list by its filtered copy, so the
						// merge sees only regions without the ignored labels.
						meshFragmentsWhereUnifiedNormalWillGive90Degree[m] = ExtractMeshPartWithoutIgnoredFeatureLabels(meshFragmentsWhereUnifiedNormalWillGive90Degree[m], ignoreThisFeatureLabelsOnTargetMesh, forThisToothPart.Scene);
					}
					ViewerObject mergedViewerObject = new ViewerObject(forThisToothPart.Scene);
					// The merged result is a detached temporary: it is not shown in the viewer and
					// not serialised.
					mergedViewerObject.IsAddedToViewer = false;
					mergedViewerObject.SerializationDisabled = true;
					mergedViewerObject.SetMeshByMerging(meshFragmentsWhereUnifiedNormalWillGive90Degree, true);


					mergedViewerObject.__SaveToDebugFile("ExtractedMeshesPartWithoutIgnoredFeatureLabelsMergedTogether.eoff");
					return mergedViewerObject;
				}

			}
			
			return null;
			
		}

		public static ViewerObject CreateAdaptToGingivaTargetMesh(ToothPart forThisToothPart, bool snapToGingiva, AsyncOperationWatchDog watchDog)
		{
			return CreateAdaptToGingivaTargetMesh(forThisToothPart, snapToGingiva, false , watchDog);
		}

		public static int GetOrUpdateOnPreparationFeatureLabelsOnScanData(Jaw forWholeJaw, bool forceUpdateNowEvenWhenCacheExists, AsyncOperationWatchDog watchDog)
		{
			// A null jaw or an already pending cancellation yields 0 without touching any part.
			if (forWholeJaw == null)
				return 0;

			if (watchDog != null && watchDog.CancellationPending)
				return 0;

			List<ToothPart> scanDataParts = new List<ToothPart>();
			// Jaw and sectioned-jaw parts are collected once each, because the same part can be
			// reached through several teeth.
			foreach (ToothPart scanDataPart in forWholeJaw.GetAllPartsByTypeOrderedByTypeList(new ToothPartTypeCollection(ToothPartType.Jaw, ToothPartType.SectionedJaw)))
			{
				if (!scanDataParts.Contains(scanDataPart))
				{
					scanDataParts.Add(scanDataPart);
					if (forceUpdateNowEvenWhenCacheExists)
					{
						// Clearing this per-part marker forces the per-part overload to recompute
						// instead of reusing its cached labels.
						scanDataPart.SetMeshData_Int("UpdateOnPreparationFeatureLabelsOnScanDataDone", null);
					}
				}
			}

			int labelCount = 0;
			foreach (ToothPart scanDataPart in scanDataParts)
			{
				int partLabelCount = GetOrUpdateOnPreparationFeatureLabelsOnScanData(scanDataPart, forceUpdateNowEvenWhenCacheExists, watchDog);
				// Negative per-part results are left out of the sum.
				if (partLabelCount >= 0)
					labelCount += partLabelCount;

				// On cancellation the sum of the parts done so far is returned.
				if (watchDog != null && watchDog.CancellationPending)
					break;
			}
			return labelCount;
		}

		public static int GetOrUpdateOnPreparationFeatureLabelsOnScanData(ToothPart forThisScanDataToothPart, AsyncOperationWatchDog watchDog)
		{
			return GetOrUpdateOnPreparationFeatureLabelsOnScanData(forThisScanDataToothPart, false, watchDog);
		}

		public static void ClearCache()
		{
			// The list itself is the lock object, so this clear is serialised with any other code
			// that locks it.
			lock (m_JawPreparationExtractionCache)
			{
				for (int i = 0; i < m_JawPreparationExtractionCache.Count; i++)
				{
					CacheEntry entry = m_JawPreparationExtractionCache[i];
					if (entry != null)
					{
						entry.Dispose();
					}
				}
				m_JawPreparationExtractionCache.Clear();
			}
		}

		public static List<ViewerObject> GetPossibleGingivasForAdaptionToGingiva(ToothPart forThisToothPart, bool includeUnsegmentedJawEvenWhenSeparateGingivaScanExists)
		{
			if (forThisToothPart == null || forThisToothPart.Tooth == null || forThisToothPart.IsDisposedViewerObject)
				return null;

			List<ViewerObject> gingivas = new List<ViewerObject>();
			List<Tooth> teeth = new List<Tooth>(forThisToothPart.Teeth);

			// Ortho parts skip the neighbourhood search: per tooth, the first existing of ortho
			// gingiva, ortho jaw or segmentation gingiva is taken.
			if (ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(forThisToothPart.PartType))
			{
				foreach (Tooth tooth in forThisToothPart.Teeth)
				{
					ToothPart orthoGingiva = tooth[ToothPartType.OrthoGingiva] ?? tooth[ToothPartType.OrthoJaw] ?? tooth[ToothPartType.GingivaFromSegmentation];
					if (orthoGingiva != null && !gingivas.Contains(orthoGingiva))
					{
						gingivas.Add(orthoGingiva);
					}
				}
				return gingivas;
			}

			if (forThisToothPart.TriangleCount > 0 || forThisToothPart.PartType == ToothPartType.Pontic)
			{
				if (forThisToothPart.Tooth != null && forThisToothPart.Tooth.ToothNumber != 0 && !forThisToothPart.Tooth.IsMultidie && forThisToothPart.Tooth.Jaw != null)
				{
					bool? isUpper = forThisToothPart.IsUpper;
					if (isUpper.HasValue)
					{
						// The search box is the part's oriented box enlarged by 3 along its axes;
						// other teeth of the same jaw join only if a scan of theirs meets it.
						OBox3 searchBox = forThisToothPart.BoundingBoxO.GetExtendedAxisLengthOffset(3d);
						// A pontic may have few or no triangles of its own, so its box is rebuilt
						// from the anatomic, reduced, abutment and telescope parts of its teeth,
						// plus itself if it has triangles, and enlarged by 3, 3 and 10.
						if (forThisToothPart.PartType == ToothPartType.Pontic)
						{
							List<ViewerObject> restorationParts = new List<ViewerObject>();
							foreach (Tooth tooth in forThisToothPart.Teeth)
							{
								ToothPartTypeCollection restorationPartTypes = ToothPartTypeCollection.AnatomicParts
									.Join(ToothPartTypeCollection.ReducedParts)
									.Join(ToothPartTypeCollection.AbutmentParts)
									.Join(ToothPartTypeCollection.Telescopes);
								foreach (ToothPart restorationPart in tooth.GetPartsOfTypes(restorationPartTypes))
								{
									if (!restorationParts.Contains(restorationPart))
									{
										restorationParts.Add(restorationPart);
									}
								}
							}
							if (forThisToothPart.TriangleCount > 0)
							{
								restorationParts.Add(forThisToothPart);
							}
							searchBox = new OBox3(restorationParts, forThisToothPart.Tooth.AxisOcclusal);
							searchBox = searchBox.GetExtendedAxisLengthOffset(3d, 3d, 10d);
						}

						foreach (Tooth otherTooth in forThisToothPart.Tooth.Jaw.TeethOfSameJaw(isUpper))
						{
							// Teeth already chosen, or carrying their own virtual gingiva bottom,
							// are not added by this search.
							if (teeth.Contains(otherTooth) || otherTooth[ToothPartType.VirtualGingivaBottom] != null)
								continue;

							ToothPart gingiva = otherTooth[ToothPartType.Gingiva] ?? otherTooth[ToothPartType.GingivaFromSegmentation];
							if (gingiva != null)
							{
								if (gingiva.BoundingBoxO.Intersect(searchBox))
								{
									teeth.Add(otherTooth);
									continue;
								}
								// A gingiva that misses the box ends the test for that tooth
								// unless jaw scans are also wanted; then Jaw, SectionedJaw and
								// AdditionalJawScan are tried in turn.
								if (!includeUnsegmentedJawEvenWhenSeparateGingivaScanExists)
									continue;
							}

							ToothPart jawScan = otherTooth[ToothPartType.Jaw];
							if (jawScan == null || !jawScan.BoundingBoxO.Intersect(searchBox))
							{
								jawScan = otherTooth[ToothPartType.SectionedJaw];
								if (jawScan == null || !jawScan.BoundingBoxO.Intersect(searchBox))
								{
									jawScan = otherTooth[ToothPartType.AdditionalJawScan];
									if (jawScan == null || !jawScan.BoundingBoxO.Intersect(searchBox))
										continue;
								}
							}
							teeth.Add(otherTooth);
						}
					}
				}
			}

			// Walking down from the last original index means neighbours appended here are not
			// visited, so only one ring is added: for teeth [A], A's mesial B and distal C join,
			// but B's neighbours do not.
			for (int t = teeth.Count - 1; t >= 0; t--)
			{
				Tooth tooth = teeth[t];
				if (tooth.MesialNeighbor != null && !teeth.Contains(tooth.MesialNeighbor))
				{
					teeth.Add(tooth.MesialNeighbor);
				}
				if (tooth.DistalNeighbor != null && !teeth.Contains(tooth.DistalNeighbor))
				{
					teeth.Add(tooth.DistalNeighbor);
				}
			}

			if (teeth.Count == 0)
				return null;

			foreach (Tooth tooth in teeth)
			{
				ToothPart gingiva = null;
				// Part types are tried in this fixed order, not the order of the selected list;
				// that list only decides which types may be tried.
				if (m_SelectedPossiblePartTypesForAdaptionToGingiva.Contains(ToothPartType.VirtualGingivaBottom))
				{
					gingiva = tooth[ToothPartType.VirtualGingivaBottom];
					// Finding a virtual gingiva bottom turns off the jaw-scan extras for every
					// later tooth and for the pass below, because the parameter is changed in
					// place.
					if (gingiva != null)
						includeUnsegmentedJawEvenWhenSeparateGingivaScanExists = false;
				}
				if (gingiva == null && m_SelectedPossiblePartTypesForAdaptionToGingiva.Contains(ToothPartType.MarkerUnsegmentedJawBlockOut))
				{
					gingiva = tooth[ToothPartType.MarkerUnsegmentedJawBlockOut];
					if (gingiva != null && DentalData.Config.ApplicationSettings.AdaptToGingiva_Include_Marker_UnsegmentedJawBlockOutIgnoreScanDataThen)
						includeUnsegmentedJawEvenWhenSeparateGingivaScanExists = false;
				}
				if (gingiva == null && m_SelectedPossiblePartTypesForAdaptionToGingiva.Contains(ToothPartType.Gingiva))
					gingiva = tooth[ToothPartType.Gingiva];
				if (gingiva == null && m_SelectedPossiblePartTypesForAdaptionToGingiva.Contains(ToothPartType.GingivaScan))
					gingiva = tooth[ToothPartType.GingivaScan];
				if (gingiva == null && m_SelectedPossiblePartTypesForAdaptionToGingiva.Contains(ToothPartType.Situation))
					gingiva = tooth[ToothPartType.Situation];
				if (gingiva == null && m_SelectedPossiblePartTypesForAdaptionToGingiva.Contains(ToothPartType.SectionedJaw))
					gingiva = tooth[ToothPartType.SectionedJaw];
				// Segmentation gingiva is only a fallback when jaw scans are not added separately
				// below.
				if (gingiva == null && m_SelectedPossiblePartTypesForAdaptionToGingiva.Contains(ToothPartType.GingivaFromSegmentation) && !includeUnsegmentedJawEvenWhenSeparateGingivaScanExists)
					gingiva = tooth[ToothPartType.GingivaFromSegmentation];
				if (gingiva == null && m_SelectedPossiblePartTypesForAdaptionToGingiva.Contains(ToothPartType.Jaw))
					gingiva = tooth[ToothPartType.Jaw];
				if (gingiva == null && m_SelectedPossiblePartTypesForAdaptionToGingiva.Contains(ToothPartType.AdditionalJawScan))
					gingiva = tooth[ToothPartType.AdditionalJawScan];

				if (gingiva == null)
					continue;

				if (!gingivas.Contains(gingiva))
				{
					gingivas.Add(gingiva);
				}
			}

			// This pass adds each tooth's jaw scan next to the gingiva chosen above, with Jaw
			// preferred over SectionedJaw over AdditionalJawScan.
			if (includeUnsegmentedJawEvenWhenSeparateGingivaScanExists)
			{
				foreach (Tooth tooth in teeth)
				{
					ToothPart jawScan = null;
					if (m_SelectedPossiblePartTypesForAdaptionToGingiva.Contains(ToothPartType.Jaw))
						jawScan = tooth[ToothPartType.Jaw];
					if (jawScan == null && m_SelectedPossiblePartTypesForAdaptionToGingiva.Contains(ToothPartType.SectionedJaw))
						jawScan = tooth[ToothPartType.SectionedJaw];
					if (jawScan == null && m_SelectedPossiblePartTypesForAdaptionToGingiva.Contains(ToothPartType.AdditionalJawScan))
						jawScan = tooth[ToothPartType.AdditionalJawScan];

					if (jawScan == null)
						continue;

					if (!gingivas.Contains(jawScan))
					{
						gingivas.Add(jawScan);
					}
				}
			}

			return gingivas;
		}

		public static bool? IsSpecialAllPonticCaseWithVirtualWaxupBottom(ToothPart possiblePartToAdapt, ToothPart virtualGingivaBottomMeshIfExists)
		{
			// Null means there is no usable virtual bottom to judge against.
			if (virtualGingivaBottomMeshIfExists == null || virtualGingivaBottomMeshIfExists.Tooth == null || virtualGingivaBottomMeshIfExists.TriangleCount == 0)
				return null;

			bool hasToothOutsideOfBottom = false;
			if (possiblePartToAdapt.Tooth != null)
			{
				foreach (Tooth tooth in possiblePartToAdapt.Teeth)
				{
					if (!virtualGingivaBottomMeshIfExists.Teeth.Contains(tooth))
						hasToothOutsideOfBottom = true;
				}
			}
			else
			{
				hasToothOutsideOfBottom = true;
			}

			foreach (Tooth tooth in virtualGingivaBottomMeshIfExists.Teeth)
			{
				// Any other bottom, preparation or abutment support, or implant on a bottom tooth
				// rules out the all-pontic case.
				if (tooth.GetPartByType(ToothPartTypeCollection.Bottoms.Minus(ToothPartType.VirtualGingivaBottom)) != null
					|| tooth.GetPartByType(ToothPartTypeCollection.PreparationsOrAbutmentSupports) != null
					|| (tooth.ImplantType != ImplantType.None && tooth.ImplantType != 0))
				{
					return false;
				}
			}

			// True only when every tooth of the part lies within the bottom's teeth; a part
			// without a tooth counts as lying outside.
			return !hasToothOutsideOfBottom;
		}

		public static List<ToothPartType> SelectedPossiblePartTypesForAdaptionToGingiva
		{
			get
			{
				return m_SelectedPossiblePartTypesForAdaptionToGingiva;
			}
			set
			{
				m_SelectedPossiblePartTypesForAdaptionToGingiva = value;
			}
		}

		public static List<ToothPartType> PossiblePartTypesForAdaptionToGingiva
		{
			get
			{
				// A new list is built on each read, so changing the result does not alter later
				// reads.
				List<ToothPartType> partTypes = new ToothPartTypeCollection(new ToothPartType[]
				{
					ToothPartType.VirtualGingivaBottom,
					ToothPartType.Gingiva,
					ToothPartType.GingivaScan,
					ToothPartType.GingivaFromSegmentation,
					ToothPartType.Situation,
					ToothPartType.SectionedJaw,
					ToothPartType.Jaw,
					ToothPartType.AdditionalJawScan,
					ToothPartType.OrthoGingiva
				});
				if (DentalData.Config.ApplicationSettings.AdaptToGingiva_Include_Marker_UnsegmentedJawBlockOut)
				{
					// Index 1 places the marker right after VirtualGingivaBottom.
					partTypes.Insert(1, ToothPartType.MarkerUnsegmentedJawBlockOut);
				}
				return partTypes;
			}
		}

		private static ViewerObject ExtractMeshPartWithoutIgnoredFeatureLabels(ViewerObject tp, FeatureLabel ignoreThisFeatureLabelsOnTargetMesh, Scene scene)
		{

			if (tp == null)
				return null;

			// With no labels to ignore the input object itself is returned, not a copy.
			if (ignoreThisFeatureLabelsOnTargetMesh == FeatureLabel.None)
				return tp;

			// The result can be null, and callers receive that null.
			ViewerObject meshPartForJaw = tp.ExtractMeshPart( ignoreThisFeatureLabelsOnTargetMesh, FeatureLabel.None);
			if (meshPartForJaw != null)
			{
				meshPartForJaw.__SaveToDebugFile("ExtractedMeshPartWithoutIgnoredFeatureLabels.eoff");
				meshPartForJaw.IsAddedToViewer = false;
				meshPartForJaw.SerializationDisabled = true;

			}
			return meshPartForJaw;
		}

		/// <summary>
		/// Holds one cached extraction: weak references to its source parts with their change
		/// numbers, and the temporary mesh the entry owns and disposes.
		/// </summary>
		private class CacheEntry : IDisposable
		{
			public readonly List<KeyValuePair<WeakReferenceT<ViewerObject>, DentalBaseDotNet.ViewerObjectChangeNumbers>> SouceParts = new List<KeyValuePair<WeakReferenceT<ViewerObject>, DentalBaseDotNet.ViewerObjectChangeNumbers>>();
			public DentalData.ToothPart tempMesh;

			#region private method helper

			void privateDispose()
			{
				ToothPart meshToDispose = tempMesh;
				if (meshToDispose != null)
				{
					meshToDispose.Dispose();
				}
				tempMesh = null;

				SouceParts.Clear();
				GC.KeepAlive(this);
			}

			void privateDisposeOnOtherThread()
			{
				privateDispose();
			}

			#endregion

			#region protected optional virtual or non virtual method

			/// <summary>
			/// Both branches release the same things: the temporary mesh is disposed and the source
			/// list is cleared.
			/// </summary>
			protected virtual  void Dispose(bool fromDisposeMethod)
			{
				
				if (fromDisposeMethod)
				{
					// Free managed objects.
					privateDispose();
					
				}
				else
				{
					privateDispose();
				}

			}

			#endregion
			public void Dispose()
			{
				Dispose(true);
				// Suppress finalization.
				GC.SuppressFinalize(this);
				GC.KeepAlive(this);
				
			}
		}

		/// <summary>
		/// Shared by all threads; ClearCache locks on this list while disposing and clearing it.
		/// </summary>
		private readonly static List<CacheEntry> m_JawPreparationExtractionCache = new List<CacheEntry>();
	}
}
