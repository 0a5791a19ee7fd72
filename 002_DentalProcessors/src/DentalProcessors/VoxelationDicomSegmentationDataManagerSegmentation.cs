using DentalBase;
using DentalBaseDotNet;
using DentalHelperLib;

namespace DentalProcessors
{
	public partial class VoxelationDicomSegmentationDataManager
	{
		/// <summary>
		/// The segmentation of the processor's DICOM volume: it starts empty. The volume's display
		/// settings are kept to be put back by Cleanup; the volume takes the processor's colour
		/// theme, and the open views its visualization modes.
		/// </summary>
		public unsafe VoxelationDicomSegmentationDataManager(DicomSegmentationProcessorBase processor)
		{
			m_processor = processor;
			m_Scan = processor.GetDicomScan();
			m_OriginalDicomParams = new DicomScanParameters
			{
				solidValue = m_Scan.SolidHighlightValue,
				solidWidth = m_Scan.SolidHighlightWidth,
				criticalRed = m_Scan.CriticalColors[0],
				criticalYellow = m_Scan.CriticalColors[1],
				criticalGreen = m_Scan.CriticalColors[2],
				XRayHighlightColorBlack = m_Scan.XRayHighlightColors[0],
				XRayHighlightColorGrey = m_Scan.XRayHighlightColors[1],
				XRayHighlightColorWhite = m_Scan.XRayHighlightColors[2],
				previousVisualizationMode = m_Scan.CurrentVisualizationMode,
				densityRef = m_Scan.GetDensityReferenceValue(VoxelationObject.density_t.THRESHOLD),
			};
			m_segmentation = VoxelationDicomSegmentation.Create(m_Scan.SizeX, m_Scan.SizeY, m_Scan.SizeZ);
			processor.SetCriticalColorTheme(m_Scan);
			foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
			{
				SetVisualizationModes(ipv);
			}
		}

		/// <summary>
		/// Puts the volume's display settings back as they were and frees the segmentation; the
		/// segmentation's flags stay. A second call does nothing.
		/// </summary>
		public unsafe void Cleanup()
		{
			if (m_segmentation == null)
			{
				return;
			}
			m_Scan.SolidHighlightValue = m_OriginalDicomParams.solidValue;
			m_Scan.SolidHighlightWidth = m_OriginalDicomParams.solidWidth;
			m_Scan.SetCriticalColorScheme(m_OriginalDicomParams.criticalRed, m_OriginalDicomParams.criticalYellow, m_OriginalDicomParams.criticalGreen);
			m_Scan.SetXRayHighlightColorScheme(m_OriginalDicomParams.XRayHighlightColorBlack, m_OriginalDicomParams.XRayHighlightColorGrey, m_OriginalDicomParams.XRayHighlightColorWhite);
			m_Scan.CurrentVisualizationMode = m_OriginalDicomParams.previousVisualizationMode;
			m_Scan.UpdateSegmentationMap();
			VoxelationDicomSegmentation.Release(m_segmentation);
			m_segmentation = null;
		}
	}
}
