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

        /// <summary>Whether the processor has been used on this part.</summary>
        public bool GetProcessorsUsed(Type processorType)
        {
            int count;
            return m_ProcessorsUsed.TryGetValue(processorType, out count) && count > 0;
        }

        /// <summary>Counts one more use of the processor on this part.</summary>
        public void SetProcessorsUsed(Type processorType)
        {
            int count;
            m_ProcessorsUsed.TryGetValue(processorType, out count);
            m_ProcessorsUsed[processorType] = count + 1;
        }

        public void SetProcessorsUsedCount(Type processorType, int count)
        {
            m_ProcessorsUsed[processorType] = count;
        }
    }
}
