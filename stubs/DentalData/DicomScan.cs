// Stand-in for the CAD host's DICOM volume of a case (DentalData.DicomScan); not the host's code.
// A voxel grid (see VoxelationObject) that a case file can describe, with the count of uses by each
// processor, as ToothPart keeps it.
using System;
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalData
{
    public class DicomScan : VoxelationObject
    {
        private readonly Dictionary<Type, int> m_ProcessorsUsed = new Dictionary<Type, int>();

        public DicomScan()
        {
        }

        public DicomScan(int sizeX, int sizeY, int sizeZ, double voxelSize, Vec3 origin)
            : base(sizeX, sizeY, sizeZ, voxelSize, origin)
        {
        }

        /// <summary>Whether the processor has been used on this volume.</summary>
        public bool GetProcessorUsed(Type processorType)
        {
            int count;
            return m_ProcessorsUsed.TryGetValue(processorType, out count) && count > 0;
        }

        /// <summary>Whether the volume holds voxels.</summary>
        public bool IsPopulated => Densities.Length > 0;

        /// <summary>Shown in the fast preview quality (while values change).</summary>
        public bool PreviewMode { get; set; }

        public int GetProcessorUseCount(Type processorType)
        {
            int count;
            return m_ProcessorsUsed.TryGetValue(processorType, out count) ? count : 0;
        }

        public void SetProcessorUseCount(Type processorType, int count)
        {
            m_ProcessorsUsed[processorType] = count;
        }

        /// <summary>Marks the volume as worked on by the processor once more.</summary>
        public void SetProcessorUsed(Type processorType)
        {
            SetProcessorUseCount(processorType, GetProcessorUseCount(processorType) + 1);
        }
    }
}
