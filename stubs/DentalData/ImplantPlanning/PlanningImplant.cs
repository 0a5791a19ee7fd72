// Stand-in for the CAD host's DentalData.ImplantPlanning.PlanningImplant (a planned implant); not the host's code.
namespace DentalData
{
    public static partial class ImplantPlanning
    {
        public class PlanningImplant : ImplantPlanningToothPart
        {
            public PlanningImplant(Scene scene)
                : base(ToothPartType.Implant, scene)
            {
            }

            /// <summary>The zone around the implant that other parts must keep clear of, or null.</summary>
            public ImplantPlanningSafetyDistanceObject SafetyDistanceObject { get; set; }

            /// <summary>Set once the output data (the top construction) was made for the implant.</summary>
            public bool IsOutputDataGeneratedForMe { get; set; }

            /// <summary>Set once the surgical guide output was made for the implant.</summary>
            public bool IsSurgicalGuideOutputDataGeneratedForMe { get; set; }

            /// <summary>
            /// The planned implant made of a part the library loaded: it takes the part's mesh (a copy), placement, file and
            /// loading matrix, and stands in the scene in its place.
            /// </summary>
            public PlanningImplant(ToothPart part, Scene scene)
                : base(ToothPartType.ImplantForImplantPlanning, scene)
            {
                SetMeshFrom(part, false);
                MatrixToWorld = part.MatrixToWorld;
                FileName = part.FileName;
                SetMeshData_Matrix4("ImplantMatrixOnFileLoad", part.GetMeshData_Matrix4("ImplantMatrixOnFileLoad"));
                scene?.AddObject(this);
            }

            /// <summary>The hull the collision detection tests the implant with, or null.</summary>
            public DentalBaseDotNet.ViewerObject CollisionHullObject_InternalForCollisionDetection { get; set; }

            private readonly System.Collections.Generic.List<DentalBaseDotNet.ViewerObject> m_AttachedObjects = new System.Collections.Generic.List<DentalBaseDotNet.ViewerObject>();

            /// <summary>The objects attached to the implant as its own (they move with it); a copy.</summary>
            public System.Collections.Generic.List<DentalBaseDotNet.ViewerObject> AttachedObjects => new System.Collections.Generic.List<DentalBaseDotNet.ViewerObject>(m_AttachedObjects);

            public void AttachViewerObjectToPlanningImplant(DentalBaseDotNet.ViewerObject obj)
            {
                if (obj == null)
                    return;
                AttachViewerObject(obj);
                if (!m_AttachedObjects.Contains(obj))
                    m_AttachedObjects.Add(obj);
            }

            public void DeattachViewerObjectFromPlanningImplant(DentalBaseDotNet.ViewerObject obj)
            {
                DeattachViewerObject(obj);
                m_AttachedObjects.Remove(obj);
            }

            /// <summary>
            /// Objects attached to the implant whose parts have left its tooth are detached; with attachRemaining, the tooth's
            /// parts that move with implants and are not attached are attached.
            /// </summary>
            public void AttachOrDeattachPartsPotentiallyRemovedOrRemaining(bool attachRemaining)
            {
                Tooth tooth = Tooth;
                if (tooth == null)
                    return;
                foreach (DentalBaseDotNet.ViewerObject obj in AttachedObjects)
                {
                    if (obj is ToothPart part && !tooth.Parts.Contains(part))
                        DeattachViewerObjectFromPlanningImplant(obj);
                }
                if (attachRemaining)
                {
                    foreach (ToothPart part in tooth.GetAllPartsByType(ToothPartTypeCollection.ImplantPositioningProcessorPartsMovedWithImplants))
                    {
                        if (!IsAttachedViewerObject(part))
                            AttachViewerObjectToPlanningImplant(part);
                    }
                }
            }

            /// <summary>The implant is marked for deletion (shown so while the user confirms).</summary>
            public bool IsToBeDeleted { get; set; }

            public bool IsSelected { get; set; }

            /// <summary>Where the user clicked to place the implant.</summary>
            public DentalBaseDotNet.Vec3 ImplantClickPoint { get; set; } = DentalBaseDotNet.Vec3.NaN;

            /// <summary>The implant's occlusal axis in world coordinates.</summary>
            public DentalBaseDotNet.Vec3 AxisUp => MatrixToWorld.MultDirMatrix(AxisOcclusal).GetNormalized();

            /// <summary>Whether the implant's library entry has a dummy (its configuration names a dummy file).</summary>
            public bool IsDummySpecifiedInLibrary => !string.IsNullOrEmpty(Tooth?.ImplantConfigs?.ImplantForImplantPlanningConfig?.SelectedDummyForImplantPlanningFilename);

            /// <summary>The number of the implant's tooth as shown to the user.</summary>
            public string ToothNumberForDisplay => Tooth?.ToothNumberForDisplay;

            /// <summary>The implant's placement; setting it moves the objects attached to it by the same change (they move with it).</summary>
            public new DentalBaseDotNet.Matrix4 MatrixToWorld
            {
                get { return base.MatrixToWorld; }
                set
                {
                    DentalBaseDotNet.Matrix4 move = base.MatrixToWorld.Inverse() * value;
                    base.MatrixToWorld = value;
                    foreach (DentalBaseDotNet.ViewerObject obj in ChildObjectsRecursive)
                        obj.MatrixToWorld = obj.MatrixToWorld * move;
                }
            }
        }
    }
}
