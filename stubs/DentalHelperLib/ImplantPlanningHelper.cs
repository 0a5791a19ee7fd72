// Stand-in for the CAD host's DentalHelperLib.ImplantPlanningHelper (helpers of the implant
// planning views); not the host's code. No implant planning view is open here; the render effects
// are kept on the objects and nothing is drawn.
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography;
using DentalBaseDotNet;
using DentalData;
using System.Linq;

namespace DentalHelperLib
{
    public static class ImplantPlanningHelper
    {
        /// <summary>The implant planning views that are open.</summary>
        public static List<ImplantPlanningView> OpenedImplantPlanningViews { get; } = new List<ImplantPlanningView>();

        /// <summary>Redraws the sleeves with their render effects: nothing is drawn here.</summary>
        public static void UpdateSleeveRenderEffects()
        {
        }

        /// <summary>Shows the object in a metal material of the given colour.</summary>
        public static void ApplyMetalMaterialColorRenderEffect(ViewerObject obj, Color color)
        {
            obj.SetRenderEffect("Metal");
            obj.SetColorDiffuseAndSpecular(color);
        }

        /// <summary>A checksum (MD5, hex) over the part's vertices and triangles in world coordinates.</summary>
        public static unsafe string GetChecksumOfMesh(ToothPart part)
        {
            DentalBase.IMesh* mesh = part.GetMesh();
            var data = new List<byte>();
            if (mesh != null)
            {
                for (int i = 0; i < mesh->VertexCount; i++)
                {
                    Vec3 v = part.MatrixToWorld.Mult(mesh->GetVertex(i));
                    data.AddRange(System.BitConverter.GetBytes(v.x));
                    data.AddRange(System.BitConverter.GetBytes(v.y));
                    data.AddRange(System.BitConverter.GetBytes(v.z));
                }
                for (int i = 0; i < mesh->TriangleCount * 3; i++)
                    data.AddRange(System.BitConverter.GetBytes(mesh->Triangles[i]));
            }
            using (MD5 md5 = MD5.Create())
                return System.BitConverter.ToString(md5.ComputeHash(data.ToArray())).Replace("-", "");
        }

        /// <summary>The implant types still to be placed in the planning; null when none is pending.</summary>
        public static ImplantTypeCollection ImplantTypesToBeSet { get; set; }

        /// <summary>The object the viewer was last focused on.</summary>
        public static ViewerObject FocusedViewerObject { get; private set; }

        /// <summary>Focuses the viewer on the object, with the zoom factor: here only remembered.</summary>
        public static void FocusViewerObject(ViewerObject obj, Jaw jaw, Scene scene, double zoom)
        {
            FocusedViewerObject = obj;
        }

        /// <summary>The case the implant planning works on; set by the host when the planning starts.</summary>
        public static Jaw Jaw { get; set; }

        /// <summary>
        /// The anchor pins of the planned case that are shown but not selected (not the focused object), each followed by
        /// the objects attached to it; none without a case.
        /// </summary>
        public static List<ViewerObject> GetUnselectedAnchorPinsAndChildren()
        {
            var result = new List<ViewerObject>();
            if (Jaw == null)
                return result;
            foreach (ToothPart pin in Jaw.AllPartsOfType(ToothPartType.AnchorPinCentralCylinder))
            {
                if (!pin.Visible || pin == FocusedViewerObject)
                    continue;
                result.Add(pin);
                result.AddRange(pin.ChildObjects);
            }
            return result;
        }

        /// <summary>
        /// The teeth of the case planned on (a new list on every read): those of the jaw chosen for the planning, every
        /// tooth while no single jaw is chosen; none without a case.
        /// </summary>
        public static List<Tooth> TeethOfJawThatIsCurrentlyPlannedOn => Jaw == null ? new List<Tooth>() : Jaw.Teeth.FindAll(t =>
            Jaw.ImplantPlanningData?.SelectedJawForPlanning == JawType.Lower ? t.IsLower == true
            : Jaw.ImplantPlanningData?.SelectedJawForPlanning == JawType.Upper ? t.IsUpper == true : true);

        /// <summary>The teeth that a planning without a CAD project made up to hold its implants.</summary>
        public static List<Tooth> ImplantPlanningDummyTeeth { get; } = new List<Tooth>();

