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

        /// <summary>
        /// The density references of a volume. The sources name the same reference in several
        /// spellings: those are aliases of one value.
        /// </summary>
        public enum density_t
        {
            TISSUE, denstTissue = TISSUE, softTissue = TISSUE,
            BONE, Bone = BONE, bone = BONE, denstBone = BONE,
            ENAMEL, denstTooth = ENAMEL,
            THRESHOLD, denstThreshold = THRESHOLD,
            air,
            Hu_low,
            Hu_mid,
            HighDensity,
            DENS_SINUS_CORTICAL_TUBERCLE_DELIM,
            DENSITY_REF_HSV_MAX,
        }

        private readonly System.Collections.Generic.Dictionary<density_t, float> m_DensityReferences = new System.Collections.Generic.Dictionary<density_t, float>();

        /// <summary>The density reference (HU), or null when it is not set.</summary>
        public float? GetDensityReferenceValue(density_t type)
        {
            float value;
            return m_DensityReferences.TryGetValue(type, out value) ? value : (float?)null;
        }

        /// <summary>Sets the density reference; null unsets it.</summary>
        public void SetDensityReferenceValue(density_t type, float? value)
        {
            if (value.HasValue)
                m_DensityReferences[type] = value.Value;
            else
                m_DensityReferences.Remove(type);
        }

        /// <summary>How often the volume's parameters were reported changed (the viewer redraws then; nothing is drawn here).</summary>
        public int ParametersChangedCount { get; private set; }

        public void NotifyParametersChanged()
        {
            ParametersChangedCount++;
        }
    }
}
