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

        /// <summary>Counts one more use of the volume by the processor.</summary>
        public void SetProcessorUsed(Type processorType)
        {
            SetProcessorUseCount(processorType, GetProcessorUseCount(processorType) + 1);
        }

        /// <summary>The series the volume was loaded from: one image per slice of the grid.</summary>
        public DicomSeries LoadedSeries
        {
            get
            {
                var series = new DicomSeries();
                for (int k = 0; k < SizeZ; k++)
                    series.Images.Add(new DicomImage { Spacing = new Vec3(VoxelSize, VoxelSize, VoxelSize) });
                return series;
            }
        }

        /// <summary>The density (HU) at which the volume's surface is taken.</summary>
        public float IsoInnerThreshold { get; set; } = 300f;

        /// <summary>Writes the world corners of the volume's box to the debug output.</summary>
        public void PrintOBox3CornersOnConsole(bool inVolumeCoordinates)
        {
            Vec3 half = new Vec3(VoxelSize, VoxelSize, VoxelSize) / 2.0;
            Vec3 min = Origin - half, size = new Vec3(SizeX * VoxelSize, SizeY * VoxelSize, SizeZ * VoxelSize);
            for (int c = 0; c < 8; c++)
            {
                Vec3 corner = min + new Vec3((c & 1) * size.x, ((c >> 1) & 1) * size.y, ((c >> 2) & 1) * size.z);
                System.Diagnostics.Debug.WriteLine(inVolumeCoordinates ? corner : MatrixToWorld.Mult(corner));
            }
        }

        /// <summary>The surface of the whole volume at IsoInnerThreshold (see the form with a region).</summary>
        public RetVal GenerateIsosurfaceMesh(ViewerObject target, AsyncOperationWatchDog wd, int removeComponentsWithLessThanThisNumberOfVertices, float reduction, float resolution)
        {
            return GenerateIsosurfaceMesh(target, wd, null, removeComponentsWithLessThanThisNumberOfVertices, reduction, resolution);
        }

        /// <summary>
        /// Gives the target the surface, in volume coordinates, of the voxels at or above IsoInnerThreshold
        /// whose centres lie in the region (null: everywhere): the voxels' faces towards voxels below it (or
        /// outside the grid or region), two triangles each. The surface is not smoothed or reduced here;
        /// a surface with fewer vertices than asked for counts as none. Error when there is none, Aborted
        /// when the watchdog asks to cancel.
        /// </summary>
        public unsafe RetVal GenerateIsosurfaceMesh(ViewerObject target, AsyncOperationWatchDog wd, OBox3 roi, int removeComponentsWithLessThanThisNumberOfVertices, float reduction, float resolution)
        {
            Func<int, int, int, bool> solid = (i, j, k) => i >= 0 && j >= 0 && k >= 0 && i < SizeX && j < SizeY && k < SizeZ
                && this[i, j, k] >= IsoInnerThreshold && (roi == null || IsInBox(roi, Origin + new Vec3(i, j, k) * VoxelSize));
            var quads = new List<Vec3[]>();
            int[][] steps = { new[] { 1, 0, 0 }, new[] { -1, 0, 0 }, new[] { 0, 1, 0 }, new[] { 0, -1, 0 }, new[] { 0, 0, 1 }, new[] { 0, 0, -1 } };
            double h = VoxelSize / 2;
            for (int k = 0; k < SizeZ; k++)
            {
                if (wd != null && wd.CancellationPending)
                    return RetVal.Aborted;
                for (int j = 0; j < SizeY; j++)
                    for (int i = 0; i < SizeX; i++)
                    {
                        if (!solid(i, j, k))
                            continue;
                        Vec3 c = Origin + new Vec3(i, j, k) * VoxelSize;
                        foreach (int[] s in steps)
                        {
                            if (solid(i + s[0], j + s[1], k + s[2]))
                                continue;
                            Vec3 n = new Vec3(s[0], s[1], s[2]);
                            // Two directions in the face, turned so that the face looks along n.
                            Vec3 u = s[0] != 0 ? new Vec3(0, 1, 0) : new Vec3(1, 0, 0);
                            Vec3 v = n.Cross(u);
                            Vec3 f = c + n * h;
                            quads.Add(new[] { f - u * h - v * h, f + u * h - v * h, f + u * h + v * h, f - u * h + v * h });
                        }
                    }
            }
            if (quads.Count == 0 || quads.Count * 4 < removeComponentsWithLessThanThisNumberOfVertices)
                return RetVal.Error;
            DentalBase.IMesh* mesh = DentalBase.IMesh.Create(quads.Count * 4, quads.Count * 2);
            for (int q = 0; q < quads.Count; q++)
            {
                for (int c = 0; c < 4; c++)
                    mesh->SetVertex(4 * q + c, quads[q][c]);
                int[] corners = { 0, 1, 2, 0, 2, 3 };
                for (int c = 0; c < 6; c++)
                    mesh->Triangles[6 * q + c] = 4 * q + corners[c];
            }
            target.SetMesh(mesh);
            return RetVal.OK;
        }

        private static bool IsInBox(OBox3 box, Vec3 p)
        {
            Vec3 d = p - box.Center;
            foreach (Vec3 axis in new[] { box.HalfAxisX, box.HalfAxisY, box.HalfAxisZ })
            {
                if (Math.Abs(d.Dot(axis)) > axis.Dot(axis))
                    return false;
            }
            return true;
        }

        /// <summary>The UID of the series the volume was loaded from.</summary>
        public string LoadedSeriesUID { get; set; }

        /// <summary>The volume's box in world coordinates (along its axes).</summary>
        public OBox3 BoundingBoxO
        {
            get
            {
                Vec3 half = new Vec3(SizeX * VoxelSize, SizeY * VoxelSize, SizeZ * VoxelSize) / 2.0;
                Vec3 center = Origin - new Vec3(VoxelSize, VoxelSize, VoxelSize) / 2.0 + half;
                return new OBox3(MatrixToWorld.Mult(center), MatrixToWorld.MultDirMatrix(new Vec3(half.x, 0, 0)), MatrixToWorld.MultDirMatrix(new Vec3(0, half.y, 0)), MatrixToWorld.MultDirMatrix(new Vec3(0, 0, half.z)));
            }
        }

        /// <summary>Tells the views that the way the volume is shown changed (see NotifyParametersChanged).</summary>
        public void InvokeVisualizationParameterChangedEvent()
        {
            NotifyParametersChanged();
        }

        /// <summary>How the volume is shown (its CurrentVisualizationMode).</summary>
        public VisualizationMode VisualizationType
        {
            get { return CurrentVisualizationMode; }
            set { CurrentVisualizationMode = value; }
        }

        /// <summary>The planes the volume is cut at, by index.</summary>
        public System.Collections.Generic.Dictionary<int, DentalBaseDotNet.CPlane> ClipPlanes { get; } = new System.Collections.Generic.Dictionary<int, DentalBaseDotNet.CPlane>();

        /// <summary>The volume is no longer cut at the plane of the index.</summary>
        public void ResetClipPlane(int index)
        {
            ClipPlanes.Remove(index);
        }

        /// <summary>Keeps the volume's voxels loaded while a step uses it (nothing is unloaded here).</summary>
        public bool DisableUnloadingThisObject { get; set; }
    }
}