        /// <summary>Whether the planned case has a DICOM volume with voxels.</summary>
        public static bool AnyDicomObjectsAvailableAndLoaded()
        {
            return Jaw != null && Jaw.DicomHeadScans.Exists(scan => scan.IsPopulated);
        }

        /// <summary>The object and its copies in the open planning views (none are open here).</summary>
        public static List<ViewerObject> GetCorrespondingViewerObjects(ViewerObject obj)
        {
            var result = new List<ViewerObject> { obj };
            foreach (ImplantPlanningView view in OpenedImplantPlanningViews)
            {
                ViewerObject secondary = view.GetSecondary(obj);
                if (secondary != null)
                    result.Add(secondary);
            }
            return result;
        }

        /// <summary>The volume is shown in its fast preview quality while values change.</summary>
        public static void ActivateDicomPreviewMode(DicomScan dicomScan)
        {
            dicomScan.PreviewMode = true;
        }

        /// <summary>Redraws all views soon: nothing is drawn here.</summary>
        public static void EnforceDrawSoonAll()
        {
        }

        /// <summary>The XML file of the recently used density references, in the user's application data.</summary>
        public static string DensityReferencesRecentFileNameUNC { get; set; } = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DentalCAD", "DensityReferencesRecent.xml");

        public delegate void OnOpenImplantPlanningViewEventHandler(object sender, ImplantPlanningEventArgs e);

        /// <summary>Raised when an implant planning view is opened.</summary>
        public static event OnOpenImplantPlanningViewEventHandler OpenImplantPlanningViewEvent;

        /// <summary>Takes the object's copies out of the open views; a null object is ignored.</summary>
        public static void RemoveObjectFromViews(ViewerObject obj)
        {
            if (obj == null)
                return;
            foreach (ImplantPlanningView view in OpenedImplantPlanningViews)
                view.RemoveObject(obj);
        }

        /// <summary>Redraws the open planning views (nothing is drawn here).</summary>
        public static void UpdateOpenImplantPlanningViews()
        {
            foreach (ImplantPlanningView view in OpenedImplantPlanningViews)
                view.UpdateView(false);
        }

        /// <summary>Whether the tooth has a planned implant.</summary>
        public static bool HasImplant(Tooth tooth)
        {
            return tooth?[ToothPartType.ImplantForImplantPlanning] != null;
        }

        /// <summary>The scene of the planned case (the primary view's).</summary>
        public static Scene ScenePrimary => Jaw?.Scene;

        /// <summary>The axis line of a reference direction from start to end, shown in the viewer.</summary>
        public static CanvasObject CreateDirectionAxis(ImplantPlanningReferenceDirectionObject directionObject, Vec3 start, Vec3 end)
        {
            var axis = new CanvasObject(ScenePrimary?.Viewer) { Name = directionObject.ReferenceDirectionName, IsAddedToViewer = true };
            axis.AddLine(start, end);
            return axis;
        }

        /// <summary>Redraws where the panorama's cut meets the moved object: nothing is drawn here.</summary>
        public static void UpdatePanoramaIntersectionLineRenderEffect(ViewerObject obj)
        {
        }

        /// <summary>Puts the implants' labels next to where the implants now stand: no label is drawn here.</summary>
        public static void UpdateImplantTextObjects()
        {
        }

        /// <summary>Puts the anchor pins' labels next to where the pins now stand: no label is drawn here.</summary>
        public static void UpdateAnchorPinTextObjects()
        {
        }

        /// <summary>The points of the space rulers are to be measured anew: no ruler is drawn here.</summary>
        public static void OnActionInvalidatedSpaceRulerPoints()
        {
        }

        /// <summary>Takes the object's copies out of the open views of the kinds; a null object is ignored.</summary>
        public static void RemoveObjectFromViews(ViewerObject obj, ImplantPlanningViewTypeCollection viewTypes)
        {
            if (obj == null)
                return;
            foreach (ImplantPlanningView view in OpenedImplantPlanningViews)
                if (viewTypes.Contains(view.ImplantPlanningViewType))
                    view.RemoveObject(obj);
        }

