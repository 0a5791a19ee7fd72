// Stand-in for the CAD host's volume object (DentalBaseDotNet.VoxelationObject): a voxel grid shown
// in the viewer; not the host's code. The sources use VoxelationObject both as a namespace and as a
// type; it is a type (`using static DentalBaseDotNet.VoxelationObject;` for its nested types).
// The grid holds one density value (Hounsfield units) per voxel, x fastest, then y, then z; voxel
// (i, j, k) has its centre at Origin + (i, j, k) * VoxelSize in object coordinates. Nothing is drawn.
using System;

namespace DentalBaseDotNet
{
    public class VoxelationObject : ViewerObject
    {
        /// <summary>Creates an empty grid (no voxels).</summary>
        public VoxelationObject()
            : this(0, 0, 0, 1.0, Vec3.Zero)
        {
        }

        public VoxelationObject(int sizeX, int sizeY, int sizeZ, double voxelSize, Vec3 origin)
        {
            SizeX = sizeX;
            SizeY = sizeY;
            SizeZ = sizeZ;
            VoxelSize = voxelSize;
            Origin = origin;
            Densities = new float[sizeX * sizeY * sizeZ];
        }

        public int SizeX { get; }

        public int SizeY { get; }

        public int SizeZ { get; }

        /// <summary>Edge length of a voxel, in mm.</summary>
        public double VoxelSize { get; }

        /// <summary>Centre of voxel (0, 0, 0), in object coordinates.</summary>
        public Vec3 Origin { get; }

        public float[] Densities { get; }

        public float this[int i, int j, int k]
        {
            get => Densities[(k * SizeY + j) * SizeX + i];
            set => Densities[(k * SizeY + j) * SizeX + i] = value;
        }
    }
}
