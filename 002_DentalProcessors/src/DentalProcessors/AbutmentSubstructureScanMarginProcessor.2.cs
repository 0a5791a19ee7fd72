/*
 * Manages a margin line for an abutment substructure scan. Its shared state is one estimated
 * surface, stored in the GeneratedAbutmentTopCrownEstimatedSubstructureSurface field.
 * GetOrGenerateAbutmentTopCrownEstimatedSubstructureSurface builds that surface: it copies the
 * tooth's AbutmentSubstructureScan mesh, trims it to a box around the abutment top, optionally
 * cuts screw channels and closes holes, and attaches the result to the tooth. RestoreMarginLine
 * regenerates the surface and then either projects a margin from the cervical border or defers to
 * the base class; SearchPart exposes the surface whenever it has triangles. Applicability is gated
 * by an application setting, and finalizing disposes the surface and may rerun crown-bottom
 * processing on the substructure composite.
 */
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;

namespace DentalProcessors;

public class AbutmentSubstructureScanMarginProcessor : PreparationMarginProcessor
{
	/// <summary>
	/// Built once by the static constructor and shared by every instance;
	/// GetForbiddenReconstructionType returns this same collection.
	/// </summary>
	public static ReconstructionTypeCollection ForbiddenRecos;

	/// <summary>
	/// Replaced in RestoreMarginLine and disposed in FinalizeAction and Dispose. SearchPart returns
	/// it while a current tooth is set and it has triangles.
	/// </summary>
	public ToothPart GeneratedAbutmentTopCrownEstimatedSubstructureSurface;

	public AbutmentSubstructureScanMarginProcessor()
	{
		var flag = false;
		// The flag stays false if any setup step throws, so the finally block disposes the partly
		// built instance before the exception leaves the constructor.
		try
		{
			ControlTypeName = "DentalProcessorControls.AbutmentSubstructureScanMarginProcessorControl";
			m_ModifiedParts.Clear();
			// The inherited modified-parts list is cleared first, so the margin type is its only
			// entry.
			m_ModifiedParts.Add(ToothPartType.AbutmentSubstructureScanMargin);
			m_DongleModuleID = 0;
			MultithreadAction = false;
			flag = true;
		}
		finally
		{
			if (!flag)
				base.Dispose(true);
		}
	}

	static AbutmentSubstructureScanMarginProcessor()
	{
		var b = new ReconstructionTypeCollection(new[]
		{
			ReconstructionType.JustPositioningInfo, ReconstructionType.RondeSetup, ReconstructionType.FVFProvisionalsAbutments, ReconstructionType.RondeFVF, ReconstructionType.BridgeAbutments, ReconstructionType.MirazoLab,
			ReconstructionType.MaxFig, ReconstructionType.BridgeAbutmentsNoArticulatorNeeded, ReconstructionType.BridgeAbutmentsWithOctupus
		});
		// The forbidden set is the nine listed types joined with every inlay type.
		ForbiddenRecos = b.Join(ReconstructionTypeCollection.Inlays);
	}

	public override MeshCurveObjectDotNet GuessInitialMargin(Tooth t, List<Vec3> clickedPositions)
	{
		// Returns null, so no initial margin is guessed from clicked positions.
		return null;
	}

	private void DisposeManaged()
	{
		DisposeGeneratedSurface();
	}

	/// <summary>
	/// Used by both dispose paths. Nulling the field makes a repeated call a no-op.
	/// </summary>
	private void DisposeGeneratedSurface()
	{
		var tpAbutmentTopCrownEstimatedSubstructureSurface = GeneratedAbutmentTopCrownEstimatedSubstructureSurface;
		if (tpAbutmentTopCrownEstimatedSubstructureSurface != null)
		{
			tpAbutmentTopCrownEstimatedSubstructureSurface.Dispose();
			GeneratedAbutmentTopCrownEstimatedSubstructureSurface = null;
		}
	}

	public override ToothPartType DetermineGenerateToothPartType(Tooth t)
	{
		return ToothPartType.AbutmentSubstructureScanMargin;
	}

	public override ToothPartTypeCollection GetRequiredParts()
	{
		return new ToothPartTypeCollection(ToothPartType.SubstructureScan);
	}