        /// <summary>Shows the object in the open views of the kinds (each makes its copy once); a null object is ignored.</summary>
        public static void AddObjectToSecondaryViews(ViewerObject obj, ImplantPlanningViewTypeCollection viewTypes)
        {
            if (obj == null)
                return;
            foreach (ImplantPlanningView view in OpenedImplantPlanningViews)
                if (viewTypes.Contains(view.ImplantPlanningViewType))
                    view.AddObject(obj);
        }

        /// <summary>The second 3D view of the planning, which shows a second DICOM volume; null while none is open.</summary>
        public static ImplantPlanningView Second3DViewControlWithDICOMData { get; set; }

        /// <summary>Sets the slice thickness (mm) of the open views of the kinds.</summary>
        public static void SetSliceThickness(ImplantPlanningViewTypeCollection viewTypes, double thickness)
        {
            foreach (ImplantPlanningView view in OpenedImplantPlanningViews)
            {
                if (viewTypes.Contains(view.ImplantPlanningViewType))
                    view.SliceThickness = thickness;
            }
        }

        /// <summary>The planned case's nerve canal of the side, or null while none is defined.</summary>
        public static ImplantPlanningNerveObject LeftNerve => Jaw?.AllPartsOfType(ToothPartType.MandibularNerveLeft).Find(p => p is ImplantPlanningNerveObject) as ImplantPlanningNerveObject;

        public static ImplantPlanningNerveObject RightNerve => Jaw?.AllPartsOfType(ToothPartType.MandibularNerveRight).Find(p => p is ImplantPlanningNerveObject) as ImplantPlanningNerveObject;

        public static bool MandibularNerveAvailable(NerveType side)
        {
            return (side == NerveType.Left ? LeftNerve : RightNerve) != null;
        }

        /// <summary>A nerve canal runs in the lower jaw: it can be defined for a lower tooth.</summary>
        public static bool NerveDefinitionPossible(Tooth tooth)
        {
            return tooth?.IsLower == true;
        }

        /// <summary>An implant planned in a lower tooth needs the canal defined.</summary>
        public static bool NerveDefinitionRequired(Tooth tooth)
        {
            return NerveDefinitionPossible(tooth) && HasImplant(tooth);
        }

        public static bool NerveDefinitionOptional(Tooth tooth)
        {
            return NerveDefinitionPossible(tooth) && !NerveDefinitionRequired(tooth);
        }

        /// <summary>Whether a planned tooth on the side (lower left: quadrant 3, lower right: 4) needs the canal.</summary>
        public static bool NerveDefinitionRequired(NerveType side)
        {
            return TeethOfJawThatIsCurrentlyPlannedOn.Exists(t => IsOnSide(t, side) && NerveDefinitionRequired(t));
        }

        public static bool NerveDefinitionPossible(NerveType side)
        {
            return TeethOfJawThatIsCurrentlyPlannedOn.Exists(t => IsOnSide(t, side) && NerveDefinitionPossible(t));
        }

        private static bool IsOnSide(Tooth tooth, NerveType side)
        {
            return tooth.ToothNumber / 10 == (side == NerveType.Left ? 3 : 4);
        }

        /// <summary>The open view that shows the object as its copy, or null for an object of the case's own scene.</summary>
        public static ImplantPlanningView GetImplantPlanningViewOfSecondaryViewerObject(ViewerObject obj)
        {
            return OpenedImplantPlanningViews.Find(v => v.GetPrimary(obj) != null);
        }

        // No fields of WPF types: a class holding one cannot be loaded where WPF does not run.

        /// <summary>The application's main window: none here (nothing is shown).</summary>
        public static System.Windows.Window DentalCADWindow => null;

        /// <summary>The main window's content area: none here.</summary>
        public static System.Windows.Controls.ContentControl OverallContentContainer => null;

        /// <summary>The panel holding the primary viewer: none here.</summary>
        public static System.Windows.Controls.Panel PrimaryViewerContainer => null;

        /// <summary>Starts the implant planning of the jaw in the window once: it becomes the jaw planned on (no view is opened here).</summary>
        public static void InitializeImplantPlanningIfRequired(System.Windows.Window window, Scene scene, Jaw jaw, System.Windows.Controls.Panel viewerContainer, System.Windows.Controls.ContentControl contentContainer)
        {
            if (Jaw == null)
                Jaw = jaw;
        }

