// Stand-in for the CAD host's morphology filters of a segmentation (DentalBase.VoxelationFilter.MorphologyFFT);
// not the host's code. The filters work voxel by voxel with a cube of the kernel radius (the host
// uses FFTs; the result is the same for a cube kernel).
using System;

namespace DentalBase.VoxelationFilter
{
    public static unsafe class MorphologyFFT
    {
        public enum OPERATION
        {
            EROSION,
            DILATION,
            OPENING,
            CLOSING,
        }

        /// <summary>
        /// Applies the operation to the source mask and writes the result into the target's mask
        /// (they may be the same); the target's mask before it is kept for undo. Opening is an
        /// erosion then a dilation; closing the other way round.
        /// </summary>
        public static void applyErosion(VoxelationDicomSegmentation* source, VoxelationDicomSegmentation* target, int kernelRadius, OPERATION operation)
        {
            int n = source->VoxelCount;
            var mask = new byte[n];
            for (int i = 0; i < n; i++)
                mask[i] = source->Mask[i];
            if (operation == OPERATION.EROSION || operation == OPERATION.OPENING)
                mask = Filter(source, mask, kernelRadius, true);
            if (operation != OPERATION.EROSION)
                mask = Filter(source, mask, kernelRadius, false);
            if (operation == OPERATION.CLOSING)
                mask = Filter(source, mask, kernelRadius, true);
            target->StoreUndo();
            for (int i = 0; i < n; i++)
                target->Mask[i] = mask[i];
            target->TimeStamp++;
        }

        /// <summary>Erosion keeps a voxel when its whole cube is set (outside the volume counts as unset); dilation sets it when any is.</summary>
        private static byte[] Filter(VoxelationDicomSegmentation* size, byte[] mask, int r, bool erode)
        {
            var result = new byte[mask.Length];
            for (int k = 0; k < size->SizeZ; k++)
                for (int j = 0; j < size->SizeY; j++)
                    for (int i = 0; i < size->SizeX; i++)
                    {
                        bool all = true, any = false;
                        for (int dk = -r; dk <= r; dk++)
                            for (int dj = -r; dj <= r; dj++)
                                for (int di = -r; di <= r; di++)
                                {
                                    int x = i + di, y = j + dj, z = k + dk;
                                    bool set = x >= 0 && y >= 0 && z >= 0 && x < size->SizeX && y < size->SizeY && z < size->SizeZ && mask[size->Index(x, y, z)] != 0;
                                    all &= set;
                                    any |= set;
                                }
                        result[size->Index(i, j, k)] = (byte)((erode ? all : any) ? 1 : 0);
                    }
            return result;
        }
    }
}
