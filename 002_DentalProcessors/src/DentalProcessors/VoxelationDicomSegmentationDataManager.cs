/*
 * Holds a native pointer to a voxel segmentation of a DICOM scan, along with flags recording
 * whether it was made automatically and later edited by hand. It applies segmentation display
 * settings to implant planning views. The owning DicomSegmentationProcessorBase supplies the
 * visualization modes for each view, while the sinus segmentation color and the mask transparency
 * come from this class. Dispose runs Cleanup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalConfig;

using static DentalData.Config;


namespace DentalProcessors
{
	public partial class VoxelationDicomSegmentationDataManager : IDisposable
	{
		/// <summary>
		/// A snapshot of scan display settings such as solid value and width, critical and x-ray
		/// highlight colors, the previous visualization mode, density reference and stipple alpha;
		/// GetDicomParameters returns it.
		/// </summary>
		public class DicomScanParameters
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

		/// <summary>
		/// Native segmentation pointer; null means no segmentation, and HasSegmentation also
		/// requires it to report itself valid.
		/// </summary>
		unsafe VoxelationDicomSegmentation* m_segmentation;
		DicomScanParameters m_OriginalDicomParams;
		private DentalData.DicomScan m_Scan;
		DicomSegmentationProcessorBase m_processor;

		/// <summary>
		/// Passed to each view as the highlightMultiplier render effect parameter; 0.5 is used
		/// until it is changed.
		/// </summary>
		private float m_MaskTransparency = 0.5f;

		bool m_isCreatedAutomatically = false;
		bool m_isModifiedManually = false;
		
		/// <summary>
		/// Stays 0 until set, and ClearAutomaticSegmentationMetadata puts it back to 0.
		/// </summary>
		float m_isosurfaceThresholdUsedForAutomaticJawboneSegmentation = 0f;

		VoxelationDicomSegmentationDataManager() { }

		public DicomScanParameters GetDicomParameters()
		{
			return m_OriginalDicomParams;
		}

		public unsafe VoxelationDicomSegmentation* GetSegmentation()
		{
			return m_segmentation;
		}

		public void SetVisualizationModes(ImplantPlanningView ipv)
		{
			// The one sinus color fills all three x-ray highlight slots, so the segmentation is
			// drawn in a single color regardless of intensity.
			var color = ColorParams.GetColor("Dicom.SinusSegmentation.Color");

			//check if the ipv-View is panoramic or axial
			List<VoxelationObject.VisualizationMode> visualizationMode;
			// Panoramic views get their own mode list from the processor; all other views share
			// the standard list.
			if (ipv.IsPanoramic)
			{
				visualizationMode = m_processor.GetSecondaryViewsVisualizationModePanoramic();
			}
			else
			{
				visualizationMode = m_processor.GetSecondaryViewsVisualizationMode();
			}

			// set view mode
			ipv.SetVisualizationModes(visualizationMode);
			//set color of the Segmentation
			ipv.DicomObject.SetXRayHighlightColorScheme(color, color, color);
			ipv.DicomObject.UpdateSegmentationMap();

			ipv.CutTextureObject.SetRenderEffectParameter("highlightMultiplier", m_MaskTransparency);

			var implantPlanningViewTypes = ImplantPlanningViewTypeCollection.DirectionAlignedWithCustom;
			var ipvType = ipv.ImplantPlanningViewType;
			// Only views whose type is in DirectionAlignedWithCustom are redrawn here; other views
			// keep their current image until something else updates them.
			if (implantPlanningViewTypes.Contains(ipvType))
			{
				ipv.UpdateView(true);
			}
		}

		public unsafe bool HasSegmentation()
		{
			// The null test short-circuits, so IsValid is never called through a null pointer.
			return m_segmentation != null && m_segmentation->IsValid();
		}

		/// <summary>
		/// Resets the three automatic-segmentation fields together, so no stale threshold or flag
		/// remains from an earlier run.
		/// </summary>
		public void ClearAutomaticSegmentationMetadata()
		{
			m_isCreatedAutomatically = false;
			m_isModifiedManually = false;

			m_isosurfaceThresholdUsedForAutomaticJawboneSegmentation = 0f;
		}

		public float MaskTransparency
		{
			get { return m_MaskTransparency; }
			set { m_MaskTransparency = value; }
		}

		public float IsosurfaceThresholdUsedForAutomaticJawboneSegmentation
		{
			get
			{
				return m_isosurfaceThresholdUsedForAutomaticJawboneSegmentation;
			}
			set
			{
				m_isosurfaceThresholdUsedForAutomaticJawboneSegmentation = value;
			}
		}

		public bool IsCreatedAutomatically
		{
			get
			{
				return m_isCreatedAutomatically;
			}
			set
			{
				m_isCreatedAutomatically = value;
			}
		}

		public bool IsModifiedManually
		{
			get
			{
				return m_isModifiedManually;
			}
			set
			{
				m_isModifiedManually = value;
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			// Only the disposing path calls Cleanup; with false, nothing is released.
			if (disposing)
			{
				Cleanup();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// Standard dispose pattern: finalization is suppressed once Cleanup has run.
			GC.SuppressFinalize(this);
		}
	}
}
