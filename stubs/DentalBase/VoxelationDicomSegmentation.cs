// Stand-in for the CAD host's native segmentation of a DICOM volume (DentalBase.VoxelationDicomSegmentation);
// not the host's code. One byte per voxel (non-zero: segmented) in memory from Marshal.AllocHGlobal,
// in the volume's voxel order, with the automatic segmentation beside it and one step of undo.
using System;
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct VoxelationDicomSegmentation
    {
        public int SizeX;
        public int SizeY;
        public int SizeZ;
        public byte* Mask;
        public byte* AutoSegmentation;
        public byte* UndoMask;
        public byte TimeStamp;
        public int DirtyRegionUpdates;

        public int VoxelCount => SizeX * SizeY * SizeZ;

        /// <summary>An empty segmentation of a volume of the given size.</summary>
        public static VoxelationDicomSegmentation* Create(int sizeX, int sizeY, int sizeZ)
        {
            var segmentation = (VoxelationDicomSegmentation*)Marshal.AllocHGlobal(sizeof(VoxelationDicomSegmentation));
            *segmentation = default(VoxelationDicomSegmentation);
            segmentation->SizeX = sizeX;
            segmentation->SizeY = sizeY;
            segmentation->SizeZ = sizeZ;
            segmentation->Mask = Allocate(segmentation->VoxelCount);
            segmentation->AutoSegmentation = Allocate(segmentation->VoxelCount);
            segmentation->UndoMask = Allocate(segmentation->VoxelCount);
            return segmentation;
        }

        private static byte* Allocate(int count)
        {
            var data = (byte*)Marshal.AllocHGlobal(Math.Max(1, count));
            for (int i = 0; i < count; i++)
                data[i] = 0;
            return data;
        }

        public static void Release(VoxelationDicomSegmentation* segmentation)
        {
            if (segmentation == null)
                return;
            Marshal.FreeHGlobal((IntPtr)segmentation->Mask);
            Marshal.FreeHGlobal((IntPtr)segmentation->AutoSegmentation);
            Marshal.FreeHGlobal((IntPtr)segmentation->UndoMask);
            Marshal.FreeHGlobal((IntPtr)segmentation);
        }

        /// <summary>A segmentation of a volume with voxels.</summary>
        public bool IsValid()
        {
            return Mask != null && VoxelCount > 0;
        }

        public int Index(int i, int j, int k) => (k * SizeY + j) * SizeX + i;

        /// <summary>The number of segmented voxels.</summary>
        public int CountSegmented()
        {
            int count = 0;
            for (int i = 0; i < VoxelCount; i++)
                count += Mask[i] != 0 ? 1 : 0;
            return count;
        }

        /// <summary>Keeps the mask as the step undo goes back to.</summary>
        public void StoreUndo()
        {
            Buffer.MemoryCopy(Mask, UndoMask, VoxelCount, VoxelCount);
        }

        /// <summary>Clears the mask (undoably): a new filter step.</summary>
        public void clear()
        {
            StoreUndo();
            for (int i = 0; i < VoxelCount; i++)
                Mask[i] = 0;
            TimeStamp++;
        }

        /// <summary>Goes back to the mask before the last step.</summary>
        public void undo()
        {
            byte* previous = UndoMask;
            UndoMask = Mask;
            Mask = previous;
            TimeStamp++;
        }

        /// <summary>The user finished a brush stroke: a new step.</summary>
        public void endDraw()
        {
            TimeStamp++;
        }

        /// <summary>The step counter of the last filter or stroke (it wraps after 255).</summary>
        public byte getTimeStampOfLastFilter()
        {
            return TimeStamp;
        }

        /// <summary>Adds the automatic segmentation to the mask.</summary>
        public void combineSegmentationWithAutoSegmentationFiltered()
        {
            for (int i = 0; i < VoxelCount; i++)
                Mask[i] = (byte)(Mask[i] != 0 || AutoSegmentation[i] != 0 ? 1 : 0);
        }

        /// <summary>The views redraw the whole segmentation (nothing is drawn here).</summary>
        public void forceDirtyRegionUpdate()
        {
            DirtyRegionUpdates++;
        }
    }
}