	public override ToothPartTypeCollection GetInputParts()
	{
		// AbutmentTop is read as input but is not required; GetRequiredParts lists only
		// SubstructureScan.
		var result = new ToothPartTypeCollection((ToothPartTypeCollection)ToothPartType.AbutmentTop, (ToothPartTypeCollection)ToothPartType.SubstructureScan);
		GC.KeepAlive(this);

		return result;
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		return new ToothPartTypeCollection(ToothPartType.AbutmentSubstructureScanMargin);
	}

	public override ToothPartTypeCollection GetModifiedPartsIndirectly()
	{
		// These five part types can change as a side effect of editing this margin.
		var types = new ToothPartType[5];
		types[0] = ToothPartType.AnatomyModel;
		types[1] = ToothPartType.ScanModel;
		types[2] = ToothPartType.ScanModelDownsampled;
		types[3] = ToothPartType.SubstructureComposite;
		types[4] = ToothPartType.MergedBridgesOrWaxupsOrPontics;
		var result = new ToothPartTypeCollection(types);

		return result;
	}

	public override Tooth CurrentTooth
	{
		get => _CurrentTooth;
		// Order matters here. The backup is stored before RestoreMarginLine rebuilds the surface
		// and margin. Because the stored margin part is removed only after the restore, a tooth
		// that already has one takes the base restore path. Assigning null only clears the field.
		set
		{
			_CurrentTooth = value;
			if (value is not null)
			{
				UndoActionStoreBackup(m_IsFinalizeAction: false);
				RestoreMarginLine();
				_CurrentTooth.RemovePartByType((ToothPartTypeCollection)ToothPartType.AbutmentSubstructureScanMargin);
			}
			GC.KeepAlive(this);
		}
	}

	public override ToothPart SearchPart
	{
		get
		{
			if (CurrentTooth is not null)
			{
				var tpAbutmentTopCrownEstimatedSubstructureSurface = GeneratedAbutmentTopCrownEstimatedSubstructureSurface;
				if (tpAbutmentTopCrownEstimatedSubstructureSurface is not null && tpAbutmentTopCrownEstimatedSubstructureSurface.TriangleCount > 0)
				{
					GC.KeepAlive(this);

					return GeneratedAbutmentTopCrownEstimatedSubstructureSurface;
				}
			}

			return base.SearchPart;
		}
	}

	public override ToothPartTypeCollection GetForbiddenParts()
	{
		var result = new ToothPartTypeCollection();
		((List<ToothPartType>)result).AddRange((IEnumerable<ToothPartType>)ToothPartTypeCollection.MergedBridgesOrWaxupsOrPonticsOrTeethExcludingSubstructuresAndOtherAppliances);
		GC.KeepAlive(this);

		return result;
	}

	public override ReconstructionTypeCollection GetForbiddenReconstructionType()
	{
		return ForbiddenRecos;
	}

	public override ReconstructionTypeCollection GetRequiredReconstructionType(Tooth t)
	{
		return GetRequiredReconstructionType();
	}

	public override ReconstructionTypeCollection GetRequiredReconstructionType()
	{
		var result = ReconstructionTypeCollection.TeethWithReconstructions;
		GC.KeepAlive(this);

		return result;
	}

	public override ImplantTypeCollection GetRequiredImplantTypes()
	{
		return null;
	}

