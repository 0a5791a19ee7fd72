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

        /// <summary>How often a processor of the type has worked on this part.</summary>
        public int GetProcessorsUsedCount(Type processorType)
        {
            int count;
            return m_ProcessorsUsed.TryGetValue(processorType, out count) ? count : 0;
        }

        /// <summary>Sets how often a processor of the type has worked on this part; 0 forgets it.</summary>
        public void SetProcessorsUsedCount(Type processorType, int count)
        {
            if (count > 0)
                m_ProcessorsUsed[processorType] = count;
            else
                m_ProcessorsUsed.Remove(processorType);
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

        /// <summary>The material the part is made of, as chosen for the tooth; null when none was chosen.</summary>
        public string Material { get; set; }

        /// <summary>The material's display name; null when none was chosen.</summary>
        public string MaterialName { get; set; }

        public bool MergedPartSourceToothPartExists(ToothPart source)
        {
            return MergedPartSourceToothParts.Contains(source);
        }

        public void MergedPartSourceToothPartAdd(ToothPart source)
        {
            if (!MergedPartSourceToothParts.Contains(source))
                MergedPartSourceToothParts.Add(source);
        }

        /// <summary>The teeth of this part that are also in the list.</summary>
        public List<Tooth> TeethSharedWith(List<Tooth> teeth)
        {
            return Teeth.FindAll(teeth.Contains);
        }

        /// <summary>Whether a processor of the named class has worked on this part (the host knows processors by class name).</summary>
        public bool GetProcessorsUsed(string processorClassName)
        {
            foreach (Type type in m_ProcessorsUsed.Keys)
                if (type.Name == processorClassName)
                    return true;
            return false;
        }
}
}
