/*
 * Sets up the opposing-jaw (antagonist) data that on-the-fly freeforming of the reacting tooth
 * parts works against, and implements the class's disposal. The two
 * FindAndInitAntagonistData_Dynamic overloads take the jaw of the first reacting tooth part and
 * get a virtual imprint of the opposite jaw. They initialize the caller's upper- and lower-jaw
 * antagonist objects from that imprint, and dispose and null through the ref parameters any that
 * cannot be set up. GetAntagonistToothPartsInfoFor gathers, for one tooth part, the antagonist
 * infos of the opposing tooth, its two neighbors and a jaw-level antagonist. Dispose routes to
 * DisposeManaged or DisposeUnmanaged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalNesting;
using DentalServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace HelperOnTheFlyFreeforming;

public partial class HelperOnTheFlyFreeforming : IDisposable
{
	public static string SomeInstantMorphingFunctionalityWasApplied = "OnTheFly_Done_SomeFunctionality";

	/// <summary>
	/// Both antagonist objects must be non-null on entry. An antagonist is only touched when the
	/// reacting parts include a tooth of its jaw and matching antagonist parts exist. Otherwise it
	/// is left exactly as passed in, neither initialized nor disposed.
	/// </summary>
	private void FindAndInitAntagonistData_Dynamic(OnTheFlyMode_DynamicAntagonistType dat, ref OnTheFlyAntagonistInfo antagonistInUpperJaw, ref OnTheFlyAntagonistInfo antagonistInLowerJaw, [MarshalAs(UnmanagedType.U1)] bool cutByBB, [MarshalAs(UnmanagedType.U1)] bool addToViewer, [MarshalAs(UnmanagedType.U1)] bool visibleInViewer, double scanOffset)
	{
		// If either reference is null, neither is changed.
		if (antagonistInUpperJaw == null || antagonistInLowerJaw == null)
		{
			// GC.KeepAlive keeps this instance reachable up to each return, so it cannot be
			// finalized while the method is still running.
			GC.KeepAlive(this);
			return;
		}
		List<ToothPart> m_ReactingTPs = this.m_ReactingTPs;
		if (m_ReactingTPs != null && m_ReactingTPs.Count != 0)
		{
			Jaw jaw = null;
			if (this.m_ReactingTPs[0] != null && this.m_ReactingTPs[0].Tooth != null)
			{
				jaw = this.m_ReactingTPs[0].Tooth.Jaw;
			}
			if (jaw == null)
			{
				GC.KeepAlive(this);
				return;
			}
			// Reacting teeth in the upper jaw meet the lower jaw, so the upper-jaw antagonist is
			// built from the LOWER jaw's imprint.
			if (AnyTeethInJaw(JawType.UPPER, this.m_ReactingTPs))
			{
				List<ToothPart> antagonistParts = jaw.AllPartsOfType(GetAllowedAntagonistPartTypes(null, OrthoPlanningMode), true);
				if (antagonistParts != null && antagonistParts.Count > 0)
				{
					// The offset direction comes from the first matching part only. It is assigned
					// before the imprint is fetched, so it stays set even when the antagonist is
					// later disposed.
					antagonistInUpperJaw.OffsetDirection = OnTheFlyAntagonistInfo.GetAxisOcclusalForScanPart(antagonistParts[0]);
					ViewerObject virtualImprint = GetVirtualImprint(dat, JawType.LOWER, jaw, this.m_ReactingTPs[0].Viewer);
					if (virtualImprint != null)
					{
						// Trims the imprint to the first reacting part's box, taken in the frame
						// of its occlusal axis and lengthened along that axis by the configured
						// CutBBAxisOffset.
						if (cutByBB)
						{
							OBox3 extendedAxisLengthOffset = this.m_ReactingTPs[0].GetBoundingBoxO_XY(this.m_ReactingTPs[0].AxisOcclusal).GetExtendedAxisLengthOffset(Config.ApplicationSettings.CutBBAxisOffset);
							MeshFactoryDotNet.CutMeshByBox(virtualImprint, extendedAxisLengthOffset, false);
						}
						// Registers the imprint hidden at 0.4 opacity, with colors and name from
						// the upper-jaw key. It joins the VirtualJawImprints visibility group.
						if (addToViewer)
						{
							virtualImprint.IsAddedToViewer = true;
							virtualImprint.Visible = false;
							virtualImprint.ColorAmbient = Config.ColorParams.GetColor("VirtualJawImprint_Articulator_UpperJaw");
							virtualImprint.ColorDiffuse = Config.ColorParams.GetColor("VirtualJawImprint_Articulator_UpperJaw");
							Color colorDiffuseAndSpecular = Config.ColorParams.GetColor("VirtualJawImprint_Articulator_UpperJaw");
							virtualImprint.SetColorDiffuseAndSpecular(colorDiffuseAndSpecular);
							virtualImprint.Opacity = 0.4;
							virtualImprint.RenderMaterial_FreeformingAllowed = null;
							virtualImprint.NameShort = "VirtualJawImprint_Articulator_UpperJaw";
							virtualImprint.VisibilityGroupName = "VirtualJawImprints" + "\\" + "VirtualJawImprint_Articulator_UpperJaw" + "$";
						}
						// Runs after the viewer setup, so it overrides the hidden state set there.
						// Without addToViewer, Visible changes only here.
						if (visibleInViewer)
						{
							virtualImprint.Visible = true;
						}
						// If Init fails, the antagonist is disposed and the caller's reference is
						// set to null, so callers must null-check both afterwards.
						if (!antagonistInUpperJaw.Init(virtualImprint, OnTheFlyAntagonistInfoType.THE_ARTICULATOR_STATIC, null, scanOffset, null, true))
						{
							antagonistInUpperJaw?.Dispose();
							antagonistInUpperJaw = null;
						}
					}
					else
					{
						antagonistInUpperJaw?.Dispose();
						antagonistInUpperJaw = null;
					}
				}
			}
			// Mirrors the upper-jaw block. Both blocks run when the reacting parts span both jaws.
			if (AnyTeethInJaw(JawType.LOWER, this.m_ReactingTPs))
			{
				List<ToothPart> antagonistParts = jaw.AllPartsOfType(GetAllowedAntagonistPartTypes(null, OrthoPlanningMode), false);
				if (antagonistParts != null && antagonistParts.Count > 0)
				{
					antagonistInLowerJaw.OffsetDirection = OnTheFlyAntagonistInfo.GetAxisOcclusalForScanPart(antagonistParts[0]);
					ViewerObject virtualImprint = GetVirtualImprint(dat, JawType.UPPER, jaw, this.m_ReactingTPs[0].Viewer);
					if (virtualImprint != null)
					{
						if (cutByBB)
						{
							OBox3 extendedAxisLengthOffset = this.m_ReactingTPs[0].GetBoundingBoxO_XY(this.m_ReactingTPs[0].AxisOcclusal).GetExtendedAxisLengthOffset(Config.ApplicationSettings.CutBBAxisOffset);
							MeshFactoryDotNet.CutMeshByBox(virtualImprint, extendedAxisLengthOffset, false);
						}
						if (addToViewer)
						{
							virtualImprint.IsAddedToViewer = true;
							virtualImprint.Visible = false;
							virtualImprint.ColorAmbient = Config.ColorParams.GetColor("VirtualJawImprint_Articulator_LowerJaw");
							virtualImprint.ColorDiffuse = Config.ColorParams.GetColor("VirtualJawImprint_Articulator_LowerJaw");
							Color colorDiffuseAndSpecular = Config.ColorParams.GetColor("VirtualJawImprint_Articulator_LowerJaw");
							virtualImprint.SetColorDiffuseAndSpecular(colorDiffuseAndSpecular);
							virtualImprint.Opacity = 0.4;
							virtualImprint.RenderMaterial_FreeformingAllowed = null;
							virtualImprint.NameShort = "VirtualJawImprint_Articulator_LowerJaw";
							virtualImprint.VisibilityGroupName = "VirtualJawImprints" + "\\" + "VirtualJawImprint_Articulator_LowerJaw" + "$";
						}
						if (visibleInViewer)
						{
							virtualImprint.Visible = true;
						}
						if (!antagonistInLowerJaw.Init(virtualImprint, OnTheFlyAntagonistInfoType.THE_ARTICULATOR_STATIC, null, scanOffset, null, true))
						{
							antagonistInLowerJaw?.Dispose();
							antagonistInLowerJaw = null;
						}
					}
					else
					{
						antagonistInLowerJaw?.Dispose();
						antagonistInLowerJaw = null;
					}
				}
			}
			GC.KeepAlive(this);
			return;
		}
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Unlike the other overload, this one does not check which jaws the reacting parts belong to
	/// and does no cutting or viewer setup. It always tries both antagonists and passes
	/// OrthoPlanningMode to Init. Each antagonist that gets no imprint or fails Init is disposed
	/// and nulled.
	/// </summary>
	private void FindAndInitAntagonistData_Dynamic(ref OnTheFlyAntagonistInfo antagonistInUpperJaw, ref OnTheFlyAntagonistInfo antagonistInLowerJaw, double scanOffset)
	{
		if (antagonistInUpperJaw == null || antagonistInLowerJaw == null)
		{
			GC.KeepAlive(this);
			return;
		}
		List<ToothPart> m_ReactingTPs = this.m_ReactingTPs;
		if (m_ReactingTPs != null && m_ReactingTPs.Count != 0)
		{
			Jaw jaw = null;
			if (this.m_ReactingTPs[0].Tooth != null)
			{
				jaw = this.m_ReactingTPs[0].Tooth.Jaw;
			}
			if (jaw == null)
			{
				GC.KeepAlive(this);
				return;
			}
			ViewerObject lowerJawImprint = GetVirtualImprint(JawType.LOWER, jaw, this.m_ReactingTPs[0].Viewer);
			if (lowerJawImprint != null)
			{
				if (!antagonistInUpperJaw.Init(lowerJawImprint, OnTheFlyAntagonistInfoType.THE_ARTICULATOR_STATIC, null, scanOffset, OrthoPlanningMode, true))
				{
					antagonistInUpperJaw?.Dispose();
					antagonistInUpperJaw = null;
				}
			}
			else
			{
				antagonistInUpperJaw?.Dispose();
				antagonistInUpperJaw = null;
			}
			ViewerObject upperJawImprint = GetVirtualImprint(JawType.UPPER, jaw, this.m_ReactingTPs[0].Viewer);
			if (upperJawImprint != null)
			{
				if (!antagonistInLowerJaw.Init(upperJawImprint, OnTheFlyAntagonistInfoType.THE_ARTICULATOR_STATIC, null, scanOffset, OrthoPlanningMode, true))
				{
					antagonistInLowerJaw?.Dispose();
					antagonistInLowerJaw = null;
				}
			}
			else
			{
				antagonistInLowerJaw?.Dispose();
				antagonistInLowerJaw = null;
			}
			GC.KeepAlive(this);
			return;
		}
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Returns null when referenceTP, its tooth or its jaw is null. Otherwise it returns a list,
	/// possibly empty, in this order: opposing tooth, its left neighbor, its right neighbor,
	/// jaw-level antagonist. For example, if TPsInfo holds the opposing tooth and its right
	/// neighbor, the result is [opposing, right, jaw-level].
	/// </summary>
	private static List<OnTheFlyAntagonistInfo> GetAntagonistToothPartsInfoFor(ToothPart referenceTP, [MarshalAs(UnmanagedType.U1)] bool useDynamicInsteadOfStatic, List<TPInfoForOnTheFlyFreeforming> TPsInfo, OnTheFlyAntagonistInfo antagonistStaticUJ, OnTheFlyAntagonistInfo antagonistStaticLJ, OnTheFlyAntagonistInfo antagonistDynamicUJ, OnTheFlyAntagonistInfo antagonistDynamicLJ)
	{
		if (referenceTP == null)
		{
			return null;
		}
		List<OnTheFlyAntagonistInfo> antagonistInfos = new List<OnTheFlyAntagonistInfo>();
		Tooth tooth = referenceTP.Tooth;
		if (tooth != null && tooth.Jaw != null)
		{
			// An upper tooth takes the lower-jaw antagonist and any other tooth takes the
			// upper-jaw one. useDynamicInsteadOfStatic picks the dynamic or static instance.
			OnTheFlyAntagonistInfo jawLevelAntagonist = ((!useDynamicInsteadOfStatic) ? antagonistStaticLJ : antagonistDynamicLJ);
			if (!TPInfoForOnTheFlyFreeforming.ConsiderAsUpperTooth(referenceTP))
			{
				jawLevelAntagonist = ((!useDynamicInsteadOfStatic) ? antagonistStaticUJ : antagonistDynamicUJ);
			}
			if (TPsInfo != null)
			{
				// The opposing tooth is found through tooth.Jaw's indexer with
				// ToothNumberInAntagonistJaw. A null result also skips both neighbor searches.
				Tooth antagonistTooth = tooth.Jaw![tooth.ToothNumberInAntagonistJaw];
				if (antagonistTooth != null)
				{
					using (List<TPInfoForOnTheFlyFreeforming>.Enumerator enumerator = TPsInfo.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							TPInfoForOnTheFlyFreeforming tpInfo = enumerator.Current;
							// Every entry must have ForToothPart set, since it is dereferenced
							// without a check. Only the first matching entry is taken.
							if (tpInfo.ForToothPart!.Tooth == antagonistTooth && tpInfo.GivenToothAsAntagonistInfo != null)
							{
								antagonistInfos.Add(tpInfo.GivenToothAsAntagonistInfo);
								break;
							}
						}
					}
					// Left and right neighbors are searched the same way, at most one entry each.
					Tooth? leftNeighbor = antagonistTooth.LeftNeighbor;
					if (leftNeighbor != null)
					{
						using (List<TPInfoForOnTheFlyFreeforming>.Enumerator enumerator = TPsInfo.GetEnumerator())
						{
							while (enumerator.MoveNext())
							{
								TPInfoForOnTheFlyFreeforming tpInfo = enumerator.Current;
								if (tpInfo.ForToothPart!.Tooth == leftNeighbor && tpInfo.GivenToothAsAntagonistInfo != null)
								{
									antagonistInfos.Add(tpInfo.GivenToothAsAntagonistInfo);
									break;
								}
							}
						}
					}
					Tooth? rightNeighbor = antagonistTooth.RightNeighbor;
					if (rightNeighbor != null)
					{
						using List<TPInfoForOnTheFlyFreeforming>.Enumerator enumerator = TPsInfo.GetEnumerator();
						while (enumerator.MoveNext())
						{
							TPInfoForOnTheFlyFreeforming tpInfo = enumerator.Current;
							if (tpInfo.ForToothPart!.Tooth == rightNeighbor && tpInfo.GivenToothAsAntagonistInfo != null)
							{
								antagonistInfos.Add(tpInfo.GivenToothAsAntagonistInfo);
								break;
							}
						}
					}
				}
			}
			// The Contains check stops the jaw-level antagonist from being added twice when a
			// tooth entry already supplied the same object.
			if (jawLevelAntagonist != null && !antagonistInfos.Contains(jawLevelAntagonist))
			{
				antagonistInfos.Add(jawLevelAntagonist);
			}
			return antagonistInfos;
		}
		return null;
	}

	/// <summary>
	/// Exactly one of DisposeManaged or DisposeUnmanaged runs per call, depending on disposing.
	/// </summary>
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			DisposeManaged();
			return;
		}
		DisposeUnmanaged();
	}

	/// <summary>
	/// Suppressing finalization after the managed path stops a finalizer from later calling
	/// Dispose(false) on this instance.
	/// </summary>
	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}
}
