/*
 * Checks one tooth's implant abutment design against limits and reports each breach as a localized
 * error. The limits come from the selected implant library (ImplantConfig), from the tooth's
 * construction parameters and from application settings. Each Validate* check returns null when it
 * does not apply, otherwise a result that may or may not carry errors.
 * ValidateAbutmentDesignLimits runs the checks on every tooth in a fixed order. It keeps only
 * results with errors, joins their reasons into one text and collects parts for the viewer to zoom
 * to. ValidateAbutmentDesignLimitsAndShowErrorsDirectly wraps that, zooms the viewer and shows a
 * message box.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;

namespace DentalProcessors
{
	public partial class AbutmentDesignLimitValidator
	{
		/// <summary>
		/// Reports when the selected implant library lacks a regulatory market clearance that this
		/// installation requires; the returned result points the viewer at the abutment support
		/// part when one exists.
		/// </summary>
		public static AbutmentDesignLimitValidatorResult ValidateCheckRegulatoryClearance(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull)
		{
			ImplantConfig implantConfig = t.ImplantConfig;
			if (implantConfig == null)
				return null;

			// With no markets configured as required there is nothing to verify, so the check is
			// skipped before any library lookup is made.
			if (DentalData.Config.ApplicationSettings.RegulatoryMarketComplianceRequiredForAbutmentCAD.Count == 0)
				return null;

			ToothPart abutmentSupport = t[ToothPartType.AbutmentSupport];
			List<string> missingClearances = null;
			List<string> unavailableClearances = null;
			// The required markets arrive as one string; that same string is passed to the library
			// lookup and shown in the invalid-signature message.
			string requiredMarkets = ImplantLibraryRegulatoryClearance.DetermineMarketClearancesRequiredBySoftware(true);
			bool invalidSignature;
			bool? hasClearance = ImplantLibraryRegulatoryClearance.LibraryHasRequiredRegulatoryMarketClearance(implantConfig, requiredMarkets, out missingClearances, out unavailableClearances, out invalidSignature);
			// A null answer counts as cleared through GetValueOrDefault(true), so only an explicit
			// false produces a result.
			if (hasClearance.GetValueOrDefault(true))
				return null;

			AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.RegulatoryClearanceIncompatible);
			// Only one cause is reported, with an invalid signature taking priority over missing
			// and then unavailable clearances; if none of the three branches matches, the result
			// carries no added error.
			if (invalidSignature)
			{
				result.AddError(ConfigBase.Translation.StringFormat("AbutmentDesignRegulatoryClearanceRequiresValidSignature",
					new object[] { t.ToothNumberForDisplay, requiredMarkets, implantConfig.DisplayInformationDescriptorForSelected }), t);
			}
			else if (missingClearances.Count > 0)
			{
				result.AddError(ConfigBase.Translation.StringFormat("AbutmentDesignRegulatoryClearanceMissing",
					new object[] { t.ToothNumberForDisplay, string.Join(", ", missingClearances), implantConfig.DisplayInformationDescriptorForSelected }), t);
			}
			else if (unavailableClearances.Count > 0)
			{
				result.AddError(ConfigBase.Translation.StringFormat("AbutmentDesignRegulatoryClearanceUnavailable",
					new object[] { t.ToothNumberForDisplay, string.Join(", ", unavailableClearances), implantConfig.DisplayInformationDescriptorForSelected }), t);
			}

			// The abutment support is looked up before any decision is made, so the zoom target is
			// set whenever that part exists, even if no error text was added.
			if (abutmentSupport != null)
			{
				List<ToothPart> partsToZoomTo = new List<ToothPart>();
				result.PartsToZoomTo = partsToZoomTo;
				partsToZoomTo.Add(abutmentSupport);
			}
			return result;
		}

		/// <summary>
		/// Checks the emergence profile margin diameter against a [min, max] window. The margin's
		/// radial spread around the library reference point is measured and doubled into a
		/// diameter, then compared with the window.
		/// </summary>
		public static AbutmentDesignLimitValidatorResult ValidateEmergenceProfileDesignDiameterLimit(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull)
		{
			ImplantConfig implantConfig = t.ImplantConfig;
			if (implantConfig == null)
				return null;

			// The window starts fully open; library limits set it first, then construction
			// parameters can only tighten it.
			double maxDiameter = double.MaxValue;
			double minDiameter = double.MinValue;

			// A library bound counts only when it is present, not NaN and not already at the open
			// end; a missing Min or Max becomes NaN through GetValueOrDefault and is ignored.
			MinMaxDoubleNullable? diameterLimit = implantConfig.SelectedGingivalMarginDiameterLimit;
			if (diameterLimit.HasValue)
			{
				double libraryMin = diameterLimit.Value.Min.GetValueOrDefault(double.NaN);
				if (!double.IsNaN(libraryMin) && libraryMin > double.MinValue)
					minDiameter = libraryMin;

				double libraryMax = diameterLimit.Value.Max.GetValueOrDefault(double.NaN);
				if (!double.IsNaN(libraryMax) && libraryMax < double.MaxValue)
					maxDiameter = libraryMax;
			}

			// A parameter replaces the current bound only when it is stricter. Example: library
			// min 3.5 and parameter min 4.0 give 4.0, while a parameter max of 8.0 leaves a
			// library max of 7.0 in place.
			double paramMin = t.GetConstructionParam(ConstructionParam.EmergenceProfileMinDiameter, false);
			if (!double.IsNaN(paramMin) && paramMin > minDiameter)
				minDiameter = paramMin;

			double paramMax = t.GetConstructionParam(ConstructionParam.EmergenceProfileMaxDiameter, false);
			if (!double.IsNaN(paramMax) && paramMax < maxDiameter)
				maxDiameter = paramMax;

			// If no max was set and the min is zero or below (the starting double.MinValue counts
			// here), there is no limit and the geometry is never read.
			if (maxDiameter >= double.MaxValue && minDiameter <= 0.0)
				return null;

			// The bottom part falls back to the emergence profile interface when no abutment
			// bottom exists; without either part there is no margin to measure.
			ToothPart abutmentBottom = t[ToothPartType.AbutmentBottom] ?? t[ToothPartType.EmergenceProfileInterface];
			if (abutmentBottom == null)
				return null;

			ToothPart abutmentSupport = t[ToothPartType.AbutmentSupport];
			if (abutmentSupport == null)
				return null;

			// The support's occlusal axis defines the measuring plane, so a NaN, infinite or zero
			// axis is a hard error rather than a silent skip.
			Vec3 axisOcclusal = abutmentSupport.AxisOcclusal;
			if (axisOcclusal.isNaN_Or_Infinity || axisOcclusal.isZeroVector)
				throw new Exception("Invalid AxisOcclusal in AbutmentSupport");

			MeshWay margin;
			// A real abutment bottom carries a labeled margin feature line; interface-type parts
			// use their longest boundary instead.
			if (abutmentBottom.PartType != ToothPartType.EmergenceProfileInterface && abutmentBottom.PartType != ToothPartType.ImplantTransition)
				margin = MeshWay.GetFeatureLine(abutmentBottom, FeatureLabel.AbutmentBottomMargin, true);
			else
				margin = MeshWay.GetLongestBoundary(abutmentBottom, FeatureLabel.AbutmentBottomMargin, true);

			// A margin of two or fewer vertices cannot enclose anything, so it is reported as
			// invalid geometry.
			if (margin == null || margin.Count <= 2)
				throw new Exception("Invalid AbutmentBottom margin");

			// The reference point comes from the implant library and is the center from which
			// radii are measured.
			Vec3 referencePoint = implantConfig.CalculateReferencePointForAbutmentLimits(abutmentSupport);
			if (referencePoint.isNaN_Or_Infinity)
				throw new Exception("Invalid ReferencePoint from Implant Library");

			// The min and max start inverted so that the first vertex sets both of them.
			double minRadius = double.MaxValue;
			double maxRadius = double.MinValue;
			CPlane referencePlane = new CPlane(axisOcclusal, referencePoint);
			foreach (Vertex vertex in margin)
			{
				// Vertex positions are local to the bottom part and are mapped into world space
				// with the part's matrix before measuring.
				Vec3 worldPosition = abutmentBottom.MatrixToWorld * vertex.Position;
				// Projecting into the plane built from the occlusal axis and the reference point
				// drops the axial offset, so only the radial distance from the reference point
				// counts.
				double radius = referencePlane.projectPoint(worldPosition).distanceTo(referencePoint);
				minRadius = Math.Min(minRadius, radius);
				maxRadius = Math.Max(maxRadius, radius);
			}

			// Example: margin vertices at radii from 1.8 to 3.2 give diameters 3.6 and 6.4; a min
			// of 4.0 then fails while a max of 7.0 passes.
			double currentMinDiameter = minRadius * 2.0;
			double currentMaxDiameter = maxRadius * 2.0;

			AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.EmergenceProfileDesignDiameter);
			// Measured values are formatted with the Ceiling helper for max breaches and the Floor
			// helper for min breaches, while limits are rounded to two decimals.
			if (maxDiameter < currentMaxDiameter)
			{
				result.AddError(ConfigBase.Translation.StringFormat("EmergenceProfileMaxDiameterLimitViolation", new object[] {
					DentalConfig.MathUtils.MathExtensions.ToStringCeilingDecimals(currentMaxDiameter, 2) + ConfigBase.Translation["AbutmentDesignLimitValidator.mm"],
					Math.Round(maxDiameter, 2) + ConfigBase.Translation["AbutmentDesignLimitValidator.mm"],
					t.ToothNumberForDisplay }), t);
			}
			// Both bounds are tested on their own, so one result can hold a min error and a max
			// error together.
			if (minDiameter > currentMinDiameter)
			{
				result.AddError(ConfigBase.Translation.StringFormat("EmergenceProfileMinDiameterLimitViolation", new object[] {
					DentalConfig.MathUtils.MathExtensions.ToStringFloorDecimals(currentMinDiameter, 2) + ConfigBase.Translation["AbutmentDesignLimitValidator.mm"],
					Math.Round(minDiameter, 2) + ConfigBase.Translation["AbutmentDesignLimitValidator.mm"],
					t.ToothNumberForDisplay }), t);
			}
			return result;
		}

		/// <summary>
		/// Checks the height of the emergence profile margin relative to the library reference
		/// point along the support's occlusal axis. The window is built the same way as for the
		/// diameter check.
		/// </summary>
		public static AbutmentDesignLimitValidatorResult ValidateEmergenceProfileDesignHeightLimit(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull)
		{
			ImplantConfig implantConfig = t.ImplantConfig;
			if (implantConfig == null)
				return null;

			double maxHeight = double.MaxValue;
			double minHeight = double.MinValue;

			MinMaxDoubleNullable? heightLimit = implantConfig.SelectedGingivalMarginHeightLimit;
			if (heightLimit.HasValue)
			{
				double libraryMin = heightLimit.Value.Min.GetValueOrDefault(double.NaN);
				if (!double.IsNaN(libraryMin) && libraryMin > double.MinValue)
					minHeight = libraryMin;

				double libraryMax = heightLimit.Value.Max.GetValueOrDefault(double.NaN);
				if (!double.IsNaN(libraryMax) && libraryMax < double.MaxValue)
					maxHeight = libraryMax;
			}

			double paramMin = t.GetConstructionParam(ConstructionParam.EmergenceProfileMinHeight, false);
			if (!double.IsNaN(paramMin) && paramMin > minHeight)
				minHeight = paramMin;

			double paramMax = t.GetConstructionParam(ConstructionParam.EmergenceProfileMaxHeight, false);
			if (!double.IsNaN(paramMax) && paramMax < maxHeight)
				maxHeight = paramMax;

			if (maxHeight >= double.MaxValue && minHeight <= 0.0)
				return null;

			// Unlike the diameter check, an implant transition part is also accepted as the
			// bottom, and it takes the longest-boundary path below.
			ToothPart abutmentBottom = t[ToothPartType.AbutmentBottom] ?? t[ToothPartType.EmergenceProfileInterface] ?? t[ToothPartType.ImplantTransition];
			if (abutmentBottom == null)
				return null;

			ToothPart abutmentSupport = t[ToothPartType.AbutmentSupport];
			if (abutmentSupport == null)
				return null;

			Vec3 axisOcclusal = abutmentSupport.AxisOcclusal;
			if (axisOcclusal.isNaN_Or_Infinity || axisOcclusal.isZeroVector)
				throw new Exception("Invalid AxisOcclusal in AbutmentSupport");

			MeshWay margin;
			if (abutmentBottom.PartType != ToothPartType.EmergenceProfileInterface && abutmentBottom.PartType != ToothPartType.ImplantTransition)
				margin = MeshWay.GetFeatureLine(abutmentBottom, FeatureLabel.AbutmentBottomMargin, true);
			else
				margin = MeshWay.GetLongestBoundary(abutmentBottom, FeatureLabel.AbutmentBottomMargin, true);

			if (margin == null || margin.Count <= 2)
				throw new Exception("Invalid AbutmentBottom margin");

			Vec3 referencePoint = implantConfig.CalculateReferencePointForAbutmentLimits(abutmentSupport);
			if (referencePoint.isNaN_Or_Infinity)
				throw new Exception("Invalid ReferencePoint from Implant Library");

			AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.EmergenceProfileDesignHeight);
			// The margin's oriented bounding box is aligned with the occlusal axis, so its faces
			// along that axis bound the margin's extent in height.
			OBox3 marginBox = margin.CalculateBoundingBoxO_XY(axisOcclusal);

			// The max height is the negated signed distance of the reference point from the box
			// face on the +axis side.
			double currentMaxHeight = -marginBox.GetPlane(axisOcclusal).GetDistance(referencePoint);
			if (maxHeight < currentMaxHeight)
			{
				result.AddError(ConfigBase.Translation.StringFormat("EmergenceProfileMaxHeightLimitViolation", new object[] {
					DentalConfig.MathUtils.MathExtensions.ToStringCeilingDecimals(currentMaxHeight, 2) + ConfigBase.Translation["AbutmentDesignLimitValidator.mm"],
					Math.Round(maxHeight, 2) + ConfigBase.Translation["AbutmentDesignLimitValidator.mm"],
					t.ToothNumberForDisplay }), t);
			}

			// The min height uses the face on the −axis side without negation, so the two heights
			// measure the margin's extremes against the same reference point.
			double currentMinHeight = marginBox.GetPlane(-axisOcclusal).GetDistance(referencePoint);
			if (minHeight > currentMinHeight)
			{
				result.AddError(ConfigBase.Translation.StringFormat("EmergenceProfileMinHeightLimitViolation", new object[] {
					DentalConfig.MathUtils.MathExtensions.ToStringFloorDecimals(currentMinHeight, 2),
					Math.Round(minHeight, 2),
					t.ToothNumberForDisplay }), t);
			}
			return result;
		}

		/// <summary>
		/// Checks the abutment post height, measured from the bottom of the margin box to the top
		/// of the highest abutment-like or screw-retained part, against a [min, max] window.
		/// </summary>
		public static AbutmentDesignLimitValidatorResult ValidateAbutmentDesignLimitAbutmentPostHeight(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull)
		{
			ImplantConfig implantConfig = t.ImplantConfig;
			if (implantConfig == null)
				return null;

			double maxHeight = double.MaxValue;
			double minHeight = double.MinValue;

			MinMaxDoubleNullable? heightLimit = implantConfig.SelectedHeightAbutmentPostLimit;
			if (heightLimit.HasValue)
			{
				double libraryMin = heightLimit.Value.Min.GetValueOrDefault(double.NaN);
				if (!double.IsNaN(libraryMin) && libraryMin > double.MinValue)
					minHeight = libraryMin;

				double libraryMax = heightLimit.Value.Max.GetValueOrDefault(double.NaN);
				if (!double.IsNaN(libraryMax) && libraryMax < double.MaxValue)
					maxHeight = libraryMax;
			}

			double paramMin = t.GetConstructionParam(ConstructionParam.AbutmentPostMinHeight, false);
			if (!double.IsNaN(paramMin) && paramMin > minHeight)
				minHeight = paramMin;

			double paramMax = t.GetConstructionParam(ConstructionParam.AbutmentPostMaxHeight, false);
			if (!double.IsNaN(paramMax) && paramMax < maxHeight)
				maxHeight = paramMax;

			if (maxHeight >= double.MaxValue && minHeight <= 0.0)
				return null;

			// The top part is found through the tooth's part hierarchy with the filter applied;
			// the screw-retained enforcement setting decides whether screw-retained parts qualify.
			ToothPart topPart = t.PartThatOfHighestLevelThatIsAbutmentOrScrewRetained(RestrictToTheseToothPartFilterOrNull, DentalData.Config.ApplicationSettings.MaxAbutmentHeightEnforceForScrewRetainedTeeth, true, true);
			if (topPart == null)
				return null;

			ToothPart abutmentBottom = t[ToothPartType.AbutmentBottom] ?? t[ToothPartType.EmergenceProfileInterface];
			// When the highest part is itself the bottom, there is no separate post to measure.
			if (abutmentBottom == null || ReferenceEquals(abutmentBottom, topPart))
				return null;

			ToothPart abutmentSupport = t[ToothPartType.AbutmentSupport];
			if (abutmentSupport == null)
				return null;

			Vec3 axisOcclusal = abutmentSupport.AxisOcclusal;
			if (axisOcclusal.isNaN_Or_Infinity || axisOcclusal.isZeroVector)
				throw new Exception("Invalid AxisOcclusal in AbutmentSupport");

			MeshWay margin;
			if (abutmentBottom.PartType != ToothPartType.EmergenceProfileInterface && abutmentBottom.PartType != ToothPartType.ImplantTransition)
				margin = MeshWay.GetFeatureLine(abutmentBottom, FeatureLabel.AbutmentBottomMargin, true);
			else
				margin = MeshWay.GetLongestBoundary(abutmentBottom, FeatureLabel.AbutmentBottomMargin, true);

			if (margin == null || margin.Count <= 2)
				throw new Exception("Invalid AbutmentBottom margin");

			AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.AbutmentPostHeight);
			Vec3 abutmentAxis;
			// Only the abutment axis written by this call is used; the returned angle is ignored.
			// The post height is measured along this axis rather than the support's occlusal axis.
			AbutmentBottomProcessor.GetCurrentAbutmentTopToAbutmentBottomAngulationInDegrees(t, RestrictToTheseToothPartFilterOrNull, out abutmentAxis, DentalData.Config.ApplicationSettings.MaxAbutmentHeightEnforceForScrewRetainedTeeth);
			// With an unusable axis nothing is measured and the result is returned with no errors.
			if (!abutmentAxis.isNaN_Or_Infinity && !abutmentAxis.isZeroVector)
			{
				OBox3 topBox = topPart.GetBoundingBoxO_XY(abutmentAxis);
				OBox3 marginBox = margin.CalculateBoundingBoxO_XY(abutmentAxis);
				Vec3 marginCenter = margin.GetCenter();
				CPlane marginTopPlane = marginBox.GetPlane(abutmentAxis);
				// Negating the box plane on the −axis side turns its distance sign around, so
				// points above the margin's lowest face measure as positive heights.
				CPlane marginBottomPlane = -marginBox.GetPlane(-abutmentAxis);
				// The top point is the margin center projected onto the top part's upper face,
				// keeping the measurement on the margin's center line even when the top part is
				// offset.
				Vec3 topPoint = topBox.GetPlane(abutmentAxis).projectPoint(marginCenter);

				// Example: lowest margin face at 0, top face at 5.4 along the axis gives 5.4,
				// which breaches a max of 5.0.
				double postHeightFromBottom = marginBottomPlane.GetDistance(topPoint);
				if (maxHeight < postHeightFromBottom)
				{
					result.AddError(ConfigBase.Translation.StringFormat("AbutmentMaxPostHeightLimitViolation", new object[] {
						DentalConfig.MathUtils.MathExtensions.ToStringCeilingDecimals(postHeightFromBottom, 2) + ConfigBase.Translation["AbutmentDesignLimitValidator.mm"],
						Math.Round(maxHeight, 2) + ConfigBase.Translation["AbutmentDesignLimitValidator.mm"],
						t.ToothNumberForDisplay }), t);
				}

				// The min post height applies only when the top part is a real top; for bottom,
				// interface or support parts the post does not exist yet.
				if (topPart.PartType != ToothPartType.AbutmentBottom && topPart.PartType != ToothPartType.EmergenceProfileInterface && topPart.PartType != ToothPartType.AbutmentSupport)
				{
					// This measures from the margin's upper face, so the margin's own height does
					// not count toward the minimum.
					double postHeightFromTop = marginTopPlane.GetDistance(topPoint);
					if (minHeight > postHeightFromTop)
					{
						result.AddError(ConfigBase.Translation.StringFormat("AbutmentMinPostHeightLimitViolation", new object[] {
							DentalConfig.MathUtils.MathExtensions.ToStringFloorDecimals(postHeightFromTop, 2) + ConfigBase.Translation["AbutmentDesignLimitValidator.mm"],
							Math.Round(minHeight, 2) + ConfigBase.Translation["AbutmentDesignLimitValidator.mm"],
							t.ToothNumberForDisplay }), t);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Checks overall abutment height, meaning the distance along the support's occlusal axis
		/// from the library reference point to the top face of the highest abutment-like part.
		/// </summary>
		public static AbutmentDesignLimitValidatorResult ValidateAbutmentDesignLimitAbutmentHeight(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull)
		{
			ImplantConfig implantConfig = t.ImplantConfig;
			if (implantConfig == null)
				return null;

			double maxHeight = double.MaxValue;
			double minHeight = double.MinValue;

			MinMaxDoubleNullable? heightLimit = implantConfig.SelectedHeightAbutmentLimit;
			if (heightLimit.HasValue)
			{
				double libraryMin = heightLimit.Value.Min.GetValueOrDefault(double.NaN);
				if (!double.IsNaN(libraryMin) && libraryMin > double.MinValue)
					minHeight = libraryMin;

				double libraryMax = heightLimit.Value.Max.GetValueOrDefault(double.NaN);
				if (!double.IsNaN(libraryMax) && libraryMax < double.MaxValue)
					maxHeight = libraryMax;
			}

			double paramMin = t.GetConstructionParam(ConstructionParam.AbutmentMinHeight, false);
			if (!double.IsNaN(paramMin) && paramMin > minHeight)
				minHeight = paramMin;

			double paramMax = t.GetConstructionParam(ConstructionParam.AbutmentMaxHeight, false);
			if (!double.IsNaN(paramMax) && paramMax < maxHeight)
				maxHeight = paramMax;

			if (maxHeight >= double.MaxValue && minHeight <= 0.0)
				return null;

			// The same top-part lookup as the post check, so both checks measure the same part.
			ToothPart topPart = t.PartThatOfHighestLevelThatIsAbutmentOrScrewRetained(RestrictToTheseToothPartFilterOrNull, DentalData.Config.ApplicationSettings.MaxAbutmentHeightEnforceForScrewRetainedTeeth, true, true);
			if (topPart == null)
				return null;

			ToothPart abutmentSupport = t[ToothPartType.AbutmentSupport];
			if (abutmentSupport == null)
				return null;

			Vec3 axisOcclusal = abutmentSupport.AxisOcclusal;
			if (axisOcclusal.isNaN_Or_Infinity || axisOcclusal.isZeroVector)
				throw new Exception("Invalid AxisOcclusal in AbutmentSupport");

			Vec3 referencePoint = implantConfig.CalculateReferencePointForAbutmentLimits(abutmentSupport);
			if (referencePoint.isNaN_Or_Infinity)
				throw new Exception("Invalid ReferencePoint from Implant Library");

			AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.AbutmentHeight);
			// The bounding box is aligned with the occlusal axis; its +axis face is the top of the
			// part.
			OBox3 topBox = topPart.GetBoundingBoxO_XY(axisOcclusal);
			Vec3 topPoint = topBox.GetPlane(axisOcclusal).projectPoint(referencePoint);
			// Example: reference point at axial 0 and top face at 6.2 gives 6.2 for any lateral
			// offset, because the point is projected straight onto that face.
			double currentHeight = topPoint.distanceTo(referencePoint);

			if (maxHeight < currentHeight)
			{
				result.AddError(ConfigBase.Translation.StringFormat("AbutmentMaxHeightLimitViolation", new object[] {
					DentalConfig.MathUtils.MathExtensions.ToStringCeilingDecimals(currentHeight, 2) + ConfigBase.Translation["AbutmentDesignLimitValidator.mm"],
					Math.Round(maxHeight, 2) + ConfigBase.Translation["AbutmentDesignLimitValidator.mm"],
					t.ToothNumberForDisplay }));
			}

			// The min check is skipped when the top part is a bottom, interface or support part,
			// since no top has been designed yet.
			if (topPart.PartType != ToothPartType.AbutmentBottom && topPart.PartType != ToothPartType.EmergenceProfileInterface && topPart.PartType != ToothPartType.AbutmentSupport && minHeight > currentHeight)
			{
				result.AddError(ConfigBase.Translation.StringFormat("AbutmentMinHeightLimitViolation", new object[] {
					DentalConfig.MathUtils.MathExtensions.ToStringFloorDecimals(currentHeight, 2) + ConfigBase.Translation["AbutmentDesignLimitValidator.mm"],
					Math.Round(minHeight, 2) + ConfigBase.Translation["AbutmentDesignLimitValidator.mm"],
					t.ToothNumberForDisplay }));
			}
			return result;
		}

		/// <summary>
		/// Checks the angulated screw channel angle against library and parameter limits. The min
		/// comes only from the library; the max is the stricter of library and parameter.
		/// </summary>
		public static AbutmentDesignLimitValidatorResult ValidateAbutmentDesignLimitAngulatedScrewChannelAngle(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull)
		{
			ImplantConfig implantConfig = t.ImplantConfig;
			if (implantConfig == null)
				return null;

			ToothPart abutmentBottom = t[ToothPartType.AbutmentBottom] ?? t[ToothPartType.EmergenceProfileInterface];
			if (abutmentBottom == null)
				return null;

			AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.AngulatedScrewChannelToImplant);
			// The current angle is read once and used for both the min and the max test.
			double currentAngle = AbutmentBottomProcessor.GetCurrentScrewChannelAngulationInDegrees(t);

			double? minUserAngle = implantConfig.SelectedAxisScrewChannelMinUserAngle;
			// A library min of zero or below means no angulated channel is required.
			if (minUserAngle.HasValue && minUserAngle.Value > 0.0)
			{
				double minAngle = minUserAngle.Value;
				if (currentAngle < minAngle)
				{
					// A numeric message needs a real current angle and a min above one degree;
					// otherwise, for example with a straight channel at 0, a generic "angulation
					// required" message is given.
					if (currentAngle > 0.0 && minAngle > 1.0)
					{
						result.AddError(ConfigBase.Translation.StringFormat("AngulatedScrewChannelMinAngleRequiredForTooth", new object[] {
							DentalConfig.MathUtils.MathExtensions.ToStringFloorDecimals(currentAngle, 1) + ConfigBase.Translation["AbutmentDesignLimitValidator.degree"],
							Math.Round(minAngle, 1) + ConfigBase.Translation["AbutmentDesignLimitValidator.degree"],
							t.ToothNumberForDisplay }), t);
					}
					else
					{
						result.AddError(ConfigBase.Translation.StringFormat("AngulatedScrewChannelRequiredForTooth", new object[] { t.ToothNumberForDisplay }), t);
					}
				}
			}

			// NaN means no max limit; a library max of zero counts as a real limit here.
			double maxAngle = double.NaN;
			double? maxUserAngle = implantConfig.SelectedAxisScrewChannelMaxUserAngle;
			if (maxUserAngle.HasValue && maxUserAngle.Value >= 0.0)
				maxAngle = maxUserAngle.Value;

			// Example: library max 25 and parameter 20 give 20; a parameter alone gives its own
			// value.
			double paramMax = t.GetConstructionParam(ConstructionParam.ScrewChannelMaxAngle, false);
			if (!double.IsNaN(paramMax))
			{
				if (double.IsNaN(maxAngle))
					maxAngle = paramMax;
				else
					maxAngle = Math.Min(maxAngle, paramMax);
			}

			// Example: with max 20, a current angle of 22.3 breaches the limit; 20.0 does not,
			// because the test is strictly greater.
			if (!double.IsNaN(maxAngle) && maxAngle < double.MaxValue && maxAngle >= 0.0 && currentAngle > maxAngle)
			{
				result.AddError(ConfigBase.Translation.StringFormat("AngulatedScrewChannelMaxAngleLimitViolatedForTooth", new object[] {
					DentalConfig.MathUtils.MathExtensions.ToStringCeilingDecimals(currentAngle, 1) + ConfigBase.Translation["AbutmentDesignLimitValidator.degree"],
					Math.Round(maxAngle, 1) + ConfigBase.Translation["AbutmentDesignLimitValidator.degree"],
					t.ToothNumberForDisplay }), t);
			}
			return result;
		}

		/// <summary>
		/// Checks the angle between the abutment top and the abutment bottom against library,
		/// parameter and settings limits, after the exemptions for screw-retained bridges and
		/// special part histories.
		/// </summary>
		public static AbutmentDesignLimitValidatorResult ValidateAbutmentDesignLimitAbutmentTopAngle(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull, bool thisIsActuallyMergingOrSavingFilesNow)
		{
			ImplantConfig implantConfig = t.ImplantConfig;
			if (implantConfig == null)
				return null;

			ToothPart topPart = t.PartThatOfHighestLevelThatIsAbutmentOrScrewRetained(RestrictToTheseToothPartFilterOrNull,
				DentalData.Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeeth.GetValueOrDefault(false), true, true);
			if (topPart == null)
				return null;

			// When the highest part is still a bottom or an interface, there is no top whose angle
			// could be measured.
			if (ToothPartTypeCollection.Bottoms.Contains(topPart.PartType) || topPart.PartType == ToothPartType.EmergenceProfileInterface)
				return null;

			// For occlusally screwed teeth whose top part is screw-retained, bridges can be
			// exempted when both settings are on.
			if (t.ImplantConstructionOcclusallyScrewed.GetValueOrDefault(false)
				&& !ToothPartTypeCollection.AbutmentTopLikePartsThatAreNotScrewRetainedTeeth.Contains(topPart.PartType)
				&& DentalData.Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeeth.GetValueOrDefault(false)
				&& DentalData.Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeethNeverForBridges)
			{
				// A merged bridge or waxup part that spans several teeth is itself the bridge.
				if (ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(topPart.PartType) && topPart.Teeth.Count > 1)
					return null;

				// Other parts ask the tooth sorter whether the tooth belongs to a bridge of more
				// than one tooth.
				if (!ToothPartTypeCollection.MergedParts.Contains(topPart.PartType))
				{
					List<Tooth> bridge = ToothSorter.FindBridge(t, false);
					if (bridge != null && bridge.Count > 1)
						return null;
				}
			}

			// A true answer disables enforcement for this case; null or false let the check go on.
			if (IsMaxAngulationAbutmentEnforceForScrewRetainedToothDisabledForThisToothPartCase(t, topPart).GetValueOrDefault(false))
				return null;

			AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.AbutmentAngulation);
			Vec3 abutmentAxis;
			// The angle is computed with the same enforcement setting that chose the top part, so
			// both steps use the same part.
			double currentAngle = AbutmentBottomProcessor.GetCurrentAbutmentTopToAbutmentBottomAngulationInDegrees(t, RestrictToTheseToothPartFilterOrNull, out abutmentAxis,
				DentalData.Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeeth.GetValueOrDefault(false));
			if (!double.IsNaN(currentAngle))
			{
				MinMaxDoubleNullable? angulationLimit = implantConfig.SelectedAngulationAbutmentLimit;

				// The min angle comes only from the library and counts only when above zero.
				double minAngle = (angulationLimit.HasValue && angulationLimit.Value.Min.HasValue) ? angulationLimit.Value.Min.Value : double.NaN;
				if (!double.IsNaN(minAngle) && minAngle > 0.0 && currentAngle < minAngle)
				{
					result.AddError(ConfigBase.Translation.StringFormat("AbutmentMinAngleRequiredForTooth", new object[] {
						DentalConfig.MathUtils.MathExtensions.ToStringFloorDecimals(currentAngle, 1) + ConfigBase.Translation["AbutmentDesignLimitValidator.degree"],
						Math.Round(minAngle, 1) + ConfigBase.Translation["AbutmentDesignLimitValidator.degree"],
						t.ToothNumberForDisplay }), t);
				}

				// The max is the smallest of the library max, the construction parameter and the
				// additional limit from settings, with NaN ignored at each step.
				double libraryMax = (angulationLimit.HasValue && angulationLimit.Value.Max.HasValue) ? angulationLimit.Value.Max.Value : double.NaN;
				double maxAngle = libraryMax;
				double paramMax = t.GetConstructionParam(ConstructionParam.AbutmentMaxAngulation, false);
				if (!double.IsNaN(paramMax))
				{
					if (double.IsNaN(libraryMax))
						maxAngle = paramMax;
					else
						maxAngle = Math.Min(libraryMax, paramMax);
				}

				// Example: library 30, no parameter and an additional limit of 25 give 25, so 27.5
				// degrees is an error.
				double additionalLimit = DentalData.Config.ApplicationSettings.MaxAngulationAbutmentAdditionalLimit;
				if (!double.IsNaN(additionalLimit))
				{
					if (double.IsNaN(maxAngle))
						maxAngle = additionalLimit;
					else
						maxAngle = Math.Min(maxAngle, additionalLimit);
				}

				// A max of zero or below is treated as no limit.
				if (!double.IsNaN(maxAngle) && maxAngle > 0.0 && currentAngle > maxAngle)
				{
					result.AddError(ConfigBase.Translation.StringFormat("AbutmentMaxAngleLimitViolatedForTooth", new object[] {
						DentalConfig.MathUtils.MathExtensions.ToStringCeilingDecimals(currentAngle, 1) + ConfigBase.Translation["AbutmentDesignLimitValidator.degree"],
						Math.Round(maxAngle, 1) + ConfigBase.Translation["AbutmentDesignLimitValidator.degree"],
						t.ToothNumberForDisplay }), t);
				}
			}
			return result;
		}

		/// <summary>
		/// Checks the angle between the screw channel axis and the abutment top axis against a
		/// construction parameter limit.
		/// </summary>
		public static AbutmentDesignLimitValidatorResult ValidateAbutmentDesignLimitAngulatedScrewChannelVsAbutmentTopAngle(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull)
		{
			if (t.ImplantConfig == null)
				return null;

			if (t.PartThatOfHighestLevelThatIsAbutmentOrScrewRetained(RestrictToTheseToothPartFilterOrNull,
				DentalData.Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeeth.GetValueOrDefault(false), true, true) == null)
				return null;

			AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.AbutmentScrewChannelToAbutmentTop);
			Vec3 abutmentAxis;
			// This angulation call passes false for screw-retained enforcement, unlike the
			// top-angle check, and is used here only to confirm that a usable abutment axis
			// exists.
			double abutmentAngle = AbutmentBottomProcessor.GetCurrentAbutmentTopToAbutmentBottomAngulationInDegrees(t, RestrictToTheseToothPartFilterOrNull, out abutmentAxis, false);
			if (!double.IsNaN(abutmentAngle) && !abutmentAxis.isNaN_Or_Infinity && !abutmentAxis.isZeroVector)
			{
				Vec3 screwChannelAxis;
				Vec3 screwChannelOrigin;
				Vec3 abutmentTopAxis;
				double angleBetween;
				// If the screw channel axis cannot be obtained, or either axis is unusable, the
				// angle counts as 0 and no error can follow.
				if (AbutmentBottomProcessor.GetOrCreateScrewChannelAxis(t, out screwChannelAxis, out screwChannelOrigin, out abutmentTopAxis)
					&& !screwChannelAxis.isNaN_Or_Infinity && !screwChannelAxis.isZeroVector
					&& !abutmentTopAxis.isNaN_Or_Infinity && !abutmentTopAxis.isZeroVector)
				{
					// The dot product is taken as the cosine of the angle between the two axes.
					double cosine = screwChannelAxis.Dot(abutmentTopAxis);
					// Cosines at or above 0.99999 (about 0.26 degrees) are treated as parallel.
					// Otherwise the angle is Acos in degrees rounded to two decimals; for example
					// 0.9659 gives about 15.
					if (cosine < 0.99999)
						angleBetween = Math.Round(Math.Acos(Math.Min(1.0, cosine)) / Math.PI * 180.0, 2);
					else
						angleBetween = 0.0;
				}
				else
				{
					angleBetween = 0.0;
				}

				// Only the construction parameter supplies a limit here, so the max is either NaN
				// or that parameter's value.
				double maxAngle = double.NaN;
				double paramMax = t.GetConstructionParam(ConstructionParam.AbutmentMaxAngleVsScrewChannel, false);
				if (!double.IsNaN(paramMax))
				{
					if (double.IsNaN(maxAngle))
						maxAngle = paramMax;
					else
						maxAngle = Math.Min(maxAngle, paramMax);
				}

				// The limit must be positive and the angle strictly above it for an error to be
				// added.
				if (!double.IsNaN(maxAngle) && maxAngle > 0.0 && !double.IsNaN(angleBetween) && angleBetween > maxAngle)
				{
					result.AddError(ConfigBase.Translation.StringFormat("AbutmentMaxAngleLimitVsScrewChannelViolatedForTooth", new object[] {
						DentalConfig.MathUtils.MathExtensions.ToStringCeilingDecimals(angleBetween, 1) + ConfigBase.Translation["AbutmentDesignLimitValidator.degree"],
						Math.Round(maxAngle, 1) + ConfigBase.Translation["AbutmentDesignLimitValidator.degree"],
						t.ToothNumberForDisplay }), t);
				}
			}
			return result;
		}

		/// <summary>
		/// Checks that a premanufactured (premill) abutment design fits inside its blank or max
		/// shape, and may first adjust the premill collision shape.
		/// </summary>
		public static AbutmentDesignLimitValidatorResult ValidateAbutmentDesignLimitPremillCollisionShape(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull, bool thisIsActuallyMergingOrSavingFilesNow)
		{
			if (t.ImplantConfig == null)
				return null;

			// For implants without an interface the collision shape is adjusted in place before
			// the fit check, which changes the tooth's parts as a side effect of validating.
			if (t[ToothPartType.PremillCollisionShape] != null)
			{
				ImplantConfig implantConfig = t.ImplantConfig;
				if (implantConfig != null && !implantConfig.SelectedIsWithInterface)
					AbutmentBottomProcessor.AdjustPremillCollisionShapeToRemoveInvalidPartsFromCADIfNecessary(t);
			}

			// Without a blank or max shape there is nothing to fit against.
			if (t[ToothPartType.PremillBlank] == null && t[ToothPartType.PremillMaxShape] == null)
				return null;

			// Screw-retained parts always qualify as the top part here, whatever the settings say.
			ToothPart topPart = t.PartThatOfHighestLevelThatIsAbutmentOrScrewRetained(RestrictToTheseToothPartFilterOrNull, true, true, true);
			if (topPart == null)
				return null;

			// A settings flag skips the check when only the emergence profile interface has been
			// designed.
			if (DentalData.Config.ApplicationSettings.AbutmentValidationPremillAndImplantTransitionIgnoreForEmergenceProfileEditInterface && topPart.PartType == ToothPartType.EmergenceProfileInterface)
				return null;

			AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.AbutmentMaxShape);
			// Applying the constraints both tests and enforces the fit; NotApplicable or Ok means
			// no error.
			RetVal retVal = FreeformProcessor.ApplyConstraintsForPremanufacturedTooth(t, topPart, true, thisIsActuallyMergingOrSavingFilesNow);
			if (retVal == RetVal.NotApplicable || retVal == RetVal.Ok)
				return null;

			result.AddError(ConfigBase.Translation["PremillAbutmentDoesNotFitIntoBlankError"] + " (" + ConfigBase.Translation["ToothNo"] + " " + t.ToothNumberForDisplay + ")"
				+ Environment.NewLine + Environment.NewLine + ConfigBase.Translation["PremillAbutmentDoesNotFitIntoBlankErrorSolutionHint"], t);

			// The blank is preferred over the max shape as the zoom target and is made visible so
			// that the user can see the conflict.
			ToothPart blank = t[ToothPartType.PremillBlank] ?? t[ToothPartType.PremillMaxShape];
			if (result.PartsToZoomTo == null)
				result.PartsToZoomTo = new List<ToothPart>();

			if (blank != null)
			{
				blank.Visible = true;
				result.PartsToZoomTo.Add(blank);
			}
			// The top part is always zoomed to, with or without a blank.
			result.PartsToZoomTo.Add(topPart);
			return result;
		}

		/// <summary>
		/// Checks the library's bridge-length limit only as a yes/no rule on whether this tooth is
		/// part of a bridge.
		/// </summary>
		public static AbutmentDesignLimitValidatorResult ValidateBridgeExistsCondition(Tooth t, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull)
		{
			ImplantConfig implantConfig = t.ImplantConfig;
			if (implantConfig == null)
				return null;

			if (t.PartThatOfHighestLevelThatIsAbutmentOrScrewRetained(RestrictToTheseToothPartFilterOrNull, true, true, true) == null)
				return null;

			// A library without a bridge-length limit makes the check inapplicable.
			MinMaxDoubleNullable? bridgeLengthLimit = implantConfig.SelectedBridgeLengthLimit;
			if (!bridgeLengthLimit.HasValue)
				return null;

			AbutmentDesignLimitValidatorResult result = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.SingleBridgeUnitLimitationViolated);

			double minBridgeLength = bridgeLengthLimit.Value.Min.GetValueOrDefault(double.NaN);
			// A positive min means the tooth must share a connecting part with at least one other
			// tooth.
			if (!double.IsNaN(minBridgeLength) && minBridgeLength > 0.0)
			{
				bool hasBridge = false;
				foreach (ToothPart part in t.GetAllPartsByType(ToothPartTypeCollection.ConnectingParts))
				{
					if (part.Teeth.Count > 1)
						hasBridge = true;
				}
				if (!hasBridge)
					result.AddError(ConfigBase.Translation.StringFormat("AbutmentDesignRequiresBridgeViolation", new object[] { t.ToothNumberForDisplay }), t);
			}

			double maxBridgeLength = bridgeLengthLimit.Value.Max.GetValueOrDefault(double.NaN);
			// A max of zero or below means the tooth must not be part of any connecting part
			// spanning several teeth. Example: Min 1 on a single crown adds the "requires bridge"
			// error.
			if (!double.IsNaN(maxBridgeLength) && maxBridgeLength <= 0.0)
			{
				bool hasBridge = false;
				foreach (ToothPart part in t.GetAllPartsByType(ToothPartTypeCollection.ConnectingParts))
				{
					if (part.Teeth.Count > 1)
						hasBridge = true;
				}
				if (hasBridge)
					result.AddError(ConfigBase.Translation.StringFormat("AbutmentDesignForbidsBridgeViolation", new object[] { t.ToothNumberForDisplay }), t);
			}
			return result;
		}

		/// <summary>
		/// Runs every check on each tooth, keeps results with errors and builds the joined message
		/// text and the zoom list. errorMessages is always reset first; out_partsToZoomTo may be
		/// null and only gains new distinct parts.
		/// </summary>
		public static List<AbutmentDesignLimitValidatorResult> ValidateAbutmentDesignLimits(List<Tooth> ApplicableTeeth, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull, ref string errorMessages, List<ToothPart> out_partsToZoomTo, bool thisIsActuallyMergingOrSavingFilesNow)
		{
			List<AbutmentDesignLimitValidatorResult> allResults = new List<AbutmentDesignLimitValidatorResult>();
			errorMessages = "";

			foreach (Tooth tooth in ApplicableTeeth)
			{
				// Per-tooth results are gathered separately so that an exception discards only
				// this tooth's partial results.
				List<AbutmentDesignLimitValidatorResult> results = new List<AbutmentDesignLimitValidatorResult>();
				try
				{
					// The list gets null entries from checks that do not apply; the filtering loop
					// below removes them.
					results.Add(ValidateCheckRegulatoryClearance(tooth, RestrictToTheseToothPartFilterOrNull));
					results.Add(ValidateEmergenceProfileDesignDiameterLimit(tooth, RestrictToTheseToothPartFilterOrNull));
					results.Add(ValidateEmergenceProfileDesignHeightLimit(tooth, RestrictToTheseToothPartFilterOrNull));
					results.Add(ValidateAbutmentDesignLimitAbutmentPostHeight(tooth, RestrictToTheseToothPartFilterOrNull));
					results.Add(ValidateAbutmentDesignLimitAbutmentHeight(tooth, RestrictToTheseToothPartFilterOrNull));
					results.Add(ValidateAbutmentDesignLimitAbutmentTopAngle(tooth, RestrictToTheseToothPartFilterOrNull, thisIsActuallyMergingOrSavingFilesNow));
					results.Add(ValidateAbutmentDesignLimitAbutmentTaperAngle(tooth, RestrictToTheseToothPartFilterOrNull));
					results.Add(ValidateAbutmentDesignLimitAngulatedScrewChannelAngle(tooth, RestrictToTheseToothPartFilterOrNull));
					results.Add(ValidateAbutmentDesignLimitAngulatedScrewChannelVsAbutmentTopAngle(tooth, RestrictToTheseToothPartFilterOrNull));
					results.Add(ValidateAbutmentDesignLimitPremillCollisionShape(tooth, RestrictToTheseToothPartFilterOrNull, thisIsActuallyMergingOrSavingFilesNow));
					results.Add(ValidateBridgeExistsCondition(tooth, RestrictToTheseToothPartFilterOrNull));

					List<ToothPart> partsToZoomTo = new List<ToothPart>();
					// Null results and results with no error are removed in place; the index is
					// stepped back after each removal so the next entry is not skipped.
					for (int i = 0; i < results.Count; ++i)
					{
						AbutmentDesignLimitValidatorResult result = results[i];
						if (result != null && result.Error)
						{
							// Each reason becomes its own line, with a line break only between
							// lines and never at the start.
							if (result.Reasons != null && result.Reasons.Count > 0)
							{
								foreach (string reason in result.Reasons)
								{
									if (errorMessages.Length > 0)
										errorMessages += Environment.NewLine;
									errorMessages += reason;
								}
							}
							else
							{
								if (errorMessages.Length > 0)
									errorMessages += Environment.NewLine;
								// A result with an error but no reasons falls back to a
								// translation key built from its validator type, formatted with
								// the tooth number.
								errorMessages += ConfigBase.Translation.StringFormat("AbutmentDesignLimitValidatorError_" + result.ValidatorType.ToString(), new object[] { tooth.ToothNumberForDisplay });
							}

							if (result.PartsToZoomTo != null && result.PartsToZoomTo.Count > 0)
								partsToZoomTo.AddRange(result.PartsToZoomTo);
						}
						else
						{
							results.RemoveAt(i);
							--i;
						}
					}

					// Zoom targets are needed only for a tooth that still has errors.
					if (results.Count > 0)
					{
						allResults.AddRange(results);
						if (out_partsToZoomTo != null)
						{
							if (partsToZoomTo.Count > 0)
							{
								foreach (ToothPart part in partsToZoomTo)
								{
									if (!out_partsToZoomTo.Contains(part))
										out_partsToZoomTo.Add(part);
								}
							}
							else
							{
								// With no zoom target from any result, the tooth's highest-level
								// single-tooth part is used.
								ToothPart singleToothPart = tooth.PartOfHighestLevelSingleTooth(true);
								if (singleToothPart != null && !out_partsToZoomTo.Contains(singleToothPart))
								{
									out_partsToZoomTo.Add(singleToothPart);
								}
								else
								{
									// If that part is missing or already listed, the first part
									// belonging only to this tooth that is not scan data is used
									// instead.
									List<ToothPart> candidates = new List<ToothPart>();
									foreach (ToothPart part in tooth.Parts)
									{
										if (part.Teeth.Count == 1 && !ToothPartTypeCollection.ScanData.Contains(part.PartType))
											candidates.Add(part);
									}
									if (candidates.Count > 0 && !out_partsToZoomTo.Contains(candidates[0]))
										out_partsToZoomTo.Add(candidates[0]);
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					// The exception is reported and turned into an Exceptions result for the
					// tooth, and the loop goes on with the next tooth. Its text reaches only the
					// result, not errorMessages.
					ErrorReporting.HandleException(new Exception("ValidateAbutmentDesignLimits crashed", ex), false);
					AbutmentDesignLimitValidatorResult crashResult = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.Exceptions);
					crashResult.AddError("ExceptionCrash for Tooth " + tooth.ToothNumber + " " + DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex), tooth);
					crashResult.AddErrorException("AbutmentDesignLimitValidatorCrash", ex);
					allResults.Add(crashResult);
				}
			}

			// Every kept result gets a timeout for its temporary visual aids.
			if (allResults.Count > 0)
			{
				foreach (AbutmentDesignLimitValidatorResult result in allResults)
					result.TemporaryVisualizationObjectsSetDisappearTimeout();
			}
			return allResults;
		}

		/// <summary>
		/// Validates, zooms the viewer to the parts concerned and shows all error text in one
		/// message box. The results are returned so the caller can act on them.
		/// </summary>
		public static List<AbutmentDesignLimitValidatorResult> ValidateAbutmentDesignLimitsAndShowErrorsDirectly(List<Tooth> ApplicableTeeth, SelectToothPartFunctor RestrictToTheseToothPartFilterOrNull, string ProgramStepInformation, bool thisIsActuallyMergingOrSavingFilesNow)
		{
			string errorMessages = null;
			try
			{
				List<ToothPart> partsToZoomTo = new List<ToothPart>();
				List<AbutmentDesignLimitValidatorResult> results = ValidateAbutmentDesignLimits(ApplicableTeeth, RestrictToTheseToothPartFilterOrNull, ref errorMessages, partsToZoomTo, thisIsActuallyMergingOrSavingFilesNow);
				// With no errors nothing is shown and the empty or null list is returned as it
				// came.
				if (results == null || results.Count == 0)
					return results;

				// The scene of the first zoom part is cast to the viewer, so all the parts are
				// taken to share that scene.
				if (partsToZoomTo.Count > 0)
				{
					List<ViewerObject> objectsToZoomTo = new List<ViewerObject>();
					foreach (ToothPart part in partsToZoomTo)
						objectsToZoomTo.Add(part);
					((Viewer)partsToZoomTo[0].Scene).ZoomToObjects(objectsToZoomTo);
				}

				// The optional program step is a translation key whose text is added to the
				// caption in parentheses.
				string caption = ConfigBase.Translation["AbutmentDesignLimitViolation"];
				if (!string.IsNullOrEmpty(ProgramStepInformation))
					caption += " (" + ConfigBase.Translation[ProgramStepInformation] + ") ";

				// The box is shown with OK only and an error icon.
				SolverenMessageBox.Show(errorMessages, caption, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);

				foreach (AbutmentDesignLimitValidatorResult result in results)
					result.TemporaryVisualizationObjectsSetDisappearTimeout();

				return results;
			}
			catch (Exception ex)
			{
				// Any exception here, including one from the viewer or the message box, is
				// reported and replaced by a single Exceptions result.
				ErrorReporting.HandleException(ex, false);
				List<AbutmentDesignLimitValidatorResult> crashResults = new List<AbutmentDesignLimitValidatorResult>();
				AbutmentDesignLimitValidatorResult crashResult = new AbutmentDesignLimitValidatorResult(AbutmentDesignLimitValidatorType.Exceptions);
				crashResult.AddErrorException("AbutmentDesignLimitValidatorCrash", ex);
				crashResults.Add(crashResult);
				return crashResults;
			}
		}

		/// <summary>
		/// Decides whether max angulation enforcement is off for a screw-retained tooth's top part:
		/// null when the question does not apply, true when enforcement is disabled, false when it
		/// stays active.
		/// </summary>
		public static bool? IsMaxAngulationAbutmentEnforceForScrewRetainedToothDisabledForThisToothPartCase(Tooth t, ToothPart tp)
		{
			if (t == null)
				return null;

			// Only screw-retained implant types that are occlusally screwed get an answer.
			if (!t.ImplantTypeIsScrewRetained || !t.ImplantConstructionOcclusallyScrewed.GetValueOrDefault(false))
				return null;

			// The anatomic part is read here so that the copy-and-paste and waxup rules below can
			// check where the design came from.
			ToothPart anatomicPart = t.GetPartByType(ToothPartTypeCollection.AnatomicParts);
			if (tp == null)
				return null;

			if (!tp.IsScrewRetained)
				return null;

			if (ToothPartTypeCollection.AbutmentTopLikePartsThatAreNotScrewRetainedTeeth.Contains(tp.PartType))
				return null;

			// An unset setting counts as enforced here (default true), so only an explicit false
			// disables it.
			if (!DentalData.Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeeth.GetValueOrDefault(true))
				return true;

			// A part spanning more than one tooth is a bridge and is exempt when the bridge
			// setting is on.
			if (tp.Teeth.Count > 1 && DentalData.Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeethNeverForBridges)
				return true;

			if (DentalData.Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeethNeverForCopyAndPaste)
			{
				// An anatomic part made by copy-and-paste or virtual extraction is exempt.
				if (ToothPartTypeCollection.AnatomicParts.Contains(tp.PartType)
					&& (tp.GetProcessorsUsed(typeof(CopyAndPasteToothProcessor)) || tp.GetProcessorsUsed(typeof(VirtualToothExtractionProcessor))))
					return true;

				// Reduced parts, frameworks and merged bridges or waxups are exempt when their
				// tooth's anatomic part came from copy-and-paste or extraction.
				bool isDerivedPart = ToothPartTypeCollection.ReducedParts.Contains(tp.PartType)
					|| tp.PartType == ToothPartType.Framework
					|| ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(tp.PartType);
				if (isDerivedPart && anatomicPart != null
					&& (anatomicPart.GetProcessorsUsed(typeof(CopyAndPasteToothProcessor)) || anatomicPart.GetProcessorsUsed(typeof(VirtualToothExtractionProcessor))))
					return true;
			}

			// Waxup part types are exempt under the waxup-scan setting when the anatomic part is
			// absent or is itself a waxup.
			if (tp.PartType == ToothPartType.Waxup || tp.PartType == ToothPartType.WaxupReduced || tp.PartType == ToothPartType.WaxupBridge || tp.PartType == ToothPartType.WaxupBridgeReduced)
			{
				if (DentalData.Config.ApplicationSettings.MaxAngulationAbutmentEnforceForScrewRetainedTeethNeverForWaxupScans
					&& (anatomicPart == null || anatomicPart.PartType == ToothPartType.Waxup))
					return true;
			}
			// No exemption matched, so enforcement stays active.
			return false;
		}
	}
}
