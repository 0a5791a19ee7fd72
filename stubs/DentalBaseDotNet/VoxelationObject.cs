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

        /// <summary>How the volume is shown. Members: every name the sources use; Undefined (0) is none.</summary>
        public enum VisualizationMode
        {
            Undefined,
            Axial2D,
            Autosegmentation_Axial,
            Autosegmentation_Coronal,
            Autosegmentation_Panoramic,
            Autosegmentation_Sagital,
            Axial,
            CriticalSolid,
            CriticalSolidPano,
            CriticalStipple,
            CriticalStipplePano,
            DensityThreshold,
            Isosurface,
            MIP_CoronalAxialShaded,
            MIP_Transparent,
            Normal,
            RayTracingAndObjects,
            SagittalLeft_for_TMJ_cutter,
            SolidResult,
            SurfaceFilled,
            TopLevelCutPlus,
            VIS_STANDARD_XRAY,
            VIS_XRAY_HIGHLIGHT,
            XRayColorHighlighting,
            isosurface,
            model,
            vmShade,
            vmSurface,
            TransversaleSchichten2D,
            GanzesDicomSpeicherzeug,
            NochNichtGesetzt,
            TopLevelCutPlus2,
        }

        /// <summary>How the volume is shown now.</summary>
        public VisualizationMode CurrentVisualizationMode { get; set; }

        /// <summary>The colours of the critical (too close) zones: red, yellow, green.</summary>
        public System.Drawing.Color[] CriticalColors { get; private set; } = new System.Drawing.Color[3];

        public void SetCriticalColorScheme(System.Drawing.Color red, System.Drawing.Color yellow, System.Drawing.Color green)
        {
            CriticalColors = new[] { red, yellow, green };
        }

        /// <summary>The colours of the X-ray highlighting: black, grey, white.</summary>
        public System.Drawing.Color[] XRayHighlightColors { get; private set; } = new System.Drawing.Color[3];

        public void SetXRayHighlightColorScheme(System.Drawing.Color black, System.Drawing.Color grey, System.Drawing.Color white)
        {
            XRayHighlightColors = new[] { black, grey, white };
        }

        /// <summary>How often the map of the segmentation shown over the volume was updated (nothing is drawn here).</summary>
        public int SegmentationMapUpdates { get; private set; }

        public void UpdateSegmentationMap()
        {
            SegmentationMapUpdates++;
        }

        /// <summary>The density (HU) and width of the solid highlighting of the volume.</summary>
        public float SolidHighlightValue { get; set; }

        public float SolidHighlightWidth { get; set; }

        /// <summary>The box the voxels fill, in world coordinates, its axes along the grid's.</summary>
        public OBox3 BoundingBoxO
        {
            get
            {
                Vec3 center = Origin + new Vec3(SizeX - 1, SizeY - 1, SizeZ - 1) * (VoxelSize / 2.0);
                return new OBox3(MatrixToWorld.Mult(center),
                    MatrixToWorld.MultDirMatrix(new Vec3(SizeX * VoxelSize / 2.0, 0, 0)),
                    MatrixToWorld.MultDirMatrix(new Vec3(0, SizeY * VoxelSize / 2.0, 0)),
                    MatrixToWorld.MultDirMatrix(new Vec3(0, 0, SizeZ * VoxelSize / 2.0)));
            }
        }

        /// <summary>The centre of the volume (of the box the voxels fill), in world coordinates.</summary>
        public new Vec3 GetCenter()
        {
            return BoundingBoxO.Center;
        }

        /// <summary>The density (HU) from which the volume's inner iso surface is shown.</summary>
        public float IsoInnerThreshold { get; set; }
    }
}