	public override void RestoreMarginLine()
	{
		// Does nothing when there are no applicable teeth. Otherwise it uses the current tooth if
		// it is applicable, or else the first applicable tooth.
		if (ApplicableTeeth is not null && ApplicableTeeth.Count != 0)
		{
			Tooth current;
			if (CurrentTooth is not null && ApplicableTeeth.Contains(CurrentTooth))
				current = CurrentTooth;
			else
				current = ApplicableTeeth[0];

			// The previous surface is released before a new one is requested. The null watchdog
			// means generation cannot be cancelled here.
			var tpAbutmentTopCrownEstimatedSubstructureSurface = GeneratedAbutmentTopCrownEstimatedSubstructureSurface;
			if (tpAbutmentTopCrownEstimatedSubstructureSurface is not null)
			{
				tpAbutmentTopCrownEstimatedSubstructureSurface.Dispose();
				GeneratedAbutmentTopCrownEstimatedSubstructureSurface = null;
			}

			GeneratedAbutmentTopCrownEstimatedSubstructureSurface = GetOrGenerateAbutmentTopCrownEstimatedSubstructureSurface(current, GetPartForInput(current), null);

			try
			{
				// The margin is rebuilt from the cervical border only when the tooth has no
				// stored margin part, no margin has points and the free
				// drawing has fewer than 2 points. In every other case the base restore handles
				// it.
				if (current[ToothPartType.AbutmentSubstructureScanMargin] is null && (m_PreparationMargin is null || m_PreparationMargin.PointCount <= 0) && (m_DrawInterfaceFreeClosed is null || m_DrawInterfaceFreeClosed.PointCount < 2))
				{
					// SearchPart may now be the freshly generated surface, so the cervical-border
					// margin is computed against it. The old margin is disposed and replaced only
					// when a new curve is returned.
					var tpPartForInput3 = GetPartForInput(current);
					if (tpPartForInput3 is not null)
					{
						var meshCurveObjectDotNet = RestoreMarginLineFromCervicalBorder(tpPartForInput3, SearchPart);
						if (meshCurveObjectDotNet is not null)
						{
							var meshCurveObjectDotNet2 = m_PreparationMargin;
							if (meshCurveObjectDotNet2 is not null)
								meshCurveObjectDotNet2.Dispose();
							m_PreparationMargin = meshCurveObjectDotNet;
						}
					}
				}
				else
				{
					base.RestoreMarginLine();
				}
			}
			finally
			{
				// This runs even if the restore throws. The surface is shown and coloured only
				// when SearchPart actually returns it, meaning a current tooth is set and the
				// surface is not empty.
				var tPart = GeneratedAbutmentTopCrownEstimatedSubstructureSurface;
				if (tPart is not null)
				{
					var tPartO = tPart;
					if (ReferenceEquals(SearchPart, tPartO))
					{
						GeneratedAbutmentTopCrownEstimatedSubstructureSurface.IsAddedToViewer = true;
						GeneratedAbutmentTopCrownEstimatedSubstructureSurface.Visible = true;
						tPart = GeneratedAbutmentTopCrownEstimatedSubstructureSurface;
						tPart.SetColorAndOpacityByType();
					}
				}
			}
		}

		GC.KeepAlive(this);
	}

	public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
	{
		// When the rescan workflow setting is off, no tooth qualifies.
		if (!ApplicationSettings.AbutmentRescanWorkflowSupported)
		{
			var result = false;
			GC.KeepAlive(this);

			return result;
		}

		// Returns false if the input part is missing or empty, if SubstructureScan is missing, or
		// if AbutmentSubstructureScan is missing; otherwise it returns null. The priority is set
		// to 0 before the AbutmentSubstructureScan check, so it changes even when the result is
		// false.
		var partForInput = GetPartForInput(t);
		if (partForInput is not null && partForInput.TriangleCount != 0)
		{
			if (t[ToothPartType.SubstructureScan] is null)
			{
				GC.KeepAlive(this);

				return false;
			}

			if (t[ToothPartType.AbutmentSubstructureScanMargin] is not null)
				toothPriority = 0;

			if (t[ToothPartType.AbutmentSubstructureScan] is null)
			{
				var result = false;
				GC.KeepAlive(this);

				return result;
			}

			GC.KeepAlive(this);

			return null;
		}

		GC.KeepAlive(this);

		return false;
	}

	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		if (!ApplicationSettings.AbutmentRescanWorkflowSupported)
		{
			GC.KeepAlive(this);
			// The disabled-workflow case yields an empty list rather than null.
			return new List<Tooth>();
		}

		// Both branches return the base result unchanged.
		var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
		if (applicableTeeth is not null && applicableTeeth.Count != 0)
			return applicableTeeth;

		GC.KeepAlive(this);