        /// <summary>The collision hull and the safety zone follow the pin (its placement); a missing one is skipped.</summary>
        public static void UpdateCollisionHullAndSafetyDistanceObject(ToothPart pin, ViewerObject collisionHull, ToothPart safetyDistanceObject)
        {
            if (pin == null)
                return;
            if (collisionHull != null)
                collisionHull.MatrixToWorld = pin.MatrixToWorld;
            if (safetyDistanceObject != null)
                safetyDistanceObject.MatrixToWorld = pin.MatrixToWorld;
        }

        /// <summary>The open views' copies of the planned case's parts take their part's placement again.</summary>
        public static void ResynchronizeToothPartsInOpenedSecondaryViews()
        {
            if (Jaw == null)
                return;
            foreach (ImplantPlanningView view in OpenedImplantPlanningViews)
                foreach (ToothPart part in Jaw.AllParts)
                {
                    ViewerObject secondary = view.GetSecondary(part);
                    if (secondary != null)
                        secondary.MatrixToWorld = part.MatrixToWorld;
                }
        }

        /// <summary>The implant (or pin) the planning views focus on, or null.</summary>
        public static ImplantPlanningToothPart FocusedImplant { get; set; }

        /// <summary>Any planning part of the planned case that can take the focus (not disposed, on a tooth), or null.</summary>
        public static ImplantPlanningToothPart GetArbitraryImplantPlanningPartToFocus()
        {
            return Jaw?.AllParts.OfType<ImplantPlanningToothPart>().FirstOrDefault(p => !p.IsDisposedViewerObject && p.Tooth != null);
        }

        /// <summary>The anchor pins of the planned case.</summary>
        public static List<AnchorPin> AnchorPins => Jaw == null ? new List<AnchorPin>() : Jaw.AllParts.OfType<AnchorPin>().Distinct().ToList();

        /// <summary>The planned implants of the planned case.</summary>
        public static List<ImplantPlanning.PlanningImplant> PlanningImplants => Jaw == null ? new List<ImplantPlanning.PlanningImplant>() : Jaw.AllParts.OfType<ImplantPlanning.PlanningImplant>().Distinct().ToList();

        /// <summary>Where the part's mesh is kept in the project directory: a file named after its part type.</summary>
        public static string GetFilePathOfProsthesisMesh(ToothPart part, string projectDir)
        {
            return System.IO.Path.Combine(projectDir ?? "", part.PartType + ".stl");
        }

        /// <summary>The anchor pins on the teeth (each once): those the user can select in a step on them.</summary>
        public static List<AnchorPin> GetSelectableAnchorPins(List<Tooth> teeth)
        {
            return teeth.SelectMany(t => t.Parts).OfType<AnchorPin>().Distinct().ToList();
        }

        /// <summary>The configuration the tooth's part was loaded from, or null.</summary>
        private static ImplantConfig ConfigOf(Tooth tooth, ToothPart part)
        {
            return tooth?.ImplantConfigSetup?.CurrentImplantConfigSetup.Find(s => s.ToothPartLoadedFromThisConfig == part)?.ImplantConfig;
        }

        /// <summary>
        /// A library part's coordinate system in world coordinates: its library occlusal axis, its file's x axis and its
        /// reference point (its file's origin), each carried through the matrix of its loading and its placement.
        /// </summary>
        private static bool CoordinateSystemOf(ToothPart part, ImplantConfig config, out Vec3? axis, out Vec3? secondAxis, out Vec3? referencePoint)
        {
            axis = secondAxis = referencePoint = null;
            if (part == null)
                return false;
            Matrix4 toWorld = (part.GetMeshData_Matrix4("ImplantMatrixOnFileLoad") ?? Matrix4.Identity) * part.MatrixToWorld;
            axis = toWorld.MultDirMatrix(config != null ? config.SelectedAxisOcclusal : Vec3.AxisZ).GetNormalized();
            secondAxis = toWorld.MultDirMatrix(Vec3.AxisX).GetNormalized();
            referencePoint = toWorld.Mult(Vec3.Zero);
            return true;
        }

        /// <summary>The coordinate system of the tooth's part of the type where it stands now; false when the tooth has no such part. The flag (of its copy in a view) changes nothing: the views' copies stand where their parts do.</summary>
        public static bool GetReferenceCoordinateSystemForCurrentPosition(Tooth tooth, bool inSecondaryView, ToothPartType type, out Vec3? axis, out Vec3? secondAxis, out Vec3? referencePoint)
        {
            ToothPart part = tooth?[type];
            return CoordinateSystemOf(part, ConfigOf(tooth, part), out axis, out secondAxis, out referencePoint);
        }

