/*
 * Applies on-the-fly abrasion changes to reacting tooth parts and builds the contralateral
 * pairings and reference lists used by symmetry control, alongside plain accessors for the
 * scaling, feature-deformation and symmetry flags. Most routines work on two parallel lists,
 * m_ReactingTPs and m_ReactingTPsInfo, which pair a tooth part with its info object by index, and
 * they do nothing when the lists are missing or their counts differ. An abrasion change sets
 * NewAbrasionRatio on the info and calls UpdateToothAbrasion. It then marks the symmetry data out
 * of sync unless a symmetry option is active, and may deform and refresh the viewer.
 * OnTheFlySymmetry_IdentifySymmetricalContralateralToothPartReferences sets the SymmetricalTPI
 * links that OnTheFlySymmetry_FindSymmetryReferenceToothParts and
 * AnyTeethWithSymmetricalContralateral read, so it needs to run before them.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalNesting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace HelperOnTheFlyFreeforming
{
	public partial class HelperOnTheFlyFreeforming : IDisposable
	{
		#region OnTheFly_Abrasion

		/// <summary>
		/// Applies newRatioDelta as the abrasion ratio either to parts whose tooth number ends in 0
		/// to 3 or to parts ending in 4 or more, chosen by frontOrPreMolars. Upper and lower parts
		/// are collected and processed as separate lists. Per-part viewer refresh happens only when
		/// a single jaw is affected, and the deformation passes run only when updateDeformationToo
		/// is set.
		/// </summary>
		public void UpdateAbrasion_AllTeeth(double newRatioDelta, [MarshalAs(UnmanagedType.U1)] bool frontOrPreMolars, [MarshalAs(UnmanagedType.U1)] bool updateDeformationToo)
		{
			// Both lists stay null when the reacting lists are missing or mismatched, and those
			// paths return before using them.
			List<TPInfoForOnTheFlyFreeforming> tpis_UJ = null;
			List<TPInfoForOnTheFlyFreeforming> tpis_LJ = null;
			if (m_ReactingTPs != null)
			{
				if (m_ReactingTPsInfo != null && m_ReactingTPsInfo.Count == m_ReactingTPs.Count)
				{
					tpis_UJ = new List<TPInfoForOnTheFlyFreeforming>();
					tpis_LJ = new List<TPInfoForOnTheFlyFreeforming>();
					foreach (ToothPart tp in m_ReactingTPs)
					{
						// The last digit decides the group: with frontOrPreMolars set, 23 gives 3
						// and is kept; otherwise 26 gives 6 and is kept.
						if ((tp.Tooth.ToothNumber % 10) < 4 && frontOrPreMolars || tp.Tooth.ToothNumber % 10 >= 4 && !frontOrPreMolars)
						{
							TPInfoForOnTheFlyFreeforming tpi = null;

							if (m_ReactingTPs.Contains(tp))
							{
								// The info list is parallel to the part list, so a part's info
								// sits at the same index.
								tpi = m_ReactingTPsInfo[m_ReactingTPs.IndexOf(tp)];
							}

							if (tpi != null)
							{
								tpi.NewAbrasionRatio = (float)newRatioDelta;

								// IsUpper being null counts as the lower jaw.
								if (tp.Tooth.IsUpper ?? false)
								{
									tpis_UJ.Add(tpi);
								}
								else
								{
									tpis_LJ.Add(tpi);
								}
							}
						}
					}

					// No matching part means there is nothing to update, so the method returns
					// before any viewer or deformation work.
					if (tpis_UJ.Count == 0 && tpis_LJ.Count == 0)
					{
						GC.KeepAlive(this);
						return;
					}

					// onlyOneJaw is true when exactly one jaw list received parts. It gates the
					// per-part viewer refresh and the minimum-thickness deformation below.
					bool onlyOneJaw = false;
					if (tpis_UJ.Count == 0 || tpis_LJ.Count == 0)
					{
						onlyOneJaw = true;
					}

					if (tpis_UJ.Count != 0)
					{
						// With the parallel setting, UpdateToothAbrasion is handed to
						// IProcessor.RunFunctionOnObjects for the whole jaw list and viewer
						// refreshes follow in a separate loop. Otherwise each part is updated and
						// refreshed in turn.
						if (DentalData.Config.ApplicationSettings.IATM_RunInitReinitInParallel)
						{

							Func<TPInfoForOnTheFlyFreeforming, bool> lambda = UpdateToothAbrasion;

							IProcessor.RunFunctionOnObjects(tpis_UJ, lambda);

							foreach (TPInfoForOnTheFlyFreeforming upperTPI in tpis_UJ)
							{
								if (onlyOneJaw)
								{
									upperTPI.UpdateTPInViewer(false);
								}
							}
						}
						else
						{
							foreach (TPInfoForOnTheFlyFreeforming upperTPI in tpis_UJ)
							{
								if (upperTPI != null)
								{
									upperTPI.UpdateToothAbrasion();
								}
								if (onlyOneJaw)
								{
									upperTPI.UpdateTPInViewer(false);
								}
							}
						}
					}

					if (tpis_LJ.Count != 0)
					{
						if (DentalData.Config.ApplicationSettings.IATM_RunInitReinitInParallel)
						{
							Func<TPInfoForOnTheFlyFreeforming, bool> lambda = UpdateToothAbrasion;

							IProcessor.RunFunctionOnObjects(tpis_LJ, lambda);

							foreach (TPInfoForOnTheFlyFreeforming lowerTPI in tpis_LJ)
							{
								if (onlyOneJaw)
								{
									lowerTPI.UpdateTPInViewer(false);
								}
							}
						}
						else
						{
							foreach (TPInfoForOnTheFlyFreeforming lowerTPI in tpis_LJ)
							{
								if (lowerTPI != null)
								{
									lowerTPI.UpdateToothAbrasion();
								}
								if (onlyOneJaw)
								{
									lowerTPI.UpdateTPInViewer(false);
								}
							}
						}
					}

					// The minimum-thickness deformation is applied only to the upper jaw list, and
					// only when the change touched a single jaw.
					if (onlyOneJaw && updateDeformationToo && tpis_UJ.Count > 0)
					{
						UpdateDeformWithMinThickness_AllTPs(ref tpis_UJ);
					}

					//Mark Data NOT in Synch
					if (!AnyOnTheFlySymmetryOptionsActive())
					{
						// Skipped while plane symmetry or exact-shape symmetry is active, so in
						// that case the sync state is left as it was.
						MarkDataAreNotInSynch(tpis_LJ);
						MarkDataAreNotInSynch(tpis_UJ);
					}

					if (updateDeformationToo)
					{
						// Deformation runs on the lower list first and then on the upper list.
						// Both lists are passed by ref, so the callee may replace them.
						UpdateDeformation_AllTPs(ref tpis_LJ);

						UpdateDeformation_AllTPs(ref tpis_UJ);
					}

					// Runs after all abrasion and deformation work on every path that reached the
					// updates.
					UsageMetaData_CheckIfSomeFunctionalityWasApplied();
				}
				else
				{
					GC.KeepAlive(this);
					return;
				}
			}
			else
			{
				GC.KeepAlive(this);
				return;
			}
		}

		/// <summary>
		/// Variant for a caller that already holds the info object; a null tpi makes the call do
		/// nothing. Unlike the bulk version, it checks neither the reacting lists nor the front and
		/// molar split.
		/// </summary>
		public void UpdateAbrasion_OneTooth(TPInfoForOnTheFlyFreeforming tpi, double newRatioDelta, [MarshalAs(UnmanagedType.U1)] bool updateDeformationToo)
		{
			if (tpi != null)
			{
				tpi.NewAbrasionRatio = (float)newRatioDelta;

				tpi.UpdateToothAbrasion();

				//Mark Data NOT in Synch
				if (!AnyOnTheFlySymmetryOptionsActive())
				{
					tpi.SymmetryDataInSynch = false;
				}

				if (updateDeformationToo)
				{
					// The identity matrix is the only deformation input this method hands to
					// DeformWith.
					DentalBaseDotNet.Matrix4 mat = Matrix4.Identity;
					tpi.DeformWith(ref mat);
				}

				// The viewer refresh comes last so it shows the state after abrasion and the
				// optional deformation.
				tpi.UpdateTPInViewer(false);

				// GC.KeepAlive keeps this instance reachable until the updates above have
				// finished.
				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// this function finds the tooth part based on the position of the mouse cursor! So be sure to use it only when you have triggered the function via pressing the accept-button!
		/// </summary>
		public TPInfoForOnTheFlyFreeforming UpdateAbrasion_OneTooth(double newRatioDelta, [MarshalAs(UnmanagedType.U1)] bool frontActive, [MarshalAs(UnmanagedType.U1)] bool preAndMolarsActive)
		{
			// Returns the updated info, or null when the lists are invalid, nothing is under the
			// cursor, no hit is a reacting tooth part, or the part's group is switched off.
			if (m_ReactingTPs != null)
			{
				if (m_ReactingTPsInfo != null && m_ReactingTPsInfo.Count == m_ReactingTPs.Count)
				{
					if (m_Scene != null && Viewer.ViewerWithLastMouseEvents != null && Viewer.ViewerWithLastMouseEvents.ObjectsUnderCursor != null && Viewer.ViewerWithLastMouseEvents.ObjectsUnderCursor.Count > 0)
					{
						ToothPart tp = null;

						// The newer behavior scans all hits and takes the first ToothPart, so
						// non-tooth hits ahead of it are skipped. The older behavior looks only at
						// the first hit and yields no part if that hit is not a ToothPart.
						if (DentalData.Config.ApplicationSettings.OnTheFlyUseNewObjectsUnderCursorBehaviorToFindReactingToothModel)
						{
							foreach (ObjectPartInfo rayHit in Viewer.ViewerWithLastMouseEvents.ObjectsUnderCursor)
							{
								tp = rayHit.obj as ToothPart;
								if (tp != null)
								{
									break;
								}
							}
						}
						else
						{
							ObjectPartInfo ojp = Viewer.ViewerWithLastMouseEvents.ObjectsUnderCursor[0];
							if (ojp == null)
							{
								GC.KeepAlive(this);
								return null;
							}
							tp = ojp.obj as ToothPart;
						}

						if (tp != null)
						{
							if (m_ReactingTPs.Contains(tp))
							{
								// A part ending in 0 to 3 needs frontActive and a part ending in 4
								// or more needs preAndMolarsActive; for example, 15 with
								// preAndMolarsActive false returns null.
								if (tp.Tooth.ToothNumber % 10 < 4 && !frontActive)
								{
									GC.KeepAlive(this);
									return null;
								}

								if (tp.Tooth.ToothNumber % 10 >= 4 && !preAndMolarsActive)
								{
									GC.KeepAlive(this);
									return null;
								}

								var tpi = m_ReactingTPsInfo[m_ReactingTPs.IndexOf(tp)];
								if (tpi == null)
								{
									GC.KeepAlive(this);
									return null;
								}

								tpi.NewAbrasionRatio = (float)newRatioDelta;

								tpi.UpdateToothAbrasion();

								//Mark Data NOT in Synch
								if (!AnyOnTheFlySymmetryOptionsActive())
								{
									tpi.SymmetryDataInSynch = false;
								}

								// This overload always deforms, unlike the one that takes
								// updateDeformationToo.
								DentalBaseDotNet.Matrix4 mat = Matrix4.Identity;
								tpi.DeformWith(ref mat);

								tpi.UpdateTPInViewer(false);

								GC.KeepAlive(this);

								return tpi;
							}
							else
							{
								GC.KeepAlive(this);
								return null;
							}
						}
						else
						{
							GC.KeepAlive(this);
							return null;
						}
					}
					else
					{
						GC.KeepAlive(this);
						return null;
					}
				}
				else
				{
					GC.KeepAlive(this);
					return null;
				}
			}
			else
			{
				GC.KeepAlive(this);
				return null;
			}
		}

		#endregion OnTheFly_Abrasion

		#region OnTheFlyScaling

		/// <summary>
		/// Gets or sets the On-the-fly module active state.
		/// </summary>
		public bool OnTheFlyModuleActive_SpecialScaling
		{
			// U1 marshaling passes the bool as a single byte when this accessor is reached through
			// interop, and the same holds for the other flag properties below.
			[return: MarshalAs(UnmanagedType.U1)]
			get { return m_OnTheFlyModuleActive_SpecialScaling; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { m_OnTheFlyModuleActive_SpecialScaling = value; }
		}

		public HelperOnTheFlyScaling OnTheFlyScalingHelper
		{
			get { return m_OnTheFlyScalingHelper; }
			set { m_OnTheFlyScalingHelper = value; }
		}

		#endregion

		#region OnTheFlyFreeforming

		/// <summary>
		/// Gets or sets the On-the-fly module active state.
		/// </summary>
		public bool OnTheFlyModuleActive_FeatureDeformation
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return m_OnTheFlyModuleActive_FeatureDeformation; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { m_OnTheFlyModuleActive_FeatureDeformation = value; }
		}


		/// <summary>
		/// Gets or sets the 'Actuated' state of the On-the-fly Freeforming.
		/// </summary>
		public bool OnTheFly_FeatureDeformation_Actuated
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return m_OnTheFly_FeatureDeformation_Actuated; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { m_OnTheFly_FeatureDeformation_Actuated = value; }
		}


		public OnTheFlyMode_ToothFeatureFreeform OnTheFly_ToothFeatureFreeform_Mode
		{
			get { return m_OnTheFly_ToothFeatureFreeform_Mode; }
			set { m_OnTheFly_ToothFeatureFreeform_Mode = value; }
		}

		/// <summary>
		/// Gets or sets the size of the REGION OF INTEREST of the tooth feature freeforming.
		/// </summary>
		public double OnTheFly_ToothFeatureFreeform_ROI_Size
		{
			get { return m_OnTheFly_ToothFeatureFreeform_ROI_Size; }
			set { m_OnTheFly_ToothFeatureFreeform_ROI_Size = value; }
		}


		#endregion OnTheFlyFreeforming

		#region OnTheFlyFreeformingWithSymmetryControl

		public bool OnTheFlySymmetry_GlobalPlaneSymmetry_Actuated
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return m_OnTheFlySymmetry_GlobalPlaneSymmetry_Actuated; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { m_OnTheFlySymmetry_GlobalPlaneSymmetry_Actuated = value; }
		}

		public bool OnTheFlySymmetry_KeepExactShape_Actuated
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return m_OnTheFlySymmetry_KeepExactShape_Actuated; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { m_OnTheFlySymmetry_KeepExactShape_Actuated = value; }
		}

		public bool OnTheFlySymmetry_KeepExactScale_Actuated
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return m_OnTheFlySymmetry_KeepExactScale_Actuated; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { m_OnTheFlySymmetry_KeepExactScale_Actuated = value; }
		}


		public bool OnTheFlySymmetry_ApplyRelativeScale_Actuated
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return m_OnTheFlySymmetry_ApplyRelativeScale_Actuated; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { m_OnTheFlySymmetry_ApplyRelativeScale_Actuated = value; }
		}

		public bool OnTheFlySymmetry_MirrorDuringScalingOnly_Actuated
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return m_OnTheFlySymmetry_MirrorDuringScalingOnly_Actuated; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { m_OnTheFlySymmetry_MirrorDuringScalingOnly_Actuated = value; }
		}


		public bool OnTheFlySymmetry_GlobalSymmetry_KeepExactMirroredIncisal
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return m_OnTheFlySymmetry_GlobalSymmetry_KeepExactMirroredIncisal; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { m_OnTheFlySymmetry_GlobalSymmetry_KeepExactMirroredIncisal = value; }
		}

		public bool OnTheFlySymmetry_GlobalSymmetry_EnforceSymmetry
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return m_OnTheFlySymmetry_GlobalSymmetry_EnforceSymmetry; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { m_OnTheFlySymmetry_GlobalSymmetry_EnforceSymmetry = value; }
		}


		public bool OnTheFlySymmetry_MirrorToContralateralDirectlyDuringFeatureDeformation
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return m_OnTheFlySymmetry_MirrorToContralateralDirectlyDuringFeatureDeformation; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { m_OnTheFlySymmetry_MirrorToContralateralDirectlyDuringFeatureDeformation = value; }
		}

		public List<ToothPart> OnTheFlySymmetry_SymmetryTPs_UJ
		{
			get { return m_SymmetryTPs_UJ; }
		}

		public List<ToothPart> OnTheFlySymmetry_SymmetryTPs_LJ
		{
			get { return m_SymmetryTPs_LJ; }
		}

		public HelperOnTheFlySymmetry.SymmetryPlaneWithControls SymmetryPlaneWithControls_UJ
		{
			get { return m_SymmetryPlaneWithControls_UJ; }
		}

		public HelperOnTheFlySymmetry.SymmetryPlaneWithControls SymmetryPlaneWithControls_LJ
		{
			get { return m_SymmetryPlaneWithControls_LJ; }
		}


		//Helpers

		[return: MarshalAs(UnmanagedType.U1)]
		public bool AnyOnTheFlySymmetryOptionsActive()
		{
			// Only global plane symmetry and keep-exact-shape count here. With just the scale,
			// mirror or enforcement flags set, this returns false and the abrasion paths still
			// mark the data out of sync.
			return (m_OnTheFlySymmetry_GlobalPlaneSymmetry_Actuated ||
				m_OnTheFlySymmetry_KeepExactShape_Actuated
				);
		}


		/// <summary>
		/// Clears the stored plane transform and resets the stored mode to 0 on each reacting part
		/// through its per-part mesh data keys.
		/// </summary>
		public void OnTheFlySymmetry_RemoveSymmetryPlaneInfoFromBackup()
		{

			// The loop visits only m_ReactingTPs; the info list is checked just for having
			// entries.
			if (m_ReactingTPs != null && m_ReactingTPsInfo.Count > 0)
			{
				foreach (ToothPart tp in m_ReactingTPs)
				{
					tp.ClearMeshData("OnTheFlySymmetry_PlaneTransform");
					tp.SetMeshData_Int("OnTheFlySymmetry_Mode", 0);
				}
				GC.KeepAlive(this);
			}
			else
			{
				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// Pairs each reacting part with its contralateral partner by tooth number and links the
		/// two info objects both ways through SymmetricalTPI. Returns true whenever the lists are
		/// valid, even if no pair was found, and false otherwise.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool OnTheFlySymmetry_IdentifySymmetricalContralateralToothPartReferences()
		{

			if (m_ReactingTPs != null)
			{
				if (m_ReactingTPsInfo != null && m_ReactingTPsInfo.Count == m_ReactingTPs.Count)
				{
					// All links are cleared first so that pairs from an earlier call do not
					// survive.
					foreach (TPInfoForOnTheFlyFreeforming reactingTPI in m_ReactingTPsInfo)
					{
						reactingTPI.SymmetricalTPI = null;
					}
					foreach (ToothPart tp in m_ReactingTPs)
					{
						// A part already linked as the partner of an earlier part is skipped, so
						// each pair is linked once.
						if (m_ReactingTPsInfo[m_ReactingTPs.IndexOf(tp)].SymmetricalTPI == null)
						{
							// The partner number is found by stepping ten. In the upper jaw, left
							// parts subtract 10 and others add 10, so 21 with IsLeft gives 11 and
							// 11 gives 21. In the lower jaw it is reversed, so 31 with IsLeft
							// gives 41 and 41 gives 31. IsLeft being null counts as not left.
							int contraToothNumber = tp.Tooth.ToothNumber;
							if (Tooth.TOOTH_NUMBER_IS_UPPER_JAW(tp.Tooth.ToothNumber))
							{
								if (tp.Tooth.IsLeft ?? false)
								{
									contraToothNumber -= 10;
								}
								else
								{
									contraToothNumber += 10;
								}
							}
							else
							{
								if (tp.Tooth.IsLeft ?? false)
								{
									contraToothNumber += 10;
								}
								else
								{
									contraToothNumber -= 10;
								}
							}
							// The computed number must be a valid tooth number and must belong to
							// a reacting part; otherwise the part stays unpaired.
							if (Tooth.VALID_TOOTH_NUMBER(contraToothNumber))
							{
								ToothPart tpContra = null;
								foreach (ToothPart candidateTP in m_ReactingTPs)
								{
									if (candidateTP.Tooth.ToothNumber == contraToothNumber)
									{
										tpContra = candidateTP;
										break;
									}
								}
								if (tpContra != null)
								{
									TPInfoForOnTheFlyFreeforming tpiContra = m_ReactingTPsInfo[m_ReactingTPs.IndexOf(tp)];
									TPInfoForOnTheFlyFreeforming tpiReactingTP = m_ReactingTPsInfo[m_ReactingTPs.IndexOf(tpContra)];
									tpiContra.SymmetricalTPI = tpiReactingTP;
									tpiReactingTP.SymmetricalTPI = tpiContra;
								}
							}
						}
					}

					GC.KeepAlive(this);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Rebuilds the per-jaw symmetry data from parts that have a SymmetricalTPI: the sorted
		/// parts, their info objects and the plane reference parts. Returns false only when the
		/// reacting lists are missing or mismatched.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool OnTheFlySymmetry_FindSymmetryReferenceToothParts()
		{
			if (m_ReactingTPs != null)
			{
				if (m_ReactingTPsInfo != null && m_ReactingTPsInfo.Count == m_ReactingTPs.Count)
				{
					//Reset with removal of current reference TP list!
					if (m_SymmetryPlaneReferenceTPs_UJ != null)
					{
						(m_SymmetryPlaneReferenceTPs_UJ as IDisposable)?.Dispose();
					}
					// The part lists and reference lists are reset to null and stay null for a jaw
					// with no qualifying parts.
					m_SymmetryPlaneReferenceTPs_UJ = null;

					if (m_SymmetryPlaneReferenceTPs_LJ != null)
					{
						(m_SymmetryPlaneReferenceTPs_LJ as IDisposable)?.Dispose();
					}
					m_SymmetryPlaneReferenceTPs_LJ = null;


					if (m_SymmetryTPs_UJ != null)
					{
						(m_SymmetryTPs_UJ as IDisposable)?.Dispose();
					}
					m_SymmetryTPs_UJ = null;

					if (m_SymmetryTPs_LJ != null)
					{
						(m_SymmetryTPs_LJ as IDisposable)?.Dispose();
					}
					m_SymmetryTPs_LJ = null;

					List<ToothPart> symmetricalTPs_list_JS1000 = new List<ToothPart>();
					List<ToothPart> symmetricalTPs_list_JI1000 = new List<ToothPart>();
					foreach (ToothPart tp in m_ReactingTPs)
					{
						if (m_ReactingTPsInfo[m_ReactingTPs.IndexOf(tp)].SymmetricalTPI != null)
						{
							// With IATM_Symmetry_ApplyToFrontOnly set, only parts whose number
							// ends in 0 to 3 qualify. IsLower is checked before IsUpper, and a
							// part with neither set is left out.
							if (!DentalData.Config.ApplicationSettings.IATM_Symmetry_ApplyToFrontOnly || ((tp.Tooth.ToothNumber % 10) <= 3))
							{
								if (tp.IsLower ?? false)
								{
									if (!symmetricalTPs_list_JI1000.Contains(tp))
									{
										symmetricalTPs_list_JI1000.Add(tp);
									}
								}
								else if (tp.IsUpper ?? false)
								{
									if (!symmetricalTPs_list_JS1000.Contains(tp))
									{
										symmetricalTPs_list_JS1000.Add(tp);
									}
								}
							}
						}
					}
					// Sorting with CompareToothParts fixes the order that the reference picks
					// below depend on.
					Comparison<ToothPart> comp = new Comparison<ToothPart>(CompareToothParts);
					if (symmetricalTPs_list_JS1000 != null)
					{
						symmetricalTPs_list_JS1000.Sort(comp);
					}
					if (symmetricalTPs_list_JI1000 != null)
					{
						symmetricalTPs_list_JI1000.Sort(comp);
					}


					if (m_SymmetryTPIs_UJ != null)
					{
						(m_SymmetryTPIs_UJ as IDisposable)?.Dispose();
					}
					// The info lists are always recreated, so they are empty rather than null for
					// a jaw with no parts. Their order follows the sorted part lists.
					m_SymmetryTPIs_UJ = new List<TPInfoForOnTheFlyFreeforming>();

					if (m_SymmetryTPIs_LJ != null)
					{
						(m_SymmetryTPIs_LJ as IDisposable)?.Dispose();
					}
					m_SymmetryTPIs_LJ = new List<TPInfoForOnTheFlyFreeforming>();


					if (symmetricalTPs_list_JS1000.Count > 0)
					{
						m_SymmetryTPs_UJ = new List<ToothPart>();
						m_SymmetryTPs_UJ.AddRange(symmetricalTPs_list_JS1000);
						foreach (ToothPart symmetryTP in m_SymmetryTPs_UJ)
						{
							m_SymmetryTPIs_UJ.Add(m_ReactingTPsInfo[m_ReactingTPs.IndexOf(symmetryTP)]);
						}
					}

					if (symmetricalTPs_list_JI1000.Count > 0)
					{
						m_SymmetryTPs_LJ = new List<ToothPart>();
						m_SymmetryTPs_LJ.AddRange(symmetricalTPs_list_JI1000);
						foreach (ToothPart symmetryTP in m_SymmetryTPs_LJ)
						{
							m_SymmetryTPIs_LJ.Add(m_ReactingTPsInfo[m_ReactingTPs.IndexOf(symmetryTP)]);
						}
					}

					// With more than one part, the reference list holds the first entry, the two
					// middle entries and the last entry. Six parts give indices 0, 2, 3, 5; three
					// parts give 0, 0, 1, 2; two parts give 0, 0, 1, 1, so entries can repeat. A
					// single part gives no reference list.
					if (symmetricalTPs_list_JS1000.Count > 1)
					{
						m_SymmetryPlaneReferenceTPs_UJ = new List<ToothPart>();
						m_SymmetryPlaneReferenceTPs_UJ.Add(symmetricalTPs_list_JS1000[0]);
						m_SymmetryPlaneReferenceTPs_UJ.Add(symmetricalTPs_list_JS1000[symmetricalTPs_list_JS1000.Count / 2 - 1]);
						m_SymmetryPlaneReferenceTPs_UJ.Add(symmetricalTPs_list_JS1000[symmetricalTPs_list_JS1000.Count / 2]);
						m_SymmetryPlaneReferenceTPs_UJ.Add(symmetricalTPs_list_JS1000[symmetricalTPs_list_JS1000.Count - 1]);
					}

					if (symmetricalTPs_list_JI1000.Count > 1)
					{
						m_SymmetryPlaneReferenceTPs_LJ = new List<ToothPart>();
						m_SymmetryPlaneReferenceTPs_LJ.Add(symmetricalTPs_list_JI1000[0]);
						m_SymmetryPlaneReferenceTPs_LJ.Add(symmetricalTPs_list_JI1000[symmetricalTPs_list_JI1000.Count / 2 - 1]);
						m_SymmetryPlaneReferenceTPs_LJ.Add(symmetricalTPs_list_JI1000[symmetricalTPs_list_JI1000.Count / 2]);
						m_SymmetryPlaneReferenceTPs_LJ.Add(symmetricalTPs_list_JI1000[symmetricalTPs_list_JI1000.Count - 1]);
					}
					GC.KeepAlive(this);
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns true as soon as any reacting part has a SymmetricalTPI link. Returns false when
		/// none does or when the lists are missing or mismatched, and it reflects only links set by
		/// the pairing method.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool AnyTeethWithSymmetricalContralateral()
		{
			if (m_ReactingTPs != null)
			{
				if (m_ReactingTPsInfo != null && m_ReactingTPsInfo.Count == m_ReactingTPs.Count)
				{
					foreach (ToothPart tp in m_ReactingTPs)
					{
						if (m_ReactingTPsInfo[m_ReactingTPs.IndexOf(tp)].SymmetricalTPI != null)
						{
							GC.KeepAlive(this);
							return true;
						}
					}
				}
			}
			return false;
		}

		#endregion OnTheFlyFreeformingWithSymmetryControl
	}
}