		return applicableTeeth;
	}

	public override void PrepareAction()
	{
		LogPrepareActionCall();
		ProcessorExceptionReset();
		// The backup is stored as a non-finalize backup, the same call the CurrentTooth setter
		// makes.
		UndoActionStoreBackup(m_IsFinalizeAction: false);
	}

	public override void FinalizeAction()
	{
		// The surface is disposed before base finalization, so during that step SearchPart falls
		// back to the base search part.
		var tpAbutmentSubstructureScan = GeneratedAbutmentTopCrownEstimatedSubstructureSurface;
		if (tpAbutmentSubstructureScan is not null)
		{
			tpAbutmentSubstructureScan.Dispose();
			GeneratedAbutmentTopCrownEstimatedSubstructureSurface = null;
		}

		base.FinalizeAction();
	}

	public override void FinalizeActionForTooth(Tooth t)
	{
		CrownBottomProcessor CrownBottomProcessor = null;

		if (t is not null)
		{
			var tpGeneratedCrown = t[DetermineGenerateToothPartType(t)];
			var tpSubstructureComposite2 = t[ToothPartType.SubstructureComposite];
			// A non-empty margin part records the input part as a merged source, and the Contains
			// check keeps it from being added twice. An empty or missing margin part is removed
			// from the tooth.
			if (tpGeneratedCrown is not null && tpGeneratedCrown.TriangleCount != 0)
			{
				var tpPartForInput3 = GetPartForInput(t);
				if (tpPartForInput3 is not null && !tpGeneratedCrown.MergedPartSourceToothParts.Contains(tpPartForInput3))
					tpGeneratedCrown.MergedPartSourceToothPartAdd(tpPartForInput3);
			}
			else
			{
				t.RemovePartByType((ToothPartTypeCollection)DetermineGenerateToothPartType(t));
			}

			// If the composite belongs to another tooth, nothing further happens. If it belongs to
			// this tooth, a temporary CrownBottomProcessor that stores no backups runs prepare,
			// update and finalize over the composite's teeth, with model readaptation and
			// min-thickness markers forced. The base per-tooth finalize runs only when there is no
			// composite.
			if (tpSubstructureComposite2 is not null)
			{
				if (!ReferenceEquals(tpSubstructureComposite2.Tooth, t))
				{
					GC.KeepAlive(this);
				}
				else
				{
					var obj3 = new CrownBottomProcessor();
					var flag = false;
					try
					{
						CrownBottomProcessor = obj3;
						CrownBottomProcessor.IsTemporaryProcessorSoDontStoreBackupsAtAll = true;
						CrownBottomProcessor.Teeth = tpSubstructureComposite2.Teeth;
						CrownBottomProcessor.m_FinalizeActionCallsReadaptModels = true;
						CrownBottomProcessor.m_FinalizeActionForceCreateMinThicknessMarkers = true;
						CrownBottomProcessor.PrepareAction();
						CrownBottomProcessor.UpdateAction();
						CrownBottomProcessor.FinalizeAction();
						flag = true;
					}
					finally
					{
						// On failure the helper is disposed here and the exception propagates; on
						// success it is disposed after the try block.
						if (!flag)
							((IDisposable)CrownBottomProcessor)?.Dispose();
					}

					((IDisposable)CrownBottomProcessor)?.Dispose();
				}
			}
			else
			{
				base.FinalizeActionForTooth(t);
			}
		}
	}

	public override Vec3 GetAxisInsertionForTooth(Tooth t)
	{
		// The axis is resolved in order: the margin part, then the input part, then the tooth. A
		// candidate is used only if it is finite. A zero vector is accepted here;
		// IsAxisInsertionDefinedForTooth rejects it.
		var tpAbutmentSubstructureScan = t[ToothPartType.AbutmentSubstructureScanMargin];
		if (tpAbutmentSubstructureScan is not null)
		{
			var vec3 = tpAbutmentSubstructureScan.AxisOcclusal;
			if (!vec3.isNaN_Or_Infinity)
			{
				vec3 = tpAbutmentSubstructureScan.AxisOcclusal;
				if (!vec3.isInfinity)
				{
					var result = tpAbutmentSubstructureScan.AxisOcclusal;
					GC.KeepAlive(this);

					return result;
				}
			}
		}

		tpAbutmentSubstructureScan = GetPartForInput(t);
		if (tpAbutmentSubstructureScan is not null)
		{
			var vec3 = tpAbutmentSubstructureScan.AxisOcclusal;
			if (!vec3.isNaN_Or_Infinity)
			{
				vec3 = tpAbutmentSubstructureScan.AxisOcclusal;
				if (!vec3.isInfinity)
				{
					var result = tpAbutmentSubstructureScan.AxisOcclusal;
					GC.KeepAlive(this);

					return result;
				}
			}
		}

		var result3 = t.AxisOcclusal;
		GC.KeepAlive(this);

		return result3;
	}

	public override void SetAxisInsertionForTooth(Tooth t, Vec3 a)
	{
		// The axis is stored only on the margin part. The call is ignored when that part is
		// missing or the axis is NaN, infinite or zero, and GetAxisInsertionForTooth then falls
		// back to the input part.
		var tpAbutmentSubstructureScanMargin = t[ToothPartType.AbutmentSubstructureScanMargin];
		if (tpAbutmentSubstructureScanMargin is null)
		{
			GC.KeepAlive(this);
		}
		else if (!a.isNaN_Or_Infinity && !a.isZeroVector)
		{
			tpAbutmentSubstructureScanMargin.AxisOcclusal = a;
			GC.KeepAlive(this);
		}
		else
		{
			GC.KeepAlive(this);
		}
	}

	public override bool IsAxisInsertionDefinedForTooth(Tooth t)
	{
		// For example, a margin part whose axis is (0,0,0) is returned by the lookup, and the
		// result here is false.
		var axisInsertionForTooth = GetAxisInsertionForTooth(t);
		if (!axisInsertionForTooth.isNaN_Or_Infinity && !axisInsertionForTooth.isZeroVector)
			return true;
		GC.KeepAlive(this);

		return false;
	}

	/// <summary>
	/// Returns null when the tooth or abutment top is null. A non-empty surface already stored on
	/// the tooth is reused, while an empty one is removed and rebuilt.
	/// </summary>
	public static ToothPart GetOrGenerateAbutmentTopCrownEstimatedSubstructureSurface(Tooth t, ToothPart tpAbutmentTop, AsyncOperationWatchDog wd)
	{
		ToothPart tPart = null;
		if (t is not null && tpAbutmentTop is not null)
		{
			var tpAbutmentSubstructureScanMargin = t[ToothPartType.AbutmentTopCrownEstimatedSubstructureSurface];
			if (tpAbutmentSubstructureScanMargin is not null)
			{
				if (tpAbutmentSubstructureScanMargin.TriangleCount == 0)
				{
					tpAbutmentSubstructureScanMargin.RemovePart();
				}
				else
				{
					tPart = tpAbutmentSubstructureScanMargin;

					return tpAbutmentSubstructureScanMargin;
				}
			}

			var ve3 = tpAbutmentTop.AxisOcclusal;
			// A NaN, infinite or zero abutment-top axis is replaced by the tooth's axis before the
			// box is built.
			if (ve3.isNaN_Or_Infinity || ve3.isZeroVector)
				ve3 = t.AxisOcclusal;
			if (wd is not null && wd.CancellationPending)
			{
				tPart?.Dispose();
				return null;
			}

			// The box is aligned to the resolved axis. Below, its third axis is extended by 5
			// against 1 for the other two.
			var oBox = tpAbutmentTop.GetBoundingBoxO_XY(ve3);
			var tpSubstructureScan = t[ToothPartType.AbutmentSubstructureScan];
			if (tpSubstructureScan is not null)
			{
				// The jaw matrix is applied to the source scan before copying, so the copy
				// reflects the transformed mesh.
				tpSubstructureScan.ApplyTransformationToMeshUsingJawMatrix();
				tPart = new ToothPart(ToothPartType.AbutmentTopCrownEstimatedSubstructureSurface, tpAbutmentTop.Scene);
				tPart.IsAddedToViewer = false;
				tPart.CopyMeshFrom(tpSubstructureScan);
				// The copy stays hidden and is not serialized while it is being built.
				tPart.SerializationDisabled = true;
				var oBox2 = oBox.GetExtendedAxisLengthOffset(1.0, 1.0, 5.0);
				MeshFactoryDotNet.CutMeshByBox(tPart, oBox2, true);
				// If the trim leaves no triangles, null is returned and nothing is added to the
				// tooth.
				if (tPart.TriangleCount == 0)
				{
					tPart?.Dispose();
					tPart = null;
				}
				else
				{
					if (wd is not null && wd.CancellationPending)
					{
						tPart?.Dispose();
						return null;
					}

					// A NaN offset skips this step. Otherwise the loop visits teeth in the same
					// jaw: upper teeth when IsUpper is true, and lower teeth when it is false or
					// null. Each non-empty AbutmentBottom whose bounding box intersects the copy
					// has a screw channel cut out of the copy.
					if (!double.IsNaN(ApplicationSettings.AbutmentRescanWorkflowConsiderScanOfSubstructureDesignCutOutScrewChannelOffset))
					{
						var flag = t.IsUpper;
						IEnumerator<Tooth> enumerator;
						if (flag ?? false)
						{
							enumerator = t.Jaw.UpperTeeth.GetEnumerator();
						}
						else
						{
							enumerator = t.Jaw.LowerTeeth.GetEnumerator();
						}

						if (enumerator.MoveNext())
						{
							do
							{
								var tOpposingOrAdjacent = enumerator.Current;
								var tpOpposingScan = tOpposingOrAdjacent[ToothPartType.AbutmentBottom];
								if (tpOpposingScan is not null && tpOpposingScan.TriangleCount != 0)
								{
									var IntersectedBoundingBox2 = tpOpposingScan.BoundingBoxO;
									var oBox3 = tPart.BoundingBoxO;
									if (IntersectedBoundingBox2.Intersect(oBox3))
									{
										tpOpposingScan.ApplyTransformationToMeshUsingJawMatrix();
										AbutmentBottomProcessor.CutOutScrewChannel(tOpposingOrAdjacent, tpOpposingScan, tPart, FeatureLabel.Undefined, null, false,
											(float)ApplicationSettings.AbutmentRescanWorkflowConsiderScanOfSubstructureDesignCutOutScrewChannelOffset, wd);
									}
								}
							} while (enumerator.MoveNext());
						}
					}

					// On cancellation the partial copy is disposed and never attached to the
					// tooth.
					if (wd is not null && wd.CancellationPending)
					{
						tPart?.Dispose();

						return null;
					}

					// Holes are closed only when the configured length is a positive number.
					if (!double.IsNaN(ApplicationSettings.AbutmentRescanWorkflowConsiderScanOfSubstructureDesignCloseHoleLength) && ApplicationSettings.AbutmentRescanWorkflowConsiderScanOfSubstructureDesignCloseHoleLength > 0.0)
						tPart.CloseHoles(FeatureLabel.Undefined, FeatureLabel.Undefined, CloseHoleType.BottomLeaveOpenIfLoops, FeatureLabel.ClosedHole,
							(float)ApplicationSettings.AbutmentRescanWorkflowConsiderScanOfSubstructureDesignCloseHoleLength, float.MaxValue);
					// Attaching the surface to the tooth lets later calls reuse it instead of
					// rebuilding it.
					tPart.IsAddedToViewer = true;
					t.AddPart(tPart);

					return tPart;
				}
			}
		}

		return tPart;
	}

	public override bool? AllowAutoAcceptImportedMargin(Tooth t)
	{
		// Returns false when the setting is off or there is no search part. Any search part other
		// than the generated surface is accepted.
		if (!ApplicationSettings.AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsIt)
		{
			GC.KeepAlive(this);
			return false;
		}

		var tpSearchPart = SearchPart;
		if (tpSearchPart is null)
			return false;
		if (tpSearchPart.PartType == ToothPartType.AbutmentTopCrownEstimatedSubstructureSurface && ApplicationSettings.AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsIt)
		{
			// For the generated surface, a NaN or negative threshold rejects. The stored
			// projection distance is read under the per-tooth key and then the general key. If
			// neither exists, float.MaxValue is used and the margin is rejected. With a threshold
			// of 0.3, a stored 0.2 accepts and 0.3 rejects.
			var configApplicationSetting = ApplicationSettings.AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsItProjectionDistanceThreshold;
			if (!double.IsNaN(configApplicationSetting) && !(configApplicationSetting < 0.0))
			{
				var mdd = tpSearchPart.GetMeshData_Double($"AbutmentTopRestoreMarginLineFromCervicalBorder_MaxProjectionDistance_{t.ToothNumber}").GetValueOrDefault(double.NaN);
				if (double.IsNaN(mdd))
					mdd = tpSearchPart.GetMeshData_Double("AbutmentTopRestoreMarginLineFromCervicalBorder_MaxProjectionDistance").GetValueOrDefault(double.NaN);
				if (double.IsNaN(mdd))
					mdd = float.MaxValue;
				if (mdd >= ApplicationSettings.AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsItProjectionDistanceThreshold)
				{
					GC.KeepAlive(this);
					return false;
				}
			}
			else
			{
				GC.KeepAlive(this);
				return false;
			}
		}

		return true;
	}

	protected override void Dispose(bool disposing)
	{
		// Both paths release the generated surface first; the finally block ensures base disposal
		// runs even if that release throws.
		if (disposing)
		{
			try
			{
				DisposeManaged();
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
				DisposeGeneratedSurface();
			}
			finally
			{
				base.Dispose(false);
			}
		}
	}
}
