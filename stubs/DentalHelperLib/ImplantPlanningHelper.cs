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
    }
}
