/*
 * Drives multi-tooth segmentation for one jaw at a time. It picks the jaw and the teeth to work
 * on, finds one shared input scan part per tooth, and estimates tooth centres and local occlusal,
 * mesial and lingual axes; later it turns finished segmentations into restorative models and
 * generated gingiva. Tooth centres live in _teethCenters, which PerformAutoDetection fills and the
 * axis guesses read, so detection must run before GuessOcclusalAxis or GuessLingualAxis, which
 * throw for a tooth without a centre. Per-tooth user choices (skip flag, missing-shape marker,
 * user occlusal axis, margin spline) are stored as metadata on the input part, under keys built
 * from CorrectionMetaDataKeyPrefix and the tooth number. Changes to teeth, parts, reconstruction
 * types and the jaw's nasal axis are recorded in the _undoAction fields and
 * AxisNasalBeforeThisProcessor, and UndoAction reverts them before calling the base undo.
 */
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using DentalHelperLib;
using DentalNesting;
using DentalServices;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace DentalProcessors
{
	public partial class MultiToothSegmentationProcessor : IProcessor
	{
		/// <summary>
		/// Texture slot removed from each generated gingiva copy in
		/// GenerateGingivaAfterSegmentation, after the input's first texture has been turned into
		/// vertex colours.
		/// </summary>
		public static int TextureId = 2;
		/// <summary>
		/// One-shot permission. PerformAutoDetection clears it on its next call that finds an input
		/// part, so imported scan info is tried at most once each time this is set.
		/// </summary>
		public bool PerformAutoDetection_AllowImportScanInfoInNextCall;
		private bool _isCurrentPathSegmented;
		/// <summary>
		/// Tri-state switch read in GenerateGingivaAfterSegmentation. Only an explicit false stops
		/// gingiva generation; null behaves like true.
		/// </summary>
		public bool? GenerateGingivaAfterSegmentationOnFinalizeAction;
		/// <summary>
		/// Teeth for which FinalizeActionForTooth builds a restorative model from the segmented
		/// part. A null list, or a list without the tooth, means no model.
		/// </summary>
		public List<Tooth> GenerateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeeth;
		/// <summary>
		/// Per tooth, a weak reference to the restorative model created in FinalizeActionForTooth,
		/// plus its part type. Writes are made under a Monitor lock on this dictionary.
		/// </summary>
		public Dictionary<Tooth, KeyValuePair<WeakReferenceT<ToothPart>, ToothPartType>> GenerateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeethRemoveInReattach;
		/// <summary>
		/// When explicitly false, SkippingWizardStep_IsAllowed for a set of teeth also requires
		/// another segmented, non-skipped applicable tooth. Null counts as true.
		/// </summary>
		public bool? SkippingWizardStep_IsAllowedForAllTeeth;
		public Dictionary<Tooth, bool?> SkippingWizardStep_MarkActiveRevertInReattachProcessor;
		/// <summary>
		/// Explicit jaw choice: true is upper, false is lower, null is undecided. While null,
		/// WorksOnUpperJaw derives the jaw from ApplicableTeethUpper, and GetApplicableTeeth may
		/// choose either jaw.
		/// </summary>
		protected bool? _workingOnUpperJaw;
		/// <summary>
		/// Passed by ref to the PerformAutoDetection overload. When it holds true,
		/// RemoveIntersections leaves the meshes untouched.
		/// </summary>
		private bool? DetectedTopologicalComponentsMode;
		/// <summary>
		/// Tooth centres keyed by tooth. Scan-info import overwrites entries, while detector
		/// results only add missing finite ones. The Guess* axis methods and
		/// GetLastToothSegmentationCenter read this map.
		/// </summary>
		private Dictionary<Tooth, Vec3> _teethCenters;
		private unsafe aqj* _compressedSegmentation;
		private unsafe aqk* _segmentedMargins;
		private unsafe aql* _toothSegmentationLastSeedPoints;
		/// <summary>
		/// Margin splines cached by tooth number. Disposed entries are pruned lazily in
		/// GetSegmentedMarginDrawingInterfaceIfAlreadyCreated, and the map is created on first
		/// store.
		/// </summary>
		private Dictionary<int, SplineCurveDrawingInterface> _segmentedMarginDrawingInterfaces;
		private unsafe aqm* deformationBackup;
		private int _backupIndex;
		/// <summary>
		/// Jaw nasal axis as it was before the first user change through
		/// SetAxisNasalByUserToProcessorAndJaw. UndoAction writes it back when it has a value.
		/// </summary>
		private Vec3? AxisNasalBeforeThisProcessor;
		/// <summary>
		/// Input parts that AddPossiblyApplicableToothForInputParts attached to extra teeth, each
		/// with those teeth. Only the first attach per part is recorded; UndoAction detaches them
		/// and then clears the map.
		/// </summary>
		private readonly Dictionary<ToothPart, List<Tooth>> _undoActionRemovePartFromTeeth;
		/// <summary>
		/// Teeth registered through UndoActionRegisterAddedTooth. UndoAction drops their backup,
		/// strips their parts and removes them from the jaw.
		/// </summary>
		private readonly List<Tooth> _undoActionRemoveTeeth;
		/// <summary>
		/// Reconstruction type to restore per tooth in UndoAction. Only entries that differ from
		/// the tooth's current type are written back.
		/// </summary>
		private readonly Dictionary<Tooth, ReconstructionType> _undoActionReconstructionTypes;

		/// <summary>
		/// Native cleanup for the managed dispose path; Dispose(false) calls aqwr directly instead.
		/// </summary>
		private void ReleaseResources()
		{
			aqwr();
		}

		/// <summary>
		/// Returns tooth centres for the requested teeth, or null when auto detection is disabled,
		/// the input mesh is confidential, or the detector gives nothing. It reads the mesh of the
		/// first tooth, in jaw order, that has a usable input part. Scan-info data is used only
		/// when allowed once and only when it covers every tooth; otherwise the
		/// PerformAutoDetection overload runs. The GC.KeepAlive calls keep this instance reachable
		/// until each return, so finalisation cannot release native state mid-call.
		/// </summary>
		public virtual Dictionary<Tooth, Vec3> PerformAutoDetection(List<Tooth> ApplicableAndPresentTeeth, System.Threading.CancellationToken cancelToken, string ProcessorTypeOrOtherRequestReasonForLoggingAndRPC)
		{
			if (!DentalData.Config.ApplicationSettings.MultiToothSegmentationPerformAutoDetectionAllowed)
			{
				GC.KeepAlive(this);
				return null;
			}
			// A null list falls back to the working jaw's applicable teeth that have an input part
			// and no true missing-shape marker.
			List<Tooth> tryTeeth = ApplicableAndPresentTeeth;
			if (ApplicableAndPresentTeeth == null)
			{
				tryTeeth = ApplicableTeethAndProbablyPresent;
			}
			// Sorting along the jaw fixes which tooth's input part the loop below finds first.
			DentalData.ToothSorter.SortTeethAlongJaw(tryTeeth);
			ToothPart CurrentInputPart = null;
			Tooth current;
			List<Tooth>.Enumerator enumerator = tryTeeth.GetEnumerator();
			// GetPartForInput only returns parts with triangles. CurrentInputPart therefore ends
			// as the first non-null part in jaw order, or null if no tooth has one.
			if (enumerator.MoveNext())
			{
				do
				{
					current = enumerator.Current;
					CurrentInputPart = GetPartForInput(current);
					if (CurrentInputPart != null && ((ViewerObject)CurrentInputPart).TriangleCount > 0)
					{
						break;
					}
				}
				while (enumerator.MoveNext());
			}
			// Meshes restricted to forged output, confidentiality or crypto-only saving are
			// refused: a session event is logged, the user is notified, and null is returned
			// without detection.
			if (CurrentInputPart != null && (((ViewerObject)CurrentInputPart).OutputAsForgedMeshOnly || ((ViewerObject)CurrentInputPart).IsConfidential || CurrentInputPart.SaveMeshToFileAllowCryptoOnly))
			{
				DentalConfig.ErrorReporting.AddSessionEvent(string.Concat("MultiToothSegmentationProcessorWithConfidentialMeshAsInputDenied(Name=\"", ((ViewerObject)CurrentInputPart).Name, string.Concat("\", FileName=\"", ((ViewerObject)CurrentInputPart).FileName, "\")")));
				SolverenNotification.Show(DentalConfig.ConfigBase.Translation.StringFormat("CopyFromThisMeshNotAllowedDueToConfidentialFormat", new object[2]
				{
					((ViewerObject)CurrentInputPart).Name,
					((ViewerObject)CurrentInputPart).FileName
				}), DentalConfig.ConfigBase.Translation["CopyFromThisMeshNotAllowedDueToConfidentialFormat.Title"], MessageBoxImage.Hand, true);
				GC.KeepAlive(this);
				return null;
			}
			// The flag is cleared before the data is checked, so even a failed or partial import
			// uses up the permission.
			if (PerformAutoDetection_AllowImportScanInfoInNextCall && CurrentInputPart != null)
			{
				PerformAutoDetection_AllowImportScanInfoInNextCall = false;
				List<ToothSegmentationInformation> tsiList = new List<ToothSegmentationInformation>();
				if (ToothSegmentationInformationMeshDataHandler.HasData(ToothSegmentationInformationMeshDataHandler.ScanInfoImport, CurrentInputPart))
				{
					ToothSegmentationInformationMeshDataHandler.LoadData(ToothSegmentationInformationMeshDataHandler.ScanInfoImport, CurrentInputPart, ref tsiList);
					// Import is used only if the list has at least as many entries as requested
					// teeth. For example, 5 entries for 6 teeth go straight to the detector.
					if (tsiList != null && tsiList.Count >= tryTeeth.Count)
					{
						Dictionary<Tooth, Vec3> centerDictionary = new Dictionary<Tooth, Vec3>();
						using (List<ToothSegmentationInformation>.Enumerator enumerator3 = tsiList.GetEnumerator())
						{
							while (enumerator3.MoveNext())
							{
								ToothSegmentationInformation tsi = enumerator3.Current;
								Vec3 vec2 = tsi.Position;
								// Entries with NaN or infinite positions are skipped. Each
								// remaining entry is matched to the requested tooth with the same
								// number, and a later duplicate overwrites an earlier one.
								if (!vec2.isNaN_Or_Infinity)
								{
									using List<Tooth>.Enumerator enumerator2 = tryTeeth.GetEnumerator();
									if (enumerator2.MoveNext())
									{
										do
										{
											Tooth tooth = enumerator2.Current;
											if (tooth.ToothNumber == tsi.ToothNumber)
											{
												centerDictionary[tooth] = tsi.Position;
											}
										}
										while (enumerator2.MoveNext());
									}
								}
							}
						}
						// Every requested tooth must have an imported centre. Centres are copied
						// into _teethCenters as the loop goes, so teeth checked before the first
						// missing one stay updated even when the import is then discarded.
						bool allTeethFound = true;
						foreach (Tooth key in tryTeeth)
						{
							if (!centerDictionary.ContainsKey(key))
							{
								allTeethFound = false;
								break;
							}
							Dictionary<Tooth, Vec3> dictionary = _teethCenters;
							Vec3 vec = centerDictionary[key];
							dictionary[key] = vec;
						}
						if (allTeethFound)
						{
							DentalConfig.ErrorReporting.AddSessionEvent(string.Concat("MultiToothSegmentationProcessorPerformAutoDetectionUsingInformationFromScanInfo(Teeth=", ToothList.ToothNumbersForFileNames(tryTeeth, forceYouByCallingThisFunction: true), ")"));
							GC.KeepAlive(this);
							return centerDictionary;
						}
					}
				}
			}
			// Detector path; it may also update DetectedTopologicalComponentsMode through the ref
			// argument.
			Dictionary<Tooth, Vec3> dictionary2 = PerformAutoDetection(tryTeeth, CurrentInputPart, ref DetectedTopologicalComponentsMode, cancelToken, ProcessorTypeOrOtherRequestReasonForLoggingAndRPC);
			if (dictionary2 != null)
			{
				// Detector centres only fill gaps: a tooth that already has a centre, for example
				// from an earlier scan-info import, keeps it. Non-finite results are not stored,
				// although they stay in the returned dictionary.
				foreach (Tooth key3 in dictionary2!.Keys)
				{
					if (!_teethCenters.ContainsKey(key3))
					{
						Vec3 vec3 = dictionary2![key3];
						if (!vec3.isNaN_Or_Infinity)
						{
							_teethCenters[key3] = vec3;
						}
					}
				}
			}
			GC.KeepAlive(this);
			return dictionary2;
		}

		/// <summary>
		/// Returns true when the check is disabled by setting and not forced, or when the tooth has
		/// no input part. Otherwise it returns Module1.anqh for the input mesh and the surface type
		/// that Module1.anqq gives for the tooth number.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool SegmentationPlausabilityCheck(Tooth t, [Optional][DefaultParameterValue(false)][MarshalAs(UnmanagedType.U1)] bool evaluatetIgnoringApplicationSetting)
		{
			if (!evaluatetIgnoringApplicationSetting && !DentalData.Config.ApplicationSettings.MultiToothSegmentationPlausabilityCheck)
			{
				GC.KeepAlive(this);
				return true;
			}
			ToothPart partForInput = GetPartForInput(t);
			if (partForInput == null)
			{
				GC.KeepAlive(this);
				return true;
			}
			int toothNumber = t.ToothNumber;
			DentalBase.SurfaceType surfaceType = Module1.anqq(toothNumber);
			bool result = Module1.anqh((IMesh*)((ViewerObject)partForInput).GetMesh(), surfaceType);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Picks the input mesh for a tooth among its parts of the GetInputParts types, in the
		/// order GetPartsOfTypes returns them. A part is skipped if it has no triangles, belongs to
		/// one tooth or fewer, is a temporary partial-scan part marked as pasted, or is a
		/// MandModelWax part on an implant abutment tooth. The first part left is returned, else
		/// null.
		/// </summary>
		public override ToothPart GetPartForInput(Tooth t)
		{
			if (t == null)
			{
				return null;
			}
			List<ToothPart> partsOfTypes = t.GetPartsOfTypes(GetInputParts());
			if (partsOfTypes != null && partsOfTypes.Count != 0)
			{
				using List<ToothPart>.Enumerator enumerator = partsOfTypes.GetEnumerator();
				while (enumerator.MoveNext())
				{
					ToothPart current = enumerator.Current;
					// Requiring more than one owning tooth means a part assigned to a single tooth
					// is never used as shared input.
					if (((ViewerObject)current).TriangleCount == 0 || current.Teeth.Count <= 1)
					{
						continue;
					}
					if (current.PartType == ToothPartType.PartialMouthScanHelper_RemovedPartsTemporarily && ((ViewerObject)current).GetMeshData_Int("CreatedByCopyAndPaste").GetValueOrDefault(0) > 0)
					{
						continue;
					}
					if (t.ImplantType == ImplantType.ImplantAbutment && current.PartType == ToothPartType.MandModelWax)
					{
						continue;
					}
					GC.KeepAlive(this);
					return current;
				}
				return null;
			}
			GC.KeepAlive(this);
			return null;
		}

		/// <summary>
		/// Virtual hook returning GetPartForInput. The occlusal-axis, margin and removal methods go
		/// through it, so a subclass can redirect them.
		/// </summary>
		public virtual ToothPart GetCurrentInputPart(Tooth t)
		{
			return GetPartForInput(t);
		}

		/// <summary>
		/// Reads the user-defined occlusal axis stored on the input part under the per-tooth key.
		/// Returns NaN when there is no input part or no stored value. A stored zero vector is
		/// returned as is, and callers treat it like a missing value.
		/// </summary>
		public virtual Vec3 GetDefinedOcclusalAxisOrNaNOrZero(Tooth t)
		{
			ToothPart currentInputPart = GetCurrentInputPart(t);
			if (currentInputPart == null)
			{
				return Vec3.NaN;
			}
			string metaDataKeyForOcclusalAxis = GetCorrectionMetaDataKeyForOcclusalAxis(t, true);
			Vec3? meshData_Direction = ((ViewerObject)currentInputPart).GetMeshData_Direction(metaDataKeyForOcclusalAxis, true);
			Vec3 result = meshData_Direction ?? Vec3.NaN;
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Stores a finite non-zero axis under the per-tooth key. NaN, infinite or zero vectors
		/// clear the key, so later reads fall back to estimation. Nothing happens without an input
		/// part.
		/// </summary>
		public void SetDefinedOcclusalAxisOrNaNOrZero(Tooth t, Vec3 v)
		{
			ToothPart currentInputPart = GetCurrentInputPart(t);
			if (currentInputPart != null)
			{
				if (!v.isNaN_Or_Infinity && !v.isZeroVector)
				{
					((ViewerObject)currentInputPart).SetMeshData_Direction(GetCorrectionMetaDataKeyForOcclusalAxis(t, true), v, true, true);
				}
				else
				{
					((ViewerObject)currentInputPart).ClearMeshData(GetCorrectionMetaDataKeyForOcclusalAxis(t, true));
				}
				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// Occlusal direction for a tooth: the user-defined axis if usable, else the estimated
		/// segmentation axis tilted towards buccal by a weight that depends on ToothIntervalIndex.
		/// Throws when the tooth is null, has no centre in _teethCenters, or has no estimate. If
		/// the mesial or buccal axis cannot be found, the untilted estimate is returned.
		/// </summary>
		public virtual Vec3 GuessOcclusalAxis(Tooth t)
		{
			if (t == null)
			{
				throw new ArgumentNullException("tooth");
			}
			if (!_teethCenters.ContainsKey(t))
			{
				throw new ArgumentException("Tooth center not set", "tooth");
			}
			Vec3 result = GetDefinedOcclusalAxisOrNaNOrZero(t);
			if (!result.isNaN_Or_Infinity && !result.isZeroVector)
			{
				GC.KeepAlive(this);
				return result;
			}
			result = GetOrEstimateAxisOcclusalForSegmentation(t);
			if (!result.isNaN_Or_Infinity && !result.isZeroVector)
			{
				Vec3 vec = GuessMesialAxis(t, Vec3.NaN);
				if (!vec.isNaN_Or_Infinity && !vec.isZeroVector)
				{
					// vec2 is the negated buccal axis, so subtracting its weighted copy below
					// moves the axis towards buccal.
					Vec3 vec2 = -t.CalculateAxisBuccal(vec, result);
					if (!vec2.isNaN_Or_Infinity && !vec2.isZeroVector)
					{
						// Weight is cos^4((i − 7.5)·π/15), halved. For i = 7, cos(−0.105)^4 ≈
						// 0.978, so 0.489 of the buccal axis is added. For i = 0 or 15, cos(±π/2)
						// ≈ 0, which leaves the axis almost unchanged.
						double num = Math.Cos(((double)t.ToothIntervalIndex - 7.5) * (float)Math.PI / 15.0);
						double num2 = num * num;
						double num3 = num2 * num2;
						Vec3 vec3 = vec2 * num3 * 0.5;
						Vec3 vec4 = result - vec3;
						// Re-normalise, because adding up to half a buccal vector changes the
						// length of the sum.
						vec4.Normalize();
						GC.KeepAlive(this);
						return vec4;
					}
					GC.KeepAlive(this);
					return result;
				}
				GC.KeepAlive(this);
				return result;
			}
			throw new Exception("No default occlusal direction found");
		}

		/// <summary>
		/// Lingual direction perpendicular to the occlusal axis. It combines the defined or
		/// estimated occlusal axis and the mesial axis at the given location into a buccal axis,
		/// projects that into the plane normal to the occlusal axis, and negates it. Each missing
		/// ingredient throws with its own message instead of returning NaN.
		/// </summary>
		public virtual Vec3 GuessLingualAxis(Tooth t, Vec3 locationIfKnownOrNaNToUseToothCenterList)
		{
			if (t == null)
			{
				throw new ArgumentNullException("tooth");
			}
			if (!_teethCenters.ContainsKey(t))
			{
				throw new ArgumentException("Tooth center not set", "tooth");
			}
			Vec3 definedOcclusalAxisOrNaNOrZero = GetDefinedOcclusalAxisOrNaNOrZero(t);
			if (definedOcclusalAxisOrNaNOrZero.isNaN_Or_Infinity || definedOcclusalAxisOrNaNOrZero.isZeroVector)
			{
				definedOcclusalAxisOrNaNOrZero = GetOrEstimateAxisOcclusalForSegmentation(t);
			}
			if (!definedOcclusalAxisOrNaNOrZero.isNaN_Or_Infinity && !definedOcclusalAxisOrNaNOrZero.isZeroVector)
			{
				Vec3 vec = GuessMesialAxis(t, locationIfKnownOrNaNToUseToothCenterList);
				if (!vec.isNaN_Or_Infinity && !vec.isZeroVector)
				{
					Vec3 vec2 = t.CalculateAxisBuccal(vec, definedOcclusalAxisOrNaNOrZero);
					if (!vec2.isNaN_Or_Infinity && !vec2.isZeroVector)
					{
						// Projecting onto the plane through the origin with the occlusal normal
						// removes any occlusal component. The result stays perpendicular to the
						// occlusal axis even when CalculateAxisBuccal's output is not.
						Vec3 from = new CPlane(definedOcclusalAxisOrNaNOrZero, 0.0).projectVector(vec2);
						Vec3 result = -from.GetNormalized();
						GC.KeepAlive(this);
						return result;
					}
					throw new Exception("No lingual direction found because CalculateAxisBuccal failed");
				}
				throw new Exception("No lingual direction found because GuessMesialAxis failed");
			}
			throw new Exception("No occlusal direction found");
		}

		/// <summary>
		/// Unit vector from the tooth towards its mesial neighbour's centre, or away from the
		/// distal neighbour's centre when no mesial centre is known. With neither, a
		/// MesialAxisEstimator is built over the tooth's jaw side. Returns NaN without an input
		/// part. When no location is given and no centre is stored, it returns that NaN location
		/// itself.
		/// </summary>
		public virtual Vec3 GuessMesialAxis(Tooth t, Vec3 locationIfKnownOrNaNToUseToothCenterList)
		{
			Tooth tooth;
			Tooth tooth2;
			MesialAxisEstimator mesialAxisEstimator = null;
			ToothPart partForInput = GetPartForInput(t);
			if (partForInput == null)
			{
				return Vec3.NaN;
			}
			if (locationIfKnownOrNaNToUseToothCenterList.isNaN_Or_Infinity && _teethCenters.ContainsKey(t))
			{
				locationIfKnownOrNaNToUseToothCenterList = _teethCenters[t];
			}
			if (locationIfKnownOrNaNToUseToothCenterList.isNaN_Or_Infinity)
			{
				GC.KeepAlive(this);
				return locationIfKnownOrNaNToUseToothCenterList;
			}
			// The neighbour search first uses the MissingTooth collection; when that finds no
			// tooth with a centre, it repeats with an empty collection. Only a neighbour with a
			// stored centre is used.
			Tooth tooth3 = (tooth = t.GetNextInMesialDir(ReconstructionTypeCollection.MissingTooth));
			if (tooth3 == null || !_teethCenters.ContainsKey(tooth3))
			{
				tooth = t.GetNextInMesialDir(ReconstructionTypeCollection.None);
			}
			if (tooth != null && _teethCenters.ContainsKey(tooth))
			{
				Vec3 vec = locationIfKnownOrNaNToUseToothCenterList;
				Vec3 vec2 = (_teethCenters[tooth] - vec).GetNormalized();
				GC.KeepAlive(this);
				return vec2;
			}
			// Same two-step search in the distal direction. The direction is negated so the result
			// still points mesially.
			Tooth tooth4 = (tooth2 = t.GetNextInDistalDir(ReconstructionTypeCollection.MissingTooth));
			if (tooth4 == null || !_teethCenters.ContainsKey(tooth4))
			{
				tooth2 = t.GetNextInDistalDir(ReconstructionTypeCollection.None);
			}
			if (tooth2 != null && _teethCenters.ContainsKey(tooth2))
			{
				Vec3 vec3 = locationIfKnownOrNaNToUseToothCenterList;
				Vec3 vec4 = (-(_teethCenters[tooth2] - vec3)).GetNormalized();
				GC.KeepAlive(this);
				return vec4;
			}
			// The estimator is disposed in finally whether the estimate succeeds or throws.
			try
			{
				mesialAxisEstimator = new MesialAxisEstimator();
				List<Tooth> teeth;
				// IsLower null counts as upper here.
				if (t.IsLower.GetValueOrDefault())
				{
					teeth = partForInput.Jaw.LowerTeeth;
				}
				else
				{
					teeth = partForInput.Jaw.UpperTeeth;
				}
				mesialAxisEstimator.init(partForInput.Jaw, teeth, convertMetaTeethToZeroPos: false);
				Vec3? vec5 = locationIfKnownOrNaNToUseToothCenterList;
				bool foundGoodMatches = false;
				Vec3 mesialEstimateForTooth = mesialAxisEstimator.getMesialEstimateForTooth(t, vec5, useScanInfo: true, ref foundGoodMatches);
				GC.KeepAlive(this);
				return mesialEstimateForTooth;
			}
			finally
			{
				((IDisposable)mesialAxisEstimator)?.Dispose();
			}
		}

		/// <summary>
		/// Clears stored corrections for the tooth through the two-argument overload, passing
		/// false.
		/// </summary>
		public void ClearCorrection(Tooth t)
		{
			ClearCorrection(t, false);
		}

		/// <summary>
		/// Runs ClearCorrection on every applicable tooth of the working jaw.
		/// </summary>
		public void ClearCorrectionForAllTeeth()
		{
			Tooth current;
			List<Tooth>.Enumerator enumerator = ApplicableTeethConsideringWorksOnUpperJaw.GetEnumerator();
			if (enumerator.MoveNext())
			{
				do
				{
					current = enumerator.Current;
					ClearCorrection(current);
				}
				while (enumerator.MoveNext());
			}
		}

		/// <summary>
		/// Never returns true: false rejects a tooth of the other or an unknown jaw side once the
		/// jaw is fixed, and null otherwise leaves the decision open. Its real effect is on
		/// toothPriority. That is set to 0 for a tooth that is already segmented, is skipped with
		/// skipping not forbidden, lacks an input part, or whose input mesh is guessed to lack the
		/// tooth's shape.
		/// </summary>
		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			if (t != null)
			{
				if (_workingOnUpperJaw.HasValue)
				{
					bool? isUpper = t.IsUpper;
					// With the jaw fixed, a tooth whose IsUpper is unknown is rejected as well.
					if (!isUpper.HasValue || isUpper != _workingOnUpperJaw)
					{
						GC.KeepAlive(this);
						return false;
					}
				}
				if (t.ReconstructionType == ReconstructionType.NeitherExtractedThereOrAnyKind)
				{
					GC.KeepAlive(this);
					return null;
				}
				if (HasSegmentedToothPart(t))
				{
					toothPriority = 0;
				}
				// SkippingWizardStep_IsAllowed returning null counts as allowed here; only an
				// explicit false keeps the priority.
				if (SkippingWizardStep_IsActive(t) && SkippingWizardStep_IsAllowed(t) != false)
				{
					toothPriority = 0;
				}
				ToothPart partForInput = GetPartForInput(t);
				if (partForInput == null)
				{
					toothPriority = 0;
				}
				else if (ToothShapeMissingInInputMeshMarker_GuessByReconstructionTypeAndImplantType(t, partForInput) == true)
				{
					toothPriority = 0;
				}
			}
			GC.KeepAlive(this);
			return null;
		}

		/// <summary>
		/// Returns an empty collection, so this processor excludes no reconstruction type.
		/// </summary>
		public override ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			ReconstructionTypeCollection result = new ReconstructionTypeCollection();
			return result;
		}

		/// <summary>
		/// Shares each input part with every tooth of the same jaw side that lacks it and has no
		/// part of that part type, except teeth marked NeitherExtractedThereOrAnyKind or
		/// MissingTooth; then defers to the base method. Parts with unknown IsUpper are skipped.
		/// The jaw comes from the first applicable tooth, so an empty ApplicableTeeth returns null
		/// with no change.
		/// </summary>
		public override List<Tooth> AddPossiblyApplicableToothForInputParts([MarshalAs(UnmanagedType.U1)] bool onlyFirstPartForEachTooth)
		{
			if (ApplicableTeeth.Count == 0)
			{
				GC.KeepAlive(this);
				return null;
			}
			Jaw jaw = ApplicableTeeth[0].Jaw;
			ToothPart current;
			List<ToothPart>.Enumerator enumerator2 = GetAllPartsForInput(onlyFirstPartForEachTooth).GetEnumerator();
			if (enumerator2.MoveNext())
			{
				List<Tooth> teeth;
				do
				{
					current = enumerator2.Current;
					if (!current.IsUpper.HasValue)
					{
						continue;
					}
					teeth = new List<Tooth>();
					List<Tooth> jawTeeth;
					if (current.IsUpper.Value)
					{
						jawTeeth = jaw.UpperTeeth;
					}
					else
					{
						jawTeeth = jaw.LowerTeeth;
					}
					using List<Tooth>.Enumerator enumerator = jawTeeth.GetEnumerator();
					while (enumerator.MoveNext())
					{
						Tooth current2 = enumerator.Current;
						if (!current2.IsPart(current) && current2[current.PartType] == null && current2.ReconstructionType != ReconstructionType.NeitherExtractedThereOrAnyKind && current2.ReconstructionType != ReconstructionType.MissingTooth)
						{
							teeth.Add(current2);
							current2.AddPart(current);
						}
					}
					if (teeth.Count <= 0)
					{
						continue;
					}
					string value = ToothList.ToothNumbersForFileNames(teeth, forceYouByCallingThisFunction: true);
					DentalConfig.ErrorReporting.AddSessionEvent("MultiToothSegmentationProcessorAddedPartToTeeth(PartType=" + current.PartType.ToString() + ", AddedToTeeth=" + value + ")");
					// Only the first batch per part is kept for undo; teeth added to the same part
					// on a later call are not recorded.
					if (!_undoActionRemovePartFromTeeth.ContainsKey(current))
					{
						_undoActionRemovePartFromTeeth[current] = new List<Tooth>(teeth);
					}
				}
				while (enumerator2.MoveNext());
			}
			GC.KeepAlive(this);
			return base.AddPossiblyApplicableToothForInputParts(onlyFirstPartForEachTooth);
		}

		/// <summary>
		/// Collects the segmented part of each tooth that has one and skips the others. Null input
		/// gives null; an empty list gives an empty result.
		/// </summary>
		public virtual List<ToothPart> GetAllSegmentedTeeth(List<Tooth> teeth)
		{
			if (teeth == null)
			{
				return null;
			}
			List<ToothPart> list = new List<ToothPart>();
			foreach (Tooth tooth in teeth)
			{
				ToothPart toothPart = tooth[GetSegmentedToothPartType(tooth)];
				if (toothPart != null)
				{
					list.Add(toothPart);
				}
			}
			GC.KeepAlive(this);
			return list;
		}

		public virtual List<ToothPart> GetAllSegmentedTeeth()
		{
			return GetAllSegmentedTeeth(ApplicableTeethConsideringWorksOnUpperJaw);
		}

		/// <summary>
		/// All part types that any instance treats as segmented. GenerateGingivaAfterSegmentation
		/// uses this set for teeth whose segmented part was not found through the instance types.
		/// </summary>
		public static ToothPartTypeCollection GetSegmentedToothPartTypesForAllInstancesAndUseCases()
		{
			return new ToothPartTypeCollection(ToothPartType.OrthoToothModel, ToothPartType.OrthoToothModel_SegmentedThroughMetaPosAndFullSphere, ToothPartType.OrthoToothModel_SegmentedThroughMetaPosAndTwoWaysOnly);
		}

		/// <summary>
		/// Overridable per-instance set; its first entry is the default segmented type.
		/// </summary>
		public virtual ToothPartTypeCollection GetSegmentedToothPartTypes()
		{
			ToothPartTypeCollection segmentedToothPartTypesForAllInstancesAndUseCases = GetSegmentedToothPartTypesForAllInstancesAndUseCases();
			GC.KeepAlive(this);
			return segmentedToothPartTypesForAllInstancesAndUseCases;
		}

		/// <summary>
		/// Returns the type of the first existing part that matches the segmented types, or the
		/// collection's first type when the tooth has none. Looking up the result therefore finds
		/// the existing part, if any.
		/// </summary>
		public virtual ToothPartType GetSegmentedToothPartType(Tooth t)
		{
			ToothPartTypeCollection segmentedToothPartTypes = GetSegmentedToothPartTypes();
			ToothPart partByType = t.GetPartByType(segmentedToothPartTypes);
			if (partByType != null)
			{
				ToothPartType partType = partByType.PartType;
				GC.KeepAlive(this);
				return partType;
			}
			ToothPartType toothPartType = segmentedToothPartTypes[0];
			GC.KeepAlive(this);
			return toothPartType;
		}

		/// <summary>
		/// A null tooth gives null; otherwise returns the part of the type from
		/// GetSegmentedToothPartType, or null.
		/// </summary>
		public virtual ToothPart GetSegmentedToothPart(Tooth t)
		{
			if (t == null)
			{
				return null;
			}
			ToothPart result = t[GetSegmentedToothPartType(t)];
			GC.KeepAlive(this);
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool HasSegmentedToothPart(Tooth t)
		{
			int result;
			if (GetSegmentedToothPart(t) == null)
			{
				result = 0;
			}
			else
			{
				result = 1;
			}
			return result != 0;
		}

		public bool IsCurrentPathSegmented
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return _isCurrentPathSegmented;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				_isCurrentPathSegmented = value;
			}
		}

		/// <summary>
		/// Delegates to the tooth's segmentation-axis getter with fixed flags. It may return NaN,
		/// and callers also treat a zero vector as unusable.
		/// </summary>
		public static Vec3 GetOrEstimateAxisOcclusalForSegmentation(Tooth t)
		{
			return t.GetAxisOcclusalForSegmentationOrNaN(false, true, true);
		}

		/// <summary>
		/// Chooses the teeth to process; a project requiring tilt yields none. With teeth in both
		/// jaws, each jaw is evaluated by a recursive call; a fixed jaw wins, then a jaw with
		/// unsegmented non-skipped teeth (upper first), then the only non-empty jaw at priority 0,
		/// else none. With one jaw, teeth without input part are dropped, unsegmented non-skipped
		/// teeth raise priority, and the result is emptied when no tooth has a usable occlusal
		/// axis. Null or empty input is returned unchanged.
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if (tryTeeth != null && tryTeeth.Count != 0)
			{
				if (tryTeeth[0].Jaw.TiltProjectRequired == true)
				{
					GC.KeepAlive(this);
					return new List<Tooth>();
				}
				// lowerOrUpperTeeth holds the lower teeth and lowerOrUpperTeeth2 the upper ones.
				List<Tooth> lowerOrUpperTeeth = ToothList.GetLowerOrUpperTeeth(tryTeeth, forUpperTeeth: false);
				List<Tooth> lowerOrUpperTeeth2 = ToothList.GetLowerOrUpperTeeth(tryTeeth, forUpperTeeth: true);
				if (_workingOnUpperJaw.HasValue)
				{
					// With a fixed jaw, the other jaw's list is emptied so only the working jaw is
					// considered below.
					List<Tooth> list = (_workingOnUpperJaw.Value ? lowerOrUpperTeeth : lowerOrUpperTeeth2);
					if (list != null && list.Count > 0)
					{
						list.Clear();
					}
				}
				if (lowerOrUpperTeeth.Count == 0 && lowerOrUpperTeeth2.Count == 0)
				{
					GC.KeepAlive(this);
					return new List<Tooth>();
				}
				int priority2 = -1;
				int priority3 = -1;
				if (lowerOrUpperTeeth.Count > 0 && lowerOrUpperTeeth2.Count > 0)
				{
					// Each recursive call sees a single jaw and takes the single-jaw branch below.
					List<Tooth> applicableTeeth = GetApplicableTeeth(lowerOrUpperTeeth, ref priority2);
					List<Tooth> applicableTeeth2 = GetApplicableTeeth(lowerOrUpperTeeth2, ref priority3);
					if (_workingOnUpperJaw.HasValue)
					{
						List<Tooth> result = ((!_workingOnUpperJaw.Value) ? applicableTeeth : applicableTeeth2);
						GC.KeepAlive(this);
						return result;
					}
					// Upper is preferred. For example, upper teeth 11 and 12 with 12 unsegmented
					// return the upper list and its priority, even when lower teeth also need
					// work.
					if (applicableTeeth2.Count > 0 && !WhereSkippingWizardStepIsNOTActive(applicableTeeth2).All((Tooth sp) => HasSegmentedToothPart(sp)))
					{
						priority = priority3;
						GC.KeepAlive(this);
						return applicableTeeth2;
					}
					if (applicableTeeth.Count > 0 && !WhereSkippingWizardStepIsNOTActive(applicableTeeth).All((Tooth sp) => HasSegmentedToothPart(sp)))
					{
						priority = priority2;
						GC.KeepAlive(this);
						return applicableTeeth;
					}
					if (applicableTeeth2.Count > 0 && applicableTeeth.Count == 0)
					{
						priority = 0;
						GC.KeepAlive(this);
						return applicableTeeth2;
					}
					if (applicableTeeth.Count > 0 && applicableTeeth2.Count == 0)
					{
						priority = 0;
						GC.KeepAlive(this);
						return applicableTeeth;
					}
					// When both jaws are non-empty and fully segmented, the result is an empty
					// list and priority is left unchanged.
					return new List<Tooth>();
				}
				List<Tooth> result2 = base.GetApplicableTeeth(tryTeeth, ref priority);
				// flag is true when the input teeth are upper; with a fixed jaw, the base result
				// is kept only if it matches that jaw.
				bool flag = lowerOrUpperTeeth2.Count > 0;
				if (_workingOnUpperJaw.HasValue)
				{
					if (_workingOnUpperJaw!.Value != flag)
					{
						GC.KeepAlive(this);
						return new List<Tooth>();
					}
					return result2;
				}
				bool flag2 = false;
				// Iterates a copy because teeth are removed from result2 inside the loop.
				Tooth[] array = result2.ToArray();
				for (int i = 0; i < array.Length; i++)
				{
					Tooth tooth = array[i];
					if (GetPartForInput(tooth) == null)
					{
						result2.Remove(tooth);
						continue;
					}
					// flag2 records whether any kept tooth has a finite non-zero occlusal axis;
					// once it is true, further estimates are skipped.
					if (!flag2)
					{
						Vec3 vec = GetOrEstimateAxisOcclusalForSegmentation(tooth);
						if (!vec.isNaN_Or_Infinity)
						{
							flag2 |= !vec.isZeroVector;
						}
					}
					if (!HasSegmentedToothPart(tooth) && (!SkippingWizardStep_IsActive(tooth) || SkippingWizardStep_IsAllowed(tooth) == false))
					{
						priority = base.HighPriority;
					}
				}
				if (!flag2 && !_workingOnUpperJaw.HasValue)
				{
					result2.Clear();
				}
				GC.KeepAlive(this);
				return result2;
			}
			GC.KeepAlive(this);
			return tryTeeth;
		}

		/// <summary>
		/// Parts this processor writes: the segmented types plus the occlusal-lowering helper, the
		/// visibility helper and gingiva.
		/// </summary>
		public override ToothPartTypeCollection GetModifiedParts()
		{
			ToothPartTypeCollection obj = GetSegmentedToothPartTypes();
			ToothPartTypeCollection second = new ToothPartTypeCollection(ToothPartType.TransparentOcclusalAndIncisalLowering, ToothPartType.OrthoToothModel_VisibilityHelper, ToothPartType.Gingiva);
			ToothPartTypeCollection result = obj.Join(second);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Restorative model types that may change as a consequence of FinalizeActionForTooth.
		/// </summary>
		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			ToothPartTypeCollection obj = ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation;
			ToothPartTypeCollection second = ToothPartTypeCollection.OrthoPlanRestorativeToothModels;
			ToothPartTypeCollection result = obj.Join(second);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Input mesh types searched by GetPartForInput; GetPartTypesThatMustBeAssignedToNewTeeth
		/// and the part copying in SkippingWizardStep_MarkActive also use this set.
		/// </summary>
		public override ToothPartTypeCollection GetInputParts()
		{
			ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.MandModelWax, ToothPartType.AdaptedTeethModel, ToothPartType.MandModel);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Unlike GetSegmentedToothPart, this looks only at the first segmented type, so a part of
		/// another segmented type is not returned.
		/// </summary>
		public virtual ToothPart GeneratedToothPart(Tooth t)
		{
			if (t == null)
			{
				return null;
			}
			ToothPartTypeCollection segmentedToothPartTypes = GetSegmentedToothPartTypes();
			ToothPart result = t[segmentedToothPartTypes[0]];
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Applicable teeth of the jaw that WorksOnUpperJaw names.
		/// </summary>
		public List<Tooth> ApplicableTeethConsideringWorksOnUpperJaw
		{
			get
			{
				if (WorksOnUpperJaw)
				{
					return ApplicableTeethUpper;
				}
				return ApplicableTeethLower;
			}
		}

		/// <summary>
		/// Source list for PerformAutoDetection when it is called with a null tooth list.
		/// </summary>
		public List<Tooth> ApplicableTeethAndProbablyPresent
		{
			get
			{
				List<Tooth> applicableTeethConsideringWorksOnUpperJaw = ApplicableTeethConsideringWorksOnUpperJaw;
				if (applicableTeethConsideringWorksOnUpperJaw != null && applicableTeethConsideringWorksOnUpperJaw.Count != 0)
				{
					Tooth[] array = applicableTeethConsideringWorksOnUpperJaw.ToArray();
					foreach (Tooth tooth in array)
					{
						ToothPart partForInput = GetPartForInput(tooth);
						// Keeps only teeth with an input part whose marker is false or null. This
						// removes entries from the list returned by
						// ApplicableTeethConsideringWorksOnUpperJaw itself.
						if (partForInput == null || ToothShapeMissingInInputMeshMarker_GetOrGuess(tooth, partForInput) == true)
						{
							applicableTeethConsideringWorksOnUpperJaw.Remove(tooth);
						}
					}
				}
				GC.KeepAlive(this);
				return applicableTeethConsideringWorksOnUpperJaw;
			}
		}

		/// <summary>
		/// True once the jaw has been set explicitly through WorksOnUpperJaw.
		/// </summary>
		public bool IsWorksOnUpperJawAlreadyDefined
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				bool result = _workingOnUpperJaw.HasValue;
				GC.KeepAlive(this);
				return result;
			}
		}

		/// <summary>
		/// Explicit choice when set; otherwise upper whenever ApplicableTeethUpper is non-empty, so
		/// a case with teeth in both jaws defaults to upper.
		/// </summary>
		public bool WorksOnUpperJaw
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				if (_workingOnUpperJaw.HasValue)
				{
					bool value = _workingOnUpperJaw!.Value;
					GC.KeepAlive(this);
					return value;
				}
				bool result = ApplicableTeethUpper.Count > 0;
				GC.KeepAlive(this);
				return result;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				// Compares the effective jaw before and after; the applicable-teeth cache is
				// flushed only when it changes. For example, turning a derived upper into an
				// explicit upper flushes nothing.
				bool workingOnUpperJaw = WorksOnUpperJaw;
				_workingOnUpperJaw = value;
				if (workingOnUpperJaw != WorksOnUpperJaw)
				{
					ApplicableTeethFlushCache();
				}
			}
		}

		/// <summary>
		/// For a segmented tooth listed in
		/// GenerateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeeth, builds a
		/// restorative model from its segmented part. The ortho flag follows whether the segmented
		/// type is in OrthoPartsForAnOrthoRestorativePlan.
		/// </summary>
		public override void FinalizeActionForTooth(Tooth t)
		{
			ToothPart segmentedToothPart = GetSegmentedToothPart(t);
			if (segmentedToothPart != null)
			{
				List<Tooth> generateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeeth = GenerateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeeth;
				if (generateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeeth != null && generateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeeth.Contains(t))
				{
					ToothPart toothPart = GenerateRestorativeToothModelFromSegmentedToothModel(t, GetSegmentedToothPart(t), null, ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(segmentedToothPart.PartType), this);
					// Only a new, distinct part that the undo backup does not hold is recorded for
					// removal on reattach. It is held by weak reference, so the record itself does
					// not keep the part alive.
					if (toothPart != null && !object.ReferenceEquals(segmentedToothPart, toothPart) && !base.UndoActionBackup.IsPartInBackupByReferenceCheckOnly(toothPart))
					{
						Monitor.Enter(GenerateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeethRemoveInReattach);
						GenerateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeethRemoveInReattach[t] = new KeyValuePair<WeakReferenceT<ToothPart>, ToothPartType>(new WeakReferenceT<ToothPart>(toothPart), toothPart.PartType);
						Monitor.Exit(GenerateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeethRemoveInReattach);
					}
				}
				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// Reverts in order: reconstruction types, then segmented parts not in the undo backup
		/// (plus corrections) of every applicable tooth, the jaw nasal axis, input parts shared
		/// with extra teeth, and teeth this processor added. base.UndoAction runs last.
		/// </summary>
		public override void UndoAction()
		{
			using (Dictionary<Tooth, ReconstructionType>.KeyCollection.Enumerator enumerator = _undoActionReconstructionTypes.Keys.GetEnumerator())
			{
				if (enumerator.MoveNext())
				{
					Tooth current;
					do
					{
						current = enumerator.Current;
						// Only changed types are written and logged; unchanged teeth are left
						// alone.
						if (current.ReconstructionType != _undoActionReconstructionTypes[current])
						{
							DentalConfig.ErrorReporting.AddSessionEvent("MultiToothSegmentationProcessorUndoReconstructionType(Tooth=" + current.ToothNumber + ", RecoTypeUndo=" + _undoActionReconstructionTypes[current].ToString() + ", RecoType=" + current.ReconstructionType.ToString() + ")");
							current.ReconstructionType = _undoActionReconstructionTypes[current];
						}
					}
					while (enumerator.MoveNext());
				}
			}
			Tooth current2;
			List<Tooth>.Enumerator enumerator3 = ApplicableTeeth.GetEnumerator();
			if (enumerator3.MoveNext())
			{
				ToothPart current3;
				List<ToothPart>.Enumerator enumerator2;
				do
				{
					current2 = enumerator3.Current;
					enumerator2 = current2.GetAllPartsByType(GetSegmentedToothPartType(current2)).GetEnumerator();
					if (enumerator2.MoveNext())
					{
						do
						{
							current3 = enumerator2.Current;
							// Parts held by the undo backup are left for the base undo; the rest
							// are removed from the jaw.
							if (!base.UndoActionBackup.IsPartInBackupByReferenceCheckOnly(current3))
							{
								GetJaw().RemovePart(current3);
							}
						}
						while (enumerator2.MoveNext());
					}
					ClearCorrection(current2);
				}
				while (enumerator3.MoveNext());
			}
			// If the stored value is Vec3.Zero because the jaw had no axis, the jaw gets Zero
			// rather than null.
			if (AxisNasalBeforeThisProcessor.HasValue)
			{
				GetJaw().AxisNasal = AxisNasalBeforeThisProcessor;
			}
			Tooth current4;
			using (Dictionary<ToothPart, List<Tooth>>.KeyCollection.Enumerator enumerator4 = _undoActionRemovePartFromTeeth.Keys.GetEnumerator())
			{
				if (enumerator4.MoveNext())
				{
					ToothPart current5;
					do
					{
						current5 = enumerator4.Current;
						List<Tooth> list = _undoActionRemovePartFromTeeth[current5];
						if (list == null || list.Count <= 0)
						{
							continue;
						}
						DentalConfig.ErrorReporting.AddSessionEvent("MultiToothSegmentationProcessorAddedPartToTeethUndo(PartType=" + current5.PartType.ToString() + ", AddedToTeeth=" + ToothList.ToothNumbersForFileNames(list, forceYouByCallingThisFunction: true) + ")");
						List<Tooth>.Enumerator enumerator6 = list.GetEnumerator();
						if (enumerator6.MoveNext())
						{
							do
							{
								current4 = enumerator6.Current;
								current4.RemovePart(current5);
							}
							while (enumerator6.MoveNext());
						}
					}
					while (enumerator4.MoveNext());
				}
			}
			// Cleared so that a later call does not detach the same parts again.
			_undoActionRemovePartFromTeeth.Clear();
			if (_undoActionRemoveTeeth.Count > 0)
			{
				DentalConfig.ErrorReporting.AddSessionEvent("MultiToothSegmentationProcessorAddedTeethUndo(AddedTeeth=" + ToothList.ToothNumbersForFileNames(_undoActionRemoveTeeth, forceYouByCallingThisFunction: true) + ")");
				List<Tooth>.Enumerator enumerator5 = _undoActionRemoveTeeth.GetEnumerator();
				if (enumerator5.MoveNext())
				{
					do
					{
						current2 = enumerator5.Current;
						base.UndoActionBackup.RemoveBackup(current2, true);
						current2.RemoveAllParts();
						GetJaw().RemoveTooth(current2);
					}
					while (enumerator5.MoveNext());
				}
			}
			base.UndoAction();
		}

		/// <summary>
		/// Records a tooth for removal in UndoAction; null and duplicates are ignored.
		/// </summary>
		public virtual void UndoActionRegisterAddedTooth(Tooth t)
		{
			if (t != null && !_undoActionRemoveTeeth.Contains(t))
			{
				_undoActionRemoveTeeth.Add(t);
			}
			GC.KeepAlive(this);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool WasToothAddedByThisProcessor(Tooth t)
		{
			bool result = _undoActionRemoveTeeth.Contains(t);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Default for the gingiva switch, which is true here.
		/// </summary>
		public virtual bool? GenerateGingivaAfterSegmentationOnFinalizeActionDefaultValue
		{
			get
			{
				bool? result = true;
				GC.KeepAlive(this);
				return result;
			}
		}

		/// <summary>
		/// Target part type for generated gingiva. An override returning null or the enum default
		/// makes GenerateGingivaAfterSegmentation return null.
		/// </summary>
		public virtual ToothPartType? GenerateGingivaAfterSegmentationPartType(List<Tooth> teeth)
		{
			return ToothPartType.Gingiva;
		}

		/// <summary>
		/// Types whose parts tagged GeneratedGingivaAfterSegmentation are deleted before new
		/// gingiva is made.
		/// </summary>
		public virtual ToothPartTypeCollection GenerateGingivaAfterSegmentationPartTypesKnown()
		{
			ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.Gingiva, ToothPartType.TransparentOcclusalAndIncisalLowering, ToothPartType.Gingiva);
			GC.KeepAlive(this);
			return result;
		}

		public AsyncOperationWatchDog WatchDog => base.WatchDogOfAsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun;

		/// <summary>
		/// Prefix for all correction keys. With the default value, CorrectionMetaDataKey is
		/// "ToothSegmentation_ToothCorrection".
		/// </summary>
		public virtual string CorrectionMetaDataKeyPrefix => "ToothSegmentation";

		public virtual string CorrectionMetaDataKey
		{
			get
			{
				string text = CorrectionMetaDataKeyPrefix + "_ToothCorrection";
				GC.KeepAlive(this);
				return text;
			}
		}

		/// <summary>
		/// The tooth number is appended without a separator; for example, tooth 16 gives
		/// "ToothSegmentation_ToothCorrection16".
		/// </summary>
		public virtual string GetCorrectionMetaDataKey(Tooth t)
		{
			string text = CorrectionMetaDataKey + t.ToothNumber;
			GC.KeepAlive(this);
			return text;
		}

		/// <summary>
		/// With the tooth number, tooth 16 gives
		/// "ToothSegmentation_ToothCorrection_UserDefinedOcclusalDirection_16"; without it, only
		/// the shared prefix.
		/// </summary>
		public virtual string GetCorrectionMetaDataKeyForOcclusalAxis(Tooth t, [MarshalAs(UnmanagedType.U1)] bool includeToothNumber)
		{
			string text = CorrectionMetaDataKey + "_UserDefinedOcclusalDirection";
			if (includeToothNumber)
			{
				text = text + "_" + t.ToothNumber;
			}
			GC.KeepAlive(this);
			return text;
		}

		/// <summary>
		/// Callers append the tooth number, for example "ToothSegmentation_Margin_16".
		/// </summary>
		public virtual string CorrectionMetaDataKeyForSplineCurve => CorrectionMetaDataKeyPrefix + "_Margin_";

		/// <summary>
		/// Returns the cached spline for the tooth number. A cached object that is already disposed
		/// is dropped from the cache and null is returned, so callers never get a disposed spline.
		/// </summary>
		public virtual SplineCurveDrawingInterface GetSegmentedMarginDrawingInterfaceIfAlreadyCreated(Tooth t)
		{
			if (_segmentedMarginDrawingInterfaces != null && _segmentedMarginDrawingInterfaces.ContainsKey(t.ToothNumber))
			{
				SplineCurveDrawingInterface splineCurveDrawingInterface = _segmentedMarginDrawingInterfaces[t.ToothNumber];
				if (splineCurveDrawingInterface != null && ((ViewerObject)splineCurveDrawingInterface).IsDisposedViewerObject)
				{
					_segmentedMarginDrawingInterfaces.Remove(t.ToothNumber);
					GC.KeepAlive(this);
					return null;
				}
				return splineCurveDrawingInterface;
			}
			return null;
		}

		/// <summary>
		/// Returns the live cached spline if there is one. Otherwise it returns what
		/// CreateSegmentedMarginDrawingInterface produced through its ref argument, or null when
		/// that call reports failure.
		/// </summary>
		public virtual SplineCurveDrawingInterface GetOrCreateSegmentedMarginDrawingInterface(Tooth t, Viewer viewer, [MarshalAs(UnmanagedType.U1)] bool addToViewer, [MarshalAs(UnmanagedType.U1)] bool assumeCurrentToothWasSegmentedRightNow)
		{
			SplineCurveDrawingInterface result = null;
			result = GetSegmentedMarginDrawingInterfaceIfAlreadyCreated(t);
			if (result != null && !((ViewerObject)result).IsDisposedViewerObject)
			{
				GC.KeepAlive(this);
				return result;
			}
			return CreateSegmentedMarginDrawingInterface(t, viewer, ref result, addToViewer, assumeCurrentToothWasSegmentedRightNow) ? result : null;
		}

		/// <summary>
		/// Styles a margin spline as a closed, initially inactive curve with hidden control points.
		/// Line and error colours both come from the "ProvisionalCrownMargin" colour entry.
		/// </summary>
		public virtual void InitializeSplineCurveParameters(SplineCurveDrawingInterface segmentMargin, ToothPart CurrentInputPart)
		{
			if (segmentMargin != null)
			{
				segmentMargin.ClosedSpline = true;
				segmentMargin.CurrentClickTargetObjectDoNotProjectRenderPoints = true;
				segmentMargin.IgnoreMouseEventsOnHiddenControlPoints = true;
				segmentMargin.CurrentClickTargetObjectDoNotProjectRenderPoints_ProjectControlPointsOnlyWithHotKey = 0;
				segmentMargin.ControlPointRadius = 0.2;
				segmentMargin.ControlPointRadiusNearMouse = 0.25;
				Color color = DentalData.Config.ColorParams.GetColor("ProvisionalCrownMargin");
				segmentMargin.ColorOfErrors = color;
				Color color2 = DentalData.Config.ColorParams.GetColor("ProvisionalCrownMargin");
				segmentMargin.ColorOfLine = color2;
				Color color3 = DentalData.Config.ColorParams.GetColor("ProvisionalCrownMarginControlPoints");
				segmentMargin.ColorOfControlPoints = color3;
				((ViewerObject)segmentMargin).LineThickness = 3.0;
				segmentMargin.DoForecastBeforeMouseDown = true;
				segmentMargin.IsActive = false;
				segmentMargin.HideControlPoints = true;
				((ViewerObject)segmentMargin).Visible = true;
				((ViewerObject)segmentMargin).SerializationDisabled = true;
				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// Removes and disposes the cached spline for the tooth. With alsoRemoveMeshMetaData, the
		/// spline stored on the input part is cleared even if none was cached. Returns true only
		/// when a cached spline was removed.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool RemoveSegmentedMarginDrawingInterface(Tooth t, [MarshalAs(UnmanagedType.U1)] bool alsoRemoveMeshMetaData)
		{
			if (t == null)
			{
				return false;
			}
			if (alsoRemoveMeshMetaData)
			{
				ToothPart currentInputPart = GetCurrentInputPart(t);
				if (currentInputPart != null)
				{
					SplineCurveDrawingInterface.ClearSplineCurveFromMeshMetaData(currentInputPart, CorrectionMetaDataKeyForSplineCurve + t.ToothNumber);
				}
			}
			SplineCurveDrawingInterface segmentedMarginDrawingInterfaceIfAlreadyCreated = GetSegmentedMarginDrawingInterfaceIfAlreadyCreated(t);
			if (segmentedMarginDrawingInterfaceIfAlreadyCreated != null)
			{
				_segmentedMarginDrawingInterfaces.Remove(t.ToothNumber);
				segmentedMarginDrawingInterfaceIfAlreadyCreated.Dispose();
				GC.KeepAlive(this);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns false in this class; subclasses may override it.
		/// </summary>
		public virtual bool CreateSegmentedMarginDrawingInterfaceAutomatically
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Only bottom-generation parameters count as modified, and this class contributes an empty
		/// set through GetModifiedConstructionParametersForBottomGeneration.
		/// </summary>
		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			ConstructionParamCollection constructionParamCollection = new ConstructionParamCollection();
			constructionParamCollection.AddRange(GetModifiedConstructionParametersForBottomGeneration());
			GC.KeepAlive(this);
			return constructionParamCollection;
		}

		public virtual ConstructionParamCollection GetModifiedConstructionParametersForBottomGeneration()
		{
			return new ConstructionParamCollection();
		}

		/// <summary>
		/// Centre from the last detection or import, or null when none is stored.
		/// </summary>
		public virtual Vec3? GetLastToothSegmentationCenter(Tooth t)
		{
			if (_teethCenters.ContainsKey(t))
			{
				Vec3? result = _teethCenters[t];
				GC.KeepAlive(this);
				return result;
			}
			GC.KeepAlive(this);
			return null;
		}

		/// <summary>
		/// Casts the Module1.anqq value for a tooth number to the DentalBaseDotNet enum; it is the
		/// same value that SegmentationPlausabilityCheck uses.
		/// </summary>
		public static DentalBaseDotNet.SurfaceType GetSurfaceTypeForToothNumber(int tn)
		{
			return (DentalBaseDotNet.SurfaceType)Module1.anqq(tn);
		}

		/// <summary>
		/// A null tooth gives "ToothSegmentation_Skip"; tooth 16 gives "ToothSegmentation_Skip_16".
		/// </summary>
		public virtual string SkippingWizardStep_GetMetaDataKey(Tooth t)
		{
			string text = "ToothSegmentation_Skip";
			if (t == null)
			{
				return text;
			}
			string text2 = text + "_" + t.ToothNumber;
			GC.KeepAlive(this);
			return text2;
		}

		/// <summary>
		/// Combined skip permission for several teeth: false if any tooth gives false, true if at
		/// least one gives true, and null if none gives a value or the set is null or empty. When
		/// SkippingWizardStep_IsAllowedForAllTeeth is explicitly false, at least one other
		/// applicable tooth must be segmented and not skipped, or the answer is false.
		/// </summary>
		public virtual bool? SkippingWizardStep_IsAllowed(IList<Tooth> forAllTheseTeethAtTheSameTime, IList<Tooth> CurrentApplicableTeeth)
		{
			if (forAllTheseTeethAtTheSameTime != null && forAllTheseTeethAtTheSameTime.Count != 0)
			{
				bool? flag = null;
				foreach (Tooth item in forAllTheseTeethAtTheSameTime)
				{
					bool? flag2 = SkippingWizardStep_IsAllowed(item);
					if (flag2.HasValue)
					{
						if (!flag2.Value)
						{
							GC.KeepAlive(this);
							return false;
						}
						flag = true;
					}
				}
				if (!SkippingWizardStep_IsAllowedForAllTeeth.GetValueOrDefault(defaultValue: true) && CurrentApplicableTeeth != null && CurrentApplicableTeeth.Count > 0)
				{
					bool flag3 = false;
					using (IEnumerator<Tooth> enumerator2 = CurrentApplicableTeeth.GetEnumerator())
					{
						while (enumerator2.MoveNext())
						{
							Tooth current2 = enumerator2.Current;
							// For example, skipping 11 and 12 with applicable teeth 11, 12 and 13
							// passes only if 13 has a segmented part and is not itself skipped.
							if (HasSegmentedToothPart(current2) && !forAllTheseTeethAtTheSameTime.Contains(current2) && !SkippingWizardStep_IsActive(current2))
							{
								flag3 = true;
								break;
							}
						}
					}
					if (!flag3)
					{
						GC.KeepAlive(this);
						return false;
					}
				}
				return flag;
			}
			GC.KeepAlive(this);
			return null;
		}

		/// <summary>
		/// True when the tooth has no input part or its skip metadata is positive, null otherwise;
		/// this class never returns false.
		/// </summary>
		public virtual bool? SkippingWizardStep_IsAllowed(Tooth t)
		{
			ToothPart partForInput = GetPartForInput(t);
			if (partForInput == null)
			{
				return true;
			}
			if (((ViewerObject)partForInput).GetMeshData_Int(SkippingWizardStep_GetMetaDataKey(t)).GetValueOrDefault(0) > 0)
			{
				GC.KeepAlive(this);
				return true;
			}
			return null;
		}

		/// <summary>
		/// The skip is active when the skip metadata on the input part is greater than 0; no input
		/// part means not active.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool SkippingWizardStep_IsActive(Tooth t)
		{
			ToothPart partForInput = GetPartForInput(t);
			if (partForInput == null)
			{
				return false;
			}
			bool result = ((ViewerObject)partForInput).GetMeshData_Int(SkippingWizardStep_GetMetaDataKey(t)).GetValueOrDefault(0) > 0;
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Writes the skip marker (null clears it, true stores 1, false stores 0) and, when
		/// switching on, drops the margin spline and its stored metadata. The reconstruction type
		/// then changes only when UserCanChangeMissingToothToReconstructionType names a target,
		/// which it never does in this class.
		/// </summary>
		public virtual void SkippingWizardStep_MarkActive(Tooth t, bool? onOff)
		{
			ToothPart partForInput = GetPartForInput(t);
			if (partForInput != null)
			{
				string metaDataKey = SkippingWizardStep_GetMetaDataKey(t);
				if (!onOff.HasValue)
				{
					((ViewerObject)partForInput).ClearMeshData(metaDataKey);
				}
				else
				{
					int? value = (onOff!.Value ? new int?(1) : ((int?)0));
					((ViewerObject)partForInput).SetMeshData_Int(metaDataKey, value);
				}
				if (onOff == true)
				{
					RemoveSegmentedMarginDrawingInterface(t, alsoRemoveMeshMetaData: true);
				}
			}
			ReconstructionType? reconstructionType = UserCanChangeMissingToothToReconstructionType(t);
			ReconstructionType valueOrDefault = reconstructionType.GetValueOrDefault(ReconstructionType.NeitherExtractedThereOrAnyKind);
			if (valueOrDefault == ReconstructionType.NeitherExtractedThereOrAnyKind || t == null)
			{
				return;
			}
			// Switching on marks the tooth missing, remembers its previous type once in
			// RemovedReconstructionType, and strips implant helpers and tooth models.
			if (onOff.GetValueOrDefault(defaultValue: false))
			{
				if (t.ReconstructionType != ReconstructionType.MissingTooth)
				{
					DentalConfig.ErrorReporting.AddSessionEvent("MultiToothSegmentationProcessorMarkAsMissingTooth(Tooth=" + t.ToothNumber + ")");
					if (!t.RemovedReconstructionType.HasValue)
					{
						t.RemovedReconstructionType = t.ReconstructionType;
					}
					t.ReconstructionType = ReconstructionType.MissingTooth;
				}
				t.RemovePartByType(ToothPartType.BoreHelper);
				t.RemovePartByType(ToothPartType.VirtualFrictionFitHelperForImplantLibraryPost);
				t.RemovePartByType(ToothPartTypeCollection.ToothModelToothPartTypes);
			}
			else if (t.ReconstructionType == ReconstructionType.MissingTooth)
			{
				// Switching off only acts on a tooth currently marked missing.
				DentalConfig.ErrorReporting.AddSessionEvent("MultiToothSegmentationProcessorMarkAsReconstruction(Tooth=" + t.ToothNumber + ", ReconstructionType=" + valueOrDefault.ToString() + ")");
				// If nothing was remembered, the current MissingTooth is stored, which sends the
				// code to the search branch below.
				if (!t.RemovedReconstructionType.HasValue)
				{
					t.RemovedReconstructionType = t.ReconstructionType;
				}
				// A remembered real reconstruction type is restored directly.
				if (t.RemovedReconstructionType.Value != ReconstructionType.MissingTooth && !ReconstructionTypeCollection.TeethWithoutReconstruction.Contains(t.RemovedReconstructionType.Value))
				{
					t.ReconstructionType = t.RemovedReconstructionType.Value;
				}
				else
				{
					// When IsLower is not true, the upper teeth are used. The list is sorted by
					// distance to this tooth's number, so both searches below find the nearest
					// match first.
					List<Tooth> list = ((!(t.IsLower == true)) ? base.ApplicableTeethUpper : base.ApplicableTeethLower);
					ToothSorter.SortTeethByDistanceToGivenToothNumberAlongJaw(list, t.ToothNumber);
					Tooth tooth = null;
					// First choice: the nearest other tooth with an input part whose current or
					// removed type equals the target type.
					foreach (Tooth current in list)
					{
						if (!object.ReferenceEquals(current, t) && GetPartForInput(current) != null && (current.ReconstructionType == valueOrDefault || current.RemovedReconstructionType == valueOrDefault))
						{
							tooth = current;
							break;
						}
					}
					if (tooth == null)
					{
						// Second choice: the nearest other tooth with any reconstruction type; no
						// input part is required.
						foreach (Tooth current2 in list)
						{
							if (!object.ReferenceEquals(current2, t) && (ReconstructionTypeCollection.TeethWithReconstructions.Contains(current2.ReconstructionType) || ReconstructionTypeCollection.TeethWithReconstructions.Contains(current2.RemovedReconstructionType.GetValueOrDefault())))
							{
								tooth = current2;
								break;
							}
						}
					}
					if (tooth == null)
					{
						t.ReconstructionType = valueOrDefault;
					}
					else
					{
						DentalConfig.ErrorReporting.AddSessionEvent("DuplicateDentureToothSegmentationProcessorMarkReconstructionCopyParametersFrom(Tooth=" + t.ToothNumber + ", SourceTooth=" + tooth.ToothNumber + ")");
						// Copies construction parameters and type from the source tooth and shares
						// its scan and input parts, so GetPartForInput can then find a mesh for
						// this tooth.
						t.CopyConstructionInformationFromTooth(tooth, null);
						t.ReconstructionType = tooth.ReconstructionType;
						foreach (ToothPart part in tooth.Parts)
						{
							if (!t.IsPart(part) && (ToothPartTypeCollection.ScanData.Contains(part.PartType) || GetInputParts().Contains(part.PartType)))
							{
								t.AddPart(part);
							}
						}
					}
				}
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Teeth without an active skip marker, in input order; null input gives null.
		/// </summary>
		public virtual ToothList WhereSkippingWizardStepIsNOTActive(IEnumerable<Tooth> teethToRemoveSkippedFrom)
		{
			if (teethToRemoveSkippedFrom == null)
			{
				return null;
			}
			ToothList result = new ToothList();
			using (IEnumerator<Tooth> enumerator = teethToRemoveSkippedFrom.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Tooth current = enumerator.Current;
					if (!SkippingWizardStep_IsActive(current))
					{
						result.Add(current);
					}
				}
			}
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Complement of WhereSkippingWizardStepIsNOTActive, also in input order.
		/// </summary>
		public virtual ToothList WhereSkippingWizardStepIsActive(IEnumerable<Tooth> teethToRemoveSkippedFrom)
		{
			if (teethToRemoveSkippedFrom == null)
			{
				return null;
			}
			ToothList result = new ToothList();
			using (IEnumerator<Tooth> enumerator = teethToRemoveSkippedFrom.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Tooth current = enumerator.Current;
					if (SkippingWizardStep_IsActive(current))
					{
						result.Add(current);
					}
				}
			}
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Returns null here, which makes SkippingWizardStep_MarkActive leave reconstruction types
		/// unchanged.
		/// </summary>
		public virtual ReconstructionType? UserCanChangeMissingToothToReconstructionType(Tooth t)
		{
			return null;
		}

		/// <summary>
		/// A skipped tooth does not get high priority for missing modified parts.
		/// </summary>
		public override bool? UseHighPriorityIfNoModifiedPartIsNotPresent(Tooth t)
		{
			if (SkippingWizardStep_IsActive(t))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reads the missing-shape marker: an absent or negative value gives null, 0 gives false,
		/// and any positive value gives true.
		/// </summary>
		public static bool? ToothShapeMissingInInputMeshMarker_Get(Tooth t, ToothPart tpInput)
		{
			if (tpInput == null)
			{
				return null;
			}
			int valueOrDefault = ((ViewerObject)tpInput).GetMeshData_Int("ToothSegmentation_MissingToothShapeFlag_" + t.ToothNumber).GetValueOrDefault(-1);
			bool? result = ((valueOrDefault >= 0) ? new bool?(valueOrDefault > 0) : ((bool?)null));
			return result;
		}

		public virtual void ToothShapeMissingInInputMeshMarker_Set(Tooth t, bool? flag)
		{
			ToothShapeMissingInInputMeshMarker_Set(t, GetPartForInput(t), flag);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Under "ToothSegmentation_MissingToothShapeFlag_" plus the tooth number, null is written
		/// as a null int, true as 1 and false as 0. Nothing is stored without an input part.
		/// </summary>
		public static void ToothShapeMissingInInputMeshMarker_Set(Tooth t, ToothPart tpInput, bool? flag)
		{
			if (tpInput != null)
			{
				int? value = ((!flag.HasValue) ? ((int?)null) : new int?(flag!.Value ? 1 : 0));
				((ViewerObject)tpInput).SetMeshData_Int("ToothSegmentation_MissingToothShapeFlag_" + t.ToothNumber, value);
			}
		}

		/// <summary>
		/// Checks the explicit marker first. Next, a virtual extraction recorded on the input part
		/// counts as missing. Last comes the guess from reconstruction and implant type.
		/// </summary>
		public virtual bool? ToothShapeMissingInInputMeshMarker_GetOrGuess(Tooth t, ToothPart tpInput)
		{
			if (tpInput == null)
			{
				return null;
			}
			bool? flag = ToothShapeMissingInInputMeshMarker_Get(t, tpInput);
			if (flag.HasValue)
			{
				GC.KeepAlive(this);
				return flag;
			}
			if (VirtualToothExtractionProcessor.WasToothNumberExtractedFromScanCheckMetaDataAndParam(tpInput, t.ToothNumber).GetValueOrDefault(defaultValue: false))
			{
				GC.KeepAlive(this);
				return true;
			}
			return ToothShapeMissingInInputMeshMarker_GuessByReconstructionTypeAndImplantType(t, tpInput);
		}

		public virtual bool? ToothShapeMissingInInputMeshMarker_GetOrGuess(Tooth t)
		{
			return ToothShapeMissingInInputMeshMarker_GetOrGuess(t, GetPartForInput(t));
		}

		/// <summary>
		/// Guesses whether the input mesh lacks the tooth's shape; rules apply in order.
		/// IncorrectlyRemovedByUserIsActuallyPresent means missing unless the input is one of the
		/// flag types. Removed or extracted teeth in the duplicate-denture workflow count as
		/// present. Virtual extraction modes below NoCopyAndNoClearance mean missing, except with
		/// dentin input. MissingTooth means missing, and pontics get the bridge analysis. Anything
		/// else is false.
		/// </summary>
		public virtual bool? ToothShapeMissingInInputMeshMarker_GuessByReconstructionTypeAndImplantType(Tooth t, ToothPart tpInput)
		{
			if (tpInput == null)
			{
				return null;
			}
			if (t == null)
			{
				return true;
			}
			// flag marks inputs of these four part types, and several rules below depend on it.
			bool flag = ((tpInput.PartType == ToothPartType.Dentin || tpInput.PartType == ToothPartType.PartialMouthScanHelper_RemovedPartsTemporarily || tpInput.PartType == ToothPartType.GingivaHelper || tpInput.PartType == ToothPartType.Scan) ? true : false);
			if (t.ReconstructionType == ReconstructionType.IncorrectlyRemovedByUserIsActuallyPresent && !flag)
			{
				GC.KeepAlive(this);
				return true;
			}
			if (t.ReconstructionType == ReconstructionType.RemovedByUser || t.ReconstructionType == ReconstructionType.AlreadyExtracted)
			{
				bool? flag2 = ProstheticToothSet.UseDuplicateDentureToothWorkflow(t);
				if (flag2.GetValueOrDefault(defaultValue: false))
				{
					GC.KeepAlive(this);
					return false;
				}
			}
			// Implant abutments on one of the flag input types skip the remaining rules and return
			// false.
			if (t.ImplantType != ImplantType.ImplantAbutment || !flag)
			{
				VirtualExtractionOrCopyInWizardMode constructionParamAsEnum = t.GetConstructionParamAsEnum<VirtualExtractionOrCopyInWizardMode>(ConstructionParam.VirtualizeWrittenDownToothExtraction, VirtualExtractionOrCopyInWizardMode.NoCopyAndNoClearance);
				VirtualExtractionInWizardMode constructionParamAsEnum2 = t.GetConstructionParamAsEnum<VirtualExtractionInWizardMode>(ConstructionParam.VirtualizeExtractionInWizard, VirtualExtractionInWizardMode.NoCopyAndNoClearance);
				if (constructionParamAsEnum < VirtualExtractionOrCopyInWizardMode.NoCopyAndNoClearance || constructionParamAsEnum2 < VirtualExtractionInWizardMode.NoCopyAndNoClearance)
				{
					if (tpInput.PartType != ToothPartType.Dentin)
					{
						GC.KeepAlive(this);
						return true;
					}
				}
				if (t.ReconstructionType == ReconstructionType.MissingTooth && constructionParamAsEnum <= VirtualExtractionOrCopyInWizardMode.NoCopyAndNoClearance && constructionParamAsEnum2 <= VirtualExtractionInWizardMode.NoCopyAndNoClearance)
				{
					GC.KeepAlive(this);
					return true;
				}
				// The pontic rule applies only to types in Pontics that are not also in the set
				// where a segmentable tooth is expected, and only to teeth without an implant or
				// abutment.
				if (!ReconstructionTypeCollection.TeethReconstructionTypesWhereASegmentableToothInTheScanDataIsExpected.Contains(t.ReconstructionType) && ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType))
				{
					bool flag3 = false;
					if (t.ImplantType == ImplantType.NoImplantNorAbutment || t.ImplantType == ImplantType.NoImplantOrAbutment)
					{
						if (constructionParamAsEnum == VirtualExtractionOrCopyInWizardMode.NoCopyAndNoClearance && constructionParamAsEnum2 == VirtualExtractionInWizardMode.NoCopyAndNoClearance)
						{
							if (DentalData.Config.ApplicationSettings.MultiToothSegmentationSkipAsMissingPonticsLogicAnalyseFreeHangingPonticBridges)
							{
								// Bridge analysis: flag4 stays true only if every bridge tooth is
								// a pontic. flag3 becomes true when some bridge tooth has an
								// implant or abutment and the input is of a flag type.
								List<Tooth> list = ToothSorter.FindBridge(t, limitToSize: false);
								if (list != null && list.Count > 0)
								{
									bool flag4 = true;
									foreach (Tooth item in list)
									{
										flag4 = flag4 && ReconstructionTypeCollection.Pontics.Contains(item.ReconstructionType);
										if (item.ImplantType != ImplantType.NoImplantNorAbutment && item.ImplantType != ImplantType.NoImplantOrAbutment)
										{
											flag3 = flag3 || flag;
										}
									}
									// An all-pontic bridge counts as present when the
									// OnlyIfSituOrWaxup setting is off or flag is true, and when
									// the NotInRestorativePlanning setting is off or neither of
									// the two mode settings is on.
									if (flag4 && (!DentalData.Config.ApplicationSettings.MultiToothSegmentationSkipAsMissingPonticsLogicAnalyseFreeHangingPonticBridgesOnlyIfSituOrWaxup || flag) && (!DentalData.Config.ApplicationSettings.MultiToothSegmentationSkipAsMissingPonticsLogicAnalyseFreeHangingPonticBridgesNotInRestorativePlanningOrSolverenOrtho || (!DentalData.Config.ApplicationSettings.SolverenOrthoMode && !DentalData.Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode)))
									{
										return false;
									}
									if (flag3)
									{
										return false;
									}
								}
							}
							GC.KeepAlive(this);
							return true;
						}
						// Reached for modes ordered below NoCopyAndNoClearance; earlier rules
						// leave only dentin input able to get here.
						if (constructionParamAsEnum <= VirtualExtractionOrCopyInWizardMode.NoCopyAndNoClearance && constructionParamAsEnum2 <= VirtualExtractionInWizardMode.NoCopyAndNoClearance)
						{
							GC.KeepAlive(this);
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Sets a user nasal axis on the jaw by projecting the vector onto CPlane.ZPlane and
		/// normalising it. A degenerate input gives INVALID_PARAMETER_VALUE, and a missing jaw
		/// gives OBJECT_NOT_FOUND. A value equal to the current axis within single precision
		/// returns SUCCESS without change or log.
		/// </summary>
		public virtual RetVal SetAxisNasalByUserToProcessorAndJaw(Vec3 axisNasal)
		{
			if (!axisNasal.isNaN_Or_Infinity && !axisNasal.isZeroVector)
			{
				CPlane cPlane = CPlane.ZPlane;
				Vec3 vec = cPlane.projectVector(axisNasal);
				axisNasal = vec.GetNormalized();
				if (axisNasal.isNaN_Or_Infinity)
				{
					GC.KeepAlive(this);
					return RetVal.INVALID_PARAMETER_VALUE;
				}
				Jaw jaw = GetJaw();
				if (jaw == null)
				{
					return RetVal.OBJECT_NOT_FOUND;
				}
				Vec3? axisNasal2 = jaw.AxisNasal;
				Vec3 valueOrDefault = axisNasal2 ?? Vec3.Zero;
				if (!valueOrDefault.isNaN_Or_Infinity && !valueOrDefault.isZeroVector && valueOrDefault.isAlmostEqual_SinglePrecision(axisNasal))
				{
					return RetVal.SUCCESS;
				}
				// Only the first change records the previous axis, so UndoAction restores the
				// state from before this processor. A jaw without an axis is remembered as
				// Vec3.Zero.
				if (!AxisNasalBeforeThisProcessor.HasValue)
				{
					Vec3? axisNasalBeforeThisProcessor = (AxisNasalBeforeThisProcessor = valueOrDefault);
				}
				Vec3? axisNasal3 = (jaw.AxisNasal = axisNasal);
				DentalConfig.ErrorReporting.AddSessionEvent("MultiToothSegmentationProcessorSetUserDefinedAxisNasal(X=" + Math.Round(axisNasal.x, 2) + ", Y=" + Math.Round(axisNasal.y, 2) + ", Z=" + Math.Round(axisNasal.z) + ")");
				GC.KeepAlive(this);
				return RetVal.SUCCESS;
			}
			GC.KeepAlive(this);
			return RetVal.INVALID_PARAMETER_VALUE;
		}

		/// <summary>
		/// Part types that a newly added tooth must receive, joined with the input types.
		/// MandModelWax occurs in both lists, and RemoveDuplictates is called on the joined
		/// collection.
		/// </summary>
		public virtual ToothPartTypeCollection GetPartTypesThatMustBeAssignedToNewTeeth()
		{
			ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(new ToothPartType[7]
			{
				ToothPartType.SegmentationHelper_OcclusalSurfaceForDentalDictates,
				ToothPartType.Scan,
				ToothPartType.GingivaHelper,
				ToothPartType.NotAssignedPreparationBorder,
				ToothPartType.AniAlignFittingPolygonStretched,
				ToothPartType.GreenAreaGenerator_GeneratedGenericMargin,
				ToothPartType.MandModelWax
			});
			toothPartTypeCollection = toothPartTypeCollection.Join(GetInputParts());
			toothPartTypeCollection.RemoveDuplictates();
			GC.KeepAlive(this);
			return toothPartTypeCollection;
		}

		/// <summary>
		/// Sums per-tooth occlusal directions over ApplicableTeeth, each taken from the user axis,
		/// else the segmentation estimate, else the tooth's AxisOcclusal; non-finite axes are
		/// skipped. If the sum cannot be normalised, for example with no teeth or with two opposite
		/// axes cancelling, it falls back to −Z for the upper jaw and +Z for the lower.
		/// </summary>
		protected Vec3 GetAxisOcclusal()
		{
			Vec3 vec = new Vec3(0.0, 0.0, 0.0);
			using (List<Tooth>.Enumerator enumerator = ApplicableTeeth.GetEnumerator())
			{
				if (enumerator.MoveNext())
				{
					while (true)
					{
						Tooth current = enumerator.Current;
						Vec3 vec2 = GetDefinedOcclusalAxisOrNaNOrZero(current);
						if (vec2.isNaN_Or_Infinity || vec2.isZeroVector)
						{
							vec2 = GetOrEstimateAxisOcclusalForSegmentation(current);
						}
						if (vec2.isNaN_Or_Infinity || vec2.isZeroVector)
						{
							vec2 = current.AxisOcclusal;
						}
						if (!vec2.isNaN_Or_Infinity)
						{
							vec += vec2;
						}
						if (!enumerator.MoveNext())
						{
							break;
						}
					}
				}
			}
			if (!vec.Normalize())
			{
				vec = ((!WorksOnUpperJaw) ? Vec3.AxisZ : (-Vec3.AxisZ));
			}
			GC.KeepAlive(this);
			return vec;
		}

		/// <summary>
		/// Empty hook for subclasses.
		/// </summary>
		protected virtual void OnSegmentedToothFinished(Tooth t, ToothPart tpInput, ToothPart tpSegmented)
		{
		}

		/// <summary>
		/// Throws UserBreakException when the run's watchdog requests cancellation; with no
		/// watchdog it just returns.
		/// </summary>
		protected void CheckUserBreak()
		{
			AsyncOperationWatchDog watchDog = WatchDog;
			if (watchDog != null && watchDog.CancellationPending)
			{
				throw new UserBreakException();
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Builds gingiva parts for the working jaw. It removes earlier generated ones, copies each
		/// distinct input mesh of an applicable tooth, lets the overload shape the copy with the
		/// segmented tooth parts, then tags the copies and attaches all of them to every tooth of
		/// the jaw. Returns null when there is no target type, no known types or no usable input,
		/// when the switch is false, or when no tooth is segmented.
		/// </summary>
		private List<ToothPart> GenerateGingivaAfterSegmentation()
		{
			ToothPart toothPart = null;
			ToothPart toothPart2 = null;
			List<Tooth> list = ((!WorksOnUpperJaw) ? GetJaw().LowerTeeth : GetJaw().UpperTeeth);
			ToothPartType? toothPartType = GenerateGingivaAfterSegmentationPartType(list);
			// Null and the enum's default value both stop generation.
			if (toothPartType.GetValueOrDefault() == default(ToothPartType))
			{
				GC.KeepAlive(this);
				return null;
			}
			ToothPartTypeCollection toothPartTypeCollection = GenerateGingivaAfterSegmentationPartTypesKnown();
			if (toothPartTypeCollection == null || toothPartTypeCollection.Count == 0)
			{
				GC.KeepAlive(this);
				return null;
			}
			Dictionary<Tooth, ToothPart> dictionary = new Dictionary<Tooth, ToothPart>();
			List<ToothPart> list2 = new List<ToothPart>();
			using (List<Tooth>.Enumerator enumerator = list.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Tooth current = enumerator.Current;
					List<ToothPart>.Enumerator enumerator2 = current.GetPartsOfTypes(toothPartTypeCollection).GetEnumerator();
					if (enumerator2.MoveNext())
					{
						ToothPart current2;
						do
						{
							current2 = enumerator2.Current;
							// Only parts tagged by an earlier run are removed, so gingiva from
							// other sources stays.
							int? meshData_Int = ((ViewerObject)current2).GetMeshData_Int("GeneratedGingivaAfterSegmentation");
							if (meshData_Int.GetValueOrDefault(0) > 0)
							{
								current2.RemovePart();
							}
						}
						while (enumerator2.MoveNext());
					}
					ToothPart segmentedToothPart = GetSegmentedToothPart(current);
					if (segmentedToothPart != null)
					{
						dictionary[current] = segmentedToothPart;
					}
					// Segmented parts come from all jaw teeth, but input meshes only from
					// applicable ones. Each input mesh is used once, even when several teeth share
					// it.
					if (!ApplicableTeeth.Contains(current))
					{
						continue;
					}
					ToothPart partForInput = GetPartForInput(current);
					if (partForInput != null && ((ViewerObject)partForInput).TriangleCount > 0 && !list2.Contains(partForInput))
					{
						list2.Add(partForInput);
					}
				}
			}
			if (list2.Count == 0)
			{
				GC.KeepAlive(this);
				return null;
			}
			if (GenerateGingivaAfterSegmentationOnFinalizeAction != false && dictionary.Count != 0)
			{
				List<ToothPart> list3 = null;
				try
				{
					CheckUserBreak();
					List<ToothPart> list4 = new List<ToothPart>();
					foreach (Tooth item in list)
					{
						toothPart = null;
						if (!dictionary.ContainsKey(item))
						{
							// Teeth not in the dictionary may still have a segmented part of any
							// instance type, and every non-empty one shapes the gingiva.
							toothPart = item.GetPartByType(GetSegmentedToothPartTypesForAllInstancesAndUseCases());
						}
						else
						{
							toothPart = dictionary[item];
						}
						if (toothPart != null && ((ViewerObject)toothPart).TriangleCount > 0)
						{
							list4.Add(toothPart);
						}
					}
					list3 = new List<ToothPart>();
					foreach (ToothPart item2 in list2)
					{
						DentalConfig.ErrorReporting.AddSessionEvent("GenerateGingivaAfterSegmentationRunning(Teeth=" + ToothList.ToothNumbersForFileNames(list, forceYouByCallingThisFunction: true) + ", InputPartType=" + item2.PartType.ToString() + ", TargetPartType=" + toothPartType!.Value.ToString() + ")");
						CheckUserBreak();
						toothPart2 = new ToothPart(toothPartType!.Value, item2.Scene);
						((ViewerObject)toothPart2).IsAddedToViewer = false;
						// The copy takes the input's transform, mesh and metadata. A 2D texture in
						// slot 0 becomes vertex colours, with vertex colouring on only if that
						// texture was enabled.
						Matrix4 matrixToWorld = ((ViewerObject)item2).MatrixToWorld;
						((ViewerObject)toothPart2).MatrixToWorld = matrixToWorld;
						((ViewerObject)toothPart2).CopyMeshFrom((ViewerObject)item2);
						((ViewerObject)toothPart2).SetMeshData_FromMesh((ViewerObject)item2, forceReapplyUpdate: true);
						ITexture texture = ((ViewerObject)item2).GetTexture(0);
						if (texture != null && texture.Dimension == 2)
						{
							MeshFactoryDotNet.SetVertexColorsFromTexture((ViewerObject)toothPart2, texture);
							((ViewerObject)toothPart2).HasVertexColoringLike2DTexture = true;
							((ViewerObject)toothPart2).UseVertexColoring = ((ViewerObject)item2).IsTextureEnabled(0);
						}
						else if (((ViewerObject)item2).HasVertexColoringLike2DTexture)
						{
							((ViewerObject)toothPart2).UseVertexColoring = ((ViewerObject)item2).UseVertexColoring;
						}
						((ViewerObject)toothPart2).RemoveTexture(TextureId);
						GenerateGingivaAfterSegmentation(toothPart2, list4);
						CheckUserBreak();
						// The tag lets the next run find and remove this part.
						int? value = 1;
						((ViewerObject)toothPart2).SetMeshData_Int("GeneratedGingivaAfterSegmentation", value);
						toothPart2.SetColorAndOpacityByType();
						((ViewerObject)toothPart2).ReapplyRenderEffectOnNextDraw();
						list3.Add(toothPart2);
						DentalConfig.ErrorReporting.AddSessionEvent("GenerateGingivaAfterSegmentationDone(Teeth=" + ToothList.ToothNumbersForFileNames(list, forceYouByCallingThisFunction: true) + ", InputPartType=" + item2.PartType.ToString() + ", TargetPartType=" + toothPartType!.Value.ToString() + ")");
					}
					CheckUserBreak();
				}
				catch (UserBreakException)
				{
					// On cancellation, the part in progress and every finished part are disposed
					// before the exception is rethrown, so nothing half-built is attached.
					if (toothPart2 != null && (list3 == null || !list3.Contains(toothPart2)))
					{
						((IDisposable)toothPart2).Dispose();
					}
					if (list3 != null)
					{
						foreach (ToothPart item3 in list3)
						{
							toothPart2 = item3;
							((IDisposable)toothPart2)?.Dispose();
						}
					}
					throw;
				}
				if (list3 != null && list3.Count > 0)
				{
					foreach (ToothPart item4 in list3)
					{
						toothPart2 = item4;
						toothPart2.SetProcessorsUsed(GetType());
						((ViewerObject)toothPart2).SetMeshData_String("GenerateGingivaAfterSegmentationByProcessor", GetType().ToString());
						DentalConfig.ErrorReporting.AddSessionEvent("GenerateGingivaAfterSegmentationCreated(Teeth=" + ToothList.ToothNumbersForFileNames(list, forceYouByCallingThisFunction: true) + ", GingivaPartName=\"" + ((ViewerObject)toothPart2).Name + "\")");
					}
					foreach (Tooth item5 in list)
					{
						// Each tooth drops its existing parts of the target type and then gets
						// every generated part; the type is set again before attaching.
						item5.RemovePartByType(toothPartType!.Value);
						foreach (ToothPart item6 in list3)
						{
							toothPart2 = item6;
							if (!item5.IsPart(toothPart2))
							{
								toothPart2.PartType = toothPartType!.Value;
								item5.AddPart(toothPart2);
							}
						}
					}
				}
				GC.KeepAlive(this);
				return list3;
			}
			GC.KeepAlive(this);
			return null;
		}

		/// <summary>
		/// Caches a spline per tooth number and creates the map on first use. An older, different
		/// spline for that tooth is disposed, and storing the same instance again changes nothing.
		/// </summary>
		protected void StoreSegmentedMarginDrawingInterface(Tooth t, SplineCurveDrawingInterface segmentMargin)
		{
			SplineCurveDrawingInterface value = null;
			if (_segmentedMarginDrawingInterfaces == null)
			{
				_segmentedMarginDrawingInterfaces = new Dictionary<int, SplineCurveDrawingInterface>();
			}
			value = null;
			if (_segmentedMarginDrawingInterfaces!.TryGetValue(t.ToothNumber, out value))
			{
				if (object.ReferenceEquals(segmentMargin, value))
				{
					GC.KeepAlive(this);
					return;
				}
				value?.Dispose();
			}
			_segmentedMarginDrawingInterfaces![t.ToothNumber] = segmentMargin;
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Works through each segmented part in list order. With the estimation setting on and a
		/// gingiva on the owning tooth, Module1.anpz runs on the tooth and gingiva meshes.
		/// Otherwise Module1.anpy runs on the tooth mesh with fixed arguments and the token from
		/// Module1.anhg. Cancellation is checked after each tooth.
		/// </summary>
		private unsafe void MarkCervicalBorders(List<ToothPart> segmentedTeeth)
		{
			for (int i = 0; i < segmentedTeeth.Count; i++)
			{
				ToothPart gingiva = segmentedTeeth[i].Tooth[ToothPartType.Gingiva];
				if (DentalData.Config.ApplicationSettings.MultiToothSegmentationDoPosteriorCervicalMarginEstimationFromSegmentedGingiva && gingiva != null)
				{
					IMesh* gingivaMesh = (IMesh*)((ViewerObject)gingiva).GetMesh();
					Module1.anpz((IMesh*)((ViewerObject)segmentedTeeth[i]).GetMesh(), gingivaMesh);
				}
				else
				{
					solveren.threading.CancellationToken* ptr = Module1.anhg();
					Module1.anpy((IMesh*)((ViewerObject)segmentedTeeth[i]).GetMesh(), 2048, 131072, 2097152, 0, 0, ptr);
				}
				CheckUserBreak();
			}
		}

		/// <summary>
		/// Unless DetectedTopologicalComponentsMode is true, Module1.anpx runs on each neighbouring
		/// pair in list order (0–1, 1–2, …), so the caller's order decides which meshes are paired.
		/// Fewer than two parts do nothing.
		/// </summary>
		private unsafe void RemoveIntersections(List<ToothPart> segmentedTeeth)
		{
			if (!DetectedTopologicalComponentsMode.GetValueOrDefault(false))
			{
				for (int i = 1; i < segmentedTeeth.Count; i++)
				{
					IMesh* targetMesh = (IMesh*)((ViewerObject)segmentedTeeth[i]).GetMesh();
					Module1.anpx((IMesh*)((ViewerObject)segmentedTeeth[i - 1]).GetMesh(), targetMesh);
				}
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Both paths call aqwr once: the managed path through ReleaseResources and then
		/// base.Dispose(true), the finaliser path directly and then base.Dispose(false). The
		/// finally blocks run the base dispose even if aqwr throws, and the return inside try still
		/// runs its finally.
		/// </summary>
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
		{
			if (A_0)
			{
				try
				{
					ReleaseResources();
					return;
				}
				finally
				{
					base.Dispose(true);
				}
			}
			try
			{
				aqwr();
			}
			finally
			{
				base.Dispose(false);
			}
		}
	}
}
