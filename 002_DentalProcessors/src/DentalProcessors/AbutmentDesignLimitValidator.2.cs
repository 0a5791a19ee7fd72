/*
 * Checks each tooth's implant abutment design against limits taken from its implant library
 * configuration, per-tooth construction parameters and application settings. The limits cover
 * regulatory clearance, emergence profile diameter and height, post height and total height,
 * abutment and screw-channel angulation, fit in a premanufactured blank, and whether a bridge is
 * required or forbidden. Each single-check method returns null when its check does not apply, or a
 * result object that may hold error reasons; some throw when the geometry they need is invalid.
 * ValidateAbutmentDesignLimits runs the checks per tooth in a fixed order, joins the reasons into
 * one newline-separated message, keeps only failing results and collects parts to zoom to. An
 * exception in one tooth becomes an Exceptions result for that tooth.
 * ValidateAbutmentDesignLimitsAndShowErrorsDirectly wraps this, zooms the scene and shows the
 * message in a dialog.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Logging;
using DentalConfig.MathUtils;
using DentalConfig.Utils;
using DentalData;
using DentalHelperLib;
using System.Windows;
using DentalConfig.Logging.ExceptionHandling;
using DentalData.ToothProcessors.TransitionGeometry;
using static DentalConfig.ConfigBase;

namespace DentalProcessors
{
    public partial class AbutmentDesignLimitValidator
    {
        /// <summary>
        /// Returns null when the tooth has no implant config, when no compliance markets are
        /// configured, or when the library reports that the required clearance is present.
        /// Otherwise it returns a RegulatoryClearanceIncompatible result holding at most one error,
        /// picked in priority order: signature-file problem first, then missing clearances, then
        /// clearances of unknown status.
        /// </summary>
        public static AbutmentDesignLimitValidatorResult ValidateCheckRegulatoryClearance(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull)
        {
            // The property pattern null-checks ImplantConfig and binds it in one step, so the rest
            // of the method uses the local toothImplantLibraryConfig.
            if (t.ImplantConfig is not { } toothImplantLibraryConfig) return null;
            // An empty compliance list in the application settings switches this check off
            // entirely, before any library lookup is made.
            if (Config.ApplicationSettings.RegulatoryMarketComplianceRequiredForAbutmentCAD.Count == 0) return null;


            List<string> MissingRegulatoryClearance = null;
            List<string> RegulatoryClearanceUnknown = null;

            // The same classification string is passed to the library check and is shown to the
            // user in the signature error message.
            string DeviceClassification = DentalData.ImplantLibraryRegulatoryClearance.DetermineMarketClearancesRequiredBySoftware(includingWarnings: true);
            // The two out lists and the signature flag are filled by the library call. They are
            // only read on the failure branch, which picks one of three mutually exclusive
            // messages.
            if (toothImplantLibraryConfig.LibraryHasRequiredRegulatoryMarketClearance(
                DeviceClassification,
                out MissingRegulatoryClearance, out RegulatoryClearanceUnknown,
                out bool ErrorSignFile) == false)
            {
                AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.RegulatoryClearanceIncompatible);

                // The signature error takes precedence: when it is set, the missing and unknown
                // lists are not reported, even if they hold entries. If none of the three branches
                // matches, the result is returned without an added reason.
                if (ErrorSignFile)
                {
                    result.AddError(Translation.StringFormat(
                        "AbutmentDesignRegulatoryClearanceRequiresValidSignature", 
                        t.ToothNumberForDisplay,
                        DeviceClassification,
                        toothImplantLibraryConfig.DisplayInformationDescriptorForSelected), t);
                }
                else if (MissingRegulatoryClearance.Count > 0)
                {
                    // Missing clearances are listed comma-separated. For example, two missing
                    // markets appear as "A, B" in the message, followed by the library descriptor.
                    result.AddError(Translation.StringFormat(
                        "AbutmentDesignRegulatoryClearanceMissing",
                        t.ToothNumberForDisplay,
                        string.Join(", ", MissingRegulatoryClearance),
                        toothImplantLibraryConfig.DisplayInformationDescriptorForSelected), t);
                }
                else if (RegulatoryClearanceUnknown.Count > 0)
                {
                    // This branch is reached only when nothing is reported missing, so unknown
                    // clearances are reported only as a fallback.
                    result.AddError(Translation.StringFormat(
                        "AbutmentDesignRegulatoryClearanceUnavailable",
                        t.ToothNumberForDisplay,
                        string.Join(", ", RegulatoryClearanceUnknown),
                        toothImplantLibraryConfig.DisplayInformationDescriptorForSelected), t);
                }

                // When the tooth has an occlusal boundary part, it becomes the zoom target.
                // ValidateAbutmentDesignLimits copies this into its zoom list instead of falling
                // back to another part.
                if (t[ToothPartType.OcclusalBoundary] is { } OcclusalBoundary)
                {
                    result.PartsToZoomTo = new List<ToothPart>();
                    result.PartsToZoomTo.Add(OcclusalBoundary);
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// The allowed diameter range starts from the library's gingival margin limit and is
        /// narrowed by the tooth's construction parameters, with the tighter bound winning. The
        /// measured range comes from the bottom margin of the abutment or screw channel part. Each
        /// margin vertex is taken to world space and projected onto the plane through the library
        /// reference point, whose normal is the occlusal axis. Twice the smallest and largest
        /// distance from the reference point give the minimum and maximum diameter.
        /// </summary>
        public static AbutmentDesignLimitValidatorResult ValidateEmergenceProfileDesignDiameterLimit(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull)
        {
            if (t.ImplantConfig is not { } toothImplantLibraryConfig) return null;

            // MaxValue and MinValue mean "no limit" on either side. A bound replaces them only
            // when it is real and finite.
            double MaxDiameterOfEmergenceProfileInFabricationCAD = double.MaxValue;
            double MinDiameterOfEmergenceProfileInFabricationCAD = double.MinValue;
            if (toothImplantLibraryConfig.SelectedGingivalMarginDiameterLimit is { } SelectedGingivalMarginDiameterLimit)
            {
                // A missing library bound becomes NaN and is skipped. A bound equal to MinValue is
                // treated as unset as well.
                double lMin = SelectedGingivalMarginDiameterLimit.Min ?? double.NaN;
                if (!double.IsNaN(lMin) && lMin > double.MinValue)
                {
                    MinDiameterOfEmergenceProfileInFabricationCAD = lMin;
                }
                double lMax = SelectedGingivalMarginDiameterLimit.Max ?? double.NaN;
                if (!double.IsNaN(lMax) && lMax < double.MaxValue)
                {
                    MaxDiameterOfEmergenceProfileInFabricationCAD = lMax;
                }
            }
            // Construction parameters can only tighten the library range. With a library minimum
            // of 4.0, a parameter of 4.5 raises it to 4.5, while a parameter of 3.5 leaves it at
            // 4.0.
            if (t.GetConstructionParam(ConstructionParam.EmergenceProfileDesignDiameterMin, false) is { } emergenceDMin && emergenceDMin > MinDiameterOfEmergenceProfileInFabricationCAD)
            {
                MinDiameterOfEmergenceProfileInFabricationCAD = emergenceDMin;
            }
            // The same rule applies to the upper bound: a parameter replaces the maximum only when
            // it is smaller.
            if (t.GetConstructionParam(ConstructionParam.EmergenceProfileDesignDiameterMax, false) is { } emergenceDMax && emergenceDMax < MaxDiameterOfEmergenceProfileInFabricationCAD)
            {
                MaxDiameterOfEmergenceProfileInFabricationCAD = emergenceDMax;
            }
            // Without an upper bound, and with a lower bound of zero or less, no measured diameter
            // can fail, because diameters are twice a distance and so never negative. The geometry
            // work is therefore skipped.
            if (MaxDiameterOfEmergenceProfileInFabricationCAD >= double.MaxValue
                && MinDiameterOfEmergenceProfileInFabricationCAD <= 0)
            {
                return null;
            }

            // The abutment part is preferred. The screw access channel is used only when the tooth
            // has no abutment part, and the method returns null when neither exists.
            ToothPart AbutmentAndMaybeScrewAcceess = t[ToothPartType.Abutment] ?? t[ToothPartType.ScrewAccessChannel];
            if (AbutmentAndMaybeScrewAcceess == null) return null;

            // The occlusal boundary part supplies both the measuring axis and the input for the
            // library reference point, so without it there is nothing to measure against.
            if (t[ToothPartType.OcclusalBoundary] is not { } AbutmentSupportPart) return null;

            Vec3 AxisOcclusalIn = AbutmentSupportPart.AxisOcclusal;
            // A zero or non-finite axis cannot define the projection plane. The exception is
            // caught per tooth in ValidateAbutmentDesignLimits and becomes an Exceptions result.
            if (AxisOcclusalIn.isNaN_Or_Infinity || AxisOcclusalIn.isZeroVector) throw new Exception("Invalid AxisOcclusal in AbutmentSupport");

            // Screw-channel part types take their margin from the longest boundary, and other
            // parts from their feature line. Both calls pass the same label and flag.
            MeshWay BottomMargin = AbutmentAndMaybeScrewAcceess.PartType == ToothPartType.ScrewAccessChannel || AbutmentAndMaybeScrewAcceess.PartType == ToothPartType.ScrewAccessChannelCutter
            ? MeshWay.GetLongestBoundary(AbutmentAndMaybeScrewAcceess, FeatureLabel.ExcludedFromBoundaryDetection, true)
            : MeshWay.GetFeatureLine(AbutmentAndMaybeScrewAcceess, FeatureLabel.ExcludedFromBoundaryDetection, true);

            // A margin with two or fewer vertices cannot outline a ring around the reference
            // point, so it is treated as invalid geometry.
            if (BottomMargin == null || BottomMargin.Count <= 2) throw new Exception("Invalid AbutmentBottom margin");

            // The reference point is already used in world space: margin vertices are transformed
            // into world coordinates before they are compared with it.
            Vec3 ReferencePoint = toothImplantLibraryConfig.CalculateReferencePointForAbutmentLimits(AbutmentSupportPart);
            if (ReferencePoint.isNaN_Or_Infinity) throw new Exception("Invalid ReferencePoint from Implant Library");

            {
                Vec3 MarginCenter = BottomMargin.GetCenter();
                Vec3 MarginCenterWorld = AbutmentAndMaybeScrewAcceess.MatrixToWorld * MarginCenter;
            }

            // These start as MinValue and MaxValue and are overwritten unconditionally inside the
            // block, because the margin has at least three vertices at this point.
            double MaxDiameterOfEmergenceProfileWithOMinit = double.MinValue;
            double MinDiameterOfEmergenceProfileWithOMinit = double.MaxValue;
            {
                double MaxDistance = double.MinValue;
                double MinDistance = double.MaxValue;

                // Projecting onto a plane through the reference point, with the occlusal axis as
                // normal, removes each vertex's height along the axis. The remaining distance is
                // purely radial.
                CPlane AbutmentPlaneWorld = new CPlane(AxisOcclusalIn, ReferencePoint);

                for (int i = 0; i < BottomMargin.Count; i++)
                {
                    Vertex vmin = BottomMargin[i];

                    Vec3 vPositionLocal = vmin.Position;
                    // Margin vertices are stored in the part's local coordinates, and
                    // MatrixToWorld brings them into the same space as ReferencePoint and the
                    // occlusal axis.
                    Vec3 vPositionWorld = AbutmentAndMaybeScrewAcceess.MatrixToWorld * vPositionLocal;

                    Vec3 vToAbutmentPlane = AbutmentPlaneWorld.projectPoint(vPositionWorld);

                    // For example, projected distances of 1.9 mm and 2.6 mm as the extremes give a
                    // minimum diameter of 3.8 mm and a maximum of 5.2 mm in the lines below.
                    double d = vToAbutmentPlane.distanceTo(ReferencePoint);
                    MinDistance = Math.Min(MinDistance, d);
                    MaxDistance = Math.Max(MaxDistance, d);
                }
                // Each diameter is twice a radius measured from the reference point, not a width
                // across the margin. A margin off-center from the reference point therefore
                // reports twice its farthest radius.
                MaxDiameterOfEmergenceProfileWithOMinit = MaxDistance * 2;
                MinDiameterOfEmergenceProfileWithOMinit = MinDistance * 2;
            }


            // From here the result is always returned, even with no errors added.
            // ValidateAbutmentDesignLimits drops results whose Error flag is not set.
            AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.EmergenceProfileDesignDiameter);

            // The measured value is rounded up to two decimals for display, so a small violation
            // still reads as larger than the limit. For example, 5.201 against a limit of 5.2
            // shows as 5.21 versus 5.2.
            if (MaxDiameterOfEmergenceProfileInFabricationCAD < MaxDiameterOfEmergenceProfileWithOMinit)
            {
                result.AddError(Translation.StringFormat("EmergenceProfileMaxDiameterLimitViolation",
                    MathExtensions.ToStringCeilingDecimals(MaxDiameterOfEmergenceProfileWithOMinit, 2) + Translation["AbutmentDesignLimitValidator.mm"],
                    Math.Round(MaxDiameterOfEmergenceProfileInFabricationCAD, 2) + Translation["AbutmentDesignLimitValidator.mm"],
                    t.ToothNumberForDisplay), t);
            }
            // The minimum uses floor rounding for the same reason. For example, 3.799 against a
            // minimum of 3.8 shows as 3.79 versus 3.8.
            if (MinDiameterOfEmergenceProfileInFabricationCAD > MinDiameterOfEmergenceProfileWithOMinit)
            {
                result.AddError(Translation.StringFormat("EmergenceProfileMinDiameterLimitViolation",
                    MathExtensions.ToStringFloorDecimals(MinDiameterOfEmergenceProfileWithOMinit, 2) + Translation["AbutmentDesignLimitValidator.mm"],
                    Math.Round(MinDiameterOfEmergenceProfileInFabricationCAD, 2) + Translation["AbutmentDesignLimitValidator.mm"],
                    t.ToothNumberForDisplay), t);
            }
            return result;
        }

        /// <summary>
        /// Combines the library height limit and the construction parameters in the same way as the
        /// diameter check. The measured heights come from an oriented bounding box of the bottom
        /// margin around the occlusal axis: the box face chosen by the axis gives the maximum
        /// height, and the face chosen by the negated axis gives the minimum height. Both are
        /// signed distances to the library reference point.
        /// </summary>
        public static AbutmentDesignLimitValidatorResult ValidateEmergenceProfileDesignHeightLimit(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull)
        {
            if (t.ImplantConfig is not { } toothImplantLibraryConfig) return null;

            // Unset bounds stay at MaxValue and MinValue so that the early-out below can detect
            // the case where no limits are set.
            double MaxHeightOfEmergenceProfileInFabricationCAD = double.MaxValue;
            double MinHeightOfEmergenceProfileInFabricationCAD = double.MinValue;
            if (toothImplantLibraryConfig.SelectedGingivalMarginHeightLimit is { } SelectedGingivalMarginHeightLimit)
            {
                double lMin = SelectedGingivalMarginHeightLimit.Min ?? double.NaN;
                if (!double.IsNaN(lMin) && lMin > double.MinValue)
                {
                    MinHeightOfEmergenceProfileInFabricationCAD = lMin;
                }
                double lMax = SelectedGingivalMarginHeightLimit.Max ?? double.NaN;
                if (!double.IsNaN(lMax) && lMax < double.MaxValue)
                {
                    MaxHeightOfEmergenceProfileInFabricationCAD = lMax;
                }
            }
            // As with the diameter, a construction parameter replaces the library minimum only
            // when it is larger, and the maximum only when it is smaller.
            if (t.GetConstructionParam(ConstructionParam.EmergenceProfileDesignHeightMin, false) is { } emergenceHMin && emergenceHMin > MinHeightOfEmergenceProfileInFabricationCAD)
            {
                MinHeightOfEmergenceProfileInFabricationCAD = emergenceHMin;
            }
            if (t.GetConstructionParam(ConstructionParam.EmergenceProfileDesignHeightMax, false) is { } emergenceHMax && emergenceHMax < MaxHeightOfEmergenceProfileInFabricationCAD)
            {
                MaxHeightOfEmergenceProfileInFabricationCAD = emergenceHMax;
            }
            // Skipped when there is no upper limit and the lower limit is zero or below.
            if (MaxHeightOfEmergenceProfileInFabricationCAD >= double.MaxValue
                && MinHeightOfEmergenceProfileInFabricationCAD <= 0)
            {
                return null;
            }

            // Unlike the diameter check, this lookup also falls back to the screw access channel
            // cutter part when neither an abutment nor a screw access channel part exists.
            ToothPart AbutmentAndMaybeScrewAcceess = t[ToothPartType.Abutment] 
                ?? t[ToothPartType.ScrewAccessChannel] 
                ?? t[ToothPartType.ScrewAccessChannelCutter];
            if (AbutmentAndMaybeScrewAcceess == null) return null;
            if (t[ToothPartType.OcclusalBoundary] is not { } AbutmentSupportPart) return null;
            Vec3 AxisOcclusalIn = AbutmentSupportPart.AxisOcclusal;
            if (AxisOcclusalIn.isNaN_Or_Infinity || AxisOcclusalIn.isZeroVector) throw new Exception("Invalid AxisOcclusal in AbutmentSupport");

            // The cutter part type now reaches the boundary branch as well, so it uses the longest
            // boundary just like the screw access channel.
            MeshWay BottomMargin = AbutmentAndMaybeScrewAcceess.PartType == ToothPartType.ScrewAccessChannel || AbutmentAndMaybeScrewAcceess.PartType == ToothPartType.ScrewAccessChannelCutter
            ? MeshWay.GetLongestBoundary(AbutmentAndMaybeScrewAcceess, FeatureLabel.ExcludedFromBoundaryDetection, true)
            : MeshWay.GetFeatureLine(AbutmentAndMaybeScrewAcceess, FeatureLabel.ExcludedFromBoundaryDetection, true);

            // Invalid geometry throws; the per-tooth catch in ValidateAbutmentDesignLimits turns
            // it into an Exceptions result.
            if (BottomMargin == null || BottomMargin.Count <= 2) throw new Exception("Invalid AbutmentBottom margin");

            Vec3 ReferencePoint = toothImplantLibraryConfig.CalculateReferencePointForAbutmentLimits(AbutmentSupportPart);
            if (ReferencePoint.isNaN_Or_Infinity) throw new Exception("Invalid ReferencePoint from Implant Library");

            AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.EmergenceProfileDesignHeight);

            // The box is oriented around the occlusal axis, so the planes taken from it below are
            // faces across the axis. These faces bound the margin in height.
            OBox3 boxPath = BottomMargin.CalculateBoundingBoxO_XY(AxisOcclusalIn);
            Vec3 MarginCenter = BottomMargin.GetCenter();

            CPlane plane = boxPath.GetPlane(AxisOcclusalIn);
            // The maximum height is the signed distance from the axis-side face to the reference
            // point, with its sign flipped before it is compared with the upper limit.
            double MaxHeightOfEmergenceProfileWithOMinit = -plane.GetDistance(ReferencePoint);
            
            if (MaxHeightOfEmergenceProfileInFabricationCAD < MaxHeightOfEmergenceProfileWithOMinit)
            {
                result.AddError(Translation.StringFormat("EmergenceProfileMaxHeightLimitViolation",
                    MathExtensions.ToStringCeilingDecimals(MaxHeightOfEmergenceProfileWithOMinit, 2) + Translation["AbutmentDesignLimitValidator.mm"],
                    Math.Round(MaxHeightOfEmergenceProfileInFabricationCAD, 2) + Translation["AbutmentDesignLimitValidator.mm"],
                    t.ToothNumberForDisplay), t);
            }

            // The opposite face is taken by passing the negated axis. Its signed distance is used
            // without a sign flip as the minimum height.
            Vec3 NegatedAxisOcclusalIn = -AxisOcclusalIn;
            CPlane planed = boxPath.GetPlane(NegatedAxisOcclusalIn);
            double MinHeightOfEmergenceProfileWithOMinit = planed.GetDistance(ReferencePoint); 

            // The minimum is violated when the measured height, rounded down for display, is below
            // the required value.
            if (MinHeightOfEmergenceProfileInFabricationCAD > MinHeightOfEmergenceProfileWithOMinit)
            {
                result.AddError(Translation.StringFormat("EmergenceProfileMinHeightLimitViolation",
                    MathExtensions.ToStringFloorDecimals(MinHeightOfEmergenceProfileWithOMinit, 2),
                    Math.Round(MinHeightOfEmergenceProfileInFabricationCAD, 2) ,
                    t.ToothNumberForDisplay), t);
            }
            return result;
        }

        /// <summary>
        /// Runs only when the highest-level abutment or screw-retained part differs from the
        /// tooth's abutment or screw channel part, which means a separate part sits above the
        /// abutment. Heights are measured along the post direction returned by
        /// GetCurrentAbutmentTopToAbutmentBottomAngulationInDegrees, not along the occlusal axis.
        /// The limits combine the library post-height limit with construction parameters, with the
        /// tighter bound winning.
        /// </summary>
        public static AbutmentDesignLimitValidatorResult ValidateAbutmentDesignLimitAbutmentPostHeight(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull)
        {
            if (t.ImplantConfig is not { } toothImplantLibraryConfig) return null;

            // MaxValue and MinValue mark missing limits so that the early-out below can skip teeth
            // without any post-height limit.
            double MaxPostHeightOfAbutmentInFabricationCAD = double.MaxValue;
            double MinPostHeightOfAbutmentInFabricationCAD = double.MinValue;
            if (toothImplantLibraryConfig.SelectedHeightAbutmentPostLimit is { } SelectedHeightAbutmentPostLimit)
            {
                double Min = SelectedHeightAbutmentPostLimit.Min ?? double.NaN;
                if (!double.IsNaN(Min) && Min > double.MinValue)
                {
                    MinPostHeightOfAbutmentInFabricationCAD = Min;
                }
                double Max = SelectedHeightAbutmentPostLimit.Max ?? double.NaN;
                if (!double.IsNaN(Max) && Max < double.MaxValue)
                {
                    MaxPostHeightOfAbutmentInFabricationCAD = Max;
                }
            }
            // Construction parameters only tighten. For example, a library maximum of 6 and a
            // parameter maximum of 5 give 5.
            if (t.GetConstructionParam(ConstructionParam.AbutmentPostHeightMin, false) is { } postHeightMin && postHeightMin > MinPostHeightOfAbutmentInFabricationCAD)
            {
                MinPostHeightOfAbutmentInFabricationCAD = postHeightMin;
            }
            if (t.GetConstructionParam(ConstructionParam.AbutmentPostHeightMax, false) is { } postHeightMax && postHeightMax < MaxPostHeightOfAbutmentInFabricationCAD)
            {
                MaxPostHeightOfAbutmentInFabricationCAD = postHeightMax;
            }

            // Returns null when there is no upper bound and the lower bound is zero or less.
            if (MaxPostHeightOfAbutmentInFabricationCAD >= double.MaxValue
                && MinPostHeightOfAbutmentInFabricationCAD <= 0)
            {
                return null;
            }

            // The application setting decides whether screw-retained teeth take part. It is passed
            // through to the part lookup together with two fixed flags.
            ToothPart SingleAnalog = t.PartThatOfHighestLevelThatIsAbutmentOrScrewRetained(RestrictToTheseToothPartFilterOrNull,
                Config.ApplicationSettings.MaxAbutmentHeightEnforceForScrewRetainedTeeth, true, true);
            if (SingleAnalog == null) return null;

            ToothPart AbutmentAndMaybeScrewAcceess = t[ToothPartType.Abutment]
                ?? t[ToothPartType.ScrewAccessChannel];
            if (AbutmentAndMaybeScrewAcceess == null) return null;

            // Reference equality is used: when the top-level part is the abutment or screw channel
            // object itself, there is no separate post top to measure, and the method returns
            // null.
            if (!object.ReferenceEquals(AbutmentAndMaybeScrewAcceess, SingleAnalog))
            {
                if (t[ToothPartType.OcclusalBoundary] is not { } AbutmentSupportPart) return null;
                Vec3 AxisOcclusalIn = AbutmentSupportPart.AxisOcclusal;
                if (AxisOcclusalIn.isNaN_Or_Infinity || AxisOcclusalIn.isZeroVector) throw new Exception("Invalid AxisOcclusal in AbutmentSupport");

                MeshWay BottomMargin = AbutmentAndMaybeScrewAcceess.PartType == ToothPartType.ScrewAccessChannel || AbutmentAndMaybeScrewAcceess.PartType == ToothPartType.ScrewAccessChannelCutter
                ? MeshWay.GetLongestBoundary(AbutmentAndMaybeScrewAcceess, FeatureLabel.ExcludedFromBoundaryDetection, true)
                : MeshWay.GetFeatureLine(AbutmentAndMaybeScrewAcceess, FeatureLabel.ExcludedFromBoundaryDetection, true);

                if (BottomMargin == null || BottomMargin.Count <= 2) throw new Exception("Invalid AbutmentBottom margin");

                AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.AbutmentPostHeight);

                // Initialized to zero so that a call that does not set the direction is caught by
                // the zero-vector test below.
                Vec3 AbutmentPostEndWorld = Vec3.Zero;
                AbutmentBottomProcessor.GetCurrentAbutmentTopToAbutmentBottomAngulationInDegrees(t, RestrictToTheseToothPartFilterOrNull, out AbutmentPostEndWorld, Config.ApplicationSettings.MaxAbutmentHeightEnforceForScrewRetainedTeeth);

                // Without a usable post direction, the result is returned with no reasons rather
                // than null.
                if (AbutmentPostEndWorld.isNaN_Or_Infinity || AbutmentPostEndWorld.isZeroVector) { return result; }

                // Both boxes are oriented along the post direction, so planes taken from them lie
                // across the post: one at the top part and one at the bottom margin.
                OBox3 boundingBoxForScrewChannel = SingleAnalog.GetBoundingBoxO_XY(AbutmentPostEndWorld);
                OBox3 boxPath = BottomMargin.CalculateBoundingBoxO_XY(AbutmentPostEndWorld);

                Vec3 BottomMarginCenter = BottomMargin.GetCenter();
                CPlane planeForBottomMargin = boxPath.GetPlane(AbutmentPostEndWorld);

                Vec3 NegatedAbutmentPostEndWorld = -AbutmentPostEndWorld;

                // This plane is taken with the negated post direction and then negated itself.
                // GetDistance to it gives the maximum post height.
                CPlane planed = -boxPath.GetPlane(NegatedAbutmentPostEndWorld);

                CPlane WorldCADPlane = boundingBoxForScrewChannel.GetPlane(AbutmentPostEndWorld);
                // Projecting the margin center onto the top part's plane gives a point at the top
                // part's level directly along the post from the margin center. This point is
                // measured against both margin planes.
                Vec3 postendDistance = WorldCADPlane.projectPoint(BottomMarginCenter);
                double MaxPostHeightOfAbutmentWithOMinit = planed.GetDistance(postendDistance);

                if (MaxPostHeightOfAbutmentInFabricationCAD < MaxPostHeightOfAbutmentWithOMinit)
                {
                    result.AddError(Translation.StringFormat("AbutmentMaxPostHeightLimitViolation",
                        MathExtensions.ToStringCeilingDecimals(MaxPostHeightOfAbutmentWithOMinit, 2) + Translation["AbutmentDesignLimitValidator.mm"],
                        Math.Round(MaxPostHeightOfAbutmentInFabricationCAD, 2) + Translation["AbutmentDesignLimitValidator.mm"],
                        t.ToothNumberForDisplay), t);
                }

                // The minimum is checked only when the top part is none of the abutment, screw
                // channel or occlusal boundary types, so a bare abutment-level part is only
                // checked against the maximum.
                if (SingleAnalog.PartType != ToothPartType.Abutment
                    && SingleAnalog.PartType != ToothPartType.ScrewAccessChannel
                    && SingleAnalog.PartType != ToothPartType.OcclusalBoundary)
                {
                    // The minimum uses the margin plane taken with the positive post direction and
                    // no negation, unlike the maximum above.
                    double MinPostHeightOfAbutmentWithOMinit = planeForBottomMargin.GetDistance(postendDistance);

                    if (MinPostHeightOfAbutmentInFabricationCAD > MinPostHeightOfAbutmentWithOMinit)
                    {
                        result.AddError(Translation.StringFormat("AbutmentMinPostHeightLimitViolation",
                            MathExtensions.ToStringFloorDecimals(MinPostHeightOfAbutmentWithOMinit, 2) + Translation["AbutmentDesignLimitValidator.mm"],
                            Math.Round(MinPostHeightOfAbutmentInFabricationCAD, 2) + Translation["AbutmentDesignLimitValidator.mm"],
                            t.ToothNumberForDisplay), t);
                    }

                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// The total height is the unsigned distance from the library reference point to the top
        /// face of the highest-level part's box along the occlusal axis. The same measured value is
        /// compared with both the maximum and, for some part types, the minimum limit.
        /// </summary>
        public static AbutmentDesignLimitValidatorResult ValidateAbutmentDesignLimitAbutmentHeight(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull)
        {
            if (t.ImplantConfig is not { } toothImplantLibraryConfig) return null;

            // Unset bounds stay at MaxValue and MinValue. Construction parameters below only
            // tighten the library range.
            double MaxTotalHeightOfAbutmentInFabricationCAD = double.MaxValue;
            double MinTotalHeightOfAbutmentInFabricationCAD = double.MinValue;
            if (toothImplantLibraryConfig.SelectedHeightAbutmentLimit is { } SelectedHeightAbutmentLimit)
            {
                double Min = SelectedHeightAbutmentLimit.Min ?? double.NaN;
                if (!double.IsNaN(Min) && Min > double.MinValue)
                {
                    MinTotalHeightOfAbutmentInFabricationCAD = Min;
                }
                double Max = SelectedHeightAbutmentLimit.Max ?? double.NaN;
                if (!double.IsNaN(Max) && Max < double.MaxValue)
                {
                    MaxTotalHeightOfAbutmentInFabricationCAD = Max;
                }
            }
            if (t.GetConstructionParam(ConstructionParam.AbutmentHeightMin, false) is { } heightMin && heightMin > MinTotalHeightOfAbutmentInFabricationCAD)
            {
                MinTotalHeightOfAbutmentInFabricationCAD = heightMin;
            }
            if (t.GetConstructionParam(ConstructionParam.AbutmentHeightMax, false) is { } heightMax && heightMax < MaxTotalHeightOfAbutmentInFabricationCAD)
            {
                MaxTotalHeightOfAbutmentInFabricationCAD = heightMax;
            }

            // Returns null when there is no upper bound and the lower bound is zero or less, since
            // a distance can never be below zero.
            if (MaxTotalHeightOfAbutmentInFabricationCAD >= double.MaxValue
                && MinTotalHeightOfAbutmentInFabricationCAD <= 0)
            {
                return null;
            }

            // The top part is looked up with the same settings as the post-height check, so both
            // checks measure up to the same part.
            ToothPart SingleAnalog = t.PartThatOfHighestLevelThatIsAbutmentOrScrewRetained(RestrictToTheseToothPartFilterOrNull,
                Config.ApplicationSettings.MaxAbutmentHeightEnforceForScrewRetainedTeeth, true, true);
            if (SingleAnalog == null) return null;

            if (t[ToothPartType.OcclusalBoundary] is not { } AbutmentSupportPart) return null;
            Vec3 AxisOcclusalIn = AbutmentSupportPart.AxisOcclusal;
            if (AxisOcclusalIn.isNaN_Or_Infinity || AxisOcclusalIn.isZeroVector) throw new Exception("Invalid AxisOcclusal in AbutmentSupport");

            Vec3 ReferencePoint = toothImplantLibraryConfig.CalculateReferencePointForAbutmentLimits(AbutmentSupportPart);
            if (ReferencePoint.isNaN_Or_Infinity) throw new Exception("Invalid ReferencePoint from Implant Library");

            AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.AbutmentHeight);

            // The box is oriented around the occlusal axis, and the plane taken from it lies
            // across that axis at the top of the part.
            OBox3 boundingBoxForScrewChannel = SingleAnalog.GetBoundingBoxO_XY(AxisOcclusalIn);
            CPlane WorldCADPlane = boundingBoxForScrewChannel.GetPlane(AxisOcclusalIn);

            // The reference point is projected onto the top plane, so the distance between the two
            // points is the height along the axis and is never negative. For example, a plane 7.3
            // mm above the reference point gives 7.3.
            Vec3 heightDistance = WorldCADPlane.projectPoint(ReferencePoint);
            double MaxTotalHeightOfAbutmentWithOMinit = heightDistance.distanceTo(ReferencePoint);

            // When the measured height is above the maximum, the measured value is rounded up to
            // two decimals for display.
            if (MaxTotalHeightOfAbutmentInFabricationCAD < MaxTotalHeightOfAbutmentWithOMinit) 
            {
                result.AddError(Translation.StringFormat("AbutmentMaxHeightLimitViolation",
                    MathExtensions.ToStringCeilingDecimals(MaxTotalHeightOfAbutmentWithOMinit, 2) + Translation["AbutmentDesignLimitValidator.mm"],
                    Math.Round(MaxTotalHeightOfAbutmentInFabricationCAD, 2) + Translation["AbutmentDesignLimitValidator.mm"],
                    t.ToothNumberForDisplay));
            }

            // The minimum is compared with the same measured total height and is checked only when
            // the top part is not an abutment, screw channel or occlusal boundary part.
            if (SingleAnalog.PartType != ToothPartType.Abutment
                && SingleAnalog.PartType != ToothPartType.ScrewAccessChannel
                && SingleAnalog.PartType != ToothPartType.OcclusalBoundary
                && MinTotalHeightOfAbutmentInFabricationCAD > MaxTotalHeightOfAbutmentWithOMinit)
            {
                result.AddError(Translation.StringFormat("AbutmentMinHeightLimitViolation",
                    MathExtensions.ToStringFloorDecimals(MaxTotalHeightOfAbutmentWithOMinit, 2) + Translation["AbutmentDesignLimitValidator.mm"],
                    Math.Round(MinTotalHeightOfAbutmentInFabricationCAD, 2) + Translation["AbutmentDesignLimitValidator.mm"],
                    t.ToothNumberForDisplay));
            }
            return result;
        }

        /// <summary>
        /// Checks the screw-channel angle returned by GetCurrentScrewChannelAngulationInDegrees
        /// against a library minimum and against a maximum combined from the library and a
        /// construction parameter. The abutment or screw channel part is used only to decide
        /// whether the check applies.
        /// </summary>
        public static AbutmentDesignLimitValidatorResult ValidateAbutmentDesignLimitAngulatedScrewChannelAngle(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull)
        {
            if (t.ImplantConfig is not { } toothImplantLibraryConfig) return null;

            ToothPart SingleAnalog = t[ToothPartType.Abutment];
            if (SingleAnalog == null)
            {
                SingleAnalog = t[ToothPartType.ScrewAccessChannel];
                if (SingleAnalog == null) return null;
            }

            AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.AngulatedScrewChannelToImplant);

            double CurrentAbutmentDesignScrewChannelAngle = AbutmentBottomProcessor.GetCurrentScrewChannelAngulationInDegrees(t);

            // A library minimum of zero or less means no angulated channel is required.
            if (toothImplantLibraryConfig.SelectedAxisScrewChannelMinUserAngle is { } newScrewChannelMinAngle && newScrewChannelMinAngle > 0)
            {
                if (CurrentAbutmentDesignScrewChannelAngle < newScrewChannelMinAngle)
                {
                    // A current angle of zero, or a library minimum of 1 or less, gives the
                    // generic "angulated channel required" message instead of the one with
                    // numbers. For example, a minimum of 15 with a current angle of 0 gives the
                    // generic message, while a current angle of 10 shows 10.0° versus 15°.
                    if (CurrentAbutmentDesignScrewChannelAngle > 0 && toothImplantLibraryConfig.SelectedAxisScrewChannelMinUserAngle > 1)
                    {
                        result.AddError(Translation.StringFormat("AngulatedScrewChannelMinAngleRequiredForTooth",
                            MathExtensions.ToStringFloorDecimals(CurrentAbutmentDesignScrewChannelAngle, 1) + Translation["AbutmentDesignLimitValidator.degree"],
                            Math.Round(newScrewChannelMinAngle, 1) + Translation["AbutmentDesignLimitValidator.degree"],
                            t.ToothNumberForDisplay), t);
                    }
                    else
                    {
                        result.AddError(Translation.StringFormat("AngulatedScrewChannelRequiredForTooth"
                            , t.ToothNumberForDisplay), t);
                    }
                }
            }

            // NaN means "no maximum found yet". Both sources below either set it or lower it.
            double MaxAngleForScrewChannel = double.NaN;
            if (toothImplantLibraryConfig.SelectedAxisScrewChannelMaxUserAngle is { } newScrewChannelMaxAngle
                && newScrewChannelMaxAngle >= 0)
            {
                MaxAngleForScrewChannel = newScrewChannelMaxAngle;
            }
            // The smaller of the library value and the construction parameter wins. For example,
            // library 25 and parameter 20 give 20, and a missing library value with parameter 20
            // also gives 20.
            if (t.GetConstructionParam(ConstructionParam.ScrewChannelDesignAngleMax, false) is { } scrMax && !double.IsNaN(scrMax))
            {
                if (double.IsNaN(MaxAngleForScrewChannel))
                {
                    MaxAngleForScrewChannel = scrMax;
                }
                else
                {
                    MaxAngleForScrewChannel = Math.Min(MaxAngleForScrewChannel, scrMax);
                }
            }
            // The check is skipped when no maximum is set. A maximum of zero counts here, so any
            // positive angle violates it.
            if (!double.IsNaN(MaxAngleForScrewChannel))
            if (MaxAngleForScrewChannel < double.MaxValue
                && MaxAngleForScrewChannel >= 0
                && CurrentAbutmentDesignScrewChannelAngle > MaxAngleForScrewChannel)
            {
                result.AddError(Translation.StringFormat("AngulatedScrewChannelMaxAngleLimitViolatedForTooth",
                    MathExtensions.ToStringCeilingDecimals(CurrentAbutmentDesignScrewChannelAngle, 1) + Translation["AbutmentDesignLimitValidator.degree"],
                    Math.Round(MaxAngleForScrewChannel, 1) + Translation["AbutmentDesignLimitValidator.degree"],
                    t.ToothNumberForDisplay), t);
            }
            return result;
        }

        /// <summary>
        /// Determines whether the abutment top-to-bottom angulation is checked at all, then
        /// compares it with a minimum and a maximum. The maximum is the smallest of the library
        /// limit, the construction parameter and the application-wide additional limit.
        /// </summary>
        public static AbutmentDesignLimitValidatorResult ValidateAbutmentDesignLimitAbutmentTopAngle(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull, bool thisIsActuallyMergingOrSavingFilesNow)
        {
            if (t.ImplantConfig is not { } toothImplantLibraryConfig) return null;

            // Whether screw-retained teeth are included in the lookup follows the application
            // setting for enforcing angulation on screw-retained teeth.
            ToothPart AbutmentAndMaybeScrewAcceess = t.PartThatOfHighestLevelThatIsAbutmentOrScrewRetained(RestrictToTheseToothPartFilterOrNull,
                Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeeth == true, true, true);
            if (AbutmentAndMaybeScrewAcceess == null) return null;

            // Bottom parts and a bare screw access channel have no separate top to angle against,
            // so the check is skipped.
            if (ToothPartTypeCollection.Bottoms.Contains(AbutmentAndMaybeScrewAcceess.PartType)
                || AbutmentAndMaybeScrewAcceess.PartType == ToothPartType.ScrewAccessChannel) return null;

            // The bridge exclusion applies only to occlusally screwed teeth whose top part is not
            // an abutment-top-like part, and only when both enforcement settings are on.
            if (t.ImplantConstructionOcclusallyScrewed == true
                && !ToothPartTypeCollection.AbutmentTopLikePartsThatAreNotScrewRetainedTeeth.Contains(AbutmentAndMaybeScrewAcceess.PartType)
                && Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeeth == true
                && Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeethNeverForBridges == true)
            {
                // A merged bridge or waxup part that spans more than one tooth skips the check.
                if (ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(AbutmentAndMaybeScrewAcceess.PartType)
                    && AbutmentAndMaybeScrewAcceess.Teeth.Count > 1) return null;
                // Other parts are tested for bridge membership through ToothSorter.FindBridge; a
                // bridge of two or more teeth skips the check.
                if (!ToothPartTypeCollection.MergedParts.Contains(AbutmentAndMaybeScrewAcceess.PartType))
                {
                    List<Tooth> bridgeid = ToothSorter.FindBridge(t, false);
                    if (bridgeid != null && bridgeid.Count > 1) return null;
                }
            }

            // Only a true answer skips the check. Null (not applicable) and false both let it
            // continue.
            bool? ok = IsMaxAngulationAbutmentEnforceForScrewRetainedToothDisabledForThisToothPartCase(t, AbutmentAndMaybeScrewAcceess);
            if (ok == true) return null;

            AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.AbutmentAngulation);

            // The post direction is discarded here. Only the angle in degrees is used.
            double CurrentAngulationAbutmentBetweenTopAndBottomInDegrees = AbutmentBottomProcessor.GetCurrentAbutmentTopToAbutmentBottomAngulationInDegrees(
                t, RestrictToTheseToothPartFilterOrNull, out _, Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeeth is true);

            // A NaN angle means no angulation could be measured, and the result is returned with
            // no reasons.
            if (!double.IsNaN(CurrentAngulationAbutmentBetweenTopAndBottomInDegrees))
            {
                // A library minimum of zero or less means no minimum is required.
                if (t.ImplantConfig.SelectedAngulationAbutmentLimit?.Min is { } minAngle)
                {
                    if (!double.IsNaN(minAngle) && minAngle > 0 && !double.IsNaN(CurrentAngulationAbutmentBetweenTopAndBottomInDegrees) &&
                        CurrentAngulationAbutmentBetweenTopAndBottomInDegrees < minAngle)
                    {
                        result.AddError(Translation.StringFormat("AbutmentMinAngleRequiredForTooth",
                            MathExtensions.ToStringFloorDecimals(CurrentAngulationAbutmentBetweenTopAndBottomInDegrees, 1) + Translation["AbutmentDesignLimitValidator.degree"],
                            Math.Round(minAngle, 1) + Translation["AbutmentDesignLimitValidator.degree"],
                            t.ToothNumberForDisplay), t);
                    }
                }

                double MaxAngleForAbutment = double.NaN;
                if (t.ImplantConfig.SelectedAngulationAbutmentLimit?.Max is { } maxAngle)
                {
                    MaxAngleForAbutment = maxAngle;
                }
                
                // The construction parameter either sets the maximum or lowers it, in the same way
                // as for the screw channel.
                if (t.GetConstructionParam(ConstructionParam.AbutmentAngleMax, false) is { } aaMax && !double.IsNaN(aaMax))
                {
                    if (double.IsNaN(MaxAngleForAbutment))
                    {
                        MaxAngleForAbutment = aaMax;
                    }
                    else
                    {
                        MaxAngleForAbutment = Math.Min(MaxAngleForAbutment, aaMax);
                    }
                }


                // A NaN application setting means no additional limit. For example, library 30,
                // parameter 25 and an application limit of 20 give 20.
                if (!double.IsNaN(Config.ApplicationSettings.MaxAngulationAbutmentAdditionalLimit))
                {
                    if (double.IsNaN(MaxAngleForAbutment))
                    {
                        MaxAngleForAbutment = Config.ApplicationSettings.MaxAngulationAbutmentAdditionalLimit;
                    }
                    else
                    {
                        MaxAngleForAbutment = Math.Min(MaxAngleForAbutment, Config.ApplicationSettings.MaxAngulationAbutmentAdditionalLimit);
                    }
                }

                // Unlike the screw-channel maximum, a maximum of zero here disables the check
                // instead of forbidding any angle.
                if (!double.IsNaN(MaxAngleForAbutment))
                if (MaxAngleForAbutment > 0
                    && CurrentAngulationAbutmentBetweenTopAndBottomInDegrees > MaxAngleForAbutment)
                {
                    result.AddError(Translation.StringFormat("AbutmentMaxAngleLimitViolatedForTooth",
                        MathExtensions.ToStringCeilingDecimals(CurrentAngulationAbutmentBetweenTopAndBottomInDegrees, 1) + Translation["AbutmentDesignLimitValidator.degree"],
                        Math.Round(MaxAngleForAbutment, 1) + Translation["AbutmentDesignLimitValidator.degree"],
                        t.ToothNumberForDisplay), t);
                }
            }
            return result;
        }

        /// <summary>
        /// Measures the angle between the screw-channel axis and the abutment post direction and
        /// compares it with the construction parameter limit. When the channel axis cannot be
        /// obtained, the angle counts as zero and cannot fail.
        /// </summary>
        public static AbutmentDesignLimitValidatorResult ValidateAbutmentDesignLimitAngulatedScrewChannelVsAbutmentTopAngle(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull)
        {
            if (t.ImplantConfig is not { } toothImplantLibraryConfig) return null;

            ToothPart AbutmentAndMaybeScrewAcceess = t.PartThatOfHighestLevelThatIsAbutmentOrScrewRetained(RestrictToTheseToothPartFilterOrNull,
                Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeeth == true, true, true);
            if (AbutmentAndMaybeScrewAcceess == null) return null;

            AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.AbutmentScrewChannelToAbutmentTop);

            Vec3 AbutmentPostEndWorld = Vec3.Zero;
            // The false flag leaves screw-retained enforcement out when the post direction is
            // determined, whatever the application setting is.
            double CurrentAngulationAbutmentBetweenTopAndBottomInDegrees = AbutmentBottomProcessor.GetCurrentAbutmentTopToAbutmentBottomAngulationInDegrees(t, RestrictToTheseToothPartFilterOrNull, out AbutmentPostEndWorld, false);
            if (!double.IsNaN(CurrentAngulationAbutmentBetweenTopAndBottomInDegrees)
                && !AbutmentPostEndWorld.isNaN_Or_Infinity && !AbutmentPostEndWorld.isZeroVector)
            {
                Vec3 ScrewAccessChannelAxis = Vec3.Zero;
                Vec3 ScrewAccessChannelCenter = Vec3.Zero;
                Vec3 ScrewAccessChannelAxisAtFixture = Vec3.Zero;

                double AngleBetweenScrewChannelAndAbutmentTopInDegrees;
                // All three out vectors must be usable, although only the channel axis enters the
                // angle.
                if (AbutmentBottomProcessor.GetOrCreateScrewChannelAxis(t, out ScrewAccessChannelAxis, out ScrewAccessChannelCenter, out ScrewAccessChannelAxisAtFixture)
                    && !ScrewAccessChannelAxis.isNaN_Or_Infinity && !ScrewAccessChannelAxis.isZeroVector && !ScrewAccessChannelAxisAtFixture.isNaN_Or_Infinity && !ScrewAccessChannelAxisAtFixture.isZeroVector)
                {
                    // The dot product is used directly as the cosine, so the angle is right only
                    // when both axes have unit length.
                    double cosAngle = ScrewAccessChannelAxis.Dot(AbutmentPostEndWorld);
                    // Cosines of 0.99999 or more, about 0.26° or less, are taken as zero, which
                    // avoids tiny non-zero angles from rounding noise. For example, a cosine of
                    // 0.9659 gives about 15°, and the Min(1, …) clamp keeps Acos in its domain.
                    if (cosAngle < .99999)
                    {
                        AngleBetweenScrewChannelAndAbutmentTopInDegrees = Math.Round(Math.Acos(Math.Min(1, cosAngle)) / Math.PI * 180, 2);
                    }
                    else
                    {
                        AngleBetweenScrewChannelAndAbutmentTopInDegrees = 0;
                    }
                }
                else
                {
                    // When the channel axis is missing or unusable, the angle is set to zero, so
                    // the maximum check below cannot fire.
                    AngleBetweenScrewChannelAndAbutmentTopInDegrees = 0;
                }


                // The only limit source is the ScrewChannelToAbutmentAngleMax construction
                // parameter. Without it, the value stays NaN and no comparison runs.
                double MaxAngleBetweenScrewChannelAndAbutmentTopInDegrees = double.NaN;
                if (t.GetConstructionParam(ConstructionParam.ScrewChannelToAbutmentAngleMax, false) is { } sacaa && !double.IsNaN(sacaa))
                {
                    if (double.IsNaN(double.NaN))
                    {
                        MaxAngleBetweenScrewChannelAndAbutmentTopInDegrees = sacaa;
                    }
                    else
                    {
                        MaxAngleBetweenScrewChannelAndAbutmentTopInDegrees = Math.Min(double.NaN, sacaa);
                    }
                }
                // The comparison needs a positive limit; a stored zero disables the check.
                if (!double.IsNaN(MaxAngleBetweenScrewChannelAndAbutmentTopInDegrees))
                if (MaxAngleBetweenScrewChannelAndAbutmentTopInDegrees > 0
                    && AngleBetweenScrewChannelAndAbutmentTopInDegrees > MaxAngleBetweenScrewChannelAndAbutmentTopInDegrees)
                {
                    result.AddError(Translation.StringFormat("AbutmentMaxAngleLimitVsScrewChannelViolatedForTooth",
                        MathExtensions.ToStringCeilingDecimals(AngleBetweenScrewChannelAndAbutmentTopInDegrees, 1) + Translation["AbutmentDesignLimitValidator.degree"],
                        Math.Round(MaxAngleBetweenScrewChannelAndAbutmentTopInDegrees, 1) + Translation["AbutmentDesignLimitValidator.degree"],
                        t.ToothNumberForDisplay), t);
                }
            }
            return result;
        }


        /// <summary>
        /// Before anything else, it may adjust the premill collision shape for libraries without an
        /// interface. It then asks ApplyConstraintsForPremanufacturedTooth whether the abutment
        /// fits the premanufactured blank. Two return codes count as a fit and give null. Any other
        /// code gives an error result that zooms to the premill object and the abutment part.
        /// </summary>
        public static AbutmentDesignLimitValidatorResult ValidateAbutmentDesignLimitPremillCollisionShape(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull, bool thisIsActuallyMergingOrSavingFilesNow)
        {
            if (t.ImplantConfig == null) return null;

            if (t[ToothPartType.PremanufacturedCollisionShape] != null && t.ImplantConfig is { } toothImplantLibraryConfig && toothImplantLibraryConfig.SelectedIsWithInterface == false) 
            {
                //otherwise after changing the implant library thats removing the scan geometry the collision shape stays the same and does not 
                //become smaller (only with the unittests, withins actual process it works; apparently a path that is untested in unit tests)
                AbutmentBottomProcessor.AdjustPremillCollisionShapeToRemoveInvalidPartsFromCADIfNecessary(t);
            }

            //enum not set if premill is inactive, but its geometry are cleared - on the other hand if premill becomes active, premill might not be prepared yet and one is missing

            if (t[ToothPartType.PremanufacturedBrokenToFit] == null && t[ToothPartType.PremanufacturedUnbrokenButClipped] == null) return null;

            // All three flags are fixed to true here, so screw-retained teeth are always included,
            // independent of the angulation settings.
            ToothPart AbutmentAndMaybeScrewAcceess = t.PartThatOfHighestLevelThatIsAbutmentOrScrewRetained(RestrictToTheseToothPartFilterOrNull, true, true, true);

            if (AbutmentAndMaybeScrewAcceess == null) return null;

            // With this application setting on, a tooth whose top part is the screw access channel
            // skips the blank-fit check.
            if (Config.ApplicationSettings.AbutmentValidationPremillAndImplantTransitionIgnoreForEmergenceProfileEditInterface
                && AbutmentAndMaybeScrewAcceess.PartType == ToothPartType.ScrewAccessChannel) return null;

            AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.AbutmentMaxShape);

            // The two booleans are passed through unchanged, including the merge-or-save flag from
            // the caller.
            RetVal valret = FreeformProcessor.ApplyConstraintsForPremanufacturedTooth(
                t, AbutmentAndMaybeScrewAcceess,
                true, thisIsActuallyMergingOrSavingFilesNow);

            switch (valret) 
            {
                // Both accepted codes break out of the switch and reach the final return null, so
                // a fitting abutment yields no result object at all.
                case RetVal.YesAndSuccess:
                    break;
                case RetVal.NoDidNothing:
                    break;
                default:
                    // The message combines the translated error text, the tooth number in
                    // parentheses, a blank line and a translated hint.
                    result.AddError(Translation["PremillAbutmentDoesNotFitIntoBlankError"] +
                    " (" + Translation["ToothNo"] + " " + t.ToothNumberForDisplay + ")" + System.Environment.NewLine + System.Environment.NewLine + Translation["PremillAbutmentDoesNotFitIntoBlankErrorSolutionHint"], t);

                    // The broken-to-fit object is preferred for zooming, and the
                    // unbroken-but-clipped object is used only when it is absent.
                    ToothPart PreMillObject = t[ToothPartType.PremanufacturedBrokenToFit];
                    if (PreMillObject == null) PreMillObject = t[ToothPartType.PremanufacturedUnbrokenButClipped];
                    if (result.PartsToZoomTo == null) result.PartsToZoomTo = new List<ToothPart>();
                    if (PreMillObject != null)
                    {
                        // The premill object is made visible so that the zoom target can be seen.
                        // This change stays on the part after validation.
                        PreMillObject.Visible = true;
                        result.PartsToZoomTo.Add(PreMillObject);
                    }
                    // The abutment part is always added after the premill object, so the zoom
                    // covers both.
                    result.PartsToZoomTo.Add(AbutmentAndMaybeScrewAcceess);
                    return result;

            }
            return null;
        }

        /// <summary>
        /// Enforces the library bridge rule. A minimum above zero requires the tooth to belong to a
        /// connecting part that spans more than one tooth. A maximum of zero or less forbids that.
        /// Returns null when the library has no bridge limit or the tooth has no top-level abutment
        /// part.
        /// </summary>
        public static AbutmentDesignLimitValidatorResult ValidateBridgeExistsCondition(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull)
        {
            if (t.ImplantConfig is not { } toothImplantLibraryConfig) return null;

            // Without an abutment or screw-retained top part there is no abutment design to
            // restrict, so the check is skipped.
            if (t.PartThatOfHighestLevelThatIsAbutmentOrScrewRetained(RestrictToTheseToothPartFilterOrNull, true, true, true) == null)
            {
                return null;
            }

            if (toothImplantLibraryConfig.SelectedBridgeLengthLimit is { } bridgeLength)
            {
                AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.SingleBridgeUnitLimitationViolated);
                double MinBridgeLength = bridgeLength.Min ?? double.NaN;
                // For example, a minimum of 2 on a single crown with no multi-tooth connecting
                // part gives the "requires bridge" error.
                if (!double.IsNaN(MinBridgeLength) && MinBridgeLength > 0)
                {
                    bool IsMultiUnitBridgeOrSomethingSimilar = false;
                    // The flag becomes true as soon as any connecting part spans more than one
                    // tooth, and it stays true for the remaining parts.
                    foreach (ToothPart component in t.GetAllPartsByType(ToothPartTypeCollection.ConnectingParts))
                    {
                        IsMultiUnitBridgeOrSomethingSimilar = IsMultiUnitBridgeOrSomethingSimilar || component.Teeth.Count > 1;
                    }
                    if (!IsMultiUnitBridgeOrSomethingSimilar)
                    {
                        result.AddError(Translation.StringFormat("AbutmentDesignRequiresBridgeViolation",
                            t.ToothNumberForDisplay), t);
                    }
                }
                double MaxBridgeLength = bridgeLength.Max ?? double.NaN;
                // A maximum of zero or less forbids bridges. A connector that spans two teeth then
                // gives the "forbids bridge" error.
                if (!double.IsNaN(MaxBridgeLength) && MaxBridgeLength <= 0)
                {
                    bool IsMultiUnitBridgeOrSomethingSimilar = false;
                    foreach (ToothPart component in t.GetAllPartsByType(ToothPartTypeCollection.ConnectingParts))
                    {
                        IsMultiUnitBridgeOrSomethingSimilar = IsMultiUnitBridgeOrSomethingSimilar || component.Teeth.Count > 1;
                    }
                    if (IsMultiUnitBridgeOrSomethingSimilar)
                    {
                        result.AddError(Translation.StringFormat("AbutmentDesignForbidsBridgeViolation", 
                            t.ToothNumberForDisplay), t);
                    }
                }
                // Once a bridge limit exists, the result is returned even when no error was added;
                // the caller filters it out.
                return result;
            }
            return null;
        }


        /// <summary>
        /// Validates the restoration for the provided abutment.
        /// </summary>
        public static List<AbutmentDesignLimitValidatorResult> ValidateAbutmentDesignLimits(List<Tooth> ApplicableTeeth, 
            SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull, ref string errorMessages, 
            List<ToothPart> out_partsToZoomTo, bool thisIsActuallyMergingOrSavingFilesNow)
        {
            // Holds the failing results of all teeth. A tooth whose checks all pass adds nothing
            // to it.
            List<AbutmentDesignLimitValidatorResult> result = new List<AbutmentDesignLimitValidatorResult>();
            // Any text passed in through errorMessages is discarded; on return it holds only the
            // reasons from this run.
            errorMessages = "";
            string lastReason = null; ToothPart toothZoomPos = null; ToothPart abut = null;
            List<ToothPart> partsToZoomTo = null; List<ToothPart> ScanOrMill = null;
            // Each tooth is checked inside its own try block. An exception discards that tooth's
            // results collected so far, adds one Exceptions result and moves on to the next tooth.
            foreach (Tooth t in ApplicableTeeth)
            {
                // Checks that do not apply add null entries here; these are removed by the filter
                // loop below.
                List<AbutmentDesignLimitValidatorResult> results = new List<AbutmentDesignLimitValidatorResult>();
                try
                {
                    //Regulatory Clearance
                    results.Add(ValidateCheckRegulatoryClearance(t, RestrictToTheseToothPartFilterOrNull));
                    // The order of these calls sets the order in which the messages appear in
                    // errorMessages.
                    results.Add(ValidateEmergenceProfileDesignDiameterLimit(t, RestrictToTheseToothPartFilterOrNull));
                    results.Add(ValidateEmergenceProfileDesignHeightLimit(t, RestrictToTheseToothPartFilterOrNull));
                    results.Add(ValidateAbutmentDesignLimitAbutmentPostHeight(t, RestrictToTheseToothPartFilterOrNull));
                    results.Add(ValidateAbutmentDesignLimitAbutmentHeight(t, RestrictToTheseToothPartFilterOrNull));
                    results.Add(ValidateAbutmentDesignLimitAbutmentTopAngle(t, RestrictToTheseToothPartFilterOrNull, thisIsActuallyMergingOrSavingFilesNow));
                    results.Add(ValidateAbutmentDesignLimitAbutmentTaperAngle(t, RestrictToTheseToothPartFilterOrNull));
                    results.Add(ValidateAbutmentDesignLimitAngulatedScrewChannelAngle(t, RestrictToTheseToothPartFilterOrNull));
                    results.Add(ValidateAbutmentDesignLimitAngulatedScrewChannelVsAbutmentTopAngle(t, RestrictToTheseToothPartFilterOrNull));
                    results.Add(ValidateAbutmentDesignLimitPremillCollisionShape(t, RestrictToTheseToothPartFilterOrNull, thisIsActuallyMergingOrSavingFilesNow));
                    results.Add(ValidateBridgeExistsCondition(t, RestrictToTheseToothPartFilterOrNull));

                    // Recreated for each tooth, so zoom targets named by one tooth's checks do not
                    // carry over to the next tooth.
                    ScanOrMill = new List<ToothPart>();
                    // Filters in place: null or error-free entries are removed, and i is
                    // decremented so the entry shifted into the same index is checked next. For
                    // example, [null, A] removes index 0, and i returns to 0, where A now sits.
                    for (int i = 0; i < results.Count; i++)
                    {
                        AbutmentDesignLimitValidatorResult validationResult = results[i];
                        if (validationResult != null && validationResult.Error)
                        {
                            // Each reason goes on its own line. A failing result without reasons
                            // falls back to a translation key built from its validator type, such
                            // as "AbutmentDesignLimitValidatorError_AbutmentHeight".
                            if (validationResult.Reasons != null && validationResult.Reasons.Count > 0)
                            {
                                foreach (string reason in validationResult.Reasons)
                                {
                                    lastReason = reason;
                                    if (errorMessages.Length > 0) errorMessages += System.Environment.NewLine;
                                    errorMessages += reason;
                                }
                            }
                            else
                            {
                                if (errorMessages.Length > 0) errorMessages += System.Environment.NewLine;
                                errorMessages += DentalConfig.ConfigBase.Translation.StringFormat("AbutmentDesignLimitValidatorError_" + ((AbutmentDesignLimitValidatorType)validationResult.ValidatorType).ToString(), t.ToothNumberForDisplay);
                            }

                            // Zoom targets named by failing checks are gathered per tooth before
                            // they are merged into the caller's list.
                            List<ToothPart> ptz = validationResult.PartsToZoomTo;
                            if (ptz != null && ptz.Count > 0)
                            {
                                ScanOrMill.AddRange(validationResult.PartsToZoomTo);
                            }
                        }
                        else
                        {
                            results.RemoveAt(i);
                            i--;
                        }
                    }
                    // Only teeth with at least one failing check add results and zoom targets.
                    if (results.Count > 0)
                    {
                        result.AddRange(results);

                        // The zoom list is optional. When it is given, entries are added only if
                        // not already present, so teeth sharing a part add it once.
                        if (out_partsToZoomTo != null)
                        {
                            if (ScanOrMill.Count > 0)
                            {
                                foreach (ToothPart tpPartsToZoomTo in ScanOrMill)
                                {
                                    if (!out_partsToZoomTo.Contains(tpPartsToZoomTo))
                                    {
                                        out_partsToZoomTo.Add(tpPartsToZoomTo);
                                    }
                                }
                            }
                            else
                            {
                                // When no failing check named a part, the highest-level
                                // single-tooth part is used. If that is null or already in the
                                // list, the first single-tooth part that is not scan data is taken
                                // instead.
                                abut = t.PartOfHighestLevelSingleTooth(true);
                                if (abut != null && !out_partsToZoomTo.Contains(abut))
                                {
                                    out_partsToZoomTo.Add(abut);
                                }
                                else
                                {
                                    partsToZoomTo = new List<ToothPart>();
                                    foreach (ToothPart p in t.Parts)
                                    {
                                        if (p.Teeth.Count == 1)
                                        {
                                            if (!ToothPartTypeCollection.ScanData.Contains(p.PartType))
                                            {
                                                partsToZoomTo.Add(p);
                                            }
                                        }
                                    }
                                    if (partsToZoomTo.Count > 0)
                                    {
                                        toothZoomPos = partsToZoomTo[0];
                                        if (!out_partsToZoomTo.Contains(toothZoomPos))
                                        {
                                            out_partsToZoomTo.Add(toothZoomPos);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is wrapped under a fixed message before it is reported, with
                    // the original kept as the inner exception.
                    ErrorReporting.HandleException(new Exception("ValidateAbutmentDesignLimits crashed", ex), false);

                    AbutmentDesignLimitValidatorResult r = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.Exceptions);
                    // This message is not translated and uses the raw ToothNumber rather than the
                    // display number used elsewhere.
                    r.AddError("ExceptionCrash for Tooth " + t.ToothNumber + " " + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex), t);
                    r.AddErrorException("AbutmentDesignLimitValidatorCrash", ex);
                    result.Add(r);
                }
            }

            // result is never null here. The timeout is set on every returned result, including
            // Exceptions results.
            if (result != null && result.Count > 0)
            {
                foreach (AbutmentDesignLimitValidatorResult ADLVR in result)
                {
                    ADLVR.TemporaryVisualizationObjectsSetDisappearTimeout();
                }
            }
            return result;
        }

        /// <summary>
        /// Runs ValidateAbutmentDesignLimits and returns at once when nothing failed. Otherwise it
        /// zooms the scene to the collected parts, shows all reasons in one error dialog whose
        /// caption may include the translated program step, and returns the failing results. Any
        /// exception is reported and becomes a single Exceptions result.
        /// </summary>
        public static List<AbutmentDesignLimitValidatorResult> ValidateAbutmentDesignLimitsAndShowErrorsDirectly(List<Tooth> ApplicableTeeth, 
            SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull, string ProgramStepInformation, bool thisIsActuallyMergingOrSavingFilesNow)
        {
            List<DentalBaseDotNet.ViewerObject> tempVisuals = null;

            string s = null;
            Exception exc = null;
            try
            {
                s = null;
                List<ToothPart> partsToZoomTo = new List<ToothPart>();
                // The joined error text comes back through s, and the zoom targets are added to
                // partsToZoomTo.
                List<AbutmentDesignLimitValidatorResult> results = AbutmentDesignLimitValidator.ValidateAbutmentDesignLimits(ApplicableTeeth,
                    RestrictToTheseToothPartFilterOrNull, ref s, partsToZoomTo, thisIsActuallyMergingOrSavingFilesNow);

                // No zoom and no dialog happen when every tooth passed. The empty list from the
                // validation is returned as it is.
                if (results == null || results.Count == 0)
                {
                    return results;
                }

                if (partsToZoomTo != null && partsToZoomTo.Count > 0)
                {
                    tempVisuals = new List<DentalBaseDotNet.ViewerObject>();

                    foreach (ToothPart tpPartsToZoomTo in partsToZoomTo)
                    {
                        // ToothPart entries are passed to the scene as ViewerObject values.
                        tempVisuals.Add(tpPartsToZoomTo);
                    }
                    // The scene of the first part is used to zoom to all of them, so the collected
                    // parts are expected to share one scene.
                    partsToZoomTo[0].Scene.ZoomToObjects(tempVisuals);
                }

                string caption = DentalConfig.ConfigBase.Translation["AbutmentDesignLimitViolation"];
                // The program step is a translation key. Its translated text is appended in
                // parentheses, giving for example "<title> (<step>) ".
                if (!string.IsNullOrEmpty(ProgramStepInformation))
                {
                    string txt = "";
                    string textin;
                    textin = DentalConfig.ConfigBase.Translation[ProgramStepInformation];
                    txt = " (" + textin;
                    txt = txt + ") ";
                    caption = caption + txt;
                }

                // The dialog shows the combined reasons from all teeth, one per line, and is shown
                // after the zoom call.
                DentalConfig.SolverenMessageBox.Show(s, caption, MessageBoxButton.OK, MessageBoxImage.Error);
                // The disappear timeout is set again after the dialog call, although
                // ValidateAbutmentDesignLimits has already set it once.
                if (results != null && results.Count > 0)
                {
                    foreach (AbutmentDesignLimitValidatorResult ADLVR in results)
                    {
                        ADLVR.TemporaryVisualizationObjectsSetDisappearTimeout();
                    }
                }

                return results;
            }
            catch (Exception ex)
            {
                // The exception is reported without wrapping, and the caller gets a list with one
                // Exceptions result instead of an exception.
                exc = ex;
                DentalConfig.ErrorReporting.HandleException(exc, false);
                List<AbutmentDesignLimitValidatorResult> results = new List<AbutmentDesignLimitValidatorResult>();
                AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.Exceptions);
                result.AddErrorException("AbutmentDesignLimitValidatorCrash", ex);
                results.Add(result);
                return results;
            }
        }


        /// <summary>
        /// Query on whether to Enforce Screw Retained tooth angulation
        /// </summary>
        /// <param name="t">t</param>
        /// <param name="tp">tp</param>
        /// <returns>Nullable bool whether enforcement is disabled for this case</returns>
        public static bool? IsMaxAngulationAbutmentEnforceForScrewRetainedToothDisabledForThisToothPartCase(Tooth t, ToothPart tp)
        {
            // Returns true only when angulation enforcement is switched off for this
            // screw-retained case, and false when it stays on. It returns null when the question
            // does not apply: no tooth, a tooth that is not an occlusally screwed screw-retained
            // implant, no part, a part that is not screw-retained, or an abutment-top-like part.
            if (t == null) return null;
            if (t.ImplantTypeIsScrewRetained && t.ImplantConstructionOcclusallyScrewed == true)
            {
                // The first anatomic part is looked up before tp is checked. It is used below to
                // tell whether reduced, scan-reduction or bridge parts came from copy-and-paste or
                // virtual extraction.
                ToothPart abutment = t.GetPartByType(ToothPartTypeCollection.AnatomicParts);
                if (tp == null) return null;
                if (!tp.IsScrewRetained) return null;
                if (ToothPartTypeCollection.AbutmentTopLikePartsThatAreNotScrewRetainedTeeth.Contains(tp.PartType)) return null;
                // With enforcement off globally, every applicable case counts as disabled.
                if (Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeeth == false) return true;
                // A part spanning more than one tooth is excluded when the never-for-bridges
                // setting is on.
                if (tp.Teeth.Count > 1 && Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeethNeverForBridges) return true;
                // With the never-for-copy-and-paste setting on, enforcement is disabled in two
                // cases: an anatomic part made by copy-and-paste or virtual extraction, or a
                // reduced, scan-reduction or merged bridge part whose anatomic part was made that
                // way.
                if (Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeethNeverForCopyAndPaste
                    && (
                        (
                            ToothPartTypeCollection.AnatomicParts.Contains(tp.PartType)
                            && (
                                (tp.GetProcessorsUsed(typeof(CopyAndPasteToothProcessor)) || tp.GetProcessorsUsed(typeof(VirtualToothExtractionProcessor)))
                            )
                        )
                        || 
                        (
                            (
                                ToothPartTypeCollection.ReducedParts.Contains(tp.PartType)
                                || tp.PartType == ToothPartType.ScanDataReduction
                                || ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(tp.PartType)
                            )
                            && abutment != null
                            && (abutment.GetProcessorsUsed(typeof(CopyAndPasteToothProcessor)) || abutment.GetProcessorsUsed(typeof(VirtualToothExtractionProcessor)))
                        )
                        )
                    ) return true;
                // For the four waxup scan types under the never-for-waxup-scans setting,
                // enforcement is disabled only when the tooth has no anatomic part or that part is
                // itself the temporary bridge scan. Otherwise the result is false.
                if ((tp.PartType == ToothPartType.WaxupScanTemporaryBridge
                        || tp.PartType == ToothPartType.WaxupScanUncut
                        || tp.PartType == ToothPartType.WaxupScanNewAbutment
                        || tp.PartType == ToothPartType.WaxupScanRecenteredAbutmentOrBridge
                        )
                    && (Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeethNeverForWaxupScans))
                {
                    // When the waxup exception does not apply, control falls through to the false
                    // return, so enforcement stays on.
                    if (abutment == null || abutment.PartType == ToothPartType.WaxupScanTemporaryBridge) return true;
                }
                return false;
            }
            return null;

        }
    }
}
