/*
 * Builds production units (lists of tooth parts milled together from one material blank) out of a
 * case's teeth. There is one unit per bridge found by ToothSorter.FindBridges, one unit per
 * abutment, or both, as selected by the flag-style ProductionBlankTypeMode. Material forbid and
 * require regexes from the application settings can drop a whole unit, and
 * GetProductionBlankOfPartToProduce maps a finished part back to the blank that holds it. For
 * undo, weak references to every part in the current units are kept together with each part's
 * "ProductionBlankFinishedWithBlank" value. The blank library is a process-wide static loaded
 * once, by a background thread whose steps hop onto the WPF dispatcher;
 * WaitForMaterialBlockLibraryInBackground and the MaterialBlockLibrary getter block until it is
 * ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using DentalHelperLib;
using DentalData;
using DentalConfig;
using DentalBaseDotNet;
using System.Threading;


namespace DentalProcessors
{
	public partial
	class ProductionBlankProcessor : IProcessor
	{
		/// <summary>
		/// Explicit merged-only choice; while it is null, the MergedPartsOnly getter derives the
		/// value from the application settings.
		/// </summary>
		public Nullable<bool> _MergedPartsOnly;
		public Nullable<bool> MergedPartsHaveLowPriority;
		/// <summary>
		/// Returns true, the stored value, or null; the settings path never yields false. With
		/// _MergedPartsOnly null and ProductionBlankProcessorAfterMergingOnly on (an unset setting
		/// counts as on), the result is true when UseHighPriorityOnlyForMergedParts is true. In
		/// expert-allow mode CalculateApplicableTeethForWizard must also be true.
		/// </summary>
		public Nullable<bool> MergedPartsOnly
		{
            get
            {
			// Because the field is null here, UseHighPriorityOnlyForMergedParts below skips its
			// own field check and reports only the static global flag.
			if (_MergedPartsOnly == null)
			{
				if (Config.ApplicationSettings.ProductionBlankProcessorAfterMergingOnly.GetValueOrDefault(true))
				{
					if (Config.ApplicationSettings.ProductionBlankProcessorAfterMergingOnlyButAllowInExpertMode)
					{
						if (CalculateApplicableTeethForWizard == true)
						{
							if (UseHighPriorityOnlyForMergedParts == true)
							{
								return true;
							}
						}
					}
					else //ProductionBlankProcessorAfterMergingOnlyButAllowInExpertMode
					{
						if (UseHighPriorityOnlyForMergedParts == true)
						{
							return true;
						}
					}
				}
			}
			return _MergedPartsOnly;
            }
			set
			{
				_MergedPartsOnly = value;
			}
		}


		/// <summary>
		/// True whenever _MergedPartsOnly is explicitly true; otherwise the static
		/// UseHighPriorityOnlyForMergedPartsStaticGlobalStateIndependent decides.
		/// </summary>
		public bool UseHighPriorityOnlyForMergedParts
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				if (_MergedPartsOnly == true)
				{
					// GC.KeepAlive(this) only keeps the instance reachable up to this point and
					// has no effect on the returned value.
					GC.KeepAlive(this);
					return true;
				}
				bool retval = ProductionBlankProcessor.UseHighPriorityOnlyForMergedPartsStaticGlobalStateIndependent;
				GC.KeepAlive(this);
				return retval;
			}
		}
		/// <summary>
		/// When non-empty, GetProductionUnits keeps only units that contain at least one of these
		/// parts.
		/// </summary>
		public List<ToothPart> RestrictProductionUnitsToTheseInputParts = null;
		public Nullable<bool> ResolveBlankSizeFromConstructionParamIssueMode = null;

		public ProductionBlankProcessor()
		: base() 
		{
			// If any assignment in the try block throws, the finally block disposes the base
			// object, so a half-built instance is never left undisposed.
			bool constructorResult = false;
			// The backup list is created before the try block, so it exists even if later setup
			// fails and disposal clears it.
			_inputPartInfoBackup = new List<Tuple<WeakReferenceT<DentalData.ToothPart>, int, Nullable<int>>>();
			try
			{
				MultithreadAction = false;
				ControlTypeName = "DentalProcessorControls.ProductionBlankProcessorControl";
				ModifiesOnlyOnePart = false;
				JawMovementAllowed = false;
				m_DongleModuleID = 0; 
				// Standard mode by default, so only bridge blanks are considered unless a subclass
				// changes the protected field.
				_ProductionBlankTypeMode = DentalProcessors.ProductionBlankTypeMode.Standard;
				GC.KeepAlive(this);
				constructorResult = true;
			}
			finally
			{
				if (!constructorResult)
				{
					base.Dispose(true); 
				}
			}
		}


		private void DisposeNotVirtual()
		{
			ClearNotVirtual();
		}

		private void ClearNotVirtual()
		{
			_inputPartInfoBackup.Clear();
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Both branches clear the undo backup list first; the finally blocks make sure the base
		/// disposal runs even if clearing throws.
		/// </summary>
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				try
				{
					DisposeNotVirtual();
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
					ClearNotVirtual();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}

		/// <summary>
		/// Forbidden types are teeth without any reconstruction, plus merged implant abutments.
		/// </summary>
		public override DentalData.ReconstructionTypeCollection GetForbiddenReconstructionType()
		{
			DentalData.ReconstructionTypeCollection retval =
						DentalData.ReconstructionTypeCollection.TeethWithoutReconstruction.Join(ReconstructionType.ImplantAbutmentMerged);
			GC.KeepAlive(this);
			return retval;
		}

		/// <summary>
		/// Starts from the considered blank types and adds the support and decoration type for
		/// each. The loop walks from the last original index down, so types it adds are never
		/// revisited. Example: Standard gives ProductionBlank, ProductionSupport,
		/// ProductionDecoration.
		/// </summary>
		public static DentalData.ToothPartTypeCollection GetModifiedParts(Nullable<ProductionBlankTypeMode> ProductionBlankTypeMode)
		{
			DentalData.ToothPartTypeCollection retval = GetConsideredProductionBlankTypes(ProductionBlankTypeMode);
			for (int i = retval.Count - 1; i >= 0; i--)
			{
				ToothPartType pt = retval[i];
				retval.Add(ProductionBlankProcessor.GetProductionBlankSupportTypeForBlankType(pt));
				retval.Add(ProductionBlankProcessor.GetProductionBlankDecorationTypeForBlankType(pt));
			}
			return retval;
		}

		public override DentalData.ToothPartTypeCollection GetModifiedParts()
		{
			DentalData.ToothPartTypeCollection retval = GetModifiedParts(ProductionBlankTypeMode);
			GC.KeepAlive(this);
			return retval;
		}

		/// <summary>
		/// The mode is treated as bit flags, and null counts as Standard. With both flags set, the
		/// abutment blank type is listed before the standard one.
		/// </summary>
		public static DentalData.ToothPartTypeCollection GetConsideredProductionBlankTypes(Nullable<ProductionBlankTypeMode> ProductionBlankTypeMode)
		{
			DentalData.ToothPartTypeCollection retval = new DentalData.ToothPartTypeCollection();
			if ((ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.Standard) & DentalProcessors.ProductionBlankTypeMode.Abutments) != 0)
			{
				retval.Add(ToothPartType.ProductionBlankAbutment);
			}
			if ((ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.Standard) & DentalProcessors.ProductionBlankTypeMode.Standard) != 0)
			{
				retval.Add(ToothPartType.ProductionBlank);
			}
			return retval;
		}

		public virtual DentalData.ToothPartTypeCollection GetConsideredProductionBlankTypes()
		{
			DentalData.ToothPartTypeCollection retval = GetConsideredProductionBlankTypes(ProductionBlankTypeMode);
			GC.KeepAlive(this);
			return retval;
		}

		/// <summary>
		/// Only the two blank types are valid; any other type throws ArgumentException, which
		/// propagates through GetModifiedParts and GetProductionBlankSupportForBlank.
		/// </summary>
		public static ToothPartType GetProductionBlankSupportTypeForBlankType(ToothPartType blankType)
		{
			switch (blankType)
			{
				case ToothPartType.ProductionBlank:
					return ToothPartType.ProductionSupport;
				case ToothPartType.ProductionBlankAbutment:
					return ToothPartType.ProductionSupportAbutment;
				default:
				{
					throw new ArgumentException("InvalidBlankType_" + blankType.ToString());
				}		
			}

		}

		public static ToothPartType GetProductionBlankDecorationTypeForBlankType(ToothPartType blankType)
		{
			switch (blankType)
			{
				case ToothPartType.ProductionBlank:
					return ToothPartType.ProductionDecoration;
				case ToothPartType.ProductionBlankAbutment:
					return ToothPartType.ProductionDecorationAbutment;
				default:
				{
					throw new ArgumentException("InvalidBlankType_" + blankType.ToString());
				}		
			}
		}

		/// <summary>
		/// Returns the support part of the matching kind from the first tooth of the blank that
		/// carries one; null for a null blank or when no tooth has a support.
		/// </summary>
		public static ToothPart GetProductionBlankSupportForBlank(ToothPart blank)
		{
			if (blank == null)
			{
				return null;
			}
			ToothPartType support_type = GetProductionBlankSupportTypeForBlankType(blank.PartType);
			foreach (Tooth tooth in blank.Teeth)
			{
				ToothPart retval = tooth[support_type];
				if (retval != null)
				{
					return retval;
				}
			}
			return null;
		}

		/// <summary>
		/// Order is kept and a unit is added once even if it holds several of the parts. Example:
		/// units [[A,B],[C]] restricted to [B] give [[A,B]]. If either list is null or empty, the
		/// input is returned unchanged.
		/// </summary>
		public static List<List<ToothPart>> FilterProductionUnitsToThoseThatContainTheseParts(List<List<ToothPart>> pus, List<ToothPart> RestrictProductionUnitsToTheseInputParts)
		{
			if (pus != null && RestrictProductionUnitsToTheseInputParts != null &&
				pus.Count != 0 && RestrictProductionUnitsToTheseInputParts.Count != 0)
			{
				List<List<ToothPart>> retpus = new List<List<ToothPart>>();
				for (int a = 0; a < pus.Count; a++)
				{
					List<ToothPart> productionUnit = pus[a];
					for (int b = 0; b < RestrictProductionUnitsToTheseInputParts.Count; b++)
					{
						if (productionUnit.Contains(RestrictProductionUnitsToTheseInputParts[b]))
						{
							retpus.Add(productionUnit);
							break;
						}
					}
				}
				return retpus;
			}
			return pus;
		}

		/// <summary>
		/// Builds units from the processor's applicable teeth, merged-only setting and mode, then
		/// applies the optional part restriction.
		/// </summary>
		public List<List<ToothPart>> GetProductionUnits()
		{
			List<List<ToothPart>> retval = GetProductionUnits(ApplicableTeeth, MergedPartsOnly, ProductionBlankTypeMode);
			if (retval != null && retval.Count > 0 &&
				RestrictProductionUnitsToTheseInputParts != null && RestrictProductionUnitsToTheseInputParts.Count > 0)
			{
				retval = FilterProductionUnitsToThoseThatContainTheseParts(retval, RestrictProductionUnitsToTheseInputParts);
			}
			GC.KeepAlive(this);
			return retval;
		}


		/// <summary>
		/// Returns an empty list for null or empty teeth. In Standard mode each bridge becomes one
		/// unit, and in Abutments mode each tooth's abutment becomes its own single-part unit.
		/// Units whose parts fail the material check are dropped.
		/// </summary>
		public static List<List<ToothPart>> GetProductionUnits(List<Tooth> tryTeeth, Nullable<bool> MergedPartsOnly, Nullable<ProductionBlankTypeMode> ProductionBlankTypeMode)
		{
			List<List<ToothPart>> pus = new List<List<ToothPart>>();
			if (tryTeeth != null && tryTeeth.Count != 0)
			{
				if ((ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.Standard) & DentalProcessors.ProductionBlankTypeMode.Standard) != 0)
				{
					// These types connect teeth into bridges; after FindBridges, Oppost and
					// PontikBlankRealized are removed so the per-tooth gathering below no longer
					// picks them up.
					DentalData.ToothPartTypeCollection parttypes = DentalData.ToothPartTypeCollection.MergedBridgesOrWaxups.Join(new DentalData.ToothPartTypeCollection(new ToothPartType[] {
						ToothPartType.Oppost, ToothPartType.PontikBlankRealized, ToothPartType.AnatomicPart, ToothPartType.AnatomicPartBase, ToothPartType.ImplantAbutment,
						ToothPartType.MergedGummi, ToothPartType.MergedImageCorridor, ToothPartType.MergedGingiva
					}));

					DentalData.ToothPartTypeCollection bridgeInterrupts = null;
					// With the bridge splitter disconnecting setting on, Virtual02 parts are
					// passed to FindBridges as bridge interrupts, so a split bridge yields
					// separate units.
					if (Config.ApplicationSettings.ProductionBlankBridgeSplitterDisconnecting)
					{
						if (bridgeInterrupts == null)
						{
							bridgeInterrupts = new DentalData.ToothPartTypeCollection();
						}
						bridgeInterrupts.Add(ToothPartType.Virtual02);
					}


					List<DentalData.ToothList> bridges = ToothSorter.FindBridges(tryTeeth, true, false, parttypes, bridgeInterrupts);

					parttypes.Remove(ToothPartType.Oppost);
					parttypes.Remove(ToothPartType.PontikBlankRealized);

					if (bridges != null && bridges.Count > 0)
					{
						foreach (ToothList brdge in bridges)
						{
							List<ToothPart> pu = new List<ToothPart>();
							foreach (Tooth tooth in brdge)
							{
								// First looks for a merged bridge or waxup already in this unit
								// that covers the tooth, so a part spanning several teeth is
								// reused instead of added again.
								ToothPart mergedinpu = null;
								foreach (ToothPart ptinpu in pu)
								{
									if (ptinpu.Teeth.Contains(tooth))
									{
										if (ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(ptinpu.PartType))
										{
											mergedinpu = ptinpu;
											break;
										}
									}
								}
								if (mergedinpu == null)
								{
									// Otherwise takes the tooth's first merged part that no
									// earlier unit has claimed, so two bridges never share one
									// merged part.
									foreach (ToothPart merged in tooth.GetAllPartsByType(DentalData.ToothPartTypeCollection.MergedBridgesOrWaxups))
									{
										bool found = false;
										foreach (List<ToothPart> existingUnit in pus)
										{
											if (existingUnit.Contains(merged))
											{
												found = true;
												break;
											}
										}
										if (found)
										{
											continue;
										}
										mergedinpu = merged;
										break;
									}
								}
								bool mergepartisnotpartofmergedparts = false;

								// A merged part already handled by BridgeSplitProcessor stops the
								// gathering of the tooth's other parts, leaving only the merged
								// part for this tooth.
								if (Config.ApplicationSettings.ProductionBlankBridgeSplitterDisconnecting)
								{
									if (mergedinpu != null)
									{
										mergepartisnotpartofmergedparts = mergedinpu.GetProcessorsUsed(typeof(BridgeSplitProcessor));
									}
								}

								bool anyofthesefound = false;
								bool hasImplantAbutment = false;

								if (!mergepartisnotpartofmergedparts)
								{
									// Anatomic parts, anatomic bases and implant abutments are
									// always collected; of all the other part types only the first
									// one found per tooth is taken.
									foreach (ToothPart pt in tooth.GetAllPartsByType(parttypes))
									{
										if (
											pt.PartType != ToothPartType.AnatomicPart &&
											pt.PartType != ToothPartType.AnatomicPartBase &&
											pt.PartType != ToothPartType.ImplantAbutment)
										{
											if (anyofthesefound)
											{
												continue;
											}
											anyofthesefound = true;
										}

										hasImplantAbutment |=
											pt.PartType == ToothPartType.ImplantAbutment;

										if (!pu.Contains(pt))
										{
											pu.Add(pt);
										}
									}
									// With an implant abutment present and anatomy not preferred,
									// every AnatomicPartBase is removed from the whole unit,
									// including bases gathered for earlier teeth. Removal loops
									// over an array copy so the list can change.
									if (hasImplantAbutment)
									{
										if (!Config.ApplicationSettings.ProductionBlankProcessorPreferAnatomy)
										{
											ToothPart[] pusArray = pu.ToArray();
											for (int a = 0; a < pusArray.Length; a++)
											{
												ToothPart pt = pusArray[a];
												if (pt.PartType == ToothPartType.AnatomicPartBase)
												{
													pu.Remove(pt);
												}
											}
										}
									}
								}

								// When the tooth has any WaxupsReducedFirst part, the fallback
								// searches below accept only parts of those types.
								bool OnlyWaxupsReducedFirst = tooth.GetAllPartsByType(DentalData.ToothPartTypeCollection.WaxupsReducedFirst).Count > 0;

								if (mergedinpu != null)
								{
									if (!pu.Contains(mergedinpu))
									{
										pu.Add(mergedinpu);
									}
								}
								else
								{
									// With no merged part for the tooth, the first merged, waxup,
									// image corridor or gummi part stands in for it.
									List<DentalData.ToothPart> mergedorwaxups = tooth.GetAllPartsByType(DentalData.ToothPartTypeCollection.MergedBridgesOrWaxups.Join(
										new DentalData.ToothPartTypeCollection(new ToothPartType[] {
											ToothPartType.Waxup, ToothPartType.MergedImageCorridor, ToothPartType.MergedGummi
										})));
									if (mergedorwaxups.Count > 0)
									{
										DentalData.ToothPart same = mergedorwaxups[0];
										if (!pu.Contains(same))
										{
											pu.Add(same);
										}
									}
									else if (!anyofthesefound && !MergedPartsOnly.GetValueOrDefault(false))
									{
										DentalData.ToothPart chosen = null;
										// Reduced parts are tried first when anatomy is not
										// preferred, or when the tooth's
										// ProductionBlankFromReduced construction parameter is
										// above zero, and only for reduced reconstruction types.
										if (!Config.ApplicationSettings.ProductionBlankProcessorPreferAnatomy ||
											tooth.GetConstructionParam(ConstructionParam.ProductionBlankFromReduced, false) > 0d)
										{
											if (DentalData.ReconstructionTypeCollection.Reduced.Contains(tooth.ReconstructionType) ||
												tooth.ReconstructionType == ReconstructionType.ReducedOnImplant ||
												tooth.ReconstructionType == ReconstructionType.ReducedOnAbutment)
											{
												foreach (DentalData.ToothPart reduced in tooth.GetAllPartsByType(DentalData.ToothPartTypeCollection.ReducedParts))
												{
													if (OnlyWaxupsReducedFirst && !DentalData.ToothPartTypeCollection.WaxupsReducedFirst.Contains(reduced.PartType))
													{
														continue;
													}
													// A candidate is taken only when the implant type
													// has no abutment or the tooth already carries an
													// Implant part; the same test is used in all three
													// searches.
													if (!tooth.ImplantTypeHasAbutment || tooth[ToothPartType.Implant] != null)
													{
														chosen = reduced;
														break;
													}
												}
											}
										}
										if (chosen == null)
										{
											foreach (DentalData.ToothPart anatomic in tooth.GetAllPartsByType(DentalData.ToothPartTypeCollection.AnatomicParts.Join(ToothPartType.MergedGingiva)))
											{
												if (OnlyWaxupsReducedFirst && !DentalData.ToothPartTypeCollection.WaxupsReducedFirst.Contains(anatomic.PartType))
												{
													continue;
												}
												if (!tooth.ImplantTypeHasAbutment || tooth[ToothPartType.Implant] != null)
												{
													chosen = anatomic;
													break;
												}
											}
										}
										// As a last resort, reduced parts are accepted for teeth
										// whose reconstruction type is in
										// ReducedAndOffsetSurfaces.
										if (chosen == null &&
											DentalData.ReconstructionTypeCollection.ReducedAndOffsetSurfaces.Contains(tooth.ReconstructionType))
										{
											foreach (DentalData.ToothPart reduced in tooth.GetAllPartsByType(DentalData.ToothPartTypeCollection.ReducedParts))
											{
												if (OnlyWaxupsReducedFirst && !DentalData.ToothPartTypeCollection.WaxupsReducedFirst.Contains(reduced.PartType))
												{
													continue;
												}
												if (!tooth.ImplantTypeHasAbutment || tooth[ToothPartType.Implant] != null)
												{
													chosen = reduced;
													break;
												}
											}
										}
										if (chosen != null && !pu.Contains(chosen))
										{
											pu.Add(chosen);
										}
									}
								}
							}

							if (pu.Count != 0)
							{
								// Iterates a snapshot, so parts added or removed during this pass
								// do not disturb the loop and are not themselves examined.
								ToothPart[] puParts = pu.ToArray();
								for (int a = 0; a < puParts.Length; a++)
								{
									ToothPart part = puParts[a];
									if (part.Tooth != null)
									{
										// Only an explicit false (forbidden or
										// required-but-missing material) empties the unit; null,
										// meaning no rule, and true both keep it.
										if (IsProductionBlankAllowedOrForbiddenMaterial(part) == false)
										{
											pu.Clear();
											break;
										}
										if (part.PartType != ToothPartType.ReducedWaxup &&
											part.PartType != ToothPartType.ReducedPreparationParameters &&
											part.PartType != ToothPartType.ReducedImageCorridor &&
											part.PartType != ToothPartType.ReducedImageCorridorParameters)
										{
											// For opposing or realized pontic parts, the tooth's
											// implant abutment and anatomic base are taken out of
											// the unit.
											if (part.PartType == ToothPartType.Oppost ||
												part.PartType == ToothPartType.PontikBlankRealized)
											{
												ToothPart implantAbutment = part.Tooth[ToothPartType.ImplantAbutment];
												if (implantAbutment != null)
												{
													pu.Remove(implantAbutment);
												}
												ToothPart anatomicBase = part.Tooth[ToothPartType.AnatomicPartBase];
												if (anatomicBase != null)
												{
													pu.Remove(anatomicBase);
												}
											}
											continue;
										}
										else
										{
											// Reduced parameter or corridor parts pull in the
											// tooth's implant abutment, or else its anatomic base;
											// if the tooth has neither, nothing is added.
											ToothPart realPart = part.Tooth[ToothPartType.ImplantAbutment];
											if (realPart == null)
											{
												realPart = part.Tooth[ToothPartType.AnatomicPartBase];
												if (realPart == null)
												{
													continue;
												}
											}
											if (!pu.Contains(realPart))
											{
												pu.Add(realPart);
											}
										}
									}
								}
								// if forbidden
								if (pu.Count == 0)
								{
									continue;
								}
								pus.Add(pu);
							}
						}
					}
					else
					{
						// With no bridges found the method returns at once unless the abutment
						// pass below is also selected.
						if ((ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.Standard) & DentalProcessors.ProductionBlankTypeMode.Abutments) == 0)
						{
							return pus;
						}
					}
				}
				if ((ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.Standard) & DentalProcessors.ProductionBlankTypeMode.Abutments) != 0)
				{
					foreach (Tooth tooth in tryTeeth)
					{
						// The selected abutment wins; the plain Abutment part is the fallback only
						// when merged-only mode is off.
						DentalData.ToothPart abut = tooth[ToothPartType.SelectedAbutment];
						if (abut == null)
						{
							if (!MergedPartsOnly.GetValueOrDefault(false))
							{
								abut = tooth[ToothPartType.Abutment];
							}
							if (abut == null)
							{
								continue;
							}
						}

						// With ProductionBlankProcessorIgnorePremillAbutments on, only an
						// IsPremillAbutmentCase result of true skips the tooth; null or false
						// still yields a unit.
						if (Config.ApplicationSettings.ProductionBlankProcessorIgnorePremillAbutments)
						{
							if (IsPremillAbutmentCase(abut) == true)
							{
								continue;
							}
						}
						List<DentalData.ToothPart> pu = new List<ToothPart>();
						pu.Add(abut);
						pus.Add(pu);
					}
				}
				return pus;
			}
			return pus;
		}

		/// <summary>
		/// Finds the blank that a finished part is milled from, or a premill adapter part for
		/// abutments. Passing a blank-related part throws. A part without a tooth is reported
		/// through error reporting and gives null.
		/// </summary>
		public static ToothPart GetProductionBlankOfPartToProduce(ToothPart part, Nullable<ProductionBlankTypeMode> ProductionBlankTypeMode)
		{
			if (part == null)
			{
				return null;
			}
			if (DentalData.ToothPartTypeCollection.ProductionBlankRelatedTypes.Contains(part.PartType))
			{
				throw new ArgumentException(part.Name + " must not be a blank or blank related related part");
			}
			if (part.Tooth == null)
			{
				try
				{
					// Thrown and caught at once, so the report carries a real exception with a
					// stack trace while the caller just receives null.
					throw new ArgumentException(part.Name + " has no teeth");
				}
				catch (Exception exc)
				{
					DentalConfig.ErrorReporting.HandleException(exc, true);
					return null;
				}
			}
			bool abutment = (part.PartType == ToothPartType.SelectedAbutment ||
				part.PartType == ToothPartType.Abutment)
				? true
				: false;

			// Abutment parts need the Abutments flag in the mode; other parts give null only when
			// the mode is exactly Abutments. A null mode skips both checks.
			if (ProductionBlankTypeMode != null)
			{
				bool isAbutmentEmption = (ProductionBlankTypeMode.Value & DentalProcessors.ProductionBlankTypeMode.Abutments) != 0;
				if (abutment)
				{
					if (!isAbutmentEmption)
					{
						return null;
					}
				}
				else if (
					ProductionBlankTypeMode.Value != DentalProcessors.ProductionBlankTypeMode.AllForReportGeneration &&
					ProductionBlankTypeMode.Value == DentalProcessors.ProductionBlankTypeMode.Abutments)
				{
					return null;
				}
			}
			foreach (Tooth tooth in part.Teeth)
			{
				DentalData.ToothPart blank = tooth[abutment
					? ToothPartType.ProductionBlankAbutment
					: ToothPartType.ProductionBlank];
				ToothPartType support_type = abutment
					? ToothPartType.ProductionSupportAbutment
					: ToothPartType.ProductionSupport;
				// A blank counts only if it has triangles, its tooth has the matching support, and
				// it records merged source parts.
				if (blank != null && blank.TriangleCount > 0)
				{
					if (tooth[support_type] != null &&
						blank.MergedPartSourceToothParts != null && blank.MergedPartSourceToothParts.Count > 0)
					{
						// The match goes through the tooth's merged parts, not through the given
						// part itself: the blank is returned when a merged part is one of its
						// sources or shares a source with it.
						foreach (DentalData.ToothPart mp in tooth.GetAllPartsByType(DentalData.ToothPartTypeCollection.MergedParts))
						{
							if (blank.MergedPartSourceToothParts.Contains(mp))
							{
								return blank;
							}
							if (mp.MergedPartSourceToothParts != null)
							{
								foreach (DentalData.ToothPart source in mp.MergedPartSourceToothParts)
								{
									if (blank.MergedPartSourceToothPartExists(source))
									{
										return blank;
									}
								}
							}
						}
						// A tooth whose filled blank matches nothing moves on to the next tooth
						// without trying the premill adapter below.
						continue;
					}
				}
				if (abutment && ProductionBlankTypeMode!=null)
				{
					// Uses exact equality, so a mode combining Abutments with Standard does not
					// reach the premill adapter lookup.
					if (ProductionBlankTypeMode == DentalProcessors.ProductionBlankTypeMode.Abutments ||
						ProductionBlankTypeMode == DentalProcessors.ProductionBlankTypeMode.AllForReportGeneration)
					{
						if (Config.ApplicationSettings.NestingProductionProcessorAllowPremillAbutments &&
							tooth[ToothPartType.SelectedAbutment] != null &&
							tooth.ImplantConfig != null &&
							IsPremillAbutmentCase(tooth[ToothPartType.SelectedAbutment]) == true)
						{
							// The image corridor is preferred as the premill adapter; preparation
							// parameters are used only when the selected implant has no interface.
							ToothPart retval_premilladapter = tooth[ToothPartType.ImageCorridor];
							if (retval_premilladapter != null)
							{
								return retval_premilladapter;
							}
							else if (!tooth.ImplantConfig.SelectedIsWithInterface)
							{
								retval_premilladapter = tooth[ToothPartType.PreparationParameters];
								if (retval_premilladapter != null)
								{
									return retval_premilladapter;
								}
							}
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Static, so every processor instance and the background loader share a single library.
		/// </summary>
		private static DentalNesting.MaterialBlockLibrary m_MaterialBlockLibrary = null;
		public DentalNesting.MaterialBlockLibrary MaterialBlockLibrary
		{
			get
			{
				// When nesting in CAD is not supported, the getter yields null even though a
				// library is loaded. If nothing is loaded yet, it blocks in
				// WaitForMaterialBlockLibraryInBackground, which may adopt the background library.
				if (m_MaterialBlockLibrary != null && !DentalProcessorDLL.NestingInCADSupported)
				{
					GC.KeepAlive(this);
					return null;
				}
				if (m_MaterialBlockLibrary != null)
				{
					return m_MaterialBlockLibrary;
				}
				WaitForMaterialBlockLibraryInBackground();
				GC.KeepAlive(this);
				return m_MaterialBlockLibrary;
			}
			set
			{
				// Non-null values are ignored when nesting is unsupported. Once the
				// background-loaded library is in place, the setter ignores every value, null
				// included.
				if (value != null && !DentalProcessorDLL.NestingInCADSupported)
				{
					GC.KeepAlive(this);
					return;
				}
				if (m_MaterialBlockLibrary != null && object.ReferenceEquals(m_MaterialBlockLibrary, g_MaterialBlockLibraryLoadingInBackground))
				{
					GC.KeepAlive(this);
					return;
				}
				m_MaterialBlockLibrary = value;
			}
		}

		/// <summary>
		/// Waits first so a running load cannot assign the library after it is cleared. The
		/// background reference is cleared too, so a later getter call does not adopt it anew.
		/// </summary>
		public static void ResetMaterialBlockLibraryAndSetToNull()
		{
			ProductionBlankProcessor.WaitForMaterialBlockLibraryInBackground();
			g_MaterialBlockLibraryLoadingInBackground = null;
			m_MaterialBlockLibrary = null;
		}

		/// <summary>
		/// Process-wide state of the one-time background load. The nullable flags stay null until
		/// the step they describe begins, then become false and later true.
		/// </summary>
		static Nullable<bool>
			g_MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted = null
		,	g_MaterialBlockLibraryLoadingInBackground_FinalInvoked = null;
		static System.Windows.Threading.DispatcherOperation g_MaterialBlockLibraryLoadingInBackground_FinalInvokeOperation = null;
		static System.Windows.Threading.DispatcherOperation g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation = null;
		static Action g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished = null;
		private static DentalNesting.MaterialBlockLibrary g_MaterialBlockLibraryLoadingInBackground = null;
		static Nullable<bool>
			g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone = null
		,	g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone = null;
		static System.Threading.Thread g_MaterialBlockLibraryLoadingInBackgroundPreambleThread = null;

		/// <summary>
		/// Starts the load at most once per process: it returns false if a library exists, a load
		/// was ever started, nesting is unsupported or shutdown has begun. The thread field is
		/// never reset, so a second call also returns false.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool InitMaterialBlockLibraryInBackground(Action doThisWhenFinished)
		{
			if (m_MaterialBlockLibrary != null)
			{
				return false;
			}
			if (g_MaterialBlockLibraryLoadingInBackground != null)
			{
				return false;
			}
			if (DentalConfig.ConfigBase.HasHardShutdownStarted)
			{
				return false;
			}
			if (DentalProcessorDLL.NestingInCADSupported == false)
			{
				return false;
			}
			if (g_MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted != null)
			{
				return false;
			}
			if (g_MaterialBlockLibraryLoadingInBackgroundPreambleThread != null)
			{
				return false;
			}
			if (DentalConfig.ConfigBase.HasHardShutdownStarted)
			{
				return false;
			}
			// The callback is stored before the thread starts, so whichever finishes first,
			// WaitForMaterialBlockLibraryInBackground or the worker-completed handler, can take
			// and run it.
			g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished = doThisWhenFinished;
			g_MaterialBlockLibraryLoadingInBackgroundPreambleThread = new System.Threading.Thread(MaterialBlockLibraryLoadingInBackground_Preamble);
			g_MaterialBlockLibraryLoadingInBackgroundPreambleThread.IsBackground = true;
			g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone = false;
			g_MaterialBlockLibraryLoadingInBackgroundPreambleThread.Start();

			return true;

		}
		/// <summary>
		/// Blocks until the preamble thread, the dispatcher Final step and the library's async load
		/// are done, then adopts the library and runs the stored callback once.
		/// </summary>
		public static void WaitForMaterialBlockLibraryInBackground()
		{
			if (g_MaterialBlockLibraryLoadingInBackgroundPreambleThread != null &&
				g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone != true &&
				g_MaterialBlockLibraryLoadingInBackgroundPreambleThread.IsAlive)
			{
				using (new DentalGUIHelper.HourGlassHolder())
				{
					// Polls every 100 ms under an hourglass. If this runs on the dispatcher
					// thread, the queued main-thread step cannot run while it polls, so it is run
					// here directly and the queued copy aborted; that lets the preamble's Wait on
					// it return.
					while (g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone != true)
					{
						//emulate wait...
						if (g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation != null &&
							g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation.Status != System.Windows.Threading.DispatcherOperationStatus.Completed)
						{
							MaterialBlockLibraryLoadingInBackground_Preamble_MustRunOnMainThread();
							g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation.Abort();
						}
						System.Threading.Thread.Sleep(100);
						if (g_MaterialBlockLibraryLoadingInBackgroundPreambleThread.IsAlive == false)
						{
							break;
						}
					}
				}
			}
			// Final was queued but has not run. The queued operation is aborted and Final is
			// called inline, so the library is created before adopting it. This also covers the
			// short window where the operation field is still null.
			if (g_MaterialBlockLibraryLoadingInBackground_FinalInvoked == true &&
				g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone != true)
			{
				try
				{
					if (g_MaterialBlockLibraryLoadingInBackground_FinalInvokeOperation != null)
					{
						g_MaterialBlockLibraryLoadingInBackground_FinalInvokeOperation.Abort();
					}
				}
				catch (Exception exc)
				{
					DentalConfig.ErrorReporting.HandleException(exc, true);
				}
				if (g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone != true)
				{
					MaterialBlockLibraryLoadingInBackground_Final();
				}
			}
			if (g_MaterialBlockLibraryLoadingInBackground != null)
			{
				// Waits for the library's own asynchronous load before publishing it in the shared
				// static field.
				g_MaterialBlockLibraryLoadingInBackground.WaitLoadingAsyncToFinishIfRunning();
				m_MaterialBlockLibrary = g_MaterialBlockLibraryLoadingInBackground;
			}
			// The callback is cleared before it is called, so it runs once even if this method is
			// re-entered.
			Action thts = g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished;
			g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished = null;
			if (thts != null)
			{
				thts();
			}
		}


		public static string MaterialBlockLibraryPrototypePath
		{
			get
			{
				return Config.ApplicationSettings.MaterialBlockLibraryPrototypeDir;
			}
		}

		/// <summary>
		/// Completion handler of the library's background load: it marks completion, adopts the
		/// library only if none is set, and runs the callback unless a hard shutdown has begun.
		/// </summary>
		private static void MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{
			g_MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted = true;

			if (m_MaterialBlockLibrary == null)
			{
				m_MaterialBlockLibrary = g_MaterialBlockLibraryLoadingInBackground;
			}

			if (!DentalConfig.ConfigBase.HasHardShutdownStarted)
			{
				Action thts = g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished;
				g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished = null;
				if (thts != null)
				{
					thts();
				}
			}
		}

		/// <summary>
		/// Runs on the background thread. The outer finally always sets the done flag, so waiters
		/// stop polling on every exit path, early returns and failures included.
		/// </summary>
		private static void MaterialBlockLibraryLoadingInBackground_Preamble()
		{
            try
            {
			// Set false up front so a waiter does not try to run Final before this thread has
			// queued it.
			g_MaterialBlockLibraryLoadingInBackground_FinalInvoked = false;
			if (DentalConfig.ConfigBase.HasHardShutdownStarted)
			{
	            return;
			}
			if (m_MaterialBlockLibrary != null)
			{
				return;
			}
			if (System.Windows.Application.Current == null)
			{
				return;
			}
			if (System.Windows.Application.Current.Dispatcher == null)
			{
	            return;
			}
			if (System.Windows.Application.Current.Dispatcher.HasShutdownStarted)
			{
				return;
			}
			try
			{
				// A failure in Nesting.InitStatic ends the load without queueing Final; the error
				// is reported only if shutdown has not begun.
				using (DentalGUIHelper.HourGlassHolder holder = new DentalGUIHelper.HourGlassHolder())
				{
					DentalNesting.Nesting.InitStatic();
				}
			}
			catch (Exception exc)
			{
				if (DentalConfig.ConfigBase.HasHardShutdownStarted)
				{
					return;
				}
				DentalConfig.ErrorReporting.HandleException(new Exception("MaterialBlockLibraryLoadingInBackground_Preamble NestingInitStatic crash", exc));
				return;
			}
			try
			{
				DentalNesting.RunCNCProcess.InitStatic();
				DentalNesting.Nesting.InitBlankLibraryAndMachineDescriptors();
				g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation = System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(MaterialBlockLibraryLoadingInBackground_Preamble_MustRunOnMainThread));
				// Blocks this thread until the dispatcher has run the main-thread step at idle
				// priority, or a waiter has aborted it after running the step itself.
				g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation.Wait();
				string prototypesPath = MaterialBlockLibraryPrototypePath;
				try
				{
					// A prototype failure is reported but does not stop the load; Final is still
					// queued.
					DentalNesting.MaterialBlockLibrary.CreatePrototypes(prototypesPath, false, new DentalBaseDotNet.AsyncOperationWatchDog(), true);
				}
				catch (Exception exc)
				{
					DentalConfig.ErrorReporting.HandleException(new Exception("ProductionBlankProcessor could not CreatePrototypes", exc));
				}
				// Both flags are set before Final is queued, so a waiter that sees done will find
				// Final pending and run it inline if needed.
				g_MaterialBlockLibraryLoadingInBackground_FinalInvoked = true;
				g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone = true;
				g_MaterialBlockLibraryLoadingInBackground_FinalInvokeOperation = System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(MaterialBlockLibraryLoadingInBackground_Final));
			}
			catch (Exception exc)
			{
				if (DentalConfig.ConfigBase.HasHardShutdownStarted)
				{
					return;
				}
				DentalConfig.ErrorReporting.HandleException(new Exception("MaterialBlockLibraryLoadingInBackground_Preamble crash", exc));
			}
            }
            finally
            {
	            g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone = true;
            }
		}

		/// <summary>
		/// Creates the library at most once: the outer check skips it once the done flag is true,
		/// and the finally sets that flag even when creation throws or returns early.
		/// </summary>
		private static void MaterialBlockLibraryLoadingInBackground_Final()
		{
			if (g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone == null || g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone == false)
			{
			g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone = false;
			try
			{
			// An already-set library, or a hard shutdown, ends the step without creating the
			// background library.
			if (m_MaterialBlockLibrary != null)
			{
				return;
			}

			if (DentalConfig.ConfigBase.HasHardShutdownStarted)
			{
				return;
			}
			g_MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted = false;
			g_MaterialBlockLibraryLoadingInBackground = new DentalNesting.MaterialBlockLibrary(MaterialBlockLibraryPrototypePath,
			true, true, new System.ComponentModel.RunWorkerCompletedEventHandler(MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted), true);
			}
			finally
			{
            g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone = true;
			}
			}
		}

		/// <summary>
		/// The discard assignment exists only to evaluate the tempNesting getter on the thread
		/// running this method.
		/// </summary>
		private static void MaterialBlockLibraryLoadingInBackground_Preamble_MustRunOnMainThread()
		{
			using (new DentalGUIHelper.HourGlassHolder())
			{
				_ = DentalNesting.MaterialBlockLibraryEntry.tempNesting;
			}
		}

		/// <summary>
		/// Restores, for each backed-up part that is still alive and not disposed, its used count
		/// for this processor type and its "ProductionBlankFinishedWithBlank" value. Parts that
		/// have been collected or disposed are skipped.
		/// </summary>
		public override void UndoAction()
		{
			base.UndoAction();
			if (_inputPartInfoBackup.Count > 0)
			{
				for (int a = 0; a < _inputPartInfoBackup.Count; a++)
				{
					Tuple<DentalData.WeakReferenceT<ToothPart>, int, Nullable<int>> backup = _inputPartInfoBackup[a];
					WeakReferenceT<DentalData.ToothPart> part = backup.Item1;
					if (part != null)
					{
						ToothPart prodpart = part.Target;
						if (prodpart != null)
						{
							if (prodpart.IsDisposedViewerObject != true)
							{
								prodpart.SetProcessorsUsedCount(this.GetType(), backup.Item2);
								prodpart.SetMeshData_Int("ProductionBlankFinishedWithBlank", backup.Item3);
							}
						}
					}
				}
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Records every part of the current production units. Without overwrite, existing entries
		/// are kept, so the earliest backup of a part survives repeated calls; with overwrite, the
		/// list is cleared first.
		/// </summary>
		public override void UndoActionStoreBackup([MarshalAs(UnmanagedType.U1)] bool overWriteExistingBackup)
		{
			base.UndoActionStoreBackup(overWriteExistingBackup);
			if (overWriteExistingBackup)
			{
				_inputPartInfoBackup.Clear();
			}
			List<List<ToothPart>> pus = GetProductionUnits();
			if (pus != null && pus.Count > 0)
			{
				
				foreach (List<ToothPart> row in pus)
				{
					if (row != null && row.Count > 0)
					{
						foreach (ToothPart part in row)
						{
							int usedcount = part.GetProcessorsUsedCount(this.GetType());
							int? isblank = part.GetMeshData_Int("ProductionBlankFinishedWithBlank");
							bool toothFound = false;
							int fa = 0;
							for (; fa < _inputPartInfoBackup.Count; fa++)
							{
								WeakReferenceT<DentalData.ToothPart> tp = _inputPartInfoBackup[fa].Item1;
								if (tp != null)
								{
									if (object.ReferenceEquals(tp.Target, part))
									{
										// part exists in backup list
										if (overWriteExistingBackup)
										{
											_inputPartInfoBackup[fa] =
												new Tuple<WeakReferenceT<ToothPart>, int, Nullable<int>>(tp, usedcount,
												isblank);
										}
										toothFound = true;
										break;
									}
								}
							}
							if (!toothFound)
							{
								// New entries store the part's current used count, so UndoAction
								// later restores the part's count for this processor type; the mesh
								// value is stored as read, null included.
								_inputPartInfoBackup.Add(
									new Tuple<WeakReferenceT<ToothPart>, int, Nullable<int>>(new WeakReferenceT<ToothPart>(part), usedcount, isblank));
							}
						}
					}
				}
				GC.KeepAlive(this);
			}
			else
			{
				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// Each entry holds a weak reference to the part, a used count and the part's
		/// "ProductionBlankFinishedWithBlank" value; the weak reference keeps the backup from
		/// holding parts alive.
		/// </summary>
		private readonly List<Tuple<WeakReferenceT<DentalData.ToothPart>, int, Nullable<int>>> _inputPartInfoBackup;

		/// <summary>
		/// Uses the part's Material, falling back to MaterialName when Material is null or
		/// whitespace; a null part counts as forbidden.
		/// </summary>
		public static Nullable<bool>
		IsProductionBlankAllowedOrForbiddenMaterial(DentalData.ToothPart tp)
		{
			if (tp == null)
			{
				return false;
			}
			string material;
			material = tp.Material;
			if (string.IsNullOrWhiteSpace(material))
			{
				material = tp.MaterialName;
			}
			return IsProductionBlankAllowedOrForbiddenMaterial(material);
		}

		static System.Text.RegularExpressions.Regex m_ProductionBlankProcessorAlwaysMaterialRegEx = null;
		static System.Text.RegularExpressions.Regex m_ProductionBlankProcessorForbiddenMaterialRegEx = null;
		/// <summary>
		/// Three-valued: false means forbidden or missing a required material, true means an active
		/// rule passed, null means no rule applies. Example: forbidden pattern "^wax" with no
		/// required rule gives false for "Wax red" (case is ignored) and true for "Zirconia".
		/// </summary>
		public static Nullable<bool>
		IsProductionBlankAllowedOrForbiddenMaterial(string materialName)
		{
			if (materialName == null)
			{
				materialName = "";
			}
			else
			{
				materialName = materialName.Trim();
			}
			bool notallowedforbidwasset = false;
			if (!string.IsNullOrWhiteSpace(Config.ApplicationSettings.ProductionBlankProcessorMaterialForbiddenRegEx))
			{
				// Compiled once and cached in a static field, so later changes to the setting are
				// not picked up. IgnorePatternWhitespace makes spaces in the pattern
				// insignificant.
				if (m_ProductionBlankProcessorForbiddenMaterialRegEx == null)
				{
					try
					{
						m_ProductionBlankProcessorForbiddenMaterialRegEx = new System.Text.RegularExpressions.Regex(
						Config.ApplicationSettings.ProductionBlankProcessorMaterialForbiddenRegEx,
							System.Text.RegularExpressions.RegexOptions.IgnoreCase |
							System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace |
							System.Text.RegularExpressions.RegexOptions.CultureInvariant
						);
					}
					catch (Exception exc)
					{
						string ppr = Config.ApplicationSettings.ProductionBlankProcessorMaterialForbiddenRegEx;
						DentalConfig.ErrorReporting.HandleException(new Exception(
							"Invalid regex setting ProductionBlankProcessorMaterialForbiddenRegEx =" +
							ppr, exc));
						// An invalid pattern is reported and the setting cleared, so later calls
						// skip the rule instead of failing again.
						Config.ApplicationSettings.ProductionBlankProcessorMaterialForbiddenRegEx = null;
					}
				}
				if (m_ProductionBlankProcessorForbiddenMaterialRegEx != null)
				{
					if (m_ProductionBlankProcessorForbiddenMaterialRegEx.IsMatch(materialName))
					{
						return false;
					}
					notallowedforbidwasset = true;
				}
			}
			if (!string.IsNullOrWhiteSpace(Config.ApplicationSettings.ProductionBlankProcessorMaterialAlwaysRequiredRegEx))
			{
				// With a required-material rule active, an empty or missing material name is
				// always rejected.
				if (string.IsNullOrWhiteSpace(materialName))
				{
					return false;
				}
				if (m_ProductionBlankProcessorAlwaysMaterialRegEx == null)
				{
					try
					{
						m_ProductionBlankProcessorAlwaysMaterialRegEx = new System.Text.RegularExpressions.Regex(
							Config.ApplicationSettings.ProductionBlankProcessorMaterialAlwaysRequiredRegEx,
							System.Text.RegularExpressions.RegexOptions.IgnoreCase |
							System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace |
							System.Text.RegularExpressions.RegexOptions.CultureInvariant
						);
					}
					catch (Exception exc)
					{
						DentalConfig.ErrorReporting.HandleException(new Exception("Invalid regex setting ProductionBlankProcessorAlwaysMaterialRegEx =" +
							Config.ApplicationSettings.ProductionBlankProcessorMaterialAlwaysRequiredRegEx, exc));
						Config.ApplicationSettings.ProductionBlankProcessorMaterialAlwaysRequiredRegEx = null;
					}
				}
				if (m_ProductionBlankProcessorAlwaysMaterialRegEx != null)
				{
					// The required rule decides outright whenever it compiled; the forbidden
					// result has already been applied above.
					if (!m_ProductionBlankProcessorAlwaysMaterialRegEx.IsMatch(materialName))
					{
						return false;
					}
					else
					{
						return true;
					}
				}
			}
			// Only a forbidden rule was active and it did not match, so the material counts as
			// allowed.
			if (notallowedforbidwasset == true)
			{
				return true;
			}
			return null;
		}

        /// <summary>
        /// Read-only outside the class; the constructor sets Standard, and subclasses can change
        /// the protected field.
        /// </summary>
        public Nullable<ProductionBlankTypeMode> ProductionBlankTypeMode { get { return _ProductionBlankTypeMode; } }
		protected Nullable<ProductionBlankTypeMode> _ProductionBlankTypeMode = null;

		/// <summary>
		/// Null when the part is missing, spans more than one tooth, or its tooth has no implant
		/// configuration. A selected implant with an interface gives false; a premill selection or
		/// an image corridor on the tooth gives true.
		/// </summary>
		public static Nullable<bool> IsPremillAbutmentCase(ToothPart tp)
		{
			if (tp != null && tp.Teeth.Count == 1)
			{
				Tooth tooth = tp.Tooth;
				ImplantConfig impconfig = tooth.ImplantConfig;
				if (impconfig != null)
				{
					if (impconfig.SelectedIsWithInterface)
					{
						return false;
					}
					if (impconfig.SelectedContainsPremill)
					{
						return true;
					}
					if (tooth[ToothPartType.ImageCorridor] != null)
					{
						return true;
					}
					return false;
				}
			}
			return null;
		}

		/// <summary>
		/// Marks a merged part as finished with its blank and records it as a blank source when the
		/// blank's matching raw sources are finished. It does nothing unless the merged part is
		/// alive, has triangles and a tooth, and lists source parts.
		/// </summary>
		public static void MergePartsOnExistingBlanksTransferMergedSourcePartInfoFromUnmergedSourceToMergedParts(DentalData.ToothPart mergedPart)
		{
			if (mergedPart != null &&
				mergedPart.IsDisposedViewerObject != true &&
				mergedPart.TriangleCount != 0 &&
				mergedPart.Tooth != null)
			{
				// not a source part (unmerged), that is not blank related configuration temporary part
				if (!ToothPartTypeCollection.MergedParts.Contains(mergedPart.PartType) ||
					ToothPartTypeCollection.PartsThatAreSavedWithoutMerging.Contains(mergedPart.PartType) ||
					mergedPart.MergedPartSourceToothParts == null ||
					mergedPart.MergedPartSourceToothParts.Count == 0)
				{
					// nothing to do here;
					return;
				}
				// Collects the blank for the merged part's type on each tooth. Any blank that is
				// empty, spans a different number of teeth, or does not share all its teeth with
				// the merged part ends the method.
				List<DentalData.ToothPart> blankFarAko = new List<ToothPart>();
				foreach (DentalData.Tooth tooth in mergedPart.Teeth)
				{
					DentalData.ToothPart blank = tooth.GetPartByType(DentalData.ConstructionInfoFileWriter.GetProductionBlankTypeOfPartToProduce(
						mergedPart.PartType));
					if (blank != null)
					{
						if (blank.TriangleCount == 0 || blank.Teeth.Count != mergedPart.Teeth.Count || blank.TeethSharedWith(mergedPart.Teeth).Count < blank.Teeth.Count)
						{
							return;
						}
						if (!blankFarAko.Contains(blank))
						{
							blankFarAko.Add(blank);
						}
					}
				}
				// Exactly one distinct blank must cover the merged part; none, or several, leave
				// it unchanged.
				if (blankFarAko.Count == 0 || blankFarAko.Count > 1)
				{
					return;

				}
				DentalData.ToothPart blank2 = blankFarAko[0];
				if (blank2.MergedPartSourceToothParts != null && blank2.MergedPartSourceToothParts.Count > 0)
				{
					bool foundblanksource = false;
					bool allSourcesCompleted = true;
					// Only unmerged, live sources with a tooth that are also sources of the merged
					// part count. Example: sources S1 marked 1 and S2, a reconstruction left
					// unmarked, give found but not all completed, so nothing is marked.
					foreach (DentalData.ToothPart fs in blank2.MergedPartSourceToothParts)
					{
						if (fs != null)
						{
							if (fs.IsDisposedViewerObject != true)
							{
								if (!ToothPartTypeCollection.MergedParts.Contains(fs.PartType))
								{
									if (fs.Tooth != null)
									{
										if (mergedPart.MergedPartSourceToothParts.Contains(fs))
										{
											int? ent = fs.GetMeshData_Int("ProductionBlankFinishedWithBlank");
											if (ent != null && ent >= 1)
											{
												foundblanksource = true;
											}
											else
											{
												// Unfinished sources that are neither bottoms nor
												// reconstructions are ignored and do not block
												// completion.
												if (!
												ToothPartTypeCollection.Bottoms.Contains(fs.PartType) &&
												!ToothPartTypeCollection.Reconstructions.Contains(fs.PartType))
												{
													continue;
												}
												allSourcesCompleted = false;
											}
										}
									}
								}
							}
						}
					}
					// At least one finished source is needed, so a blank whose matching sources
					// are all ignored types leaves the merged part unmarked.
					if (foundblanksource && allSourcesCompleted)
					{
						int? onemeans = 1;
						mergedPart.SetMeshData_Int("ProductionBlankFinishedWithBlank", onemeans);
						blank2.MergedPartSourceToothPartAdd(mergedPart);
					}
				}
			}
		}
		/// <summary>
		/// Always reports the processor as applicable, whatever teeth are passed.
		/// </summary>
		public override Nullable<bool>
		IsAdvancedApplicableForCurrentStartLocationInfo(List<Tooth> tryTeeth)
		{
			return true;
		}
	}
}
