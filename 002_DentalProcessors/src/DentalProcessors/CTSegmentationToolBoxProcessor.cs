/*
 * Exposes editing operations on the voxel segmentation held by a segmentation processor's data
 * manager: clearing, undoing the last brush, ending a draw stroke, reading a timestamp,
 * morphological opening and setting mask transparency. Every operation fetches the native
 * segmentation pointer through the processor again on each call, so it always acts on whatever
 * segmentation the data manager holds at that moment. Some operations also refresh related views
 * or metadata after changing the mask.
 */
using System;
using System.Drawing;

using DentalBase;
using DentalBase.VoxelationFilter;

using DentalBaseDotNet;

using DentalData;
using DentalHelperLib;

namespace DentalProcessors;
public class CTSegmentationToolBoxProcessor : IDisposable
{
	public class DicomScanParamters
	{
		public float solidValue;

		public float solidWidth;

		public Color criticalRed;

		public Color criticalYellow;

		public Color criticalGreen;

		public Color XRayHighlightColorBlack;

		public Color XRayHighlightColorGrey;

		public Color XRayHighlightColorWhite;

		public VoxelationObject.VisualizationMode previousVisualizationMode;

		public float? densityRef;

		public bool stippleAlpha;
	}

	public enum Result
	{
		Success,
		TooBig,
		TooSmall,
		InvalidInput,
		UserBreak,
		Failed
	}

	private short m_ReferenceIntensity;

	private ToothPartType m_tptToSegment;

	private DicomScan m_Scan;

	private Scene m_Scene;

	private DicomSegmentationProcessorBase m_processor;

	private bool m_BrushUpToAscending;

	/// <summary>
	/// Scene and scan are read from the processor once, here, so a later change of the processor's
	/// scene or scan is not reflected in these fields.
	/// </summary>
	public CTSegmentationToolBoxProcessor(DicomSegmentationProcessorBase processor_, ToothPartType tptToSegment, bool brushUptoAscending)
	{
		m_Scene = processor_.GetScene();
		m_Scan = processor_.GetDicomScan();
		m_processor = processor_;
		m_tptToSegment = tptToSegment;
		m_BrushUpToAscending = brushUptoAscending;
	}

	/// <summary>
	/// Clears the voxel mask first, then the automatic segmentation metadata, and only then
	/// refreshes open implant planning views so they redraw without the removed mask.
	/// </summary>
	public unsafe void ClearSegmentation()
	{
		GetSegmentation()->clear();
		m_processor.GetVoxelationDicomSegmentationDataManager().ClearAutomaticSegmentationMetadata();
		ImplantPlanningHelper.UpdateOpenImplantPlanningViews();
	}

	public unsafe void UndoLastBrush()
	{
		GetSegmentation()->undo();
	}

	public void StartNewDraw()
	{
	}

	public unsafe void FinishDraw()
	{
		GetSegmentation()->endDraw();
	}

	public unsafe byte GetSegmentationTimeStamp()
	{
		return GetSegmentation()->getTimeStampOfLastFilter();
	}

	public void DebugSaveSegmentationToNRRD()
	{
	}

	public void DebugLoadSegmentationToNRRD()
	{
	}

	/// <summary>
	/// The same segmentation is passed as both source and destination, so the opening (erosion
	/// followed by dilation) is written back in place. The mask is then recombined with the
	/// filtered auto segmentation, and a dirty region update is forced so the displays pick up the
	/// changed voxels.
	/// </summary>
	public unsafe void MorhologicalOpening(int kernelRadius)
	{
		VoxelationDicomSegmentation* segmentation = GetSegmentation();
		MorphologyFFT.applyErosion(segmentation, segmentation, kernelRadius, MorphologyFFT.OPERATION.OPENING);
		GetSegmentation()->combineSegmentationWithAutoSegmentationFiltered();
		GetSegmentation()->forceDirtyRegionUpdate();
	}

	/// <summary>
	/// The transparency is stored on the data manager before the secondary views' visualization
	/// modes are reapplied, which is what makes the new value visible.
	/// </summary>
	public void SetMaskTransparency(float v)
	{
		m_processor.GetVoxelationDicomSegmentationDataManager().MaskTransparency = v;
		m_processor.UpdateSecondaryViewsVisualizationModes();
	}

	/// <summary>
	/// Not cached; each caller gets the data manager's current native segmentation.
	/// </summary>
	private unsafe VoxelationDicomSegmentation* GetSegmentation()
	{
		return m_processor.GetVoxelationDicomSegmentationDataManager().GetSegmentation();
	}

	/// <summary>
	/// Sets the data manager's manual-modification flag; nothing here ever resets it to false.
	/// </summary>
	private void SetModifiedManually()
	{
		m_processor.GetVoxelationDicomSegmentationDataManager().IsModifiedManually = true;
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			ReleaseManagedResources();
		}
	}

	/// <summary>
	/// Runs the disposing path and suppresses finalization of this object.
	/// </summary>
	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}

	private void ReleaseManagedResources()
	{
	}
}
