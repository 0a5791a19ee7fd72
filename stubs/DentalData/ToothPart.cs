// Stand-in for the CAD host's tooth part (DentalData.ToothPart): a mesh of one type that belongs to
// one or more teeth; not the host's code.
using System;
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalData
{
    public class ToothPart : ViewerObject
    {
        private readonly Dictionary<Type, int> m_ProcessorsUsed = new Dictionary<Type, int>();

        public ToothPart(Scene scene)
            : this(ToothPartType.None, scene)
        {
        }

        public ToothPart(ToothPartType partType, Scene scene)
        {
            PartType = partType;
            Scene = scene;
        }

        public ToothPartType PartType { get; set; }

        public Scene Scene { get; set; }

        /// <summary>The teeth that hold this part.</summary>
        public List<Tooth> Teeth { get; } = new List<Tooth>();

        /// <summary>The first tooth that holds this part, or null.</summary>
        public Tooth Tooth => Teeth.Count > 0 ? Teeth[0] : null;

        public Jaw Jaw => Tooth?.Jaw;

        /// <summary>Set for scans that still have to be registered; null when it does not apply.</summary>
        public bool? IsUnregistered { get; set; }

        public bool? IsUpper => Tooth?.IsUpper;

        /// <summary>The parts that were merged into this one.</summary>
        public List<ToothPart> MergedPartSourceToothParts { get; } = new List<ToothPart>();

        /// <summary>Takes the part off every tooth that holds it.</summary>
        public void RemovePart()
        {
            foreach (Tooth t in Teeth.ToArray())
                t.RemovePart(this);
        }

        public void ClearProcessorsUsed(Type processorType)
        {
            m_ProcessorsUsed.Remove(processorType);
        }

        public override string ToString()
        {
            return $"{PartType} ({VertexCount} vertices, {TriangleCount} triangles)";
        }

        private readonly Dictionary<string, object> m_MeshData = new Dictionary<string, object>();

        private DentalBaseDotNet.Vec3? m_AxisOcclusal;

        /// <summary>The part's occlusal axis; unless set, the z axis of its placement.</summary>
        public DentalBaseDotNet.Vec3 AxisOcclusal
        {
            get { return m_AxisOcclusal ?? MatrixToWorld.MultDirMatrix(DentalBaseDotNet.Vec3.AxisZ); }
            set { m_AxisOcclusal = value; }
        }

        /// <summary>Whether a processor of the type has worked on this part.</summary>
        public bool GetProcessorsUsed(Type processorType)
        {
            return m_ProcessorsUsed.ContainsKey(processorType);
        }

        public void SetProcessorsUsed(Type processorType)
        {
            int count;
            m_ProcessorsUsed.TryGetValue(processorType, out count);
            m_ProcessorsUsed[processorType] = count + 1;
        }

        // Named values kept with the part's mesh (the host saves them with it); null removes one.
        private T? GetMeshData<T>(string key) where T : struct
        {
            object value;
            return m_MeshData.TryGetValue(key, out value) ? (T?)value : null;
        }

        private void SetMeshData<T>(string key, T? value) where T : struct
        {
            if (value.HasValue)
                m_MeshData[key] = value.Value;
            else
                m_MeshData.Remove(key);
        }

        public int? GetMeshData_Int(string key) => GetMeshData<int>(key);

        public void SetMeshData_Int(string key, int? value) => SetMeshData(key, value);

        public double? GetMeshData_Double(string key) => GetMeshData<double>(key);

        public void SetMeshData_Double(string key, double? value) => SetMeshData(key, value);

        public DentalBaseDotNet.Vec3? GetMeshData_Direction(string key, bool inWorldCoordinates) => GetMeshData<DentalBaseDotNet.Vec3>(key);

        public void SetMeshData_Direction(string key, DentalBaseDotNet.Vec3? value, bool inWorldCoordinates, bool normalize)
        {
            SetMeshData(key, normalize && value.HasValue ? value.Value.GetNormalized() : value);
        }

        public DentalBaseDotNet.Vec3? GetMeshData_Point(string key, bool inWorldCoordinates) => GetMeshData<DentalBaseDotNet.Vec3>(key);

        public void SetMeshData_Point(string key, DentalBaseDotNet.Vec3? value, bool inWorldCoordinates) => SetMeshData(key, value);

        public DentalBaseDotNet.Matrix4? GetMeshData_Matrix4(string key) => GetMeshData<DentalBaseDotNet.Matrix4>(key);

        public void SetMeshData_Matrix4(string key, DentalBaseDotNet.Matrix4? value) => SetMeshData(key, value);
    }
}
