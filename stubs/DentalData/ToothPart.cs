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

        /// <summary>A part whose mesh is in the file; the viewer loads it when it is shown.</summary>
        public ToothPart(ToothPartType partType, Scene scene, string fileName)
            : this(partType, scene)
        {
            FileName = fileName;
        }

        /// <summary>Whether the part is shown in the scene's viewer; setting it adds or removes it there.</summary>
        public override bool IsAddedToViewer
        {
            get { return Scene != null && Scene.ViewerObjects.Contains(this); }
            set
            {
                if (value)
                    Scene?.AddObject(this);
                else
                    Scene?.RemoveObject(this);
            }
        }

        public bool FlatShadingOnly { get; set; }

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

        /// <summary>The processors that worked on the part, with how often (for the processor's undo backup).</summary>
        internal Dictionary<Type, int> ProcessorsUsed => m_ProcessorsUsed;

        /// <summary>The mark in the file name of a scan that still has to be registered.</summary>
        public const string UnregisteredFileNameMark = "_unregistered";

        /// <summary>Whether the part's file name carries the unregistered mark.</summary>
        public bool IsUnregisteredFilename(bool ignoreCase)
        {
            return FileName != null && FileName.IndexOf(UnregisteredFileNameMark, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) >= 0;
        }

        /// <summary>Moves the mesh's vertices by the part's placement and resets the placement to identity.</summary>
        public unsafe void ApplyTransformationToMesh()
        {
            if (GetMesh() != null)
                DentalBase.IMesh.Transform(GetMesh(), MatrixToWorld);
            MatrixToWorld = DentalBaseDotNet.Matrix4.Identity;
        }

        /// <summary>The search structures over the mesh; the stand-in searches the mesh itself, so there is nothing to build.</summary>
        public void InitMeshAccelerators()
        {
        }

        /// <summary>Colours are the viewer's; nothing is drawn here.</summary>
        public void SetColorAndOpacityByType()
        {
        }

        /// <summary>How often a processor of the type has worked on this part.</summary>
        public int GetProcessorsUsedCount(Type processorType)
        {
            int count;
            return m_ProcessorsUsed.TryGetValue(processorType, out count) ? count : 0;
        }

        /// <summary>Raised when the part's mesh was changed.</summary>
        public event EventHandler<OnToothPartChangedEventArgs> OnToothPartMeshModified;

        public void RaiseOnToothPartMeshModified(OnToothPartChangedEventArgs args)
        {
            OnToothPartMeshModified?.Invoke(this, args);
        }

        private readonly Dictionary<string, object> m_MeshData = new Dictionary<string, object>();

        private DentalBaseDotNet.Vec3? m_AxisOcclusal;

        /// <summary>The part's occlusal axis; unless set, the z axis of its placement.</summary>
        public DentalBaseDotNet.Vec3 AxisOcclusal
        {
            get { return m_AxisOcclusal ?? MatrixToWorld.MultDirMatrix(DentalBaseDotNet.Vec3.AxisZ); }
            set { m_AxisOcclusal = value; }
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

        /// <summary>The tooth's mesial direction.</summary>
        public Vec3 AxisMesial { get; set; } = new Vec3(1, 0, 0);

        /// <summary>The name of the library tooth set a prosthetic tooth was taken from, or null.</summary>
        public string ToothSetName { get; set; }

        /// <summary>Whether the user may move and deform the part.</summary>
        public bool FreeformingAllowed { get; set; } = true;
    }
}