        public static bool GetReferenceAxisOcclusalForCurrentPosition(Tooth tooth, bool inSecondaryView, ToothPartType type, out Vec3? axis)
        {
            return GetReferenceCoordinateSystemForCurrentPosition(tooth, inSecondaryView, type, out axis, out _, out _);
        }

        /// <summary>
        /// The coordinate system of the topmost library part of the tooth's implant system (its prosthetic axis). The
        /// angulated axis is the top part's screw channel's; the stand-in's library parts carry no other, so it is the same.
        /// </summary>
        public static bool GetReferenceCoordinateSystemOfTopLibraryPart(Tooth tooth, ref Vec3? axis, ref Vec3? secondAxis, ref Vec3? referencePoint, bool angulated)
        {
            ImplantLibraryUtility.ImplantConfigSet top = tooth?.ImplantConfigSetup?.TopMost;
            if (top == null || !CoordinateSystemOf(top.ToothPartLoadedFromThisConfig, top.ImplantConfig, out Vec3? a, out Vec3? s, out Vec3? r))
                return false;
            axis = a;
            secondAxis = s;
            referencePoint = r;
            return true;
        }

        public static bool GetReferenceAxisOcclusalOfTopLibraryPart(Tooth tooth, ref Vec3? axis, bool angulated)
        {
            Vec3? secondAxis = null, referencePoint = null;
            return GetReferenceCoordinateSystemOfTopLibraryPart(tooth, ref axis, ref secondAxis, ref referencePoint, angulated);
        }

        /// <summary>Whether the implant's axis and the prosthetic axis of the top part of its system differ (by more than 1e-6).</summary>
        public static bool ImplantInsertionDirectionDiffersFromTopPartProstheticAxis(ImplantPlanning.PlanningImplant implant)
        {
            Vec3? implantAxis = null, topAxis = null;
            if (implant?.Tooth == null || !GetReferenceAxisOcclusalForCurrentPosition(implant.Tooth, false, ToothPartType.ImplantForImplantPlanning, out implantAxis)
                || !GetReferenceAxisOcclusalOfTopLibraryPart(implant.Tooth, ref topAxis, false))
                return false;
            return !implantAxis.Value.isAlmostEqual(topAxis.Value);
        }

        /// <summary>Moves the implant with everything attached to it, its collision hull and safety zone, and its tooth's sleeve with what hangs on it, each once.</summary>
        public static void TransformImplantAndSleeveExplicitly(ImplantPlanning.PlanningImplant implant, Matrix4 transformation)
        {
            if (implant == null)
                return;
            var moving = new List<ViewerObject> { implant };
            moving.AddRange(implant.ChildObjectsRecursive);
            moving.Add(implant.CollisionHullObject_InternalForCollisionDetection);
            moving.Add(implant.SafetyDistanceObject);
            ToothPart sleeve = implant.Tooth?[ToothPartType.SleeveMesh];
            if (sleeve != null)
            {
                moving.Add(sleeve);
                moving.AddRange(sleeve.ChildObjectsRecursive);
            }
            foreach (ViewerObject obj in moving.Where(o => o != null).Distinct())
                obj.MatrixToWorld = obj.MatrixToWorld * transformation;
        }

        /// <summary>Whether a sleeve is chosen for the tooth.</summary>
        public static bool HasSleeve(Tooth tooth)
        {
            return tooth?.SurgicalGuideConfiguration?.Sleeve != null;
        }

        /// <summary>A direction arrow for the implant: a line along its axis (see UpdateImplantDirectionInPrimaryCanvasObject), shown in the scene's viewer.</summary>
        public static CanvasObject CreateImplantDirection(Scene scene, Jaw jaw, ImplantPlanning.PlanningImplant implant)
        {
            var direction = new CanvasObject(scene == null ? null : (Viewer)scene) { Name = "ImplantDirection" };
            SetImplantDirectionLine(direction, implant);
            return direction;
        }

