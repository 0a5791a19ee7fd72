namespace DentalProcessors
{
	public abstract partial class DicomSegmentationProcessorBase
	{
		/// <summary>The data manager of the step's segmentation; null until PrepareAction made it.</summary>
		public VoxelationDicomSegmentationDataManager GetVoxelationDicomSegmentationDataManager()
		{
			return m_voxelationDicomSegmentationDataManager;
		}
	}
}
