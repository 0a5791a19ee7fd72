using System;
using System.Collections.Generic;
using DentalBase;
using DentalData;

namespace DentalProcessors;

public partial class JawboneSegmentationProcessor
{
	/// <summary>
	/// The segmentation model from its byte buffers: its weights, floats one after the other, all
	/// buffers in turn (trailing bytes that make no whole float are left out). It replaces the model
	/// loaded before.
	/// </summary>
	private unsafe bevectorF1_t* LoadRemoteSegmentationModel(IEnumerable<ReadOnlyMemory<byte>> models)
	{
		var weights = new List<float>();
		foreach (ReadOnlyMemory<byte> model in models)
		{
			byte[] bytes = model.ToArray();
			for (int i = 0; i + sizeof(float) <= bytes.Length; i += sizeof(float))
			{
				weights.Add(BitConverter.ToSingle(bytes, i));
			}
		}
		bevectorF1_t* vector = bevectorF1_t.Create(weights.Count);
		for (int i = 0; i < weights.Count; i++)
		{
			vector->Values[i] = weights[i];
		}
		if (m_Model != vector)
		{
			bevectorF1_t.Release(m_Model);
		}
		m_Model = vector;
		return vector;
	}

	/// <summary>
	/// Segments the jawbone automatically: every voxel of the volume at or above the threshold (HU)
	/// becomes the automatic segmentation and the mask (the mask before it can be undone). The model
	/// is kept with the step; its learnt features are the remote service's, which is not here, so the
	/// threshold alone decides. Nothing happens before PrepareAction made the segmentation.
	/// </summary>
	public unsafe void CreateSegmentation(bevectorF1_t* model, float threshold)
	{
		if (m_voxelationDicomSegmentationDataManager == null || !m_voxelationDicomSegmentationDataManager.HasSegmentation())
		{
			return;
		}
		m_Model = model;
		VoxelationDicomSegmentation* segmentation = m_voxelationDicomSegmentationDataManager.GetSegmentation();
		float[] densities = GetDicomScan().Densities;
		segmentation->StoreUndo();
		for (int i = 0; i < segmentation->VoxelCount; i++)
		{
			byte segmented = (byte)(densities[i] >= threshold ? 1 : 0);
			segmentation->AutoSegmentation[i] = segmented;
			segmentation->Mask[i] = segmented;
		}
		segmentation->TimeStamp++;
		segmentation->forceDirtyRegionUpdate();
		m_voxelationDicomSegmentationDataManager.IsCreatedAutomatically = true;
		m_voxelationDicomSegmentationDataManager.IsModifiedManually = false;
		m_voxelationDicomSegmentationDataManager.IsosurfaceThresholdUsedForAutomaticJawboneSegmentation = threshold;
	}
}