        /// <summary>The line of an implant's direction arrow: from its reference point out along its axis, as long as the implant is along it.</summary>
        private static void SetImplantDirectionLine(CanvasObject direction, ImplantPlanning.PlanningImplant implant)
        {
            direction.Clear();
            direction.MatrixToWorld = Matrix4.Identity;
            if (!GetReferenceCoordinateSystemForCurrentPosition(implant.Tooth, false, ToothPartType.ImplantForImplantPlanning, out Vec3? axis, out _, out Vec3? reference))
            {
                axis = implant.AxisUp;
                reference = implant.GetCenter();
            }
            Vec3[] vertices = implant.GetVerticesInWorld();
            double length = vertices.Length == 0 ? 0 : vertices.Max(v => v.Dot(axis.Value)) - vertices.Min(v => v.Dot(axis.Value));
            direction.AddLine(reference.Value, reference.Value + axis.Value * length);
        }

        /// <summary>The implant's direction arrow (in the jaw's planning data) follows the implant.</summary>
        public static void UpdateImplantDirectionInPrimaryCanvasObject(ImplantPlanning.PlanningImplant implant)
        {
            Jaw jaw = implant?.Jaw ?? Jaw;
            if (jaw?.ImplantPlanningData == null || implant == null || !jaw.ImplantPlanningData.ImplantDirectionObjects.TryGetValue(implant, out CanvasObject direction) || direction == null)
                return;
            SetImplantDirectionLine(direction, implant);
        }

        /// <summary>The open views show the implants' direction arrows anew (a fresh copy of each).</summary>
        public static void UpdateImplantDirectionObjectsInAllSecondaryViews()
        {
            if (Jaw?.ImplantPlanningData == null)
                return;
            foreach (ImplantPlanningView view in OpenedImplantPlanningViews)
                foreach (CanvasObject direction in Jaw.ImplantPlanningData.ImplantDirectionObjects.Values.Where(d => d != null))
                {
                    view.RemoveObject(direction);
                    view.AddObject(direction);
                }
        }

        /// <summary>Puts the implant's label next to where it now stands: no label is drawn here.</summary>
        public static void UpdateImplantTextObject(ImplantPlanning.PlanningImplant implant, bool updateDifferences)
        {
        }

        /// <summary>The teeth whose implant or pin the views may focus: the teeth of the jaw planned on and the anchor pins' own teeth.</summary>
        public static List<Tooth> TeethThatMayBeFocused => TeethOfJawThatIsCurrentlyPlannedOn.Concat(AnchorPins.Select(p => p.ArtificialTooth)).Where(t => t != null).Distinct().ToList();

        /// <summary>Raised when the planning changed in a way the planning's conditions (steps offered, checks) depend on.</summary>
        public static event System.EventHandler ImplantPlanningConditionsChanged;

        public static void OnImplantPlanningConditionsChanged(object sender)
        {
            ImplantPlanningConditionsChanged?.Invoke(sender, System.EventArgs.Empty);
        }

        /// <summary>With add, the views' copies of the object follow its visibility and opacity; else no longer.</summary>
        public static void AddOrRemoveVisibilityOrOpacityChangedEventToViewerObject(ViewerObject obj, bool add)
        {
            if (obj == null)
                return;
            obj.OnVisibilityChanged -= SynchronizeSecondariesVisibilityAndOpacity;
            if (add)
                obj.OnVisibilityChanged += SynchronizeSecondariesVisibilityAndOpacity;
        }

        private static void SynchronizeSecondariesVisibilityAndOpacity(ViewerObject obj)
        {
            foreach (ImplantPlanningView view in OpenedImplantPlanningViews)
            {
                ViewerObject secondary = view.GetSecondary(obj);
                if (secondary != null)
                {
                    secondary.Visible = obj.Visible;
                    secondary.Opacity = obj.Opacity;
                }
            }
        }

        /// <summary>The arrangement of the views the current step shows.</summary>
        public static ImplantPlanningVisualizationPreset CurrentImplantPlanningVisualizationPreset { get; set; }

        /// <summary>Whether the user may change the jaw ridge curve (while its step runs).</summary>
        public static bool AllowJawRidgeModification { get; set; }

        /// <summary>The edit handle of the jaw ridge curve, or null.</summary>
        public static ImplantJawRidgeSplineCurveController ImplantJawRidgeSplineCurveController { get; set; }

