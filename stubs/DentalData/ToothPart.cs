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

        public bool? IsLower => IsUpper.HasValue ? !IsUpper : null;

        /// <summary>The jaw of the part's first tooth: upper, lower, or none for a part of tooth 0.</summary>
        public JawType JawType => IsUpper == true ? JawType.Upper : IsUpper == false ? JawType.Lower : JawType.None;

        /// <summary>Moves the mesh to where the part was placed (its matrix) and resets the matrix.</summary>
        public unsafe void ApplyTransformationToMeshUsingJawMatrix()
        {
            if (GetMesh() != null)
                DentalBase.IMesh.Transform(GetMesh(), MatrixToWorld);
            MatrixToWorld = Matrix4.Identity;
        }

        private static int s_LastBackupID;

        private double[] m_BackupVertices;

        /// <summary>The id of the part's stored backup, -1 while none is stored.</summary>
        public int Backup_FindBackupID()
        {
            return BackupID;
        }

        private int BackupID { get; set; } = -1;

        /// <summary>Stores each part's mesh corners as its backup, under one new id for all of them.</summary>
        public static unsafe void Backup_StoreData_And_Synchronize(List<ToothPart> parts)
        {
            int id = System.Threading.Interlocked.Increment(ref s_LastBackupID);
            foreach (ToothPart part in parts)
            {
                DentalBase.IMesh* mesh = part.GetMesh();
                part.m_BackupVertices = new double[mesh == null ? 0 : mesh->VertexCount * 3];
                for (int i = 0; i < part.m_BackupVertices.Length; i++)
                    part.m_BackupVertices[i] = mesh->Vertices[i];
                part.BackupID = id;
            }
        }

        /// <summary>Whether the processor was used on the part.</summary>
        public bool GetProcessorsUsed(Type processorType)
        {
            return GetProcessorsUsedCount(processorType) > 0;
        }

        public int GetProcessorsUsedCount(Type processorType)
        {
            int count;
            return m_ProcessorsUsed.TryGetValue(processorType, out count) ? count : 0;
        }

        /// <summary>Redraws the part from its data: nothing is drawn here.</summary>
        public void Refresh(bool mesh, bool colors, bool normals, bool textures, bool now)
        {
        }

        /// <summary>Applies the render effect again at the next draw: nothing is drawn here.</summary>
        public void ReapplyRenderEffectOnNextDraw()
        {
        }

        /// <summary>The part's occlusal axis; the zero vector while it is not defined.</summary>
        public Vec3 AxisOcclusal { get; set; }

        /// <summary>The numbers of the teeth that hold the part, e.g. "11, 12".</summary>
        public string ToothNumberString => string.Join(", ", Teeth.ConvertAll(t => t.ToothNumberForDisplay));
    }
}
