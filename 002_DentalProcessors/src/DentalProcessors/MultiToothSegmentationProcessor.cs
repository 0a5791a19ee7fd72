/*
 * Runs a multi-tooth segmentation step. For each tooth it picks a scan mesh that is shared by
 * several teeth to serve as input, finds tooth centers, and caches them in _teethCenters. The
 * centers come from imported scan info or from the detection overload, and the occlusal, lingual
 * and mesial axis guesses depend on them. It decides which jaw and teeth the step covers and keeps
 * per-tooth "skip" and "tooth shape missing" flags as integer metadata on the input mesh. It
 * records every jaw change it makes so that UndoAction can reverse it. After segmentation it can
 * build a gingiva part from each input mesh and create restorative models when the step is
 * finalized.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using DentalGUIHelper;
using DentalHelperLib;
using Vec3 = DentalBaseDotNet.Vec3;

namespace DentalProcessors
{
    public partial class MultiToothSegmentationProcessor : IProcessor
    {
        /// <summary>
        /// One-shot switch. PerformAutoDetection sets it back to false as soon as an input part is
        /// found, before checking whether any imported data exists, so a failed import attempt also
        /// uses it up.
        /// </summary>
        public bool PerformAutoDetection_AllowImportScanInfoInNextCall;

        private bool _isCurrentPathSegmented;
        /// <summary>
        /// Texture slot that GenerateGingivaAfterSegmentation strips from every gingiva copy. Being
        /// static, it is shared by all processor instances.
        /// </summary>
        public static int TextureId = 2;

        /// <summary>
        /// Null is read differently in two places. GenerateGingivaAfterSegmentation treats null as
        /// "generate" (GetValueOrDefault(true)), while
        /// GenerateGingivaAfterSegmentationOnFinalizeAction_MissingInThisTooth treats null as "not
        /// requested" and returns null.
        /// </summary>
        public bool? GenerateGingivaAfterSegmentationOnFinalizeAction = null;
        /// <summary>
        /// Teeth for which FinalizeActionForTooth builds a restorative model from the segmented
        /// tooth. A null list means none.
        /// </summary>
        public List<Tooth> GenerateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeeth;
        /// <summary>
        /// Written by FinalizeActionForTooth, which locks this dictionary with Monitor. It must be
        /// non-null whenever a tooth in the list above gets a new model, because Monitor.Enter
        /// throws on null.
        /// </summary>
        public Dictionary<Tooth, KeyValuePair<WeakReferenceT<ToothPart>, ToothPartType>> GenerateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeethRemoveInReattach;
        /// <summary>
        /// Null counts as true. When false, the multi-tooth SkippingWizardStep_IsAllowed also
        /// requires another applicable tooth that is segmented, not in the skip set and not itself
        /// skipped.
        /// </summary>
        public bool? SkippingWizardStep_IsAllowedForAllTeeth = null;
        public Dictionary<Tooth, bool?> SkippingWizardStep_MarkActiveRevertInReattachProcessor;
        /// <summary>
        /// Null means no jaw has been chosen yet, and WorksOnUpperJaw then falls back to whether
        /// upper applicable teeth exist. Once set, IsApplicableTooth and GetApplicableTeeth reject
        /// or drop teeth of the other jaw.
        /// </summary>
        protected bool? _workingOnUpperJaw = null;
        /// <summary>
        /// Passed by ref to the detection overload, so whatever that overload writes here carries
        /// over to later detection calls.
        /// </summary>
        private bool? DetectedTopologicalComponentsMode = null;
        /// <summary>
        /// Tooth centers found by PerformAutoDetection. GuessOcclusalAxis and GuessLingualAxis
        /// throw when the tooth has no entry here. GuessMesialAxis builds its direction from the
        /// centers of neighbouring teeth.
        /// </summary>
        private Dictionary<Tooth, Vec3> _teethCenters = new Dictionary<Tooth, Vec3>();
        private unsafe DentalBase.CompressedSegmentation* _compressedSegmentation;
        private unsafe DentalBase.SegmentedMargins* _segmentedMargins;
        private unsafe DentalBase.ToothSegmentationSeedPoints* _toothSegmentationLastSeedPoints;
        private Dictionary<int, SplineCurveDrawingInterface> _segmentedMarginDrawingInterfaces = null;
        private unsafe DentalBase.DeformationBackup* deformationBackup;
        private int _backupIndex;
        /// <summary>
        /// Nasal axis of the jaw captured at the first change made by
        /// SetAxisNasalByUserToProcessorAndJaw. It holds Vec3.Zero when the jaw had none, and
        /// UndoAction then clears the jaw axis instead of restoring it.
        /// </summary>
        private Vec3? AxisNasalBeforeThisProcessor = null;
        /// <summary>
        /// Maps each input part to the teeth that AddPossiblyApplicableToothForInputParts attached
        /// it to. UndoAction detaches the part from exactly those teeth.
        /// </summary>
        private readonly Dictionary<ToothPart, List<Tooth>> _undoActionRemovePartFromTeeth = new();
        /// <summary>
        /// Teeth registered through UndoActionRegisterAddedTooth. UndoAction drops their backups
        /// and parts, then removes them from the jaw.
        /// </summary>
        private readonly List<Tooth> _undoActionRemoveTeeth = new();
        /// <summary>
        /// Original reconstruction type per tooth. UndoAction writes a value back only when the
        /// tooth's current type differs from it.
        /// </summary>
        private readonly Dictionary<Tooth, ReconstructionType> _undoActionReconstructionTypes = new();

#region IDisposable Support

        /// <summary>
        /// Only delegates to ReleaseUnmanagedResources, so the disposing and finalizer branches of
        /// Dispose release the same resources.
        /// </summary>
        private void ReleaseResources()
        {
            ReleaseUnmanagedResources();
        }

        /// <summary>
        /// In both branches the base Dispose runs in a finally block. Base cleanup therefore still
        /// happens if releasing the native resources throws.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    ReleaseResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    ReleaseUnmanagedResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
#endregion

        /// <summary>
        /// Returns a map from tooth to center, or null when detection is disabled by settings or
        /// the input mesh is confidential. Centers from previously imported scan info are used once
        /// when every tooth has one. Otherwise it falls through to the overload that takes the
        /// input part. Any valid center ends up cached in _teethCenters for the axis guessing
        /// methods.
        /// </summary>
        public virtual Dictionary<Tooth, Vec3> PerformAutoDetection(List<Tooth> ApplicableAndPresentTeeth, CancellationToken cancelToken, string ProcessorTypeOrOtherRequestReasonForLoggingAndRPC, IProgress<string> progress)
        {
            #region Check ApplicationSettings
            // With the setting off, null is returned and _teethCenters is left unchanged.
            if (!Config.ApplicationSettings.MultiToothSegmentationPerformAutoDetectionAllowed)
            {
                GC.KeepAlive(this);
                return null;
            }
            #endregion

            // A null argument falls back to ApplicableTeethAndProbablyPresent, which leaves out
            // teeth with no input mesh and teeth whose shape is flagged or guessed as missing.
            List<Tooth> teeth = ApplicableAndPresentTeeth;
            if (ApplicableAndPresentTeeth == null)
                teeth = ApplicableTeethAndProbablyPresent;
            // Sorts in place, so a list passed in by the caller is reordered as well.
            ToothSorter.SortTeethAlongJaw(teeth);

            ToothPart tpInput = null;
            // Takes the first tooth in jaw order whose input mesh has triangles. If no tooth
            // qualifies, tpInput ends up as the last tooth's result, which may be null or empty.
            foreach (Tooth t in teeth)
            {
                tpInput = GetPartForInput(t);
                if (tpInput != null && tpInput.TriangleCount > 0)
                    break;

            }
            if (tpInput != null)
            {
                // Confidential or crypto-only meshes block detection completely. A session event
                // is logged and an error notification is shown before returning null.
                if (tpInput.OutputAsForgedMeshOnly || tpInput.IsConfidential || tpInput.SaveMeshToFileAllowCryptoOnly)
                {
                    ErrorReporting.AddSessionEvent("MultiToothSegmentationProcessorWithConfidentialMeshAsInputDenied" + "(Name=\"" + tpInput.Name + "\", FileName=\"" + tpInput.FileName + "\")");
                    SolverenNotification.Show(ConfigBase.Translation.StringFormat("CopyFromThisMeshNotAllowedDueToConfidentialFormat", tpInput.Name, tpInput.FileName), ConfigBase.Translation["CopyFromThisMeshNotAllowedDueToConfidentialFormat.Title"], MessageBoxImage.Error, true);
                    GC.KeepAlive(this);
                    return null;
                }
            }

            #region PerformAutoDetection using previously imported scan info
            if (PerformAutoDetection_AllowImportScanInfoInNextCall && tpInput != null)
            {
                // Cleared before HasData is checked, so the imported info is tried at most once
                // per time the flag is set, whatever the outcome.
                PerformAutoDetection_AllowImportScanInfoInNextCall = false;
                List<ToothSegmentationInformation> importedInfos = new List<ToothSegmentationInformation>();
                if (ToothSegmentationInformationMeshDataHandler.HasData(ToothSegmentationInformationMeshDataHandler.ScanInfoImport, tpInput))
                {
                    ToothSegmentationInformationMeshDataHandler.LoadData(ToothSegmentationInformationMeshDataHandler.ScanInfoImport, tpInput, ref importedInfos);
                    // There must be at least one imported entry per tooth. For example, five teeth
                    // need five or more entries; with fewer, the code skips straight to detection.
                    if (importedInfos != null && importedInfos.Count >= teeth.Count)
                    {
                        var results = new Dictionary<Tooth, Vec3>();
                        foreach (ToothSegmentationInformation x in importedInfos)
                        {
                            Vec3 v;

                            // Entries with NaN or infinite positions are ignored. Matching is by
                            // tooth number, and a later entry with the same number overwrites an
                            // earlier one.
                            if (!x.Position.isNaN_Or_Infinity)
                            {
                                foreach (Tooth tm in teeth)
                                {
                                    if (tm.ToothNumber == x.ToothNumber)
                                    {
                                        v = x.Position;
                                        results[tm] = v;
                                    }
                                }
                            }
                        }

                        // Centers are copied into _teethCenters one tooth at a time. If the third
                        // tooth lacks a position, the first two keep their imported centers, and
                        // detection below will not overwrite them.
                        bool allTeethFound = true;
                        foreach (Tooth th in teeth)
                        {
                            if (!results.ContainsKey(th))
                            {
                                allTeethFound = false;
                                break;
                            }

                            Vec3 pos = results[th];
                            _teethCenters[th] = pos;
                        }

                        if (allTeethFound)
                        {
                            string f = ")";
                            string f1 = ToothList.ToothNumbersForFileNames(teeth, true);
                            ErrorReporting.AddSessionEvent("MultiToothSegmentationProcessorPerformAutoDetectionUsingInformationFromScanInfo(Teeth=" + f1 + f);
                            GC.KeepAlive(this);
                            return results;
                        }
                    }
                }
            }
            #endregion
            // Computes centers by detection from the chosen input mesh.
            // DetectedTopologicalComponentsMode is passed by ref, so the overload can update it.
            Dictionary<Tooth, Vec3> res = PerformAutoDetection(teeth, tpInput, ref DetectedTopologicalComponentsMode, cancelToken, ProcessorTypeOrOtherRequestReasonForLoggingAndRPC, progress);
            if (res != null)
            {
                // ToArray takes a snapshot of the keys. Only teeth that still have no cached
                // center are filled, and NaN or infinite results are skipped.
                foreach (Tooth key in res.Keys.ToArray())
                {
                    if (!_teethCenters.ContainsKey(key))
                    {
                        Vec3 posC = res[key];
                        if (!posC.isNaN_Or_Infinity)
                            _teethCenters[key] = posC;
                    }
                }
            }
            GC.KeepAlive(this);
            return res;
        }

        /// <summary>
        /// Returns true, meaning plausible, when the setting disables the check and no override is
        /// requested, or when the tooth has no input mesh. Otherwise the native check tests the
        /// input mesh against the surface type derived from the tooth number.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool SegmentationPlausabilityCheck(Tooth t, [Optional, MarshalAs(UnmanagedType.U1)] bool evaluatetIgnoringApplicationSetting)
        {
            if (!evaluatetIgnoringApplicationSetting)
            {
                if (!Config.ApplicationSettings.MultiToothSegmentationPlausabilityCheck)
                {
                    GC.KeepAlive(this);
                    return true;
                }
            }
            ToothPart tpInput = GetPartForInput(t);
            if (tpInput is null)
            {
                GC.KeepAlive(this);
                return true;
            }

            bool result;

            DentalBaseDotNet.SurfaceType st = Module1.GetSurfaceTypeOfTooth(t.ToothNumber);
            result = Module1.IsMeshPlausibleForSurfaceType((DentalBase.IMesh*)tpInput.GetMesh(), st);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Walks the tooth's parts of the input types in order and returns the first usable one.
        /// Parts are skipped when they are empty, belong to one tooth or fewer, or are ScanDataCopy
        /// parts marked as created by copy and paste. Plain ScanData is also skipped when the tooth
        /// needs an abutment for its crown. Null means no usable input.
        /// </summary>
        public override ToothPart GetPartForInput(Tooth t)
        {
            if (t is null)
                return null;
            List<ToothPart> tpl = t.GetPartsOfTypes(GetInputParts());
            if (tpl != null && tpl.Count > 0)
            {
                foreach (var tptemp in tpl)
                {
                    if (tptemp.TriangleCount == 0)
                        continue;
                    if (tptemp.Teeth.Count <= 1)
                        continue;
                    if (tptemp.PartType == ToothPartType.ScanDataCopy && tptemp.GetMeshData_Int("CreatedByCopyAndPaste").GetValueOrDefault(0) > 0)
                        continue;
                    // A part is rejected here only when both hold: the tooth is
                    // AbutmentRequiredForCrown and the part is ScanData. Every other type is
                    // accepted for such teeth.
                    if (t.ImplantType != ImplantType.AbutmentRequiredForCrown || tptemp.PartType != ToothPartType.ScanData)
                    {
                        GC.KeepAlive(this);
                        return tptemp;
                    }
                }
                return null;
            }
            GC.KeepAlive(this);
            return null;
        }

        public virtual ToothPart GetCurrentInputPart(Tooth t)
        {
            return GetPartForInput(t);
        }

        /// <summary>
        /// Reads the user-defined occlusal direction stored on the input mesh under a key that
        /// includes the tooth number. Returns NaN when there is no input part or nothing is stored.
        /// </summary>
        public virtual Vec3 GetDefinedOcclusalAxisOrNaNOrZero(Tooth t)
        {
            ToothPart tp = GetCurrentInputPart(t);
            if (tp is null)
                return Vec3.NaN;
            var result = tp.GetMeshData_Direction(GetCorrectionMetaDataKeyForOcclusalAxis(t, true), true) ?? Vec3.NaN;
            GC.KeepAlive(this);
            return result;
        }

        public void SetDefinedOcclusalAxisOrNaNOrZero(Tooth t, Vec3 v)
        {
            ToothPart tp = GetCurrentInputPart(t);
            if (tp is not null)
            {
                // A NaN, infinite or zero vector clears the stored key rather than saving it.
                // Reading it back then gives NaN.
                if (!v.isNaN_Or_Infinity && !v.isZeroVector)
                {
                    tp.SetMeshData_Direction(GetCorrectionMetaDataKeyForOcclusalAxis(t, true), v, true, true);
                }
                else
                {
                    tp.ClearMeshData(GetCorrectionMetaDataKeyForOcclusalAxis(t, true));
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Tries sources in order. A user-defined axis is returned unchanged. Otherwise the tooth
        /// needs a cached center, and the estimated segmentation axis is tilted buccally according
        /// to the tooth's position in the arch. Throws when no estimate exists at all.
        /// </summary>
        public virtual Vec3 GuessOcclusalAxis(Tooth t, Vec3 locationIfKnownOrNaNToUseToothCenterList, Vec3 axisMesialIfKnownOrNaN)
        {
            if (t is null)
                throw new ArgumentNullException("tooth");

            Vec3 res = GetDefinedOcclusalAxisOrNaNOrZero(t);
            if (!res.isNaN_Or_Infinity && !res.isZeroVector)
            {
                GC.KeepAlive(this);
                return res;
            }

            if (!_teethCenters.ContainsKey(t))
                throw new ArgumentException("Tooth center not set", "tooth");

            // Only reached when no user axis is stored. The tooth must have a center by this
            // point, or the check above has already thrown.
            res = GetOrEstimateAxisOcclusalForSegmentation(t);
            if (!res.isNaN_Or_Infinity && !res.isZeroVector)
            {
                var mac = axisMesialIfKnownOrNaN;
                // A mesial axis given by the caller is used as is. Only a NaN or zero one makes
                // the method derive it from neighbouring centers through GuessMesialAxis.
                if (mac.isNaN_Or_Infinity || mac.isZeroVector)
                {
                    if (!_teethCenters.ContainsKey(t))
                        throw new ArgumentException("Tooth center not set", "tooth");
                    mac = GuessMesialAxis(t, locationIfKnownOrNaNToUseToothCenterList);
                }
                if (!mac.isNaN_Or_Infinity && !mac.isZeroVector)
                {
                    #region Correct Buccal Inclination
                    // The negated result of CalculateAxisBuccal. Subtracting it below therefore
                    // moves the occlusal axis toward the buccal direction.
                    Vec3 b = -t.CalculateAxisBuccal(mac, res);
                    if (!b.isNaN_Or_Infinity && !b.isZeroVector)
                    {
                        Vec3 vadd, vr;
                        double c, c2;
                        // The weight is c2 = cos^4((index - 7.5)·π/15), scaled by 0.5. At index
                        // 7.5 the weight is 0.5. At index 3, cos(-54°) ≈ 0.588 gives about 0.06.
                        // At indices 0 and 15 the cosine is 0, so no tilt is applied.
                        double cosIC = Math.Cos((t.ToothIntervalIndex - 7.5) * (float)Math.PI / 15.0); // position of the tooth in the dental arch
                        c = cosIC * cosIC;
                        c2 = c * c;
                        vadd = b * c2 * 0.5;
                        // The tilted vector is renormalized, so the result stays a unit direction
                        // even though a buccal component was added.
                        vr = res - vadd;
                        vr.Normalize();
                        GC.KeepAlive(this);
                        return vr;
                    }
                    #endregion

                    // If the buccal axis cannot be computed, the estimated occlusal axis is
                    // returned without the tilt.
                    GC.KeepAlive(this);
                    return res;
                }
                GC.KeepAlive(this);
                return res;
            }
            throw new Exception("No default occlusal direction found");
        }

        public virtual Vec3 GuessOcclusalAxis(Tooth t)
        {
            return GuessOcclusalAxis(t, Vec3.NaN, Vec3.NaN);
        }

        /// <summary>
        /// Derives lingual as the opposite of the buccal axis, taken from the mesial and occlusal
        /// axes and projected across the occlusal axis. The occlusal axis is the user-defined one
        /// or else the estimate. Throws with a specific message for each step that fails, and also
        /// when the tooth has no center.
        /// </summary>
        public virtual Vec3 GuessLingualAxis(Tooth t, Vec3 locationIfKnownOrNaNToUseToothCenterList)
        {
            if (t is null)
                throw new ArgumentNullException("tooth");
            if (!_teethCenters.ContainsKey(t))
                throw new ArgumentException("Tooth center not set", "tooth");

            Vec3 oad = GetDefinedOcclusalAxisOrNaNOrZero(t);
            if (oad.isNaN_Or_Infinity || oad.isZeroVector)
            {
                oad = GetOrEstimateAxisOcclusalForSegmentation(t);
            }
            if (!oad.isNaN_Or_Infinity && !oad.isZeroVector)
            {
                Vec3 lin;
                Vec3 mac = GuessMesialAxis(t, locationIfKnownOrNaNToUseToothCenterList);
                if (!mac.isNaN_Or_Infinity && !mac.isZeroVector)
                {
                    lin = t.CalculateAxisBuccal(mac, oad);
                    if (!lin.isNaN_Or_Infinity && !lin.isZeroVector)
                    {
                        Vec3 m;
                        // The plane is built from the occlusal direction. projectVector with it
                        // removes the buccal vector's component along the occlusal direction
                        // before the result is negated and normalized.
                        CPlane n = new(oad, 0.0);
                        m = n.projectVector(lin);
                        var res = -m.GetNormalized();
                        GC.KeepAlive(this);
                        return res;
                    }
                    throw new Exception("No lingual direction found because CalculateAxisBuccal failed");
                }
                throw new Exception("No lingual direction found because GuessMesialAxis failed");
            }
            throw new Exception("No occlusal direction found");
        }

        /// <summary>
        /// Fallback chain. First it uses the direction to the neighbour from GetNextInMesialDir, as
        /// is. Next it uses the negated direction to the neighbour from GetNextInDistalDir. Then,
        /// if a setting allows it, it scans the same quadrant by position, and finally it runs
        /// MesialAxisEstimator when allowed. Returns NaN when there is no input mesh, no location
        /// or no estimator.
        /// </summary>
        public virtual Vec3 GuessMesialAxis(Tooth t, Vec3 locationIfKnownOrNaNToUseToothCenterList, [MarshalAs(UnmanagedType.U1)] bool allowUseMesialAxisEstimator)
        {
            Tooth nextDistal;
            Tooth nextMesial;
            int i;
            int start;

            ToothPart tpInput = GetPartForInput(t);
            if (tpInput is null)
                return Vec3.NaN;

            // A NaN location is replaced with the tooth's cached center when one exists. If it is
            // still NaN, that NaN is returned as the result.
            if (locationIfKnownOrNaNToUseToothCenterList.isNaN_Or_Infinity && _teethCenters.ContainsKey(t))
                locationIfKnownOrNaNToUseToothCenterList = _teethCenters[t];
            if (locationIfKnownOrNaNToUseToothCenterList.isNaN_Or_Infinity)
            {
                GC.KeepAlive(this);
                return locationIfKnownOrNaNToUseToothCenterList;
            }

            // The neighbour is looked up while skipping MissingTooth teeth. When that neighbour
            // has no cached center, the lookup is repeated with no types skipped.
            nextDistal = t.GetNextInMesialDir(ReconstructionTypeCollection.MissingTooth);
            if (nextDistal is null || !_teethCenters.ContainsKey(nextDistal))
                nextDistal = t.GetNextInMesialDir(ReconstructionTypeCollection.None);
            if (nextDistal is not null && _teethCenters.ContainsKey(nextDistal))
            {
                Vec3 dirDist = _teethCenters[nextDistal] - locationIfKnownOrNaNToUseToothCenterList;
                Vec3 dirDistN = dirDist.GetNormalized();
                GC.KeepAlive(this);
                return dirDistN;
            }

            nextMesial = t.GetNextInDistalDir(ReconstructionTypeCollection.MissingTooth);
            if (nextMesial is null || !_teethCenters.ContainsKey(nextMesial))
                nextMesial = t.GetNextInDistalDir(ReconstructionTypeCollection.None);
            if (nextMesial is not null && _teethCenters.ContainsKey(nextMesial))
            {
                Vec3 dirMes = _teethCenters[nextMesial] - locationIfKnownOrNaNToUseToothCenterList;
                // Negated so that both neighbour cases point the same way along the arch: toward
                // the GetNextInMesialDir side.
                Vec3 dirMesN = -dirMes.GetNormalized();
                GC.KeepAlive(this);
                return dirMesN;
            }

            // Linear scan within the quadrant using the key quadrant*10 + position. For a tooth at
            // position 4 in quadrant 2, it tries 25 through 28 first and negates the result, then
            // tries only 23, because the downward loop stops at position 3.
            if (Config.ApplicationSettings.MultiToothSegmentationEstimateMesialAxisForMolarsAndPremolarsLinearly)
            {
                i = t.PositionInQuadrant;
                int quadrantBase = t.Quadrant * 10;
                for (start = i + 1; start <= 8; ++start)
                {
                    nextMesial = t.Jaw[start + quadrantBase];
                    if (nextMesial is not null && _teethCenters.ContainsKey(nextMesial))
                    {
                        Vec3 dirMes = _teethCenters[nextMesial] - locationIfKnownOrNaNToUseToothCenterList;
                        Vec3 dirMesN = -dirMes.GetNormalized();
                        GC.KeepAlive(this);
                        return dirMesN;
                    }
                }

                for (start = i - 1; start >= 3; --start)
                {
                    nextDistal = t.Jaw[start + quadrantBase];
                    if (nextDistal is not null && _teethCenters.ContainsKey(nextDistal))
                    {
                        Vec3 dirDist = _teethCenters[nextDistal] - locationIfKnownOrNaNToUseToothCenterList;
                        Vec3 dirDistN = dirDist.GetNormalized();
                        GC.KeepAlive(this);
                        return dirDistN;
                    }
                }
            }

            // GuessedAxesUpdate passes false here, so it can create one shared estimator per jaw
            // rather than one per tooth.
            if (!allowUseMesialAxisEstimator)
            {
                GC.KeepAlive(this);
                return Vec3.NaN;
            }

            bool estimationFailed = false;
            using MesialAxisEstimator mre = new MesialAxisEstimator();
            List<Tooth> jawTeeth = t.IsLower.GetValueOrDefault(false) ? tpInput.Jaw.LowerTeeth : tpInput.Jaw.UpperTeeth;
            mre.init(tpInput.Jaw, jawTeeth, false);
            Vec3 res = mre.getMesialEstimateForTooth(t, locationIfKnownOrNaNToUseToothCenterList, true, ref estimationFailed);
            GC.KeepAlive(this);
            return res;
        }

        public virtual Vec3 GuessMesialAxis(Tooth t, Vec3 locationIfKnownOrNaNToUseToothCenterList)
        {
            return GuessMesialAxis(t, locationIfKnownOrNaNToUseToothCenterList, true);
        }

        /// <summary>
        /// Recomputes the axes of already segmented teeth, lower jaw first and then upper. For each
        /// it takes the mesial axis from neighbour centers or a shared estimator, and the occlusal
        /// axis from the user value or a guess. Changes are written to the part's axes and
        /// metadata. Returns the parts that changed, or null when no teeth are given.
        /// </summary>
        public virtual List<ToothPart> GuessedAxesUpdate([MarshalAs(UnmanagedType.U1)] bool onlyUpdateMesialAxis, List<Tooth> teethToPossibleUpdate)
        {
            if (teethToPossibleUpdate != null && teethToPossibleUpdate.Count != 0)
            {
                List<ToothPart> rvd = new List<ToothPart>();
                var cpo = default(MesialAxisEstimator);
                int z2 = 0;
                while (z2 <= 1)
                {
                    List<Tooth> j;
                    // Convert.ToBoolean(0) is false, so the first pass takes the lower teeth, as
                    // in GetApplicableTeeth, and the second pass takes the upper teeth.
                    j = ToothList.GetLowerOrUpperTeeth(teethToPossibleUpdate, Convert.ToBoolean(z2));
                    if (j.Count != 0)
                    {
                        // Reset for each jaw. The estimator is initialised with that jaw's teeth
                        // and is disposed in the finally block when the jaw is done.
                        cpo = null;
                        ToothSorter.SortTeethAlongJaw(j);
                        try
                        {
                            foreach (Tooth t in j)
                            {
                                ToothPart tp = GetSegmentedToothPart(t);
                                if (tp is not null && tp.TriangleCount != 0)
                                {
                                    Vec3 posC = tp.Location;
                                    // Centers come from the segmented part's location, not from
                                    // _teethCenters. Neighbour lookups still need those neighbours
                                    // in _teethCenters.
                                    var mac = GuessMesialAxis(t, posC, false);
                                    if (mac.isNaN_Or_Infinity || mac.isZeroVector)
                                    {
                                        if (cpo is null)
                                        {
                                            cpo = new MesialAxisEstimator();
                                            cpo.init(t.Jaw, t.IsLower.GetValueOrDefault(false) ? t.Jaw.LowerTeeth : t.Jaw.UpperTeeth, false);
                                        }
                                        bool estimationFailed = false;
                                        mac = cpo.getMesialEstimateForTooth(t, tp.Location, true, ref estimationFailed);
                                        // A tooth whose estimate fails is left untouched and is
                                        // not added to the result.
                                        if (estimationFailed)
                                            continue;
                                    }

                                    if (!mac.isNaN_Or_Infinity && !mac.isZeroVector)
                                    {
                                        Vec3 oad = GetDefinedOcclusalAxisOrNaNOrZero(t);

                                        if (oad.isNaN_Or_Infinity || oad.isZeroVector)
                                        {
                                            // GuessOcclusalAxis throws when the tooth has no
                                            // cached center. The catch below then ends the pass
                                            // for the whole jaw, but parts already updated stay
                                            // changed and stay in rvd.
                                            oad = GuessOcclusalAxis(t, tp.Location, mac);
                                        }

                                        #region Stick to guessed mesial axis orthogonal to occlusal axis
                                        // With this setting on, the mesial axis is made orthogonal
                                        // to the occlusal axis and renormalized before the
                                        // comparison below.
                                        if (Config.ApplicationSettings.MultiToothSegmentationEstimateAllGuessedAxesAgainAtTheEndOfCalculationProjectToAxisO && !oad.isNaN_Or_Infinity && !oad.isZeroVector)
                                        {
                                            Vec3 vto = mac.GetOrthogonalized(oad);
                                            mac = vto.GetNormalized();
                                        }
                                        #endregion

                                        bool changed = false;
                                        // Writes only when the stored axis is NaN or zero, or
                                        // differs beyond single-precision tolerance. The same
                                        // vector goes to AxisMesial and to both metadata keys.
                                        if (tp.AxisMesial.isNaN_Or_Infinity || tp.AxisMesial.isZeroVector || !mac.isAlmostEqual_SinglePrecision(tp.AxisMesial))
                                        {
                                            tp.AxisMesial = mac;
                                            tp.SetMeshData_Direction("MesialDirection", mac, true, true);
                                            tp.SetMeshData_Direction("ToothSegmentationAxisMesial", mac, true, true);
                                            changed = true;
                                        }

                                        // The occlusal axis is written only when mesial-only mode
                                        // is off. A stored occlusal axis is replaced when it is
                                        // NaN or differs; a stored zero vector that is not NaN is
                                        // compared like any other value.
                                        if (!onlyUpdateMesialAxis && !oad.isNaN_Or_Infinity && !oad.isZeroVector && (tp.AxisOcclusal.isNaN_Or_Infinity || !oad.isAlmostEqual_SinglePrecision(tp.AxisOcclusal)))
                                        {
                                            tp.AxisOcclusal = oad;
                                            tp.SetMeshData_Direction("OcclusalDirection", oad, true, true);
                                            tp.SetMeshData_Direction("ToothSegmentationAxisOcclusal", oad, true, true);
                                            changed = true;
                                        }

                                        if (changed)
                                            rvd.Add(tp);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors are reported, not rethrown. The method still returns rvd with
                            // whatever changed before the failure.
                            ErrorReporting.HandleException(new Exception("MultiToothSegmentationProcessor::GuessedAxesUpdate", ex));
                        }
                        finally
                        {
                            cpo?.Dispose();
                        }
                    }
                    z2 += 1;
                }
                GC.KeepAlive(this);
                return rvd;
            }
            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// Uses the two-argument overload with false.
        /// </summary>
        public void ClearCorrection(Tooth t)
        {
            ClearCorrection(t, false);
        }

        /// <summary>
        /// Covers only the teeth of the working jaw, as chosen by WorksOnUpperJaw.
        /// </summary>
        public void ClearCorrectionForAllTeeth()
        {
            foreach (Tooth t in ApplicableTeethConsideringWorksOnUpperJaw)
            {
                ClearCorrection(t);
            }
        }

        /// <summary>
        /// Never returns true. It returns false for a tooth of the other jaw once the jaw is fixed,
        /// and null otherwise. Its real effect is lowering toothPriority to 0 for teeth that are
        /// already done or need no work.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            bool? isUpper;
            ToothPart tp;

            if (t is not null)
            {
                if (_workingOnUpperJaw.HasValue)
                {
                    isUpper = t.IsUpper;
                    if (!isUpper.HasValue || isUpper.Value != _workingOnUpperJaw.Value)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                }

                // Teeth with ReconstructionType.None return before any priority rule, so their
                // priority is not changed.
                if (t.ReconstructionType == ReconstructionType.None)
                {
                    GC.KeepAlive(this);
                    return null;
                }

                // Priority drops to 0 when the tooth is already segmented, when it is skipped and
                // skipping is allowed, when it has no usable input mesh, or when its shape is
                // guessed as missing from the scan.
                if (HasSegmentedToothPartAndGingivaIfRequiredForWizardPriorityCheck(t, true))
                {
                    toothPriority = 0;
                }

                if (SkippingWizardStep_IsActive(t))
                {
                    var skipCache = SkippingWizardStep_IsAllowed(t);
                    if (skipCache.GetValueOrDefault(true) == true)
                    {
                        toothPriority = 0;
                    }
                }

                tp = GetPartForInput(t);
                if (tp is null)
                {
                    toothPriority = 0;
                }
                else
                {
                    if (ToothShapeMissingInInputMeshMarker_GuessByReconstructionTypeAndImplantType(t, tp).GetValueOrDefault(false) == true)
                    {
                        toothPriority = 0;
                    }
                }
            }

            GC.KeepAlive(this);
            return (bool?)null;
        }

        /// <summary>
        /// An empty collection: no reconstruction type makes a tooth unsuitable for this step.
        /// </summary>
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return new ReconstructionTypeCollection();
        }

        /// <summary>
        /// Attaches each input part of known jaw side to teeth of that side that lack it. A tooth
        /// qualifies when it has no part of that type and its reconstruction type is neither None
        /// nor Pontic_but_not_in_extraction_plan. The jaw comes from the first applicable tooth.
        /// Returns null without calling the base when nothing is applicable.
        /// </summary>
        public override List<Tooth> AddPossiblyApplicableToothForInputParts([MarshalAs(UnmanagedType.U1)] bool onlyFirstPartForEachTooth)
        {
            if (ApplicableTeeth.Count == 0)
            {
                GC.KeepAlive(this);
                return null;
            }
            Jaw jaw = ApplicableTeeth[0].Jaw;
            foreach (ToothPart iit in GetAllPartsForInput(onlyFirstPartForEachTooth))
            {
                // Parts whose jaw side is unknown are not spread to any tooth.
                bool? isUpper = iit.IsUpper;
                if (isUpper.HasValue)
                {
                    var rt = new List<Tooth>();
                    IList<Tooth> ip = iit.IsUpper == true ? jaw.UpperTeeth : jaw.LowerTeeth;
                    foreach (Tooth tm in ip)
                    {
                        if (!tm.IsPart(iit) && tm[iit.PartType] is null && tm.ReconstructionType != ReconstructionType.None && tm.ReconstructionType != ReconstructionType.Pontic_but_not_in_extraction_plan)
                        {
                            rt.Add(tm);
                            tm.AddPart(iit);
                        }
                    }
                    if (rt.Count > 0)
                    {
                        string j = ")";
                        string j1 = ToothList.ToothNumbersForFileNames(rt, true);
                        string j2 = ", AddedToTeeth=";
                        string j3 = iit.PartType.ToString();
                        ErrorReporting.AddSessionEvent("MultiToothSegmentationProcessorAddedPartToTeeth" + "(PartType=" + j3 + j2 + j1 + j);
                        // A part already in the map keeps its first list of teeth. Undo then
                        // detaches it from those teeth.
                        if (!_undoActionRemovePartFromTeeth.ContainsKey(iit))
                        {
                            _undoActionRemovePartFromTeeth[iit] = new List<Tooth>(rt);
                        }
                    }
                }
            }
            GC.KeepAlive(this);
            return base.AddPossiblyApplicableToothForInputParts(onlyFirstPartForEachTooth);
        }

        /// <summary>
        /// A null list gives null. Teeth without a part of their segmented type are left out rather
        /// than added as nulls.
        /// </summary>
        public virtual List<ToothPart> GetAllSegmentedTeeth(List<Tooth> teeth)
        {
            if (teeth is null)
                return null;

            List<ToothPart> tpl = new List<ToothPart>();
            foreach (Tooth t in teeth)
            {
                var tp = t[GetSegmentedToothPartType(t)];
                if (tp is not null)
                    tpl.Add(tp);
            }
            GC.KeepAlive(this);
            return tpl;
        }

        public virtual List<ToothPart> GetAllSegmentedTeeth()
        {
            return GetAllSegmentedTeeth(ApplicableTeethConsideringWorksOnUpperJaw);
        }

        /// <summary>
        /// Static, so it ignores any override of GetSegmentedToothPartTypes.
        /// GenerateGingivaAfterSegmentation uses it as a fallback lookup.
        /// </summary>
        public static ToothPartTypeCollection GetSegmentedToothPartTypesForAllInstancesAndUseCases()
        {
            return new ToothPartTypeCollection(ToothPartType.ToothModelHasV3dSettingsAndIsTooth, ToothPartType.StandardImplantCompatibleToothAsLogicalAbutment, ToothPartType.AbutmentAsLogicalTooth);
        }

        public virtual ToothPartTypeCollection GetSegmentedToothPartTypes()
        {
            var res = GetSegmentedToothPartTypesForAllInstancesAndUseCases();
            GC.KeepAlive(this);
            return res;
        }

        /// <summary>
        /// Returns the type of the tooth's existing segmented part when there is one. Otherwise it
        /// returns the first type of the collection, ToothModelHasV3dSettingsAndIsTooth when the
        /// collection is not overridden.
        /// </summary>
        public virtual ToothPartType GetSegmentedToothPartType(Tooth t)
        {
            ToothPart tp;
            ToothPartTypeCollection tpt = GetSegmentedToothPartTypes();
            tp = t.GetPartByType(tpt);
            if (tp is not null)
            {
                ToothPartType res = tp.PartType;
                GC.KeepAlive(this);
                return res;
            }
            else
            {
                ToothPartType res = tpt[0];
                GC.KeepAlive(this);
                return res;
            }
        }

        public virtual ToothPart GetSegmentedToothPart(Tooth t)
        {
            if (t is null)
                return null;

            var tp = t[GetSegmentedToothPartType(t)];
            GC.KeepAlive(this);
            return tp;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool HasSegmentedToothPart(Tooth t)
        {
            return GetSegmentedToothPart(t) is not null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool HasSegmentedToothPartAndGingivaIfRequiredForWizardPriorityCheck(Tooth t)
        {
            return HasSegmentedToothPartAndGingivaIfRequiredForWizardPriorityCheck(t, true);
        }

        /// <summary>
        /// Returns false when there is no segmented part. With the gingiva check setting on and
        /// this tooth lacking gingiva, it is still false unless checkProcessorUsedFlag is true and
        /// the part was made by this processor type. With checkProcessorUsedFlag false, missing
        /// gingiva always means false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool HasSegmentedToothPartAndGingivaIfRequiredForWizardPriorityCheck(Tooth t, [MarshalAs(UnmanagedType.U1)] bool checkProcessorUsedFlag)
        {
            if (!HasSegmentedToothPart(t))
                return false;

            var tps = GetSegmentedToothPart(t);

            if (tps is null)
                return false;

            if (Config.ApplicationSettings.MultiToothSegmentationWizardCheckForMissingGingivaSegmentation)
            {
                // MissingInThisTooth returns null when gingiva generation is not requested, so in
                // that case the tooth passes.
                bool? tpg = GenerateGingivaAfterSegmentationOnFinalizeAction_MissingInThisTooth(t);
                if (tpg.GetValueOrDefault(false) == true)
                {
                    if (!checkProcessorUsedFlag || !tps.GetProcessorsUsed(GetType()))
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Plain accessor for _isCurrentPathSegmented with no side effects.
        /// </summary>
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

        public static Vec3 GetOrEstimateAxisOcclusalForSegmentation(Tooth t)
        {
            return t.GetAxisOcclusalForSegmentationOrNaN(false, true, true);
        }

        /// <summary>
        /// Chooses which teeth of a request the step applies to, one jaw at a time. A null or empty
        /// request is returned as given, and a jaw needing a tilt project gives an empty list. When
        /// the request spans both jaws, each jaw is evaluated by a recursive call and the first jaw
        /// with unfinished, non-skipped teeth wins, upper first. For a single jaw, teeth without
        /// input are dropped and priority is raised when segmentation is still needed.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (tryTeeth is not null && tryTeeth.Count != 0)
            {
                if (tryTeeth[0].Jaw.TiltProjectRequired == true)
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
                List<Tooth> applicableTeethUpper, applicableTeethLower;
                List<Tooth> teethRes;
                List<Tooth> tryTeethUpper;
                List<Tooth> tryTeethLower;
                int priorityUpper, priorityLower;
                bool hadPartOk;
                List<Tooth> lb;
                Tooth[] xs;
                tryTeethLower = ToothList.GetLowerOrUpperTeeth(tryTeeth, false);
                tryTeethUpper = ToothList.GetLowerOrUpperTeeth(tryTeeth, true);
                if (_workingOnUpperJaw.HasValue)
                {
                    if (_workingOnUpperJaw.Value == true)
                        lb = tryTeethLower;
                    else
                        lb = tryTeethUpper;
                    // With a fixed jaw, the list for the other jaw is emptied here, so only the
                    // working jaw's teeth reach the checks below.
                    if (lb is not null && lb.Count > 0)
                        lb.Clear();
                }

                if (tryTeethLower.Count == 0 && tryTeethUpper.Count == 0)
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }

                priorityLower = -1;
                priorityUpper = -1;

                if (tryTeethLower.Count > 0 && tryTeethUpper.Count > 0)
                {
                    // Each recursive call receives a single jaw's list, so it takes the single-jaw
                    // path below and never recurses again.
                    applicableTeethLower = GetApplicableTeeth(tryTeethLower, ref priorityLower);

                    applicableTeethUpper = GetApplicableTeeth(tryTeethUpper, ref priorityUpper);
                    if (_workingOnUpperJaw.HasValue)
                    {
                        List<Tooth> teethOfWorkingJaw;
                        if (_workingOnUpperJaw.Value == true)
                            teethOfWorkingJaw = applicableTeethUpper;
                        else
                            teethOfWorkingJaw = applicableTeethLower;
                        GC.KeepAlive(this);
                        return teethOfWorkingJaw;
                    }

                    if (applicableTeethUpper.Count > 0)
                    {
                        // Enumerable.All is true on an empty sequence. A jaw whose applicable
                        // teeth are all skipped therefore counts as finished.
                        if (Enumerable.All(WhereSkippingWizardStepIsNOTActive(applicableTeethUpper), HasSegmentedToothPartAndGingivaIfRequiredForWizardPriorityCheck) == false)
                        {
                            priority = priorityUpper;
                            GC.KeepAlive(this);
                            return applicableTeethUpper;
                        }
                    }
                    if (applicableTeethLower.Count > 0)
                    {
                        if (Enumerable.All(WhereSkippingWizardStepIsNOTActive(applicableTeethLower), HasSegmentedToothPartAndGingivaIfRequiredForWizardPriorityCheck) == false)
                        {
                            priority = priorityLower;
                            GC.KeepAlive(this);
                            return applicableTeethLower;
                        }
                    }

                    // Reached only when neither jaw has unfinished teeth. If only one jaw has
                    // applicable teeth, that jaw is returned with priority 0. If both do, the
                    // result is an empty list.
                    if (applicableTeethUpper.Count > 0 && applicableTeethLower.Count == 0)
                    {
                        priority = 0;
                        GC.KeepAlive(this);
                        return applicableTeethUpper;
                    }

                    if (applicableTeethLower.Count > 0 && applicableTeethUpper.Count == 0)
                    {
                        priority = 0;
                        GC.KeepAlive(this);
                        return applicableTeethLower;
                    }

                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }

                teethRes = base.GetApplicableTeeth(tryTeeth, ref priority);
                // eq is 1 when the single jaw present is the upper one. The check below rejects
                // the request when it does not match the fixed working jaw.
                int eq = tryTeethUpper.Count > 0 ? 1 : 0;
                if (_workingOnUpperJaw.HasValue)
                {
                    if (_workingOnUpperJaw.Value ? eq != 1 : eq != 0)
                    {
                        GC.KeepAlive(this);
                        return new List<Tooth>();
                    }
                    else
                    {
                        return teethRes;
                    }
                }

                hadPartOk = false;
                // A snapshot array is used because teethRes is modified inside the loop.
                xs = teethRes.ToArray();
                int x = 0;
                if (0 < xs.Length)
                {
                    do
                    {
                        Tooth t = xs[x];
                        ToothPart tp = GetPartForInput(t);
                        if (tp is null)
                        {
                            teethRes.Remove(t);
                        }
                        else
                        {
                            if (!hadPartOk)
                            {
                                // The occlusal estimate is computed only until one tooth gives a
                                // non-NaN, non-zero axis. After that, the loop only checks
                                // segmentation status.
                                Vec3 z = GetOrEstimateAxisOcclusalForSegmentation(t);
                                if (!z.isNaN_Or_Infinity)
                                {
                                    if (!z.isZeroVector)
                                        hadPartOk = true;
                                }
                            }
                            if (!HasSegmentedToothPartAndGingivaIfRequiredForWizardPriorityCheck(t))
                            {
                                // Skipped teeth whose skip is allowed do not raise the priority.
                                // Any other unsegmented tooth sets it to HighPriority.
                                bool noSegmentationNeeded = SkippingWizardStep_IsActive(t) && SkippingWizardStep_IsAllowed(t).GetValueOrDefault(true) == true;
                                if (!noSegmentationNeeded)
                                    priority = HighPriority;
                            }
                        }
                        ++x;
                    }
                    while (x < xs.Length);
                }

                // Without a single usable occlusal estimate, the list is emptied, but only while
                // no jaw is fixed.
                if (!hadPartOk && !_workingOnUpperJaw.HasValue)
                    teethRes.Clear();
                GC.KeepAlive(this);
                return teethRes;
            }
            GC.KeepAlive(this);
            return tryTeeth;
        }

        /// <summary>
        /// The segmented tooth types plus GingivaAlternative, PreparationMargin and
        /// MaxillaFemaleGawa, the types this step may create or replace directly.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection tpa = GetSegmentedToothPartTypes();
            var tpb = new ToothPartTypeCollection(ToothPartType.GingivaAlternative, ToothPartType.PreparationMargin, ToothPartType.MaxillaFemaleGawa);
            var tpc = tpa.Join(tpb);
            GC.KeepAlive(this);
            return tpc;
        }

        /// <summary>
        /// Restorative model types that the step may affect as a consequence, for example through
        /// FinalizeActionForTooth.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            ToothPartTypeCollection ta = ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation;
            ToothPartTypeCollection tb = ToothPartTypeCollection.OrthoPlanRestorativeToothModels;
            ToothPartTypeCollection tc = ta.Join(tb);
            GC.KeepAlive(this);
            return tc;
        }

        /// <summary>
        /// GetPartForInput and the priority logic draw their candidate meshes from these three
        /// types.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            var res = new ToothPartTypeCollection(ToothPartType.ScanData, ToothPartType.AlternativeScanData, ToothPartType.SegmentationInput);
            GC.KeepAlive(this);
            return res;
        }

        /// <summary>
        /// Unlike GetSegmentedToothPart, this always looks up the first segmented type and ignores
        /// which type the tooth actually has.
        /// </summary>
        public virtual ToothPart GeneratedToothPart(Tooth t)
        {
            if (t is null)
                return null;
            ToothPartTypeCollection tpt = GetSegmentedToothPartTypes();
            var res = t[tpt[0]];
            GC.KeepAlive(this);
            return res;
        }

        public List<Tooth> ApplicableTeethConsideringWorksOnUpperJaw
        {
            get
            {
                if (WorksOnUpperJaw)
                {
                    return ApplicableTeethUpper;
                }
                else
                {
                    return ApplicableTeethLower;
                }
            }
        }

        /// <summary>
        /// Filters the working jaw's applicable teeth. It keeps a tooth only when it has an input
        /// mesh and its missing-shape marker is not true, whether stored or guessed; a null marker
        /// counts as present. Removal acts on the list object returned by ApplicableTeethUpper or
        /// ApplicableTeethLower, and no copy is made here.
        /// </summary>
        public List<Tooth> ApplicableTeethAndProbablyPresent
        {
            get
            {
                List<Tooth> t = ApplicableTeethConsideringWorksOnUpperJaw;
                if (t is not null && t.Count > 0)
                {
                    Tooth[] xs = t.ToArray();
                    int x = 0;
                    if (0 < xs.Length)
                    {
                        do
                        {
                            Tooth tt = xs[x];
                            var tp = GetPartForInput(tt);
                            bool keep = false;
                            if (tp is not null)
                            {
                                bool? mt = ToothShapeMissingInInputMeshMarker_GetOrGuess(tt, tp);
                                keep = mt.GetValueOrDefault(false) == false;
                            }
                            if (!keep)
                                t.Remove(tt);
                            ++x;
                        }
                        while (x < xs.Length);
                    }

                    GC.KeepAlive(this);
                    return t;
                }

                GC.KeepAlive(this);
                return t;
            }
        }

        public bool IsWorksOnUpperJawAlreadyDefined
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool t = _workingOnUpperJaw.HasValue;
                GC.KeepAlive(this);
                return t;
            }
        }

        public bool WorksOnUpperJaw
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                if (_workingOnUpperJaw.HasValue)
                {
                    bool t = _workingOnUpperJaw.Value;
                    GC.KeepAlive(this);
                    return t;
                }
                else
                {
                    // With no jaw fixed, the upper jaw is assumed as soon as it has at least one
                    // applicable tooth.
                    bool t = ApplicableTeethUpper.Count > 0;
                    GC.KeepAlive(this);
                    return t;
                }
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // Compares the effective side before and after. For example, when the value was
                // null with upper teeth present, the effective side was already upper, so setting
                // true does not flush the applicable teeth cache.
                bool wasUpper = WorksOnUpperJaw;

                _workingOnUpperJaw = value;

                if (wasUpper != WorksOnUpperJaw)
                {
                    ApplicableTeethFlushCache();
                }
            }
        }

        /// <summary>
        /// For a listed tooth that has a segmented part, builds a restorative model from that part.
        /// The ortho-plan flag is set when the segmented type is an ortho restorative plan part.
        /// The new part is remembered through a weak reference under the tooth, so it can be
        /// removed when the tooth is reattached.
        /// </summary>
        public override void FinalizeActionForTooth(Tooth t)
        {
            ToothPart tps = GetSegmentedToothPart(t);
            if (tps is not null)
            {
                if (GenerateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeeth is not null && GenerateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeeth.Contains(t))
                {
                    WeakReferenceT<ToothPart> wr;
                    KeyValuePair<WeakReferenceT<ToothPart>, ToothPartType> wv;
                    ToothPart rt;
                    ToothPartType vtpt = tps.PartType;
                    bool ak = ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(vtpt);
                    ToothPartType? x = null;
                    rt = GetSegmentedToothPart(t);
                    ToothPart ai = GenerateRestorativeToothModelFromSegmentedToothModel(t, rt, x, ak, false, this);

                    // Nothing is recorded when generation returned nothing, when it returned the
                    // segmented part itself, or when the new part is already held by the undo
                    // backup.
                    if (ai is not null && (tps != ai) && !UndoActionBackup.IsPartInBackupByReferenceCheckOnly(ai))
                    {
                        // The dictionary itself serves as the lock, so writes from this method are
                        // serialized with any other code locking the same object.
                        Monitor.Enter(GenerateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeethRemoveInReattach);
                        wr = new WeakReferenceT<ToothPart>(ai);
                        wv = new KeyValuePair<WeakReferenceT<ToothPart>, ToothPartType>(wr, ai.PartType);
                        GenerateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeethRemoveInReattach[t] = wv;
                        Monitor.Exit(GenerateRestorativeToothModelsAfterSegmentationOnFinalizeActionForTheseTeethRemoveInReattach);
                    }
                }

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Undo runs in this order: reconstruction types are restored; segmented parts created by
        /// the step are removed and corrections are cleared; the nasal axis is restored; parts
        /// added to teeth are detached; added teeth are deleted; and finally the base undo runs.
        /// </summary>
        public override void UndoAction()
        {
            List<Tooth> ti;
            foreach (Tooth tit in _undoActionReconstructionTypes.Keys)
            {
                if (tit.ReconstructionType != _undoActionReconstructionTypes[tit])
                {
                    string ti1 = ")";
                    string ti3 = ", RecoTypeUndo=";
                    string ti4 = _undoActionReconstructionTypes[tit].ToString();
                    string ti5 = ", RecoType=";
                    string ti6 = tit.ReconstructionType.ToString();
                    object ti8 = tit.ToothNumber;
                    ErrorReporting.AddSessionEvent("MultiToothSegmentationProcessorUndoReconstructionType" + "(Tooth=" + ti8 + ti3 + ti4 + ti5 + ti6 + ti1);
                    tit.ReconstructionType = _undoActionReconstructionTypes[tit];
                }
            }
            foreach (Tooth t2 in ApplicableTeeth)
            {
                foreach (ToothPart tci in t2.GetAllPartsByType(GetSegmentedToothPartType(t2)))
                {
                    // Parts still referenced by the undo backup are kept, so the backup can
                    // restore them.
                    if (!UndoActionBackup.IsPartInBackupByReferenceCheckOnly(tci))
                        GetJaw().RemovePart(tci);
                }
                ClearCorrection(t2);
            }
            // Only has a value if the step changed the nasal axis. A zero or NaN captured value
            // means the jaw had no axis before, so it is reset to null.
            if (AxisNasalBeforeThisProcessor.HasValue)
            {
                Vec3 sm2 = AxisNasalBeforeThisProcessor.Value;
                if (!sm2.isNaN_Or_Infinity && !sm2.isZeroVector)
                {
                    GetJaw().AxisNasal = AxisNasalBeforeThisProcessor;
                }
                else
                {
                    GetJaw().AxisNasal = null;
                }
            }
            foreach (ToothPart tpp in _undoActionRemovePartFromTeeth.Keys)
            {
                ti = _undoActionRemovePartFromTeeth[tpp];
                if (ti is not null && ti.Count > 0)
                {
                    string ip = ")";
                    string ip1 = ToothList.ToothNumbersForFileNames(ti, true);
                    string ip2 = ", AddedToTeeth=";
                    string ip3 = Convert.ToString(tpp.PartType);
                    ErrorReporting.AddSessionEvent("MultiToothSegmentationProcessorAddedPartToTeethUndo" + "(PartType=" + ip3 + ip2 + ip1 + ip);
                    foreach (Tooth t1 in ti)
                    {
                        t1.RemovePart(tpp);
                    }
                }
            }
            // Cleared after use, so a second undo does not detach the same parts again.
            _undoActionRemovePartFromTeeth.Clear();
            if (_undoActionRemoveTeeth.Count > 0)
            {
                string ip = ")";
                string ip1 = ToothList.ToothNumbersForFileNames(_undoActionRemoveTeeth, true);
                ErrorReporting.AddSessionEvent("MultiToothSegmentationProcessorAddedTeethUndo" + "(AddedTeeth=" + ip1 + ip);
                foreach (Tooth t1 in _undoActionRemoveTeeth)
                {
                    // The backup is dropped first, then the tooth loses all its parts, and only
                    // then is it removed from the jaw.
                    UndoActionBackup.RemoveBackup(t1, true);
                    t1.RemoveAllParts();
                    GetJaw().RemoveTooth(t1);
                }
            }
            base.UndoAction();
        }

        /// <summary>
        /// Null teeth and duplicates are ignored, so each added tooth is deleted at most once on
        /// undo.
        /// </summary>
        public virtual void UndoActionRegisterAddedTooth(Tooth t)
        {
            if (t is not null)
            {
                if (!_undoActionRemoveTeeth.Contains(t))
                    _undoActionRemoveTeeth.Add(t);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool WasToothAddedByThisProcessor(Tooth t)
        {
            bool res = _undoActionRemoveTeeth.Contains(t);
            GC.KeepAlive(this);
            return res;
        }

        public virtual bool? GenerateGingivaAfterSegmentationOnFinalizeActionDefaultValue
        {
            get
            {
                bool? res = true;
                GC.KeepAlive(this);
                return res;
            }
        }

        /// <summary>
        /// Returns MaxillaFemaleGawa for any teeth. A derived class that returns null disables
        /// gingiva generation, because GenerateGingivaAfterSegmentation treats
        /// default(ToothPartType) as "off".
        /// </summary>
        public virtual ToothPartType? GenerateGingivaAfterSegmentationPartType(List<Tooth> teeth)
        {
            ToothPartType? res = ToothPartType.MaxillaFemaleGawa;
            return res;
        }

        /// <summary>
        /// Types that count as existing gingiva. They are used to detect whether gingiva is missing
        /// and to find earlier generated gingiva to delete.
        /// </summary>
        public virtual ToothPartTypeCollection GenerateGingivaAfterSegmentationPartTypesKnown()
        {
            var res = new ToothPartTypeCollection(ToothPartType.MaxillaFemaleGawa, ToothPartType.GingivaAlternative, ToothPartType.MaxillaFemaleGawa);
            GC.KeepAlive(this);
            return res;
        }

        /// <summary>
        /// Returns null when generation is not requested (null or false) or no gingiva types are
        /// known. Returns true when the tooth has none of the known gingiva types, and false when
        /// it has one.
        /// </summary>
        public virtual bool? GenerateGingivaAfterSegmentationOnFinalizeAction_MissingInThisTooth(Tooth t)
        {
            if (!GenerateGingivaAfterSegmentationOnFinalizeAction.GetValueOrDefault(false))
            {
                GC.KeepAlive(this);
                return null;
            }

            var tptskn = GenerateGingivaAfterSegmentationPartTypesKnown();
            if (tptskn is null || tptskn.Count == 0)
            {
                GC.KeepAlive(this);
                return null;
            }
            if (t.GetPartByType(tptskn) is null)
            {
                GC.KeepAlive(this);
                return true;
            }
            else
            {
                return false;
            }
        }

        public AsyncOperationWatchDog WatchDog
        {
            get
            {
                return WatchDogOfAsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun;
            }
        }

        /// <summary>
        /// Prefix shared by all correction keys. Overriding it renames every key built below.
        /// </summary>
        public virtual string CorrectionMetaDataKeyPrefix
        {
            get
            {
                return "ToothSegmentation";
            }
        }

        public virtual string CorrectionMetaDataKey
        {
            get
            {
                string res2 = "_ToothCorrection";
                string res1 = CorrectionMetaDataKeyPrefix + res2;
                GC.KeepAlive(this);
                return res1;
            }
        }

        /// <summary>
        /// Tooth 14 gives "ToothSegmentation_ToothCorrection14", with no separator before the
        /// number.
        /// </summary>
        public virtual string GetCorrectionMetaDataKey(Tooth t)
        {
            string res2 = Convert.ToString(t.ToothNumber);
            string res1 = CorrectionMetaDataKey + res2;
            GC.KeepAlive(this);
            return res1;
        }

        /// <summary>
        /// With the number included, tooth 14 gives
        /// "ToothSegmentation_ToothCorrection_UserDefinedOcclusalDirection_14". This is the key
        /// read and written by the occlusal axis getters and setters.
        /// </summary>
        public virtual string GetCorrectionMetaDataKeyForOcclusalAxis(Tooth t, [MarshalAs(UnmanagedType.U1)] bool includeToothNumber)
        {
            string res2 = "_UserDefinedOcclusalDirection";
            string res1 = CorrectionMetaDataKey + res2;
            if (includeToothNumber)
            {
                string res4 = Convert.ToString(t.ToothNumber);
                string res3 = "_";
                res1 = res1 + res3 + res4;
            }
            GC.KeepAlive(this);
            return res1;
        }

        /// <summary>
        /// The tooth number is appended by callers. For tooth 14,
        /// RemoveSegmentedMarginDrawingInterface clears "ToothSegmentation_Margin_14".
        /// </summary>
        public virtual string CorrectionMetaDataKeyForSplineCurve
        {
            get
            {
                string res2 = "_Margin_";
                string res1 = CorrectionMetaDataKeyPrefix + res2;
                GC.KeepAlive(this);
                return res1;
            }
        }

        /// <summary>
        /// Looks up the cache by tooth number. An entry whose viewer object has been disposed is
        /// removed from the cache and reported as null, so callers create a fresh one.
        /// </summary>
        public virtual SplineCurveDrawingInterface GetSegmentedMarginDrawingInterfaceIfAlreadyCreated(Tooth t)
        {
            SplineCurveDrawingInterface res;
            if (_segmentedMarginDrawingInterfaces is not null)
            {
                if (_segmentedMarginDrawingInterfaces.ContainsKey(t.ToothNumber))
                {
                    res = _segmentedMarginDrawingInterfaces[t.ToothNumber];
                    if (res != null && res.IsDisposedViewerObject)
                    {
                        _segmentedMarginDrawingInterfaces.Remove(t.ToothNumber);
                        GC.KeepAlive(this);
                        return null;
                    }
                    else
                    {
                        return res;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reuses a live cached interface. Otherwise CreateSegmentedMarginDrawingInterface fills
        /// segmentMargin through its ref argument, and a false return gives null.
        /// </summary>
        public virtual SplineCurveDrawingInterface GetOrCreateSegmentedMarginDrawingInterface(Tooth t, Viewer viewer, [MarshalAs(UnmanagedType.U1)] bool addToViewer, [MarshalAs(UnmanagedType.U1)] bool assumeCurrentToothWasSegmentedRightNow)
        {
            SplineCurveDrawingInterface segmentMargin = null;

            segmentMargin = GetSegmentedMarginDrawingInterfaceIfAlreadyCreated(t);
            if (segmentMargin is not null && !segmentMargin.IsDisposedViewerObject)
            {
                GC.KeepAlive(this);
                return segmentMargin;
            }

            if (!CreateSegmentedMarginDrawingInterface(t, viewer, ref segmentMargin, addToViewer, assumeCurrentToothWasSegmentedRightNow))
                return null;
            return segmentMargin;
        }

        /// <summary>
        /// Sets up a closed margin spline that starts inactive but visible, with hidden control
        /// points, and is excluded from serialization. Line and error colors both come from the
        /// "ProvisionalCrownMargin" color entry; control points use their own entry.
        /// </summary>
        public virtual void InitializeSplineCurveParameters(SplineCurveDrawingInterface segmentMargin, ToothPart CurrentInputPart)
        {
            if (segmentMargin is not null)
            {
                segmentMargin.ClosedSpline = true;
                segmentMargin.CurrentClickTargetObjectDoNotProjectRenderPoints = true;
                segmentMargin.IgnoreMouseEventsOnHiddenControlPoints = true;
                segmentMargin.CurrentClickTargetObjectDoNotProjectRenderPoints_ProjectControlPointsOnlyWithHotKey = 0;
                segmentMargin.ControlPointRadius = 0.2;
                segmentMargin.ControlPointRadiusNearMouse = 0.25;
                Color c0 = Config.ColorParams.GetColor("ProvisionalCrownMargin");
                segmentMargin.ColorOfErrors = c0;
                Color c1 = Config.ColorParams.GetColor("ProvisionalCrownMargin");
                segmentMargin.ColorOfLine = c1;
                Color c2 = Config.ColorParams.GetColor("ProvisionalCrownMarginControlPoints");
                segmentMargin.ColorOfControlPoints = c2;
                segmentMargin.LineThickness = 3.0;
                segmentMargin.DoForecastBeforeMouseDown = true;
                segmentMargin.IsActive = false;
                segmentMargin.HideControlPoints = true;
                segmentMargin.Visible = true;
                segmentMargin.SerializationDisabled = true;

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Optionally clears the spline stored in the input mesh's metadata first. Then it evicts
        /// and disposes the cached interface. Returns true only when a live interface was cached; a
        /// disposed one is evicted by the lookup and gives false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool RemoveSegmentedMarginDrawingInterface(Tooth t, [MarshalAs(UnmanagedType.U1)] bool alsoRemoveMeshMetaData)
        {
            if (t is null)
                return false;

            SplineCurveDrawingInterface segmentMargin;
            ToothPart CurrentInputPart;
            if (alsoRemoveMeshMetaData)
            {
                CurrentInputPart = GetCurrentInputPart(t);
                if (CurrentInputPart is not null)
                {
                    string str4;
                    str4 = t.ToothNumber.ToString();
                    string str3;
                    str3 = CorrectionMetaDataKeyForSplineCurve;
                    SplineCurveDrawingInterface.ClearSplineCurveFromMeshMetaData(CurrentInputPart, str3 + str4);
                }
            }
            segmentMargin = GetSegmentedMarginDrawingInterfaceIfAlreadyCreated(t);
            if (segmentMargin is not null)
            {
                _segmentedMarginDrawingInterfaces.Remove(t.ToothNumber);
                segmentMargin.Dispose();
                GC.KeepAlive(this);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// False by default: margin interfaces are not created on their own unless a derived class
        /// overrides this.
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
        /// Consists only of the bottom generation parameters, which are empty unless overridden.
        /// </summary>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            var res = new ConstructionParamCollection();
            res.AddRange(GetModifiedConstructionParametersForBottomGeneration());
            GC.KeepAlive(this);
            return res;
        }

        public virtual ConstructionParamCollection GetModifiedConstructionParametersForBottomGeneration()
        {
            return new ConstructionParamCollection();
        }

        /// <summary>
        /// Returns the center cached by PerformAutoDetection, or null when the tooth has none.
        /// </summary>
        public virtual Vec3? GetLastToothSegmentationCenter(Tooth t)
        {
            if (_teethCenters.ContainsKey(t))
            {
                Vec3? pn = _teethCenters[t];
                GC.KeepAlive(this);
                return pn;
            }
            else
            {
                GC.KeepAlive(this);
                return null;
            }
        }

        public static DentalBaseDotNet.SurfaceType GetSurfaceTypeForToothNumber(int tn)
        {
            DentalBaseDotNet.SurfaceType res8 = (DentalBaseDotNet.SurfaceType)Module1.GetSurfaceTypeOfTooth(tn);
            return res8;
        }

        /// <summary>
        /// Tooth 36 gives "ToothSegmentation_Skip_36". A null tooth gives "ToothSegmentation_Skip"
        /// without a suffix.
        /// </summary>
        public virtual string SkippingWizardStep_GetMetaDataKey(Tooth t)
        {
            string res2 = "ToothSegmentation_Skip";
            if (t is null)
                return res2;

            string res4 = Convert.ToString(t.ToothNumber);
            string res3 = "_";
            string res1 = res2 + res3 + res4;
            GC.KeepAlive(this);
            return res1;
        }

        /// <summary>
        /// Null for an empty set. Otherwise the result is true when at least one tooth in the set
        /// allows skipping. It is false when the all-teeth setting is off and no other current
        /// tooth would remain: segmented, outside the set and not skipped. For example, skipping A
        /// and B among A, B and C needs C segmented and not skipped, or the result is false.
        /// </summary>
        public virtual bool? SkippingWizardStep_IsAllowed(IList<Tooth> forAllTheseTeethAtTheSameTime, IList<Tooth> CurrentApplicableTeeth)
        {
            if (forAllTheseTeethAtTheSameTime is not null && forAllTheseTeethAtTheSameTime.Count != 0)
            {
                bool? res = null;
                foreach (Tooth t in forAllTheseTeethAtTheSameTime)
                {
                    // Teeth returning null neither allow nor block skipping. A false from the
                    // single-tooth overload would end the loop at once.
                    bool? skip = SkippingWizardStep_IsAllowed(t);
                    if (!skip.HasValue)
                        continue;
                    if (!skip.Value)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                    res = true;
                }

                if (!SkippingWizardStep_IsAllowedForAllTeeth.GetValueOrDefault(true) && CurrentApplicableTeeth is not null && CurrentApplicableTeeth.Count > 0)
                {
                    bool anyOther = false;
                    foreach (Tooth t in CurrentApplicableTeeth)
                    {
                        if (HasSegmentedToothPartAndGingivaIfRequiredForWizardPriorityCheck(t) && !forAllTheseTeethAtTheSameTime.Contains(t) && !SkippingWizardStep_IsActive(t))
                        {
                            anyOther = true;
                            break;
                        }
                    }

                    if (!anyOther)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                }
                return res;
            }
            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// Returns true when there is no input mesh or the skip metadata is positive, and null
        /// otherwise. It never returns false.
        /// </summary>
        public virtual bool? SkippingWizardStep_IsAllowed(Tooth t)
        {
            ToothPart tpInput = GetPartForInput(t);
            if (tpInput is null)
                return true;

            // GetMeshData_Int gives a nullable int, and a lifted comparison with null yields
            // false. A missing key therefore reads as "not skipped".
            bool? tpres = tpInput.GetMeshData_Int(SkippingWizardStep_GetMetaDataKey(t)) > 0;
            if (tpres.GetValueOrDefault(false) == true)
            {
                GC.KeepAlive(this);
                return true;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the same metadata as SkippingWizardStep_IsAllowed, but returns false rather than
        /// true for a tooth without an input mesh.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool SkippingWizardStep_IsActive(Tooth t)
        {
            ToothPart tpInput = GetPartForInput(t);
            if (tpInput is null)
                return false;

            bool? tpres = tpInput.GetMeshData_Int(SkippingWizardStep_GetMetaDataKey(t)) > 0;
            GC.KeepAlive(this);
            return tpres.GetValueOrDefault(false);
        }

        /// <summary>
        /// A null onOff deletes the skip key, and true or false store 1 or 0. Turning it on also
        /// removes the margin interface together with its stored spline. When a derived class
        /// supplies a reconstruction type, the tooth is then switched between missing and restored.
        /// </summary>
        public virtual void SkippingWizardStep_MarkActive(Tooth t, bool? onOff)
        {
            List<Tooth> tA;
            ToothPart tp = GetPartForInput(t);
            if (tp is not null)
            {
                string key = SkippingWizardStep_GetMetaDataKey(t);
                if (!onOff.HasValue)
                {
                    tp.ClearMeshData(key);
                }
                else
                {
                    tp.SetMeshData_Int(key, onOff.Value ? 1 : 0);
                }
                if (onOff.GetValueOrDefault(false) == true)
                {
                    RemoveSegmentedMarginDrawingInterface(t, true);
                }
            }
            // The base UserCanChangeMissingToothToReconstructionType returns null, which maps to
            // None here. In that case only the metadata above changes.
            ReconstructionType rt = UserCanChangeMissingToothToReconstructionType(t).GetValueOrDefault(ReconstructionType.None);
            if (rt != ReconstructionType.None && t is not null)
            {
                // Marking as skipped saves the current reconstruction type once in
                // RemovedReconstructionType, turns the tooth into
                // Pontic_but_not_in_extraction_plan, and strips its abutment and tooth model
                // parts.
                if (onOff.GetValueOrDefault(false) == true)
                {
                    if (t.ReconstructionType != ReconstructionType.Pontic_but_not_in_extraction_plan)
                    {
                        string pn3 = ")";
                        string pn4 = Convert.ToString(t.ToothNumber);
                        ErrorReporting.AddSessionEvent("MultiToothSegmentationProcessorMarkAsMissingTooth" + "(Tooth=" + pn4 + pn3);
                        if (!t.RemovedReconstructionType.HasValue)
                        {
                            t.RemovedReconstructionType = t.ReconstructionType;
                        }
                        t.ReconstructionType = ReconstructionType.Pontic_but_not_in_extraction_plan;
                    }
                    t.RemovePartByType(ToothPartType.AbutmentModel);
                    t.RemovePartByType(ToothPartType.AbutmentModel2);
                    t.RemovePartByType(ToothPartTypeCollection.ToothModelToothPartTypes);
                }
                else if (t.ReconstructionType == ReconstructionType.Pontic_but_not_in_extraction_plan)
                {
                    // Unmarking restores the saved reconstruction type when it is a real
                    // reconstruction. Otherwise the tooth copies its setup from the nearest
                    // suitable tooth of the same jaw. If no suitable tooth exists, it takes the
                    // supplied type directly.
                    string pn5 = ")";
                    string pn6 = rt.ToString();
                    string pn7 = ", ReconstructionType=";
                    string pn8 = t.ToothNumber.ToString();
                    ErrorReporting.AddSessionEvent("MultiToothSegmentationProcessorMarkAsReconstruction" + "(Tooth=" + pn8 + pn7 + pn6 + pn5);

                    // When nothing was saved, the current pontic type is stored. It then fails the
                    // check below, so the code goes on to copy from a neighbour.
                    if (!t.RemovedReconstructionType.HasValue)
                    {
                        t.RemovedReconstructionType = t.ReconstructionType;
                    }
                    if (t.RemovedReconstructionType.Value != ReconstructionType.Pontic_but_not_in_extraction_plan && !ReconstructionTypeCollection.TeethWithoutReconstruction.Contains(t.RemovedReconstructionType.Value))
                    {
                        t.ReconstructionType = t.RemovedReconstructionType.Value;
                        GC.KeepAlive(this);
                        return;
                    }

                    if (t.IsLower.GetValueOrDefault())
                        tA = ApplicableTeethLower;
                    else
                        tA = ApplicableTeethUpper;
                    // Sorts the jaw's applicable teeth list in place, nearest first along the jaw.
                    // The loops below therefore pick the closest match.
                    ToothSorter.SortTeethByDistanceToGivenToothNumberAlongJaw(tA, t.ToothNumber);

                    Tooth dest = null;
                    // First choice: a tooth with an input mesh whose current or saved
                    // reconstruction type equals the supplied type. Second choice: any tooth with
                    // a reconstruction, current or saved, without needing an input mesh.
                    foreach (var st in tA)
                    {
                        if (!object.ReferenceEquals(st, t))
                        {
                            if (GetPartForInput(st) is not null)
                            {
                                if (st.ReconstructionType == rt || st.RemovedReconstructionType.GetValueOrDefault() == rt)
                                {
                                    dest = st;
                                    break;
                                }
                            }
                        }
                    }
                    if (dest is null)
                    {
                        foreach (var st in tA)
                        {
                            if (!object.ReferenceEquals(st, t))
                            {
                                if (ReconstructionTypeCollection.TeethWithReconstructions.Contains(st.ReconstructionType) || (ReconstructionTypeCollection.TeethWithReconstructions.Contains(st.RemovedReconstructionType.GetValueOrDefault())))
                                {
                                    dest = st;
                                    break;
                                }
                            }
                        }
                        if (dest is null)
                        {
                            t.ReconstructionType = rt;
                            GC.KeepAlive(this);
                            return;
                        }
                    }
                    string pn9 = ")";
                    string pn10 = Convert.ToString(dest.ToothNumber);
                    string pn11 = ", SourceTooth=";
                    string pn12 = Convert.ToString(t.ToothNumber);
                    ErrorReporting.AddSessionEvent("DuplicateDentureToothSegmentationProcessorMarkReconstructionCopyParametersFrom" + "(Tooth=" + pn12 + pn11 + pn10 + pn9);
                    // Copies the construction information and reconstruction type from the chosen
                    // tooth. Only scan data and input part types are shared, and only those the
                    // tooth does not already hold.
                    t.CopyConstructionInformationFromTooth(dest, null);
                    t.ReconstructionType = dest.ReconstructionType;
                    foreach (ToothPart tpArr in dest.Parts)
                    {
                        if (!t.IsPart(tpArr))
                        {
                            if (ToothPartTypeCollection.ScanData.Contains(tpArr.PartType) || GetInputParts().Contains(tpArr.PartType))
                            {
                                t.AddPart(tpArr);
                            }
                        }
                    }
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Clears the skip key from every part of the tooth, not only from its input mesh.
        /// </summary>
        public virtual void SkippingWizardStep_RemoveInformation(Tooth t)
        {
            foreach (var tp in t.Parts)
                SkippingWizardStep_RemoveInformationForPart(t, tp);
        }

        public virtual void SkippingWizardStep_RemoveInformationForPart(Tooth t, ToothPart tp)
        {
            if (tp is not null)
            {
                tp.ClearMeshData(SkippingWizardStep_GetMetaDataKey(t));
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// A null sequence gives null. The result keeps the input order and holds only teeth for
        /// which SkippingWizardStep_IsActive is false.
        /// </summary>
        public virtual ToothList WhereSkippingWizardStepIsNOTActive(IEnumerable<Tooth> teethToRemoveSkippedFrom)
        {
            if (teethToRemoveSkippedFrom is null)
                return null;

            var tl = new ToothList();
            foreach (Tooth t in teethToRemoveSkippedFrom)
            {
                if (!SkippingWizardStep_IsActive(t))
                    tl.Add(t);
            }

            GC.KeepAlive(this);
            return tl;
        }

        /// <summary>
        /// Mirror of WhereSkippingWizardStepIsNOTActive: it keeps only the teeth that are marked as
        /// skipped.
        /// </summary>
        public virtual ToothList WhereSkippingWizardStepIsActive(IEnumerable<Tooth> teethToRemoveSkippedFrom)
        {
            if (teethToRemoveSkippedFrom is null)
                return null;

            var tl = new ToothList();
            foreach (Tooth t in teethToRemoveSkippedFrom)
            {
                if (SkippingWizardStep_IsActive(t))
                    tl.Add(t);
            }

            GC.KeepAlive(this);
            return tl;
        }

        public virtual ReconstructionType? UserCanChangeMissingToothToReconstructionType(Tooth t)
        {
            return null;
        }

        /// <summary>
        /// Skipped teeth opt out of high priority when a modified part is missing. All other teeth
        /// opt in.
        /// </summary>
        public override bool? UseHighPriorityIfNoModifiedPartIsNotPresent(Tooth t)
        {
            if (SkippingWizardStep_IsActive(t))
                return false;
            return true;
        }

        /// <summary>
        /// Reads "ToothSegmentation_MissingToothShapeFlag_&lt;number&gt;". A missing or negative
        /// value gives null (unknown), 0 gives false, and any positive value gives true.
        /// </summary>
        public static bool? ToothShapeMissingInInputMeshMarker_Get(Tooth t, ToothPart tpInput)
        {
            if (tpInput is null)
                return null;
            int? tpmd = tpInput.GetMeshData_Int("ToothSegmentation_MissingToothShapeFlag_" + t.ToothNumber);
            int v = tpmd.GetValueOrDefault(-1);
            bool? res;
            if (v < 0)
                res = null;
            else
                res = (v > 0);
            return res;
        }

        public virtual void ToothShapeMissingInInputMeshMarker_Set(Tooth t, bool? flag)
        {
            ToothShapeMissingInInputMeshMarker_Set(t, GetPartForInput(t), flag);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Stores 1 or 0, or passes null when the flag is null. Nothing is written when there is no
        /// input part.
        /// </summary>
        public static void ToothShapeMissingInInputMeshMarker_Set(Tooth t, ToothPart tpInput, bool? flag)
        {
            if (tpInput is not null)
            {
                int? v;
                if (!flag.HasValue)
                    v = null;
                else
                    v = flag.Value ? 1 : 0;
                tpInput.SetMeshData_Int("ToothSegmentation_MissingToothShapeFlag_" + t.ToothNumber, v);
            }
        }

        /// <summary>
        /// Tries the stored marker first. Next, a virtual extraction recorded for this tooth number
        /// counts as missing. Last, it guesses from the reconstruction and implant types.
        /// </summary>
        public virtual bool? ToothShapeMissingInInputMeshMarker_GetOrGuess(Tooth t, ToothPart tpInput)
        {
            if (tpInput is null)
                return null;
            bool? tpMissingAtLeast1Tooth = ToothShapeMissingInInputMeshMarker_Get(t, tpInput);
            if (tpMissingAtLeast1Tooth.HasValue)
            {
                GC.KeepAlive(this);
                return tpMissingAtLeast1Tooth;
            }
            bool? v = VirtualToothExtractionProcessor.WasToothNumberExtractedFromScanCheckMetaDataAndParam(tpInput, t.ToothNumber);
            if (v.GetValueOrDefault(false) == true)
            {
                GC.KeepAlive(this);
                return true;
            }
            else
            {
                return ToothShapeMissingInInputMeshMarker_GuessByReconstructionTypeAndImplantType(t, tpInput);
            }
        }

        public virtual bool? ToothShapeMissingInInputMeshMarker_GetOrGuess(Tooth t)
        {
            return ToothShapeMissingInInputMeshMarker_GetOrGuess(t, GetPartForInput(t));
        }

        /// <summary>
        /// Guesses whether the scan lacks this tooth's shape. Returns null without an input mesh
        /// and true for a null tooth. For EmptyFDI it returns true, and for denture teeth in the
        /// duplicate-denture workflow it returns false. For other teeth, the wizard extraction
        /// modes and the pontic and bridge rules below decide; anything not caught returns false.
        /// </summary>
        public virtual bool? ToothShapeMissingInInputMeshMarker_GuessByReconstructionTypeAndImplantType(Tooth t, ToothPart tpInput)
        {
            if (tpInput is null)
                return null;
            if (t is null)
                return true;
            // Situ, copy, abutment and implant scans count as order-relevant. Several rules below
            // apply only to such scans, or only to scans that are not order-relevant.
            bool tpIsOrderRelevant = false;
            if (tpInput.PartType == ToothPartType.SituScanData || tpInput.PartType == ToothPartType.ScanDataCopy || tpInput.PartType == ToothPartType.AbutmentScanData || tpInput.PartType == ToothPartType.ImplantScanData)
                tpIsOrderRelevant = true;
            VirtualExtractionOrCopyInWizardMode wizMode;

            if (t.ReconstructionType == ReconstructionType.EmptyFDI && !tpIsOrderRelevant)
            {
                GC.KeepAlive(this);
                return true;
            }

            if (t.ReconstructionType == ReconstructionType.DentureTooth || t.ReconstructionType == ReconstructionType.DuplicateDentureTooth)
            {
                var tmp = ProstheticToothSet.UseDuplicateDentureToothWorkflow(t);
                if (tmp.GetValueOrDefault(false))
                {
                    GC.KeepAlive(this);
                    return false;
                }
            }

            // The mode rules are skipped only for an AbutmentRequiredForCrown tooth whose input is
            // an order-relevant scan; that case returns false at the end.
            if (t.ImplantType != ImplantType.AbutmentRequiredForCrown || !tpIsOrderRelevant)
            {
                wizMode = t.GetConstructionParamAsEnum<VirtualExtractionOrCopyInWizardMode>(ConstructionParam.VirtualExtractionOrCopyInWizardMode, VirtualExtractionOrCopyInWizardMode.NoVirtualExtraction);
                VirtualExtractionInWizardMode wizMode2 = t.GetConstructionParamAsEnum<VirtualExtractionInWizardMode>(ConstructionParam.VirtualExtractionInWizardMode, VirtualExtractionInWizardMode.NoVirtualExtraction);
                // A negative value in either extraction mode means missing, unless the input is a
                // situ scan.
                if ((int)wizMode < 0 || (int)wizMode2 < 0)
                {
                    if (tpInput.PartType != ToothPartType.SituScanData)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
                // A Pontic_but_not_in_extraction_plan tooth with neither mode positive is treated
                // as missing.
                if (t.ReconstructionType == ReconstructionType.Pontic_but_not_in_extraction_plan && (int)wizMode <= 0 && (int)wizMode2 <= 0)
                {
                    GC.KeepAlive(this);
                    return true;
                }
                // Applies to pontic types for which no segmentable tooth is expected in the scan.
                // Only teeth without an implant (NotImplant or None) can be judged missing here.
                if (!ReconstructionTypeCollection.TeethReconstructionTypesWhereASegmentableToothInTheScanDataIsExpected.Contains(t.ReconstructionType) && ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType))
                {
                    bool bridgeHasImplant = false;
                    if (t.ImplantType == ImplantType.NotImplant || t.ImplantType == ImplantType.None)
                    {
                        bool missing;
                        if ((wizMode == VirtualExtractionOrCopyInWizardMode.NoVirtualExtraction) && (wizMode2 == VirtualExtractionInWizardMode.NoVirtualExtraction))
                        {
                            missing = true;
                            // With no extraction in either mode, a pontic counts as missing unless
                            // this analysis finds a bridge made only of pontics that is allowed by
                            // the two settings below. A bridge with an implant also counts as
                            // present, but only for order-relevant scans.
                            if (Config.ApplicationSettings.MultiToothSegmentationSkipAsMissingPonticsLogicAnalyseFreeHangingPonticBridges)
                            {
                                List<Tooth> lobu;
                                lobu = ToothSorter.FindBridge(t, false);
                                if (lobu is not null && lobu.Count > 0)
                                {
                                    bool hasOnlyPontics = true;
                                    foreach (Tooth tp1 in lobu)
                                    {
                                        hasOnlyPontics = hasOnlyPontics && ReconstructionTypeCollection.Pontics.Contains(tp1.ReconstructionType);
                                        if (tp1.ImplantType != ImplantType.NotImplant && tp1.ImplantType != ImplantType.None)
                                        {
                                            if (tpIsOrderRelevant)
                                                bridgeHasImplant = true;
                                        }
                                    }

                                    // The two settings narrow the all-pontic rule. One limits it
                                    // to order-relevant scans. The other excludes the two planning
                                    // modes named in the settings.
                                    if (hasOnlyPontics && (!Config.ApplicationSettings.MultiToothSegmentationSkipAsMissingPonticsLogicAnalyseFreeHangingPonticBridgesOnlyIfSituOrWaxup || tpIsOrderRelevant) && (!Config.ApplicationSettings.MultiToothSegmentationSkipAsMissingPonticsLogicAnalyseFreeHangingPonticBridgesNotInRestorativePlanningOrSolverenOrtho || (!Config.ApplicationSettings.SolverenOrthoMode && !Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode)))
                                    {
                                        missing = false;
                                    }
                                    else if (bridgeHasImplant)
                                    {
                                        missing = false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // When some extraction mode is set, the tooth counts as missing only
                            // when neither mode is positive.
                            missing = (int)wizMode <= 0 && (int)wizMode2 <= 0;
                        }

                        if (missing)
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
        /// Stores a user-defined nasal axis on the jaw after flattening it with CPlane.ZPlane and
        /// normalizing. Returns Error for NaN or zero input, or when the flattened vector cannot be
        /// normalized. Returns ErrorDentalModelMissing without a jaw. Returns Success, without
        /// recording anything, when the jaw already has almost the same axis.
        /// </summary>
        public virtual DentalBaseDotNet.RetVal SetAxisNasalByUserToProcessorAndJaw(Vec3 axisNasal)
        {
            if (!axisNasal.isNaN_Or_Infinity && !axisNasal.isZeroVector)
            {
                CPlane n = CPlane.ZPlane;
                Vec3 w = n.projectVector(axisNasal);
                axisNasal = w.GetNormalized();
                if (axisNasal.isNaN_Or_Infinity)
                {
                    GC.KeepAlive(this);
                    return DentalBaseDotNet.RetVal.Error;
                }

                Jaw j = GetJaw();
                if (j is null)
                    return DentalBaseDotNet.RetVal.ErrorDentalModelMissing;
                Vec3 axn = j.AxisNasal ?? Vec3.Zero;
                if (!axn.isNaN_Or_Infinity && !axn.isZeroVector)
                {
                    if (axn.isAlmostEqual_SinglePrecision(axisNasal) == true)
                    {
                        return DentalBaseDotNet.RetVal.Success;
                    }
                }

                // Only the first change is captured, so UndoAction returns to the axis from before
                // this step rather than an intermediate one.
                if (!AxisNasalBeforeThisProcessor.HasValue)
                {
                    AxisNasalBeforeThisProcessor = axn;
                }
                j.AxisNasal = axisNasal;
                string pn6 = ")";
                object pn7 = Math.Round(axisNasal.z);
                string pn8 = ", Z=";
                object pn9 = Math.Round(axisNasal.y, 2);
                string pn10 = ", Y=";
                object pn11 = Math.Round(axisNasal.x, 2);
                ErrorReporting.AddSessionEvent("MultiToothSegmentationProcessorSetUserDefinedAxisNasal" + "(X=" + pn11 + pn10 + pn9 + pn8 + pn7 + pn6);
                GC.KeepAlive(this);
                return DentalBaseDotNet.RetVal.Success;
            }
            else
            {
                GC.KeepAlive(this);
                return DentalBaseDotNet.RetVal.Error;
            }
        }

        /// <summary>
        /// Includes the fixed list plus the input types. ScanData appears in both, which is why
        /// duplicates are removed afterwards.
        /// </summary>
        public virtual ToothPartTypeCollection GetPartTypesThatMustBeAssignedToNewTeeth()
        {
            var res = new ToothPartTypeCollection(ToothPartType.MarkedVoid, ToothPartType.ImplantScanData, ToothPartType.AbutmentScanData, ToothPartType.AbutmentType, ToothPartType.AbutmentType2, ToothPartType.AbutmentImplantConnectionOrEmergenceProfileGuideStlOrMeshModel, ToothPartType.ScanData);
            res = res.Join(GetInputParts());
            res.RemoveDuplictates();
            GC.KeepAlive(this);
            return res;
        }

        /// <summary>
        /// Uses the part's occlusal axis, or the tooth's when the part's is NaN or zero. The axis
        /// is turned into the mesh's local frame with MatrixFromWorld, and the native overload is
        /// called with the tooth number. Returns Error for a null or empty part or a part without a
        /// tooth.
        /// </summary>
        public static unsafe DentalBaseDotNet.RetVal RemoveSegmentedToothPartBelowCervicalBorder(ToothPart tp)
        {
            if (tp is not null && tp.TriangleCount != 0 && tp.Tooth is not null)
            {
                Vec3 ot = tp.AxisOcclusal;
                if (ot.isNaN_Or_Infinity || ot.isZeroVector)
                {
                    ot = tp.Tooth.AxisOcclusal;
                }
                Vec3 m;
                int tn = tp.Tooth.ToothNumber;
                m = tp.MatrixFromWorld.MultDirMatrix(ot);
                return RemoveSegmentedToothPartBelowCervicalBorder((DentalBase.IMesh*)tp.GetMesh(), m, tn);
            }
            return DentalBaseDotNet.RetVal.Error;
        }

        /// <summary>
        /// Averages the occlusal axes of all applicable teeth. For each tooth it uses the
        /// user-defined axis, else the estimate, else the tooth's own axis. NaN axes are skipped
        /// and zero axes add nothing. If the sum cannot be normalized, as with no teeth or axes
        /// that cancel out, it falls back to -Z for the upper jaw and +Z for the lower.
        /// </summary>
        protected Vec3 GetAxisOcclusal()
        {
            Vec3 synDefault;
            var synjzs = new Vec3(0.0, 0.0, 0.0);
            foreach (Tooth t in ApplicableTeeth)
            {
                Vec3 tAoc = GetDefinedOcclusalAxisOrNaNOrZero(t);
                if (tAoc.isNaN_Or_Infinity || tAoc.isZeroVector)
                {
                    tAoc = GetOrEstimateAxisOcclusalForSegmentation(t);
                }
                if (tAoc.isNaN_Or_Infinity || tAoc.isZeroVector)
                {
                    tAoc = t.AxisOcclusal;
                }
                if (!tAoc.isNaN_Or_Infinity)
                    synjzs += tAoc;
            }
            if (!synjzs.Normalize())
            {
                if (WorksOnUpperJaw)
                    synDefault = -Vec3.AxisZ;
                else
                    synDefault = Vec3.AxisZ;
                synjzs = synDefault;
            }

            GC.KeepAlive(this);
            return synjzs;
        }

        /// <summary>
        /// Hook that does nothing by default. Derived classes can react when one tooth is finished.
        /// </summary>
        protected virtual void OnSegmentedToothFinished(Tooth t, ToothPart tpInput, ToothPart tpSegmented)
        {
        }

        /// <summary>
        /// Throws UserBreakException when the watchdog of the current run reports a pending
        /// cancellation. Without a watchdog it does nothing.
        /// </summary>
        protected void CheckUserBreak()
        {
            var lv = WatchDog;
            if (lv is not null && lv.CancellationPending)
                throw new UserBreakException();
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Rebuilds the gingiva for the whole working jaw. Earlier generated gingiva is deleted,
        /// and each distinct input mesh of the applicable teeth is copied. The segmented teeth of
        /// the jaw are passed as the base to the generating overload. Every resulting part is
        /// attached to every tooth of the jaw. Returns null when generation is off, there are no
        /// input meshes, or no tooth is segmented.
        /// </summary>
        private List<ToothPart> GenerateGingivaAfterSegmentation()
        {
            List<Tooth> ApplicableTeth;
            if (WorksOnUpperJaw)
                ApplicableTeth = GetJaw().UpperTeeth;
            else
                ApplicableTeth = GetJaw().LowerTeeth;

            ToothPartType tt = GenerateGingivaAfterSegmentationPartType(ApplicableTeth).GetValueOrDefault();
            // default(ToothPartType) means "off". A null returned by
            // GenerateGingivaAfterSegmentationPartType maps to it and stops generation.
            if (tt == default(ToothPartType))
            {
                GC.KeepAlive(this);
                return null;
            }

            ToothPartTypeCollection tptskn = GenerateGingivaAfterSegmentationPartTypesKnown();
            if (tptskn is null || tptskn.Count == 0)
            {
                GC.KeepAlive(this);
                return null;
            }

            Dictionary<Tooth, ToothPart> tMarks;
            List<ToothPart> ts;
            tMarks = [];
            ts = [];
            foreach (Tooth tit in ApplicableTeth)
            {
                foreach (ToothPart x in tit.GetPartsOfTypes(tptskn))
                {
                    // Only parts marked as generated by this routine are deleted, so reruns do not
                    // pile up copies. Gingiva from other sources is left in place.
                    var xmd = x.GetMeshData_Int("GeneratedGingivaAfterSegmentation");
                    if (xmd > 0)
                    {
                        x.RemovePart();
                    }
                }

                ToothPart tp = GetSegmentedToothPart(tit);
                if (tp is not null)
                    tMarks[tit] = tp;

                // All jaw teeth supply segmented parts, but only applicable teeth supply input
                // meshes. A mesh shared by several teeth is added once.
                if (ApplicableTeeth.Contains(tit))
                {
                    ToothPart tpx = GetPartForInput(tit);
                    if (tpx is not null && tpx.TriangleCount > 0 && !ts.Contains(tpx))
                        ts.Add(tpx);
                }
            }
            if (ts.Count == 0)
            {
                GC.KeepAlive(this);
                return null;
            }
            List<ToothPart> rt = null;
            ToothPart tpNew = null;
            // Null counts as "generate" here. Only an explicit false skips generation.
            if (GenerateGingivaAfterSegmentationOnFinalizeAction.GetValueOrDefault(true) == true)
            {
                if (tMarks.Count == 0)
                {
                    GC.KeepAlive(this);
                    return null;
                }
                try
                {
                    CheckUserBreak();
                    List<ToothPart> tpBase;
                    tpBase = [];
                    foreach (Tooth t in ApplicableTeth)
                    {
                        ToothPart tp = null;
                        if (!tMarks.ContainsKey(t))
                        {
                            // Teeth without an entry in tMarks fall back to the static segmented
                            // types. That lookup can still find a part when an override of
                            // GetSegmentedToothPartTypes narrowed the types.
                            tp = t.GetPartByType(GetSegmentedToothPartTypesForAllInstancesAndUseCases());
                        }
                        else
                        {
                            tp = tMarks[t];
                        }
                        if (tp is not null && tp.TriangleCount > 0)
                        {
                            tpBase.Add(tp);
                        }
                    }
                    rt = [];
                    foreach (ToothPart tp in ts)
                    {
                        ErrorReporting.AddSessionEvent("GenerateGingivaAfterSegmentationRunning" + "(Teeth=" + ToothList.ToothNumbersForFileNames(ApplicableTeth, true) + ", InputPartType=" + Convert.ToString(tp.PartType) + ", TargetPartType=" + Convert.ToString(tt) + ")");
                        CheckUserBreak();
                        // The new part is created outside the viewer and gets the source's
                        // transform, mesh and metadata. The source input mesh is not modified.
                        tpNew = new ToothPart(tt, tp.Scene);
                        tpNew.IsAddedToViewer = false;

                        tpNew.MatrixToWorld = tp.MatrixToWorld;
                        tpNew.CopyMeshFrom(tp);
                        tpNew.SetMeshData_FromMesh(tp, true);

                        // A 2D texture is baked into vertex colors, and those colors are shown
                        // only if the texture was enabled. Existing texture-like vertex coloring
                        // keeps the source's setting.
                        ITexture tsp = tp.GetTexture(0);
                        if (tsp is not null && tsp.Dimension == 2)
                        {
                            MeshFactoryDotNet.SetVertexColorsFromTexture(tpNew, tsp);
                            tpNew.HasVertexColoringLike2DTexture = true;
                            tpNew.UseVertexColoring = tp.IsTextureEnabled(0);
                        }
                        else if (tp.HasVertexColoringLike2DTexture)
                        {
                            tpNew.UseVertexColoring = tp.UseVertexColoring;
                        }
                        tpNew.RemoveTexture(TextureId);

                        try
                        {
                            GenerateGingivaAfterSegmentation(tpNew, tpBase);
                        }
                        catch (Exception ex)
                        {
                            // Cancellations propagate. Any other failure discards this copy,
                            // reports the error, and continues with the next input mesh.
                            if (ExceptionHelper.IsOperationCancelledExceptionOrSimilarCause(ex, true))
                                throw;
                            tpNew.RemovePart();
                            // The empty using block exists only to dispose tpNew.
                            using (tpNew)
                            {
                            }
                            ErrorReporting.HandleException(ex, false);
                            continue;
                        }

                        CheckUserBreak();
                        // This marker is what lets the next run find and delete this gingiva.
                        tpNew.SetMeshData_Int("GeneratedGingivaAfterSegmentation", 1);
                        tpNew.SetColorAndOpacityByType();
                        tpNew.ReapplyRenderEffectOnNextDraw();
                        rt.Add(tpNew);
                        ErrorReporting.AddSessionEvent("GenerateGingivaAfterSegmentationDone" + "(Teeth=" + ToothList.ToothNumbersForFileNames(ApplicableTeth, true) + ", InputPartType=" + Convert.ToString(tp.PartType) + ", TargetPartType=" + Convert.ToString(tt) + ")");
                    }
                    CheckUserBreak();
                }
                catch (UserBreakException)
                {
                    // On user break, the copy in progress and all finished copies are disposed
                    // before rethrowing, so no half-built gingiva is left attached.
                    if (tpNew is not null && !rt.Contains(tpNew))
                        tpNew.Dispose();
                    if (rt is not null)
                    {
                        foreach (ToothPart x in rt)
                            x?.Dispose();
                    }
                    throw;
                }
                if (rt is not null && rt.Count > 0)
                {
                    foreach (ToothPart tpx in rt)
                    {
                        // Each part is tagged with this processor type, both as a processor-used
                        // flag and as metadata.
                        tpx.SetProcessorsUsed(GetType());
                        string tpy = GetType().ToString();
                        tpx.SetMeshData_String("GenerateGingivaAfterSegmentationByProcessor", tpy);
                        string pn6 = "\")";
                        string pn7 = tpx.Name;
                        string pn8 = ", GingivaPartName=\"";
                        string pn9 = ToothList.ToothNumbersForFileNames(ApplicableTeth, true);
                        ErrorReporting.AddSessionEvent("GenerateGingivaAfterSegmentationCreated" + "(Teeth=" + pn9 + pn8 + pn7 + pn6);
                    }
                    // Existing parts of the gingiva type are removed from every tooth of the jaw,
                    // then each new part is attached to every tooth that does not already hold it.
                    foreach (Tooth t in ApplicableTeth)
                    {
                        t.RemovePartByType(tt);
                        foreach (ToothPart tpx in rt)
                        {
                            if (!t.IsPart(tpx))
                            {
                                tpx.PartType = tt;
                                t.AddPart(tpx);
                            }
                        }
                    }
                }
            }
            else
            {
                GC.KeepAlive(this);
                return null;
            }
            GC.KeepAlive(this);
            return rt;
        }

        /// <summary>
        /// Caches the interface under the tooth number, creating the dictionary on first use.
        /// Storing the same instance again does nothing. A different previous interface is
        /// disposed, so the cache owns and releases the interfaces it holds.
        /// </summary>
        protected void StoreSegmentedMarginDrawingInterface(Tooth t, SplineCurveDrawingInterface segmentMargin)
        {
            SplineCurveDrawingInterface origMargin = null;
            if (_segmentedMarginDrawingInterfaces is null)
                _segmentedMarginDrawingInterfaces = [];

            origMargin = null;
            if (_segmentedMarginDrawingInterfaces.TryGetValue(t.ToothNumber, out origMargin))
            {
                if (object.ReferenceEquals(segmentMargin, origMargin))
                {
                    GC.KeepAlive(this);
                    return;
                }

                if (origMargin is not null)
                    origMargin.Dispose();
            }
            _segmentedMarginDrawingInterfaces[t.ToothNumber] = segmentMargin;
            GC.KeepAlive(this);
        }

        private unsafe void MarkCervicalBorder(ToothPart segmentedTooth)
        {
            CheckUserBreak();
            ToothPart gingiva = segmentedTooth.Tooth[ToothPartType.MaxillaFemaleGawa];
            // When the setting is on and the tooth has a MaxillaFemaleGawa gingiva part, the
            // border is derived from that gingiva using the part's occlusal and mesial axes.
            // Otherwise the native routine marks the border on the tooth mesh alone.
            if (Config.ApplicationSettings.MultiToothSegmentationDoPosteriorCervicalMarginEstimationFromSegmentedGingiva && gingiva is not null)
            {
                Vec3 axisMesial = segmentedTooth.AxisMesial;
                Vec3 axisOcclusal = segmentedTooth.AxisOcclusal;
                DentalBaseDotNet.ToothSegmentationDotNet.MarkCervicalBorderFromGingiva(segmentedTooth, gingiva, axisOcclusal, axisMesial);
            }
            else
            {
                // A cancellation token is fetched from Module1 and passed to the native call.
                var marginTorusProbability = Module1.GetCancellationToken();
                Module1.MarkCervicalBorderOfMesh((DentalBase.IMesh*)segmentedTooth.GetMesh(), 0x800, 0x20000, 0x200000, 0, 0, marginTorusProbability);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Marks the cervical border on each segmented tooth in list order, with a cancellation
        /// check before and after each tooth. An empty list does nothing.
        /// </summary>
        private void MarkCervicalBorders(List<ToothPart> segmentedTeeth)
        {
            int i = 0;
            if (0 < segmentedTeeth.Count)
            {
                do
                {
                    MarkCervicalBorder(segmentedTeeth[i]);
                    CheckUserBreak();
                    ++i;
                }
                while (i < segmentedTeeth.Count);
            }
        }
    }
}