        /// <summary>The user's arrangements of the planning views per step.</summary>
        public static ImplantPlanningViewUserArrangements ImplantPlanningViewUserArrangements { get; } = new ImplantPlanningViewUserArrangements();

        private static readonly Dictionary<ViewerObject, double> s_OpacitiesBeforeReduction = new Dictionary<ViewerObject, double>();

        /// <summary>The scene's objects other than the given ones (and, with inSecondaryViews, their copies in the open views) are drawn at the opacity; ResetOpacityOfSceneViewerObjects gives theirs back.</summary>
        public static void ReduceOpacityOfSceneViewerObjects(List<ViewerObject> except, double opacity, bool inSecondaryViews)
        {
            var objects = new List<ViewerObject>();
            foreach (ViewerObject obj in ScenePrimary?.ViewerObjects ?? new List<ViewerObject>())
            {
                if (except != null && except.Contains(obj))
                    continue;
                objects.Add(obj);
                if (inSecondaryViews)
                    objects.AddRange(OpenedImplantPlanningViews.Select(v => v.GetSecondary(obj)).Where(s => s != null));
            }
            foreach (ViewerObject obj in objects)
            {
                if (!s_OpacitiesBeforeReduction.ContainsKey(obj))
                    s_OpacitiesBeforeReduction[obj] = obj.Opacity;
                obj.Opacity = opacity;
            }
        }

        public static void ResetOpacityOfSceneViewerObjects()
        {
            foreach (KeyValuePair<ViewerObject, double> pair in s_OpacitiesBeforeReduction)
                pair.Key.Opacity = pair.Value;
            s_OpacitiesBeforeReduction.Clear();
        }

        /// <summary>A step meant for one jaw that runs for teeth of both (jaw null) stops at an attached debugger; otherwise it goes on.</summary>
        public static void SanityCheckIfProcessorIsRunningForOneJawOtherwiseExceptionWithAttachedDebugger(string processorName, bool? teethAreLowerOrUpper)
        {
            if (teethAreLowerOrUpper == null && System.Diagnostics.Debugger.IsAttached)
                throw new System.InvalidOperationException(processorName + " runs for the teeth of both jaws");
        }

        public delegate void OnCloseImplantPlanningViewEventHandler(object sender, ImplantPlanningEventArgs e);

        /// <summary>Raised when an implant planning view is closed.</summary>
        public static event OnCloseImplantPlanningViewEventHandler CloseImplantPlanningViewEvent;

        /// <summary>Whether every tooth has its jaw's scan data that backward planning needs (RequiredToothPartsForBackwardPlanning), the DICOM volume aside; false without teeth.</summary>
        public static bool HasRequiredToothPartsForBackwardPlanningExceptDicomObject(List<Tooth> teeth)
        {
            if (teeth == null || teeth.Count == 0)
                return false;
            return teeth.All(t => t.Jaw != null && t.Jaw.AllPartsOfTypes(ToothPartTypeCollection.RequiredToothPartsForBackwardPlanning).Count > 0);
        }

        /// <summary>Whether the object is the cut texture (in the case's scene) of an open view.</summary>
        public static bool IsCutTextureObjectInPrimaryScene(ViewerObject obj)
        {
            return obj != null && OpenedImplantPlanningViews.Exists(v => ReferenceEquals(v.CutTextureObjectPrimary, obj));
        }

        /// <summary>The open view whose cut texture (in the case's scene) the object is, or null.</summary>
        public static ImplantPlanningView GetImplantPlanningViewFromCutTextureObjectPrimary(ViewerObject obj)
        {
            return obj == null ? null : OpenedImplantPlanningViews.Find(v => ReferenceEquals(v.CutTextureObjectPrimary, obj));
        }

        /// <summary>Whether the tooth's sleeve has its pillar (the pillar step made it).</summary>
        public static bool HasSleevePillar(Tooth tooth)
        {
            return tooth?[ToothPartType.ImplantPlanningSleevePillarStructure] != null;
        }

        public static void DeselectAllAnchorPins()
        {
            foreach (AnchorPin pin in AnchorPins)
                pin.IsSelected = false;
        }

        /// <summary>Whether the planning's secondary views may not be opened (false: they may).</summary>
        public static bool DisallowOpeningOfSecondaryViews { get; set; }
    }
}
