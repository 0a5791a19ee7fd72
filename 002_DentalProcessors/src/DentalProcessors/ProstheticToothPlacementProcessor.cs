/*
 * Static placement helpers for prosthetic teeth, mostly independent of one another and tied
 * together by shared ApplicationSettings switches and the ProstheticToothSet scaling checks. The
 * margin check measures how far each applicable tooth's gingival margin lies from the jaw,
 * compares that with base thickness plus a border minimum, draws arrow markers at offending teeth,
 * and then asks the user through a two-choice message box or a notification. Other helpers do
 * several jobs: align a tooth's library model with the placed tooth, tell whether a tooth part may
 * have been changed, and build a short tag from its confidentiality flags. The rest measure how
 * far a preset's tooth arch misses the analysed jaw, for both arches or a single arch, and look
 * for a production blank file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalServices;
using DentalGUIHelper;
using static DentalData.Config;

namespace DentalProcessors
{
    public partial class ProstheticToothPlacementProcessor : IProcessor
    {
        /// <summary>
        /// Returns the message box choice only when at least one tooth fails and the message box
        /// path is taken; every other outcome returns null, including disabled checks, no failures
        /// and the notification path.
        /// </summary>
        public static int? CheckProstheticToothGingivalMarginBelowBaseMinThickness(IProcessor processor, bool showNotificationInsteadOfMultiMessageBox, bool showVisualIndicators)
        {
            // The warn setting goes in as the third argument when the has-prosthetic-base
            // parameter is combined across all applicable teeth.
            var bCheck = ApplicationSettings.TotalProsthesisWarnIfCervicalBordersAreTooCloseToJawScanToEnforceThem;
            bool bHasProstheticBase = IProcessorControl.GetCombinedParameterForAllTeeth(processor.ApplicableTeeth,
                ConstructionParam.AdaptOcclusionHasProstheticBase, bCheck);

            // The check runs only when cervical border enforcement is enabled and the combined
            // parameter reports a prosthetic base.
            if (!ApplicationSettings.TotalProsthesisEnforceCervicalBordersInProstheticBaseGeneration ||
                !bHasProstheticBase)
                return null;

            // The warning is suppressed only when restoring min thickness and its disable-warning
            // option are both on; either one alone keeps the check running.
            if (ApplicationSettings.TotalProsthesisRestoreMinThicknessWhenEnforcingCervicalBorders &&
                ApplicationSettings.TotalProsthesisRestoreMinThicknessWhenEnforcingCervicalBordersDisableWarnIfCervicalBorders)
                return null;

            // The scan guide border minimum is preferred; a missing value becomes NaN here so the
            // next step can fall back to the adapt occlusion mesh minimum, and then to 0 if that
            // is missing too.
            var gbmt = processor.GetCombinedParameterForApplicableTeeth(ConstructionParam.TotalScanGuideBorderMinThickness);
            float gingivalBorderMinThickness = (float)(gbmt ?? double.NaN);
            if (double.IsNaN(gingivalBorderMinThickness))
                gingivalBorderMinThickness = (float)(processor.GetCombinedParameterForApplicableTeeth(ConstructionParam.AdaptOcclusionPicMeshMinThickness) ?? 0);

            // PathDistance serves as the base thickness and must be common to the applicable
            // teeth; a missing value counts as 0.
            float basisThickness = (float)(processor.GetCommonParameterForApplicableTeeth(ConstructionParam.PathDistance) ?? 0);

            List<string> teethWithMarginCheckFailure = new List<string>();

            // Markers from an earlier run are removed before any new ones are added, so teeth that
            // now pass lose their arrows.
            ClearVisualizersForProstheticToothGingivalMarginBelowBaseMinThickness(processor);

            // Worked example: a base of 2.0 plus a border minimum of 0.5 gives 2.5, so a margin
            // 2.3 away from the jaw fails and one 2.5 away passes.
            double combinedBasisAndGingivalBorderMinThickness = (double)basisThickness + gingivalBorderMinThickness;

            foreach (Tooth t in processor.ApplicableTeeth)
            {
                Vec3 gingivalMarginPoint = Vec3.Zero;
                Vec3 firstPointBelow = Vec3.Zero;

                // The helper fills both points through ref, and both start at the origin; this
                // loop uses them only to draw the marker.
                float minDistanceOfGingivalMarginToJaw = GetMinimumDistanceOfGingivalMarginToJaw(t,
                    ref gingivalMarginPoint, ref firstPointBelow);
                // The comparison is strict, so a distance equal to the threshold passes, and a NaN
                // distance also passes because every comparison with NaN is false.
                if (minDistanceOfGingivalMarginToJaw < combinedBasisAndGingivalBorderMinThickness)
                {
                    // Display numbers are collected in ApplicableTeeth order, and that order is
                    // the order they appear in the message.
                    teethWithMarginCheckFailure.Add(t.ToothNumberForDisplay);

                    if (showVisualIndicators)
                    {
                        // With a prosthetic tooth part, the arrow tail is placed 2 units along the
                        // surface normal at the mesh point nearest the margin; for example, a
                        // normal of (0,0,1) puts the tail at margin + (0,0,2).
                        var prostheticTooth = t[ToothPartType.ToothPartProstheticToothType];
                        if (prostheticTooth != null)
                        {
                            var nearestHit = prostheticTooth.findNearestPoint(gingivalMarginPoint);

                            Vec3 nearestTarget = nearestHit.NormalGlobal * 2.0;

                            firstPointBelow = gingivalMarginPoint + nearestTarget;
                        }
                        else
                        {
                            // Without a prosthetic tooth part, the measured point below the margin
                            // only sets the direction, and the tail is pulled to 2 units from the
                            // margin along it.
                            Vec3 dir = firstPointBelow - gingivalMarginPoint;
                            Vec3 nearestTarget = dir.GetNormalized() * 2.0;

                            firstPointBelow = gingivalMarginPoint + nearestTarget;
                        }

                        var scene = processor.GetScene();
                        var color = ColorParams.GetColor("ProstheticToothGingivalMarginBelowBaseMinThicknessIndicator");

                        // The arrow runs from the computed tail to the margin point, so its head
                        // always sits on the margin.
                        var line = scene.AddArrowMarker(firstPointBelow, gingivalMarginPoint, color, true);
                        line.NameShort = "ProstheticToothGingivalMarginBelowBaseMinThicknessIndicator";
                        // The marker is kept out of serialization, which keeps this indicator out
                        // of saved scene data.
                        line.SerializationDisabled = true;
                        line.IsAddedToViewer = true;
                        line.Bidirectional = false;
                        line.RenderDepthOffset = 1000;
                        line.Visible = true;
                    }
                }
            }

            if (teethWithMarginCheckFailure.Count > 0)
            {
                // The message gets the failing display numbers joined with ", ", for example "11,
                // 21, 22".
                string title = ConfigBase.Translation["ProstheticToothGingivalMarginBelowBaseMinThickness.Title"];
                string message = ConfigBase.Translation.StringFormat("ProstheticToothGingivalMarginBelowBaseMinThickness.Message",
                    string.Join(", ", teethWithMarginCheckFailure.ToArray()));

                if (!showNotificationInsteadOfMultiMessageBox)
                {
                    // Buttons are added with the freeform base choice first and the placement
                    // correction choice second; callers read the returned int against this order
                    // through MultiMessageBox's numbering.
                    var buttonDataList = new List<MultiMessageBoxItemData>();
                    buttonDataList.Add(
                        MultiMessageBoxItemData.FromKeyword(
                            "ProstheticToothGingivalMarginBelowBaseMinThickness.FreeformProstheticBase"));
                    buttonDataList.Add(
                        MultiMessageBoxItemData.FromKeyword(
                            "ProstheticToothGingivalMarginBelowBaseMinThickness.CorrectProstheticToothPlacement"));

                    int retVal = MultiMessageBox.Show(title, message, buttonDataList);

                    return retVal;
                }
                else
                {
                    // This path shows the warning but then falls through to return null, so a
                    // caller cannot tell it apart from a pass by the return value.
                    SolverenNotification.Show(message, title, MessageBoxImage.Warning, true);
                }
            }

            return null;
        }

        /// <summary>
        /// Passes the call straight to AdaptProstheticBaseProcessor with the same arguments.
        /// </summary>
        public static ToothPart CreateProstheticToothLibraryModelBeforeAdaptOrFreeform(Tooth t, bool alwaysRequired)
        {
            return AdaptProstheticBaseProcessor.CreateProstheticToothLibraryModelBeforeAdaptOrFreeform(t,
                alwaysRequired);
        }

        /// <summary>
        /// Returns null when the tooth or the model is null or disposed, false when either
        /// effective matrix is NaN, infinite or zero, and true once the model has been aligned.
        /// </summary>
        public static bool? PlaceOriginalProstheticToothLibraryModelAccordingToProstheticTooth(ToothPart prostheticTooth,
            ToothPart prostheticToothLibraryModelToBePositioned)
        {
            if (prostheticTooth != null)
            {
                // Trace.Assert(false) raises a failed assertion whenever a scaled tooth uses a
                // mesh format that does not permit scaling; the method still carries on
                // afterwards.
                if (ProstheticToothSet.IsProstheticToothScaled(prostheticTooth) && !ProstheticToothSet.IsProstheticToothScalingAllowedByMeshFileFormat(prostheticTooth))
                {
                    Trace.Assert(false);
                }

                if (!prostheticTooth.IsDisposedViewerObject &&
                    prostheticToothLibraryModelToBePositioned != null &&
                    !prostheticToothLibraryModelToBePositioned.IsDisposedViewerObject)
                {

                    // The tooth's world matrix is applied to the model's mesh first, before the
                    // effective matrices below are compared.
                    var toothToLibMatrix = prostheticTooth.MatrixToWorld;
                    prostheticToothLibraryModelToBePositioned.ApplyTransformationToMeshRelative(toothToLibMatrix);

                    if (ProstheticToothSet.IsProstheticToothScaled(prostheticToothLibraryModelToBePositioned) && !ProstheticToothSet.IsProstheticToothScalingAllowedByMeshFileFormat(prostheticToothLibraryModelToBePositioned))
                    {
                        Trace.Assert(false);
                    }

                    var toothMatrixToWorld = prostheticTooth.MatrixToWorld;
                    // The effective pose of each part is its stored "ToothModelInitialMatrix"
                    // times its MatrixToWorld. A missing stored matrix becomes Matrix4.Zero, which
                    // makes the product zero, so the method returns false.
                    var initialMatToothToLib =
                            prostheticTooth.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? Matrix4.Zero;
                    var toothModelMatrix = initialMatToothToLib * toothMatrixToWorld;

                    var libraryModelMatrixToWorld = prostheticToothLibraryModelToBePositioned.MatrixToWorld;
                    var initialMatLibToAfterTrans =
                            prostheticToothLibraryModelToBePositioned.GetMeshData_Matrix4("ToothModelInitialMatrix") ??
                            Matrix4.Zero;
                    var libraryModelMatrix = initialMatLibToAfterTrans * libraryModelMatrixToWorld;

                    // Both zero and non-finite matrices are rejected here, so the Inverse call
                    // below never sees a zero library matrix.
                    if (!toothModelMatrix.isNaN_Or_Infinity && !toothModelMatrix.isZero && !libraryModelMatrix.isNaN_Or_Infinity && !libraryModelMatrix.isZero)
                    {
                        // No transform is applied when the two poses already match within single
                        // precision.
                        if (!toothModelMatrix.isAlmostEqual_SinglePrecision(libraryModelMatrix))
                        {
                            // The delta satisfies libraryModelMatrix * deltaMatrix =
                            // toothModelMatrix, so transforming by it carries the model's pose
                            // onto the tooth's pose.
                            var deltaMatrix = libraryModelMatrix.Inverse() * toothModelMatrix;

                            prostheticToothLibraryModelToBePositioned.Transform(deltaMatrix);
                        }

                        // The occlusal and mesial axes are copied from the tooth after the
                        // transform, so the model ends up with the tooth's axes whatever the
                        // transform did to them.
                        var occlusalAxis = prostheticTooth.AxisOcclusal;
                        prostheticToothLibraryModelToBePositioned.AxisOcclusal = occlusalAxis;
                        var mesialAxis = prostheticTooth.AxisMesial;
                        prostheticToothLibraryModelToBePositioned.AxisMesial = mesialAxis;

                        if (ProstheticToothSet.IsProstheticToothScaled(prostheticToothLibraryModelToBePositioned) && !ProstheticToothSet.IsProstheticToothScalingAllowedByMeshFileFormat(prostheticToothLibraryModelToBePositioned))
                        {
                            Trace.Assert(false);
                        }

                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Aligns the tooth's backup part, used as the library model, to its prosthetic tooth part,
        /// and returns the same tri-state result.
        /// </summary>
        public static bool? PlaceOriginalProstheticToothLibraryModelAccordingToProstheticTooth(Tooth t)
        {
            var ptBackup = t[ToothPartType.ToothPartProstheticBackupType];

            return PlaceOriginalProstheticToothLibraryModelAccordingToProstheticTooth(t[ToothPartType.ToothPartProstheticToothType], ptBackup);
        }

        /// <summary>
        /// Returns null for a missing or empty mesh. It returns true if the adapt flag is set
        /// (unless ignored), if a freeform flag is set on a part that went through
        /// FreeformProcessor, or if the part is scaled, and false otherwise.
        /// </summary>
        public static bool? WasProstheticToothPossiblyChangedByProcessors(ToothPart tp, bool ignoreAdaptToBaseFlag)
        {
            if (tp == null || tp.TriangleCount == 0)
                return null;

            if (!ignoreAdaptToBaseFlag)
            {
                // first check AdaptOcclusion
                int? isAdaptedPt = tp.GetMeshData_Int("ProstheticToothIsAdapted");
                if (isAdaptedPt.GetValueOrDefault(0) > 0)
                    return true;
            }

            // then check freeform
            if (tp.GetProcessorsUsed(typeof(FreeformProcessor)))
            {
                var changedAtLeastOnce = tp.GetMeshData_Int("PartWasChangedInFreeformAtLeastOnce");
                if (changedAtLeastOnce.GetValueOrDefault(0) > 0)
                    return true;

                var changedInAdaptOcclusion = tp.GetMeshData_Int("PartWasChangedInAdaptOcclusion");
                if (changedInAdaptOcclusion.GetValueOrDefault(0) > 0)
                    return true;
            }

            var isScaled = ProstheticToothSet.IsProstheticToothScaled(tp);
            if (isScaled)
                return true;

            return false;
        }

        /// <summary>
        /// Builds "c" or "o" from IsConfidential and then appends suffixes in a fixed order: _fd or
        /// _pt (_fd wins when both are set), _aofm, _aowbr, _aowns and _abridge. A confidential
        /// full-denture part with bridges allowed gives "c_fd_abridge".
        /// </summary>
        public static string GenerateShortConfidentialInfoTag(ToothPart tp)
        {
            if (tp != null && !tp.IsDisposedViewerObject)
            {
                string confPartText = "";
                if (tp.IsConfidential)
                    confPartText += "c";
                else
                    confPartText += "o";

                var isConfFullDentureOnly = tp.GetMeshData_Int("IsConfidentialFullDentureOnly");
                if (isConfFullDentureOnly.GetValueOrDefault(0) > 0)
                    confPartText += "_fd";
                else
                {
                    var isConfToothOnly = tp.GetMeshData_Int("IsConfidentialProstheticToothOnly");
                    if (isConfToothOnly.GetValueOrDefault(0) > 0)
                        confPartText += "_pt";
                }

                if (tp.OutputAsForgedMeshOnly)
                    confPartText += "_aofm";

                var isConfAllowOpenSilhletteRemoved1 = tp.GetMeshData_Int("IsConfidentialActivatedAllowOpenWhenBottomVerticesAreRemoved");
                if (isConfAllowOpenSilhletteRemoved1.GetValueOrDefault(0) > 0)
                    confPartText += "_aowbr";

                var isConfAllowOpenSilhletteNoised = tp.GetMeshData_Int("IsConfidentialActivatedAllowOpenWhenNoisingVestibularSides");
                if (isConfAllowOpenSilhletteNoised.GetValueOrDefault(0) > 0)
                    confPartText += "_aowns";

                var isConfAllowBridge = tp.GetMeshData_Int("IsConfidentialProstheticToothAllowBridge");
                if (isConfAllowBridge.GetValueOrDefault(0) > 0)
                    confPartText += "_abridge";

                // A bare "o" means a non-confidential part with no flags, so it becomes an empty
                // string, just as a null or disposed part does; "o_aofm" is still returned.
                if (confPartText == "o")
                    return "";

                return confPartText;

            }
            return "";
        }

        /// <summary>
        /// Both-arch version: maps the preset into the model analysis frame, scales it by the molar
        /// stop lines, and asks the preset for its largest arch width difference. Returns NaN when
        /// required analysis data is missing or invalid, or when the scale factor is NaN.
        /// </summary>
        public static double GetPresetMaxBowWidthDifferenceFromModelAnalysis(ProstheticToothPreset preset, ProstheticModelAnalysisData modelAnalysis,
            PlacementOfSecondMolar placementOfSecondMolar, bool scaleOptionallyScalableTeeth)
        {
            // Needs a valid occlusal plane and at least one valid raphe median plane, upper or
            // lower.
            var occlusalPlaneWithRapheMedianPlaneUpperArch =
                modelAnalysis.OcclusalPlane != null && modelAnalysis.OcclusalPlane.Value.isValid() &&
                (
                    ((modelAnalysis.RapheMedianPlaneUpperJaw != null) && modelAnalysis.RapheMedianPlaneUpperJaw.Value.isValid())
                    ||
                    ((modelAnalysis.RapheMedianPlaneLowerJaw != null) && modelAnalysis.RapheMedianPlaneLowerJaw.Value.isValid())
                );

            if (occlusalPlaneWithRapheMedianPlaneUpperArch &&
                modelAnalysis.StopLineLeft != null && !modelAnalysis.StopLineLeft.Value.isNaN_Or_Infinity &&
                modelAnalysis.StopLineRight != null && !modelAnalysis.StopLineRight.Value.isNaN_Or_Infinity &&
                (modelAnalysis.LabialSurfacesLimitUpperJawUsedForPlacement != null) &&
                modelAnalysis.LabialSurfacesLimitUpperJawUsedForPlacement.Value.isValid())
            {
                // The invalidated plane is the default for missing raphe planes, so the upper
                // plane is used when valid and the lower one otherwise.
                var invalidPlane = CPlane.XPlane;
                invalidPlane.invalidate();

                // Identity stays in place when the preset's own planes or labial center are
                // invalid, so only the scaling below is applied then.
                Matrix4 occlusalPlaneAxes;
                occlusalPlaneAxes = Matrix4.Identity;

                double bowWidthRatioBasedOnFirstMolarPosition;

                var bindingPlane = modelAnalysis.RapheMedianPlaneUpperJaw.GetValueOrDefault(invalidPlane).isValid()
                    ? modelAnalysis.RapheMedianPlaneUpperJaw.GetValueOrDefault(invalidPlane)
                    : modelAnalysis.RapheMedianPlaneLowerJaw.GetValueOrDefault(invalidPlane);
                // The origin is projected onto the labial limit plane, then the occlusal plane,
                // then the binding plane; the final point is the centre for scaling and for the
                // model frame.
                var labialPoint = modelAnalysis.LabialSurfacesLimitUpperJawUsedForPlacement.Value.projectPoint(Vec3.Zero);
                var occlusalPoint = modelAnalysis.OcclusalPlane.Value.projectPoint(labialPoint);
                var scaleFactorPlacementCenter = bindingPlane.projectPoint(occlusalPoint);

                if (preset.OcclusalPlane.isValid() && preset.RapheMedianPlaneUpperJaw.isValid() &&
                    preset.MostLabialSurfaceLimit.isValid() && !preset.MostLabialSurfaceLimitCenter.isNaN)
                {
                    var presetCenter = preset.MostLabialSurfaceLimitCenter;

                        var presetOrigin = Vec3.Zero;
                        var presetOcclusalNormal = preset.OcclusalPlane.Normal.GetNormalized();
                        // The median direction is the raphe plane normal flattened into the
                        // occlusal plane, so together with the occlusal normal it gives a frame
                        // that is independent of tilt between the two planes.
                        var presetMedianDirection = preset.OcclusalPlane.projectVector(preset.RapheMedianPlaneUpperJaw.Normal.GetNormalized()).GetNormalized();
                        var axesInPreset = Matrix4.TransformationFromCoordinateSystem(presetMedianDirection, presetOcclusalNormal, presetOrigin, presetCenter);

                        var modelOrigin = Vec3.Zero;
                        var modelOcclusalNormal = modelAnalysis.OcclusalPlane.Value.Normal.GetNormalized();
                        var bindingNormal = bindingPlane.Normal.GetNormalized();
                        var modelMedianDirection = modelAnalysis.OcclusalPlane.Value.projectVector(bindingNormal).GetNormalized();
                        var axesForModelAnalysis = Matrix4.TransformationToCoordinateSystem(modelMedianDirection, modelOcclusalNormal, modelOrigin, scaleFactorPlacementCenter);

                        // The preset frame at the preset's labial center is combined with the
                        // model frame at the scaling centre, which carries preset coordinates into
                        // the model; orthonormalizing the 3x3 part then removes any scale or shear
                        // this product picks up.
                        var mat = (axesInPreset * axesForModelAnalysis);

                        occlusalPlaneAxes = mat.GetOrthonormalized3(false);
                }

                // Only the Always option counts as placing the second molar; every other value
                // uses the dimension without it.
                bool secondMolarWillBePlaced = placementOfSecondMolar == PlacementOfSecondMolar.Always;

                if (secondMolarWillBePlaced)
                    bowWidthRatioBasedOnFirstMolarPosition = preset.BowDimensionDistalToLabial;
                else
                    bowWidthRatioBasedOnFirstMolarPosition = preset.BowDimensionDistalToLabialWithoutSecondMolar;
                                            
                var stopLineRight = modelAnalysis.StopLineRight.Value;
                var stopLineLeft = modelAnalysis.StopLineLeft.Value;

                // Each stop line point is projected onto the binding plane and then onto the
                // occlusal plane before its distance to the centre is measured.
                var stopLineLeftMapped = bindingPlane.projectPoint(stopLineLeft);
                var stopLineLeftMapped2 = modelAnalysis.OcclusalPlane.Value.projectPoint(stopLineLeftMapped);
                var stopLineRightMapped = bindingPlane.projectPoint(stopLineRight);
                var stopLineRightMapped2 = modelAnalysis.OcclusalPlane.Value.projectPoint(stopLineRightMapped);

                var dRight = stopLineRightMapped2.distanceTo(scaleFactorPlacementCenter);
                var dLeft = stopLineLeftMapped2.distanceTo(scaleFactorPlacementCenter);

                // The nearer side sets the scale: with distances of 24 and 25 and a preset
                // dimension of 20, the factor is 24 / 20 = 1.2.
                var scaleFactor = Math.Min(dLeft, dRight) / bowWidthRatioBasedOnFirstMolarPosition;

                if (double.IsNaN(scaleFactor))
                    return double.NaN;

                // When scaling is not allowed, the factor is still computed for the NaN check but
                // the matrix stays identity.
                bool scalingIsAllowed = IsScalingAllowed(preset, scaleOptionallyScalableTeeth);

                // only do scaling if allowed
                Matrix4 scalingMatrix = Matrix4.Identity;
                if (scalingIsAllowed && !double.IsNaN(scaleFactor))
                    scalingMatrix = Matrix4.Scaling(scaleFactor, scaleFactorPlacementCenter);

                var sl1 = modelAnalysis.StopLineRight.Value;
                var sl2 = modelAnalysis.StopLineLeft.Value;

                // The alignment is combined with scaling about the centre point; the order follows
                // Matrix4's multiplication convention.
                var matOverall = occlusalPlaneAxes * scalingMatrix;

                // The left stop line is passed before the right one, matching the parameter order
                // of the preset method.
                var diff = preset.GetMaxBowWidthDifferenceFromModelAnalysis(matOverall, sl2, sl1, secondMolarWillBePlaced);
                 return diff;
            }
            return double.NaN;
        }

        /// <summary>
        /// Single-arch version, enabled only by its setting. It returns NaN unless the model
        /// analysis covers exactly one jaw, and it uses molar points instead of stop lines.
        /// </summary>
        public static double GetPresetMaxBoxWidthDifferenceFromModelAnalysisSingleArch(ProstheticToothPreset preset, ProstheticModelAnalysisData modelAnalysis,
            PlacementOfSecondMolar placementOfSecondMolar, bool scaleOptionallyScalableTeeth)
        {
            if (!ApplicationSettings.TotalProsthesisProstheticToothPlacementEnableAutoSelectButtonForSingleArchDenturePresets)
                return double.NaN;

            bool teethAreInLowerJaw;
            // The flag is false when the analysis covers only the lower jaw and true when it
            // covers only the upper jaw; data for both jaws or neither gives NaN.
            if (modelAnalysis.IsModelAnalysisDataForLowerJawOnly(false))
                teethAreInLowerJaw = false;
            else if (modelAnalysis.IsModelAnalysisDataForUpperJawOnly(false))
                teethAreInLowerJaw = true;
            else
                return double.NaN;

            // The centre stays at the origin if the labial limit plane is invalid.
            Vec3 scaleFactorPlacementCenter = Vec3.Zero, molarPointOtherSide = new Vec3(), molarPointThisSide = new Vec3();
            CPlane bindingPlane = new CPlane();
            if (teethAreInLowerJaw)
            {
                molarPointThisSide = modelAnalysis.MolarPointUpperRight ?? new Vec3();
                molarPointOtherSide = modelAnalysis.MolarPointUpperLeft ?? new Vec3();
                // .Value throws InvalidOperationException when this raphe plane is missing,
                // because no validity check is made on this path.
                bindingPlane = modelAnalysis.RapheMedianPlaneUpperJaw.Value;

                var lslp = modelAnalysis.LabialSurfacesLimitUpperJawUsedForPlacement ?? CPlane.Zero;
                if (lslp.IsValid)
                {
                    // The labial limit plane is shifted by the preset's lower-to-upper distance,
                    // negatively on this branch and positively on the other, before the same three
                    // projections as in the both-arch version.
                    lslp = lslp.GetTranslated(-preset.LabialSurfaceLimitDistanceBetweenLowerAndUpper);
                    var occlusalPlaneUsedForMeshPosition = modelAnalysis.OcclusalPlane.GetValueOrDefault();
                    var q2 = lslp.projectPoint(scaleFactorPlacementCenter);
                    var q = occlusalPlaneUsedForMeshPosition.projectPoint(q2);
                    scaleFactorPlacementCenter = bindingPlane.projectPoint(q);
                }
            }
            else
            {
                molarPointThisSide = modelAnalysis.MolarPointLowerRight ?? new Vec3();
                molarPointOtherSide = modelAnalysis.MolarPointLowerLeft ?? new Vec3();
                bindingPlane = modelAnalysis.RapheMedianPlaneLowerJaw.Value;

                var lslp = modelAnalysis.LabialSurfacesLimitUpperJawUsedForPlacement ?? CPlane.Zero;
                if (lslp.IsValid)
                {
                    lslp = lslp.GetTranslated(preset.LabialSurfaceLimitDistanceBetweenLowerAndUpper);
                    var occlusalPlaneUsedForMeshPosition = modelAnalysis.OcclusalPlane.GetValueOrDefault();
                    var q2 = lslp.projectPoint(scaleFactorPlacementCenter);
                    var q = occlusalPlaneUsedForMeshPosition.projectPoint(q2);
                    scaleFactorPlacementCenter = bindingPlane.projectPoint(q);
                }
            }

            Vec3 center;
            if (teethAreInLowerJaw)
                center = preset.LabialSurfaceLimitCenterLowerJaw;
            else
                center = preset.LabialSurfaceLimitCenterUpperJaw;

            // Unlike the both-arch version, the preset planes are not checked for validity here,
            // so the frames are always built and combined.
            Matrix4 occlusalPlaneAxes;
            {
                var presetOrigin = Vec3.Zero;
                var presetOcclusalNormal = preset.OcclusalPlane.Normal.GetNormalized();
                var presetMedianDirection = preset.OcclusalPlane.projectVector(preset.RapheMedianPlaneUpperJaw.Normal.GetNormalized()).GetNormalized();
                var axesInPreset = Matrix4.TransformationFromCoordinateSystem(presetMedianDirection, presetOcclusalNormal, presetOrigin, center);

                var modelOrigin = Vec3.Zero;
                var modelOcclusalNormal = modelAnalysis.OcclusalPlane.Value.Normal.GetNormalized();
                var bindingNormal = bindingPlane.Normal.GetNormalized();
                var modelMedianDirection = modelAnalysis.OcclusalPlane.Value.projectVector(bindingNormal).GetNormalized();
                var axesForModelAnalysis = Matrix4.TransformationToCoordinateSystem(modelMedianDirection, modelOcclusalNormal, modelOrigin, scaleFactorPlacementCenter);

                var mat = (axesInPreset * axesForModelAnalysis);
                occlusalPlaneAxes = mat.GetOrthonormalized3(false);
            }

            // With the flag true, the upper dimension and upper molar points are used; with it
            // false, the lower ones are used.
            double bowWidthRatioBasedOnFirstMolarPosition;
            if (teethAreInLowerJaw)
                bowWidthRatioBasedOnFirstMolarPosition = preset.BowDimensionDistalToLabialBasedOnFirstMolarPositionUpper;
            else
                bowWidthRatioBasedOnFirstMolarPosition = preset.BowDimensionDistalToLabialBasedOnFirstMolarPositionLower;

            var molar1OnOtherSideMapped = bindingPlane.projectPoint(molarPointOtherSide);
            var molar1OnOtherSideMapped2 = modelAnalysis.OcclusalPlane.Value.projectPoint(molar1OnOtherSideMapped);
            var molarThisSideMapped = bindingPlane.projectPoint(molarPointThisSide);
            var molarThisSideMapped2 = modelAnalysis.OcclusalPlane.Value.projectPoint(molarThisSideMapped);

            // Only the smaller of the two distances is used, so which side each distance comes
            // from does not change the factor; a 30 versus 28 split with a dimension of 20 gives
            // 1.4.
            var dLeft = molarThisSideMapped2.distanceTo(scaleFactorPlacementCenter);
            var dRight = molar1OnOtherSideMapped2.distanceTo(scaleFactorPlacementCenter);

            var nn = Math.Min(dRight, dLeft);
            var scaleFactor = nn / bowWidthRatioBasedOnFirstMolarPosition;
            
            if (double.IsNaN(scaleFactor))
                return double.NaN;

            bool scalingIsAllowed = IsScalingAllowed(preset, scaleOptionallyScalableTeeth);

            // only do scaling if allowed
            Matrix4 scalingMatrix = Matrix4.Identity;
            if (scalingIsAllowed && !double.IsNaN(scaleFactor))
                scalingMatrix = Matrix4.Scaling(scaleFactor, scaleFactorPlacementCenter);

            var matOverall = occlusalPlaneAxes * scalingMatrix;

            // isUpper is the inverse of the flag, and the molar points go in other side first,
            // then this side.
            bool isUpper = !teethAreInLowerJaw;

            var diff = preset.GetMaxBowWidthDifferenceFromModelAnalysisForSingleArch(matOverall,
                molarPointOtherSide, molarPointThisSide, isUpper, false);
            return diff;
        }

        // return null if file can not be found
        public static string FindProductionBlankFileForPreset(ProstheticToothPreset preset, string filename, string overwriteLibraryDir)
        {
            foreach (var setRef in preset.GetProstheticToothSetReferences())
            {
                var ts = setRef.GetToothSetIfAvailable(true, false, overwriteLibraryDir);
                if (ts != null)
                {
                    var presetSetDir = Path.GetDirectoryName(ts.FileName);
                    // Sets whose file name has no directory part are skipped rather than resolved
                    // against the working directory.
                    if (!string.IsNullOrEmpty(presetSetDir))
                    {
                        var candidate = Path.Combine(presetSetDir, filename);
                        if (File.Exists(candidate))
                            return candidate;
                    }
                }
            }

            var libDir = ProstheticToothSet.LibraryDirectoryName;

            var filePath = Path.Combine(ApplicationSettings.LibDir, libDir, filename);
            if (File.Exists(filePath))
                return filePath;


            return null;
        }

    }
}
