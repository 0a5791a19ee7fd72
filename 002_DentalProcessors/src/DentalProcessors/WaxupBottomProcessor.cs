/*
 * Specializes the crown-bottom processor to work on the Waxup36UKaudalMerged input part and modify
 * Waxup36UKaudal. The base reads generic gap, spacing and thickness construction parameters
 * through a mapping dictionary, which this class builds once per processor to point either at
 * bar-specific or at waxup-bottom-specific parameters. When bar design is allowed, the insertion
 * axis is read from and written to the waxup parts or the bar instead of the tooth. FinalizeAction
 * adjusts WaxupBottomMinThickness before the base finalize, can hold back the base model readapt,
 * and afterwards builds min-thickness markers and resnaps and thickens waxups. A cache of viewer
 * objects is disposed when the control closes and on disposal.
 */
#nullable enable
namespace DentalProcessors;

using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;

using DentalData;
using DentalBaseDotNet;
using DentalNesting;
using DentalHelperLib;
using DentalConfig;
using DentalServices;

	/// <summary>
	/// Most overrides read Config.ApplicationSettings on every call, so their results can change
	/// between calls if the settings change.
	/// </summary>
	public class WaxupBottomProcessor : CrownBottomProcessor
	{
		/// <summary>
		/// Cache keyed by tooth part; ClearBottomCache disposes every cached viewer object and
		/// empties it, on control close and on disposal.
		/// </summary>
		private readonly Dictionary<ToothPart, KeyValuePair<ViewerObject, Vec3>> _bottomCache;

		/// <summary>
		/// Backing store for DerivedProcessorConstructionParamDictionary. Null or empty means "not
		/// built yet", so DerivedProcessorGenerateMissingConstructionParams builds it again on its
		/// next call; once non-empty it is reused as is.
		/// </summary>
		public IReadOnlyDictionary<ConstructionParam, ConstructionParam>? _DerivedProcessorConstructionParamDictionary = null;

		public WaxupBottomProcessor() : base()
		{
			_bottomCache = new Dictionary<ToothPart, KeyValuePair<ViewerObject, Vec3>>();

			_DerivedProcessorConstructionParamDictionary = null;

			bool okay = false;
			// If any setup step throws, okay stays false and the finally block disposes the base,
			// so a half-built instance does not hold base resources; the exception still
			// propagates.
			try
			{
				ControlTypeName = "DentalProcessorControls.CrownBottomProcessorControl";
				m_DongleModuleID = ( Int32 )Dongle.ModuleID.CrownBottomGeneration;
				// With substructure scans disallowed the module ID becomes DeveloperInternal, and
				// IsApplicableTooth also rejects every tooth.
				if (DentalProcessorDLL.ImplantTypeSubstructureScanAllowed == false)
				{
					m_DongleModuleID = (Int32)Dongle.ModuleID.DeveloperInternal;
				}
				MultithreadAction = false;
				okay = true;
			}
			finally
			{
				if (okay == false)
				{
					base.Dispose( true );
				}
			}
		}

		/// <summary>
		/// Returns the preparation part unless the relative cement-gap setting is on and a
		/// preparation part exists; then it prefers JawOriginal, then JawMerged, and falls back to
		/// the preparation part. A null preparation part yields null even when jaw parts exist.
		/// </summary>
		public override ToothPart? GetPreperationPartToCalculateRelativeCementGaps(Tooth t)
		{
			ToothPart? preparePart = GetPreparationPart( t );
			if ((Config.ApplicationSettings.VirtualWaxupOnSubstructureDrawMarginOnVirtualWaxupBottomCementGapRelativeToUnsegmentedJaw == true) && (preparePart != null))
			{
				ToothPart? unsegmentedToothPart = t.GetPartByType( ToothPartType.JawOriginal );
				// A jaw part with zero triangles counts as missing, so JawMerged is tried next and
				// must itself have triangles to be used.
				if ((unsegmentedToothPart == null) || (unsegmentedToothPart.TriangleCount == 0))
				{
					unsegmentedToothPart = t.GetPartByType( ToothPartType.JawMerged );
				}
				if ((unsegmentedToothPart != null) && (unsegmentedToothPart.TriangleCount > 0))
				{
					// GC.KeepAlive keeps this instance reachable up to this point; the same call
					// recurs before the other returns in this class.
					GC.KeepAlive (this);
					return unsegmentedToothPart;
				}
				else
				{
					return preparePart;
				}
			}
			GC.KeepAlive (this);
			return preparePart;
		}

		private void ReleaseBottomCache()
		{
			ClearBottomCache();
		}
		private void DisposeManagedResources()
		{
			ReleaseBottomCache();
		}
		
		/// <summary>
		/// Fixed answers for this processor: no min-thickness generation, no uniform additional
		/// spacing, and the additional-spacing XY lock always on.
		/// </summary>
		public override bool MayGenerateMinThickness
		{
			get
			{
				return false;
			}
		}
		
		public override bool UseUniformAdditionalSpacing
		{
			get
			{
				return false;
			}
		}
		
		public override bool? CrownAdditionalSpacingLockXY
		{
			get
			{
				return true;
			}
		}
		
		/// <summary>
		/// Null until DerivedProcessorGenerateMissingConstructionParams has run; the base uses it
		/// to redirect generic parameters.
		/// </summary>
		public override IReadOnlyDictionary<ConstructionParam, ConstructionParam>? DerivedProcessorConstructionParamDictionary
		{
			get
			{
				return _DerivedProcessorConstructionParamDictionary;
			}
		}
		
		/// <summary>
		/// Builds the generic-to-specific parameter map only if it is missing or empty, then lets
		/// the base fill missing values. A null teeth list means ApplicableTeeth. The bar mapping
		/// is tried first, then the waxup-bottom mapping; each stops at the first tooth that
		/// qualifies, so that tooth alone decides the optional OcclusalZone and ParallelZoneMargin
		/// entries.
		/// </summary>
		public override void DerivedProcessorGenerateMissingConstructionParams(List<Tooth>? teeth)
		{
			if (teeth == null)
			{
				teeth = ApplicableTeeth;
			}
			if ((_DerivedProcessorConstructionParamDictionary == null) || (_DerivedProcessorConstructionParamDictionary.Count == 0))
			{
				Dictionary<ConstructionParam, ConstructionParam> d = new Dictionary<ConstructionParam, ConstructionParam>();
				// The field is set before filling, so if no branch matches an empty dictionary is
				// left behind; its Count of zero makes the next call rebuild it.
				_DerivedProcessorConstructionParamDictionary = d;
				bool gapParamsSet = false;
				
				if (Config.ApplicationSettings.WaxupBottomAllowOnBarDesign == true)
				{
					foreach (Tooth t in teeth)
					{
						// A tooth qualifies as a bar tooth either by carrying a bar object part or
						// by having a bar reconstruction type.
						if ((t [ToothPartType.ImplantSubstructureOrBarObject] != null) || (ReconstructionTypeCollection.Bars.Contains (t.ReconstructionType)))
						{
							d [ConstructionParam.AdditionalSpacingMargin] = ConstructionParam.BarAdditionalSpacingMargin;
							d [ConstructionParam.AdditionalSpacingOcclusal] = ConstructionParam.BarAdditionalSpacingOcclusal;
							d [ConstructionParam.AdditionalSpacingInterimCementGap] = ConstructionParam.BarAdditionalSpacingInterimCementGap;
							d [ConstructionParam.AdditionalSpacingInsertionAxisMargin] = ConstructionParam.BarAdditionalSpacingInsertionAxisMargin;
							d [ConstructionParam.CementGapMargin] = ConstructionParam.BarCementGapMargin;
							d [ConstructionParam.CementGapOcclusalX] = ConstructionParam.BarCementGapOcclusalX;
							d [ConstructionParam.CementGapOcclusalY] = ConstructionParam.BarCementGapOcclusalY;
							d [ConstructionParam.CementGapInsertionAxis] = ConstructionParam.BarCementGapInsertionAxis;
							d [ConstructionParam.CementGapInsertionAxisInterimCement] = ConstructionParam.BarCementGapInsertionAxisInterimCement;
							d [ConstructionParam.BorderZone] = ConstructionParam.BarBorderZone;
							// A NaN value is treated as "not given". The bar shorten value wins
							// over the virtual-waxup substructure one; if both are NaN,
							// OcclusalZone is not mapped and keeps its generic value.
							if (double.IsNaN (t.GetConstructionParam (ConstructionParam.BarShortenCrownOcclusalZone, false)) == false)
							{
								d [ConstructionParam.OcclusalZone] = ConstructionParam.BarShortenCrownOcclusalZone;
							}
							else
							{
								if (double.IsNaN (t.GetConstructionParam (ConstructionParam.VirtualWaxupOnImplantTypeSubstructureScanSubstructureShortenCrownOcclusalZone, false)) == false)
								{
									d [ConstructionParam.OcclusalZone] = ConstructionParam.VirtualWaxupOnImplantTypeSubstructureScanSubstructureShortenCrownOcclusalZone;
								}
							}							
							// Same precedence for ParallelZoneMargin: BarDistanceFromMargin first,
							// then the virtual-waxup substructure distance, otherwise no mapping.
							if (double.IsNaN (t.GetConstructionParam (ConstructionParam.BarDistanceFromMargin, false)) == false)
							{
								d [ConstructionParam.ParallelZoneMargin] = ConstructionParam.BarDistanceFromMargin;
							}
							else
							{
								if (double.IsNaN (t.GetConstructionParam (ConstructionParam.VirtualWaxupOnImplantTypeSubstructureScanBarDistanceFromMargin, false)) == false)
								{
									d [ConstructionParam.ParallelZoneMargin] = ConstructionParam.VirtualWaxupOnImplantTypeSubstructureScanBarDistanceFromMargin;
								}
							}
							gapParamsSet = true;
							// Only the first bar tooth in list order sets the mapping; later teeth
							// are not checked.
							break;
						}
					}
				}
				
				if (gapParamsSet == false)
				{
					foreach (Tooth t in teeth)
					{
						// A non-null setting decides for every tooth alike. When it is null, the
						// tooth decides: true when its
						// WaxupBottomAdditionalSpacingMarginFromMinThickness is not NaN. Example:
						// setting null, tooth A NaN, tooth B 0.05 gives the mapping from B.
						Boolean wantGapParamsSpecial = Config.ApplicationSettings.WaxupBottomSeparateCementGapParameter ?? (double.IsNaN (t.GetConstructionParam (ConstructionParam.WaxupBottomAdditionalSpacingMarginFromMinThickness, false)) == false);
						if (wantGapParamsSpecial == true)
						{
							d [ConstructionParam.AdditionalSpacingMargin] = ConstructionParam.WaxupBottomAdditionalSpacingMarginFromMinThickness;
							d [ConstructionParam.AdditionalSpacingOcclusal] = ConstructionParam.WaxupBottomAdditionalSpacingOcclusalFromMinThickness;
							d [ConstructionParam.AdditionalSpacingInterimCementGap] = ConstructionParam.WaxupBottomAdditionalSpacingInterimCementGapFromMinThickness;
							d [ConstructionParam.AdditionalSpacingInsertionAxisMargin] = ConstructionParam.WaxupBottomAdditionalSpacingInsertionAxisMarginFromMinThickness;
							d [ConstructionParam.CementGapMargin] = ConstructionParam.WaxupBottomCementGapMarginFromMinThickness;
							d [ConstructionParam.CementGapOcclusalX] = ConstructionParam.WaxupBottomCementGapOcclusalXFromMinThickness;
							d [ConstructionParam.CementGapOcclusalY] = ConstructionParam.WaxupBottomCementGapOcclusalYFromMinThickness;
							d [ConstructionParam.CementGapInsertionAxis] = ConstructionParam.WaxupBottomCementGapInsertionAxisFromMinThickness;
							d [ConstructionParam.CementGapInsertionAxisInterimCement] = ConstructionParam.WaxupBottomCementGapInsertionAxisInterimCementFromMinThickness;
							d [ConstructionParam.BorderZone] = ConstructionParam.WaxupBottomBorderZone;
							// Unlike the bar branch, the two optional mappings here have no
							// bar-specific preference and are checked independently.
							if (double.IsNaN (t.GetConstructionParam (ConstructionParam.VirtualWaxupOnImplantTypeSubstructureScanSubstructureShortenCrownOcclusalZone, false)) == false)
							{
								d [ConstructionParam.OcclusalZone] = ConstructionParam.VirtualWaxupOnImplantTypeSubstructureScanSubstructureShortenCrownOcclusalZone;
							}
							if (double.IsNaN (t.GetConstructionParam (ConstructionParam.VirtualWaxupOnImplantTypeSubstructureScanBarDistanceFromMargin, false)) == false)
							{
								d [ConstructionParam.ParallelZoneMargin] = ConstructionParam.VirtualWaxupOnImplantTypeSubstructureScanBarDistanceFromMargin;
							}
							gapParamsSet = true;
							break;
						}
					}
				}

				// The sinter and max-thickness entries are added only when one of the branches
				// above matched, and the border-zeroing helper then runs on the same teeth.
				if (gapParamsSet == true)
				{
					d[ConstructionParam.MaxThicknessSinterSearchRadius] = ConstructionParam.WaxupBottomMaxThicknessSinterSearchRadius;
					d[ConstructionParam.MinThicknessSinterPower] = ConstructionParam.WaxupBottomMinThicknessSinterPower;
					d[ConstructionParam.MaxThickness] = ConstructionParam.WaxupBottomMaxThickness;
					d[ConstructionParam.MaxThicknessSinterPower] = ConstructionParam.WaxupBottomMaxThicknessSinterPower;
					d[ConstructionParam.MinThicknessSinterSearchRadius] = ConstructionParam.WaxupBottomMinThicknessSinterSearchRadius;

					SetConstructionParamForBarSplitDentureDesignWaxupBottomBorderToZeroIfRequired (teeth);
				}
			}
			// With an empty map the base step is skipped entirely, so no missing parameters are
			// generated on that call.
			if ((_DerivedProcessorConstructionParamDictionary != null) && (_DerivedProcessorConstructionParamDictionary.Count > 0))
			{
				base.DerivedProcessorGenerateMissingConstructionParams(teeth);
			}
		}

		/// <summary>
		/// For each tooth, fills WaxupBottomMinThickness from MinThickness when needed, may restore
		/// its lower minimum, and for split-denture bars may lower its value. A null list does
		/// nothing. Static, so it uses no processor state.
		/// </summary>
		public static void WaxupBottomAllowOnBarDesignPrepareWaxupBottomMinThickness (List<Tooth>? teeth)
		{
			if (teeth != null)
			{
				foreach (Tooth t in teeth)
				{
					// The minimum is read before the copy, because the copy can raise it. Example:
					// minimum 0.3 before, 0.5 after, setting on: it is set back to 0.3. A NaN or
					// non-positive earlier minimum is never restored.
					double unprocessedMin = t.GetConstructionParamMinimum (ConstructionParam.WaxupBottomMinThickness);
					if (t.CopyConstructionParamIfNaNOrNotSet (ConstructionParam.WaxupBottomMinThickness, ConstructionParam.MinThickness, true, null))
					{
						double processedMin = t.GetConstructionParamMinimum (ConstructionParam.WaxupBottomMinThickness);
						if ((double.IsNaN (unprocessedMin) == false) && (unprocessedMin > 0.0) && (processedMin > unprocessedMin) && (Config.ApplicationSettings.WaxupBottomMinThicknessAllowLowerMinWhenCopyingNormalMinThickness == true))
						{
							t.SetConstructionParamMinimum (ConstructionParam.WaxupBottomMinThickness, unprocessedMin);							
						}
					}

					if ((Config.ApplicationSettings.WaxupBottomAllowOnBarDesign == true) && (Config.ApplicationSettings.WaxupBottomMinThicknessAllowLowerBarSplitDentureUpperMinThickness == true))
					{
						ToothPart? bar = t [ToothPartType.ImplantSubstructureOrBarObject];
						// Only bars that BarDesignHelper reports as split-denture bars take part.
						if ((bar != null) && (BarDesignHelper.IsSplitDentureBar (bar) == true))
						{
							// The target is factor times the too-thin criterion, raised to the
							// hard minimum, and it can only lower the value. Example: value 0.8,
							// criterion 0.6, factor 0.5 gives 0.3; hard minimum 0.4 raises it to
							// 0.4; 0.8 > 0.4 so 0.4 is stored. A NaN factor leaves the criterion
							// unscaled.
							double minThickness = t.GetConstructionParam (ConstructionParam.WaxupBottomMinThickness, false);
							double targetMinThickness = t.GetConstructionParam (ConstructionParam.TooThinCriterionForThicknessMarginSpacingToCentralAxis, false);
							double factor = Config.ApplicationSettings.WaxupBottomMinThicknessAllowLowerBarSplitDentureUpperMinThicknessFactor;
							if (double.IsNaN (factor) == false)
							{
								targetMinThickness = factor * targetMinThickness;
							}
							double hardLowerLimit = t.GetConstructionParamMinimum (ConstructionParam.WaxupBottomMinThickness);
							if (targetMinThickness < hardLowerLimit)
							{
								targetMinThickness = hardLowerLimit;
							}

							// A NaN target (criterion NaN) passes the clamp unchanged, since NaN <
							// limit is false, and is rejected here, leaving the value as it was.
							if ((double.IsNaN (targetMinThickness) == false) && (targetMinThickness > 0.0) && (minThickness > targetMinThickness))
							{
								t.SetConstructionParam (ConstructionParam.WaxupBottomMinThickness, targetMinThickness);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Adds to the base list every parameter that the mapping dictionary can point to, the ones
		/// the border-zeroing helper resets, the source parameters read in its NaN checks, and
		/// WaxupBottomMinThickness adjusted during finalize.
		/// </summary>
		public override ConstructionParamCollection GetModifiedConstructionParameters ()
		{
			ConstructionParamCollection cs = base.GetModifiedConstructionParameters ();
			ConstructionParamCollection csv = new ConstructionParamCollection (
				ConstructionParam.AdditionalSpacingMargin,
				ConstructionParam.AdditionalSpacingOcclusal,
				ConstructionParam.AdditionalSpacingInterimCementGap);
			cs.AddRange (csv);
			ConstructionParamCollection cs2 = new ConstructionParamCollection (
				ConstructionParam.WaxupBottomAdditionalSpacingMarginFromMinThickness,
				ConstructionParam.WaxupBottomAdditionalSpacingInsertionAxisMarginFromMinThickness,
				ConstructionParam.WaxupBottomAdditionalSpacingOcclusalFromMinThickness,
				ConstructionParam.WaxupBottomAdditionalSpacingInterimCementGapFromMinThickness);
			cs.AddRange (cs2);
			ConstructionParamCollection cs3 = new ConstructionParamCollection (
				ConstructionParam.BarAdditionalSpacingMargin,
				ConstructionParam.BarAdditionalSpacingInsertionAxisMargin,
				ConstructionParam.BarAdditionalSpacingOcclusal,
				ConstructionParam.BarAdditionalSpacingInterimCementGap);
			cs.AddRange (cs3);
			ConstructionParamCollection cs4 = new ConstructionParamCollection (
				ConstructionParam.WaxupBottomCementGapMarginFromMinThickness,
				ConstructionParam.WaxupBottomCementGapOcclusalXFromMinThickness,
				ConstructionParam.WaxupBottomCementGapOcclusalYFromMinThickness,
				ConstructionParam.WaxupBottomCementGapInsertionAxisFromMinThickness,
				ConstructionParam.WaxupBottomCementGapInsertionAxisInterimCementFromMinThickness);
			cs.AddRange (cs4);
			ConstructionParamCollection cs5 = new ConstructionParamCollection (
				ConstructionParam.BarCementGapMargin,
				ConstructionParam.BarCementGapOcclusalX,
				ConstructionParam.BarCementGapOcclusalY,
				ConstructionParam.BarCementGapInsertionAxis,
				ConstructionParam.BarCementGapInsertionAxisInterimCement);
			cs.AddRange (cs5);
			ConstructionParamCollection cs6 = new ConstructionParamCollection (
				ConstructionParam.WaxupBottomMaxThicknessSinterSearchRadius,
				ConstructionParam.WaxupBottomMinThicknessSinterPower,
				ConstructionParam.WaxupBottomMaxThickness,
				ConstructionParam.WaxupBottomMaxThicknessSinterPower,
				ConstructionParam.WaxupBottomMinThicknessSinterFactor);
			cs.AddRange (cs6);
			ConstructionParamCollection cs7 = new ConstructionParamCollection (
				ConstructionParam.MinThicknessSinterSearchRadius,
				ConstructionParam.BorderZone);
			cs.AddRange (cs7);
			ConstructionParamCollection? cs8 = new ConstructionParamCollection (
				ConstructionParam.WaxupBottomMinThicknessSinterSearchRadius,
				ConstructionParam.WaxupBottomBorderZone,
				ConstructionParam.BarBorderZone);
			cs.AddRange (cs8);
			ConstructionParamCollection? cs9 = new ConstructionParamCollection (
				ConstructionParam.AdditionalSpacingToCentralAxis,
				ConstructionParam.CentralAxisCementGap);
			cs.AddRange (cs9);
			ConstructionParamCollection? cs10 = new ConstructionParamCollection (
				ConstructionParam.WaxupBottomMinThickness);
			cs.AddRange (cs10);
			ConstructionParamCollection? cs11 = new ConstructionParamCollection (
				ConstructionParam.VirtualWaxupOnImplantTypeSubstructureScanSubstructureShortenCrownOcclusalZone,
				ConstructionParam.VirtualWaxupOnImplantTypeSubstructureScanBarDistanceFromMargin,
				ConstructionParam.BarShortenCrownOcclusalZone,
				ConstructionParam.BarDistanceFromMargin);
			cs.AddRange (cs11);
			GC.KeepAlive (this);
			return cs;
		}
		
		/// <summary>
		/// The merged waxup is the only input part and the only required part; the unmerged
		/// Waxup36UKaudal is what gets modified.
		/// </summary>
		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection (ToothPartType.Waxup36UKaudalMerged);
		}
		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection (ToothPartType.Waxup36UKaudal);
		}

		/// <summary>
		/// Includes the parts FinalizeAction removes (Abutment, LingualContour, Preparation45) and
		/// the WaxupBasis parts it resnaps.
		/// </summary>
		public override ToothPartTypeCollection GetModifiedPartsIndirectly ()
		{
			return new ToothPartTypeCollection (
				ToothPartType.EnamelActual,
				ToothPartType.EnamelStandard,
				ToothPartType.DentinActual,
				ToothPartType.DentinStandard,
				ToothPartType.Preparation45,
				ToothPartType.LingualContour,
				ToothPartType.Abutment,
				ToothPartType.WaxupBasis,
				ToothPartType.WaxupBasis2
				);
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return (ToothPartTypeCollection)ToothPartType.Waxup36UKaudalMerged;
		}
		public override ImplantTypeCollection? GetRequiredImplantTypes ()
		{
			return null;
		}
		/// <summary>
		/// Built from the MergedBridgesOrWaxups collection joined with Waxup36UKauapical.
		/// </summary>
		public override ToothPartTypeCollection GetForbiddenParts()
		{
			ToothPartTypeCollection parts = new ToothPartTypeCollection ();
			ToothPartTypeCollection bridges = ToothPartTypeCollection.MergedBridgesOrWaxups;
			parts.AddRange (bridges.Join (ToothPartType.Waxup36UKauapical));
			GC.KeepAlive (this);
			return parts;
		}
		
		/// <summary>
		/// Returns false when substructure scans are disallowed, when the tooth has no input part,
		/// or when that part does not list this tooth; otherwise null rather than true.
		/// toothPriority is never changed.
		/// </summary>
		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			if (DentalProcessorDLL.ImplantTypeSubstructureScanAllowed == false)
			{
				bool? okay = false;
				GC.KeepAlive (this);
				return okay;
			}
			ToothPart? partForInput = t.GetPartByType (GetInputParts ());
			if (partForInput == null)
			{
				GC.KeepAlive (this);
				return false;
			}
			if (partForInput.Teeth.Contains (t) == false)
			{
				GC.KeepAlive (this);
				return false;
			}
			return null;
		}
		public override ReconstructionTypeCollection GetRequiredReconstructionType ()
		{
			return null;
		}

		/// <summary>
		/// Order with bar design and prefer-existing-axes on and a bar with triangles:
		/// Waxup36UKaudal axis, then the merged part's axis, then the bar's axis, each only if
		/// finite and non-zero. Otherwise the tooth's own axis, replaced by the preparation input
		/// part's axis when invalid; the result can still be NaN or zero if that part is missing.
		/// </summary>
		public override Vec3 AxisInsertionForTooth (Tooth t)
		{
			if (t == null)
			{
				return Vec3.NaN;
			}
			if ((Config.ApplicationSettings.WaxupBottomAllowOnBarDesign == true) && (Config.ApplicationSettings.WaxupBottomAllowOnBarDesignMarginPreferExistingAxes == true))
			{
				ToothPart? bar = t [ToothPartType.ImplantSubstructureOrBarObject];
				if ((bar != null) && (bar.TriangleCount > 0))
				{
					ToothPart? waxup36UKaudal = t [ToothPartType.Waxup36UKaudal];
					if (waxup36UKaudal != null)
					{
						if ((waxup36UKaudal.AxisOcclusal.isNaN_Or_Infinity == false) && (waxup36UKaudal.AxisOcclusal.isZeroVector == false))
						{
							GC.KeepAlive (this);
							return waxup36UKaudal.AxisOcclusal;
						}
					}
					ToothPart? waxup36UKaudalMerged = t [ToothPartType.Waxup36UKaudalMerged];
					if (waxup36UKaudalMerged != null)
					{
						if ((waxup36UKaudalMerged.AxisOcclusal.isNaN_Or_Infinity == false) && (waxup36UKaudalMerged.AxisOcclusal.isZeroVector == false))
						{
							GC.KeepAlive (this);
							return waxup36UKaudalMerged.AxisOcclusal;
						}
					}
					if ((bar.AxisOcclusal.isNaN_Or_Infinity == false) && (bar.AxisOcclusal.isZeroVector == false))
					{
						GC.KeepAlive (this);
						return bar.AxisOcclusal;
					}
				}
			}
			Vec3 vec = t.AxisInsertion;
			if ((vec.isNaN_Or_Infinity == true) || (vec.isZeroVector == true))
			{
				ToothPart? preparationPart = t [ToothPartType.PreparationPartForWaxupBottomInput];
				if (preparationPart != null)
				{
					vec = preparationPart.AxisOcclusal;
				}
			}
			GC.KeepAlive (this);
			return vec;
		}
		
		/// <summary>
		/// Mirrors AxisInsertionForTooth: in the bar case the axis is stored on both waxup parts
		/// and the base is skipped, so the tooth's own AxisInsertion stays unchanged.
		/// </summary>
		public override void SetAxisInsertion(Tooth t, Vec3 axis)
		{
			if ((Config.ApplicationSettings.WaxupBottomAllowOnBarDesign == true) && (Config.ApplicationSettings.WaxupBottomAllowOnBarDesignMarginPreferExistingAxes == true))
			{
				ToothPart? bar = t [ToothPartType.ImplantSubstructureOrBarObject];
				if ((bar != null) && (bar.TriangleCount > 0))
				{
					ToothPart? waxup36UKaudal = t [ToothPartType.Waxup36UKaudal];
					if (waxup36UKaudal != null)
					{
						waxup36UKaudal.AxisOcclusal = axis;
					}
					ToothPart? waxup36UKaudalMerged = t [ToothPartType.Waxup36UKaudalMerged];
					if (waxup36UKaudalMerged != null)
					{
						waxup36UKaudalMerged.AxisOcclusal = axis;
					}
					GC.KeepAlive (this);
					return;
				}
			}
			base.SetAxisInsertion (t, axis);
		}

		/// <summary>
		/// A valid existing tooth axis is kept; only a NaN, infinite or zero axis is replaced by
		/// the resolved one, assigned straight to the tooth rather than through SetAxisInsertion. A
		/// null tooth skips the base call too.
		/// </summary>
		public override void PrepareActionForTooth(Tooth t)
		{
			if ( t != null )
			{
				Vec3 newAxis;
				Vec3 oldAxis = t.AxisInsertion;
				if ( (oldAxis.isNaN_Or_Infinity == false) && (oldAxis.isZeroVector == false) )
				{
				
				}
				else
				{
					newAxis = AxisInsertionForTooth(t);
					t.AxisInsertion = newAxis;
				}
			
				base.PrepareActionForTooth(t);
			}
		}
		
		public override void PrepareAction()
		{
			base.PrepareAction();
			
			// The prototype notification comes after the base preparation has completed without
			// throwing.
			if ( Config.ApplicationSettings.ImplantTypeSubstructurScanIsPrototype == true )
			{
				ToothProcessorException.ShowPrototypeWarningMessageAsNotification ("FeatureDescriptionImplantTypeSubstructureScan");
			}
			GC.KeepAlive (this);
		}

		public override void FinalizeAction()
		{
			// Runs before base.FinalizeAction, so the base already works with the adjusted
			// WaxupBottomMinThickness.
			if ( Config.ApplicationSettings.WaxupBottomAllowOnBarDesign )
			{
				WaxupBottomAllowOnBarDesignPrepareWaxupBottomMinThickness (ApplicableTeeth);
			}

			// In bar-design mode the readapt flag is switched off while the base finalizes and
			// restored in finally, even on an exception; readaptModelsDeferred records that the
			// thickness region below must run instead.
			bool finalizeActionCallsReadaptModels = m_FinalizeActionCallsReadaptModels;
			bool readaptModelsDeferred = false;
			if ((finalizeActionCallsReadaptModels == true) && (Config.ApplicationSettings.BarDesignModeForAnyReconstructionTypeAllowed == true))
			{
				m_FinalizeActionCallsReadaptModels = false;
				readaptModelsDeferred = true;
			}
			try
			{
				base.FinalizeAction();
			}
			finally
			{
				m_FinalizeActionCallsReadaptModels = finalizeActionCallsReadaptModels;
			}
			
			#region create markers
			// Each crown bottom is handled once, through the first applicable tooth that maps to
			// it: that tooth's helper parts are removed, then one marker is made per crown bottom.
			if (m_FinalizeActionForceCreateMinThicknessMarkers == true)
			{
				List<ToothPart> crownBottoms = new List<ToothPart> ();
				foreach (Tooth t in ApplicableTeeth)
				{
					ToothPart? crownBottom = GetCrownBottom (t);
					if ((crownBottom != null) && (crownBottoms.Contains (crownBottom) == false))
					{
						if (t [ToothPartType.PreparationPartForMinThickness] == null)
						{
							ToothPart? abutment = t [ToothPartType.Abutment];
							if (abutment != null)
							{
								// The abutment is kept only when special handling is on and it has
								// no teeth, or has one tooth that also has a
								// Preparation45OcclusalTableContourLine; in every other case it is
								// removed.
								if ((Config.ApplicationSettings.WaxupBottomSpecialMinThicknessHandlingForCrownsAndAbutments == false) || (abutment.Teeth.Count > 1) || ((abutment.Teeth.Count == 1) && (t [ToothPartType.Preparation45OcclusalTableContourLine] == null)))
								{
									abutment.RemovePart ();
								}
							}
						}
						
						ToothPart? lingualContour = t [ToothPartType.LingualContour];
						if (lingualContour != null)
						{
							lingualContour.RemovePart ();
						}
						ToothPart? preperation45 = t [ToothPartType.Preparation45];
						if (preperation45 != null)
						{
							preperation45.RemovePart ();
						}
						
						if (crownBottoms.Contains (crownBottom) == false)
						{
							crownBottoms.Add (crownBottom);
						}
					}	
				}
				
				if (crownBottoms.Count > 0)
				{
					foreach (ToothPart crownBottom in crownBottoms)
					{
						MinThicknessMarkerMaker.MakeMarker (crownBottom.Tooth, ProcessorException, ToothPartType.Waxup36UKaudal, null, m_WatchDog);
						// Cancellation is checked after each marker, so a break leaves the
						// remaining crown bottoms without markers.
						if (m_WatchDog?.CancellationPending == true)
						{
							throw new UserBreakException ();
						}
					}
				}
			}
			#endregion

			#region create min thickness-of-waxups required markers
			// Runs only when readapt was held back above; by now the flag holds its restored value
			// of true.
			if ((m_FinalizeActionCallsReadaptModels == true) && (readaptModelsDeferred == true) && (Config.ApplicationSettings.BarDesignModeForAnyReconstructionTypeAllowed == true))
			{
				List<ToothPart> crownBottomsWithMinThicknessMarkers = new List<ToothPart> ();
				foreach (Tooth t in ApplicableTeeth)
				{
					ToothPart? crownBottom = GetCrownBottom (t);
					if ((crownBottom != null) && (crownBottomsWithMinThicknessMarkers.Contains (crownBottom) == false))
					{
						// Only crown bottoms for which a marker exists are collected, and
						// cancellation is checked only after a marker is found.
						ToothPart? marker = MinThicknessMarkerMaker.GetMarker (t, crownBottom, ProcessorException, m_WatchDog);
						if (marker != null)
						{
							if (m_WatchDog?.CancellationPending == true)
							{
                                throw new UserBreakException ();
							}
							crownBottomsWithMinThicknessMarkers.Add (crownBottom);
						}
					}
				}
				if (crownBottomsWithMinThicknessMarkers.Count > 0)
				{
					// Tracks waxup parts already handled, so a part shared by several teeth or
					// crown bottoms is resnapped and thickened once.
					List<ToothPart> parts = new List<ToothPart>();
					foreach (ToothPart crownBottom in crownBottomsWithMinThicknessMarkers)
					{
						foreach (Tooth t in crownBottom.Teeth)
						{
							foreach (ToothPart waxupPart in t.GetAllPartsByType (ToothPartTypeCollection.WaxupsAnatomicFirst))
							{
								if (parts.Contains (waxupPart) == false)
								{
									parts.Add (waxupPart);
									// The resnap receives only the teeth the crown bottom shares
									// with this waxup part.
									List<Tooth> teethAssignedToPart = crownBottom.TeethSharedWith (waxupPart);
									using ViewerObject.MultiThreadModificationLock vlock = new ViewerObject.MultiThreadModificationLock (waxupPart);

									// The lock from the using declaration lasts to the end of this
									// loop body. The flag is set to 1 before resnapping, and
									// thickening below runs only if it is still non-zero
									// afterwards.
									waxupPart.SetMeshData_Int ("FreeformProcessorRequiresMinThicknessUpdate", 1);

									WaxUpProcessor.ResnapWaxup (waxupPart, teethAssignedToPart, m_WatchDog, AsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun);
									if (m_WatchDog?.CancellationPending == true)
                                    {
										throw new UserBreakException ();
									}

									// Empty parts and the WaxupBasis and WaxupBasis2 parts are
									// resnapped but never thickened.
									if (waxupPart.TriangleCount == 0)
									{
										continue;
									}
									if (waxupPart.PartType == ToothPartType.WaxupBasis)
									{
										continue;
									}
									if (waxupPart.PartType == ToothPartType.WaxupBasis2)
									{
										continue;
									}

									Int32? assureThicknessRequired = waxupPart.GetMeshData_Int ("FreeformProcessorRequiresMinThicknessUpdate");

									if ((assureThicknessRequired ?? 0) == 0)
									{
										continue;
									}

									// The marker is looked up again for this tooth; with none
									// found the thickness step is skipped for this part.
									ToothPart? workOnMarker = MinThicknessMarkerMaker.GetMarker( t, crownBottom, ProcessorException, m_WatchDog );
									if ( workOnMarker != null )
									{
										MinThicknessMarkerMaker.AssureThickness( waxupPart, workOnMarker, m_WatchDog, null );
									}
									if (m_WatchDog?.CancellationPending == true)
                                    {
										throw new UserBreakException ();
									}
								}
							}
						}
					}
				}
			}
			#endregion
			
			GC.KeepAlive (this);
		}

		/// <summary>
		/// False when the undercut-tab setting is off. Otherwise true once any tooth's input part
		/// was merged from its preparation input part, but a tooth with an input part and no
		/// preparation part forces false and stops the loop, whatever came before. Example: tooth A
		/// merged from its preparation, tooth B missing it: false. Teeth without an input part are
		/// skipped.
		/// </summary>
		public override bool BlockoutAndMillingDisabledAtAllAndCannotBeEnabled
		{
			get
			{
				if (Config.ApplicationSettings.VirtualWaxupOnVirtualGingivaBottomDisableUndercutTab == false)
				{
					GC.KeepAlive (this);
					return false;
				}

				Boolean ab = false;
				foreach (Tooth t in ApplicableTeeth)
				{
					ToothPart? mergedCorregatedWaxup36UKaudal = GetPartForInput (t);
					if (mergedCorregatedWaxup36UKaudal != null)
					{
						if (t [ToothPartType.PreparationPartForWaxupBottomInput] == null)
						{
							ab = false;
							break;
						}
						if (mergedCorregatedWaxup36UKaudal.MergedPartSourceToothParts.Contains (t [ToothPartType.PreparationPartForWaxupBottomInput]) == true)
						{
							ab = true;
						}
					}
				}
				GC.KeepAlive (this);				
				return ab;
			}
		}

		/// <summary>
		/// The cache is cleared after the base cleanup has run.
		/// </summary>
		public override void CleanUpAfterProcessorControlClosed()
		{
			base.CleanUpAfterProcessorControlClosed();
			ClearBottomCache();
		}
		
		/// <summary>
		/// The base value is still read, but for this one parameter it is always replaced with
		/// -1.0.
		/// </summary>
		public override double GetConstructionParam(Tooth t, ConstructionParam param)
		{
			double v = base.GetConstructionParam(t, param);
			if ( param == ConstructionParam.VirtualWaxupOnSubstructurScanPercentageOfHeightTriangleExplorationWidth )
			{
				v = -1.0;
			}
			return v;
		}

		/// <summary>
		/// Applies only when bar design is allowed and one of the two border-to-zero settings is
		/// on. For each tooth with a bar object that is marked split-denture through its
		/// "BarControlSplitDenture" mesh value, or for every such tooth when the bar-design border
		/// setting is on, the five sinter and max-thickness parameters get a minimum of 0. A null
		/// list means ApplicableTeeth.
		/// </summary>
		public void SetConstructionParamForBarSplitDentureDesignWaxupBottomBorderToZeroIfRequired (List<Tooth>? teeth)
        {
			if (teeth == null)
			{
				teeth = ApplicableTeeth;
			}
			if ((Config.ApplicationSettings.WaxupBottomAllowOnBarDesign == true) && 
				((Config.ApplicationSettings.WaxupBottomAllowOnBarDesignWaxupBottomBorderToZero == true) || (Config.ApplicationSettings.BarSplitDentureDesignWaxupBottomBorderToZero == true)))
            {
				ConstructionParamCollection gapParams = new ConstructionParamCollection(
					ConstructionParam.WaxupBottomMaxThicknessSinterSearchRadius,
					ConstructionParam.WaxupBottomMinThicknessSinterPower,
					ConstructionParam.WaxupBottomMaxThickness,
					ConstructionParam.WaxupBottomMaxThicknessSinterPower,
					ConstructionParam.WaxupBottomMinThicknessSinterFactor);
				foreach (Tooth t in teeth)
                {
					ToothPart? bar = t[ToothPartType.ImplantSubstructureOrBarObject];
					if (bar != null)
                    {
						Int32? isSplit = bar.GetMeshData_Int ("BarControlSplitDenture");
						if ((isSplit ?? 0) > 0 || (Config.ApplicationSettings.WaxupBottomAllowOnBarDesignWaxupBottomBorderToZero == true))
						{
							foreach (ConstructionParam param in gapParams)
							{
								double minimum = t.GetConstructionParamMinimumOrNaN(param);
								// A missing (NaN) or positive minimum becomes 0.0; a negative
								// minimum is left as is.
								if ((double.IsNaN(minimum) == true) || (minimum > 0.0))
								{
									t.SetConstructionParamMinimum(param, 0.0);
								}
								// An unset parameter and a NaN value are treated alike. The value
								// itself is set to 0.0 only when the tooth has no part to modify,
								// so teeth with an existing part keep an unset value.
								double currentValue = t.GetConstructionParamIfSet(param, false) ?? double.NaN;
								if (double.IsNaN(currentValue) == true)
								{
									ToothPart? part = GetPartToModify(t);
									if (part == null)
									{
										t.SetConstructionParam(param, 0.0);
									}
								}
							}
						}
					}
				}
			}
			GC.KeepAlive (this);
        }

		/// <summary>
		/// The border minimums are zeroed on all applicable teeth before the base copies values
		/// from the first tooth.
		/// </summary>
		public override void SetConstructionParamFromFirstToothToOtherTeethAccordingToGetPartForInput (ConstructionParamCollection paramOrParams)
		{
			SetConstructionParamForBarSplitDentureDesignWaxupBottomBorderToZeroIfRequired (ApplicableTeeth);
			base.SetConstructionParamFromFirstToothToOtherTeethAccordingToGetPartForInput (paramOrParams);
		}

		/// <summary>
		/// Returns a new empty list on every read.
		/// </summary>
		protected override List<SurfaceType> DonotBlockOutTheseSurfaceTypes
		{
			get
			{
				return new List<SurfaceType>();
			}
		}

		/// <summary>
		/// Each cached viewer object is disposed before the dictionary is emptied; a null entry is
		/// skipped.
		/// </summary>
		private void ClearBottomCache()
		{
			foreach (ToothPart key in _bottomCache.Keys)
			{
				ViewerObject? cachedObject = _bottomCache[key].Key;
				if (cachedObject != null)
				{
					((IDisposable)cachedObject).Dispose();
				}
			}
			_bottomCache.Clear();
			GC.KeepAlive (this);
		}
		
		/// <summary>
		/// Both branches clear the bottom cache first and dispose the base in finally, so base
		/// disposal still happens if the cache release throws.
		/// </summary>
		protected override void Dispose( Boolean disposing )
		{
			if ( disposing == true )
			{
				try
				{
					DisposeManagedResources();
				}
				finally
				{
					base.Dispose( true );
				}
			}
			else
			{
				try
				{
					ReleaseBottomCache();
				}
				finally
				{
					base.Dispose( false );
				}			     
			}

		}
	}
