/*
 * Base for implant-planning processors that keep a voxel segmentation data manager for a DICOM
 * head scan. A subclass calls InitializeVoxelationDicomSegmentationDataManager to create the
 * manager. When views are updated, the manager calls back into this class's abstract
 * visualization-mode getters. Finalizing or undoing the action cleans up and disposes that
 * manager.
 */
using System.Collections.Generic;

using DentalBase;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalData;


namespace DentalProcessors
{
	public abstract partial class DicomSegmentationProcessorBase : ImplantPlanningProcessorBase
	{
		protected VoxelationDicomSegmentationDataManager m_voxelationDicomSegmentationDataManager;
		VoxelationDicomSegmentationDataManager.DicomScanParameters m_OriginalDicomParams;
		public abstract void SetCriticalColorTheme(DicomScan dicomScan);
		public abstract List<VoxelationObject.VisualizationMode> GetSecondaryViewsVisualizationMode();
		public abstract List<VoxelationObject.VisualizationMode> GetSecondaryViewsVisualizationModePanoramic();
		
		public void InitializeVoxelationDicomSegmentationDataManager()
		{
			// Passes this processor so the manager can query the abstract visualization-mode
			// methods. It must run before any view update, because the update methods below
			// dereference the field without a null check.
			m_voxelationDicomSegmentationDataManager = new VoxelationDicomSegmentationDataManager(this);
		}

		public override void FinalizeAction()
		{
			base.FinalizeAction();

			if (m_voxelationDicomSegmentationDataManager != null)
			{
				m_voxelationDicomSegmentationDataManager.Cleanup();
				m_voxelationDicomSegmentationDataManager?.Dispose();
			}
		}

		public override void UndoAction()
		{
			base.UndoAction();

			if (m_voxelationDicomSegmentationDataManager != null)
			{
				m_voxelationDicomSegmentationDataManager.Cleanup();
				m_voxelationDicomSegmentationDataManager?.Dispose();
			}
		}

		public void UpdateSecondaryViewsVisualizationModes()
		{
			foreach (var ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
			{
				UpdateSecondaryViewVisualizationModes(ipv);
			}
		}

		public void UpdateSecondaryViewVisualizationModes(ImplantPlanningView ipv)
		{
			m_voxelationDicomSegmentationDataManager.SetVisualizationModes(ipv);
		}

		public DicomScan GetDicomScan()
		{
			// Uses the first head scan of the jaw, so it assumes at least one scan is loaded.
			return GetJaw().DicomHeadScans[0];
		}

		public bool HasSegmentation()
		{
			// Returns false rather than failing when the manager was never created.
			return m_voxelationDicomSegmentationDataManager != null && m_voxelationDicomSegmentationDataManager.HasSegmentation();
		}
	}
}
