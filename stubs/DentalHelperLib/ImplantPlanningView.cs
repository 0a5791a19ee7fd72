// Stand-in for the CAD host's DentalHelperLib.ImplantPlanningView (a 2D/3D view of the implant
// planning, showing its own copies, "secondaries", of the case's objects); not the host's code.
// Nothing is shown; a view holds the copies added to it.
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib
{
    public class ImplantPlanningView
    {
        public ImplantPlanningView(ImplantPlanningViewType viewType)
        {
            ImplantPlanningViewType = viewType;
        }

        public ImplantPlanningViewType ImplantPlanningViewType { get; }

        /// <summary>The view's copy of the object, or null when the view shows none.</summary>
        public ViewerObject GetSecondary(ViewerObject primary)
        {
            return primary != null && m_Secondaries.TryGetValue(primary, out ViewerObject secondary) ? secondary : null;
        }

        /// <summary>The view's copy of the case's DICOM volume, or null when the view shows none.</summary>
        public DicomScan DicomObject { get; set; }

        private readonly Dictionary<ViewerObject, ViewerObject> m_Secondaries = new Dictionary<ViewerObject, ViewerObject>();

        /// <summary>Panoramic views show the case unrolled along the jaw's curve.</summary>
        public bool IsPanoramic => ImplantPlanningViewType == ImplantPlanningViewType.Panoramic;

        /// <summary>Shows the object in the view: its copy there (a copy of its mesh and placement), made once.</summary>
        public unsafe ViewerObject AddObject(ViewerObject primary)
        {
            if (primary == null)
                return null;
            ViewerObject secondary = GetSecondary(primary);
            if (secondary == null)
            {
                secondary = new ViewerObject { Name = primary.Name, MatrixToWorld = primary.MatrixToWorld };
                secondary.SetMesh(DentalBase.IMesh.Copy(primary.GetMesh()));
                m_Secondaries[primary] = secondary;
            }
            return secondary;
        }

        /// <summary>Takes the object's copy out of the view.</summary>
        public void RemoveObject(ViewerObject primary)
        {
            ViewerObject secondary = GetSecondary(primary);
            if (secondary == null)
                return;
            m_Secondaries.Remove(primary);
            secondary.Dispose();
        }

        /// <summary>The ways the view shows the volume.</summary>
        public List<VoxelationObject.VisualizationMode> VisualizationModes { get; private set; } = new List<VoxelationObject.VisualizationMode>();

        public void SetVisualizationModes(List<VoxelationObject.VisualizationMode> modes)
        {
            VisualizationModes = new List<VoxelationObject.VisualizationMode>(modes);
        }

        /// <summary>The object the view draws its cut through the volume on.</summary>
        public ViewerObject CutTextureObject { get; } = new ViewerObject();

        /// <summary>How often the view was redrawn (nothing is drawn here).</summary>
        public int ViewUpdates { get; private set; }

        public void UpdateView(bool recalculate)
        {
            ViewUpdates++;
        }

        /// <summary>The view's own scene (it holds the objects only this view shows).</summary>
        public Scene SceneSecondary { get; } = new Scene();

        /// <summary>How the view shows the volume.</summary>
        public VoxelationObject.VisualizationMode DicomVisualizationMode { get; set; }

        /// <summary>The case's object the view's copy stands for, or null when the object is no copy of this view.</summary>
        public ViewerObject GetPrimary(ViewerObject secondary)
        {
            foreach (KeyValuePair<ViewerObject, ViewerObject> pair in m_Secondaries)
            {
                if (ReferenceEquals(pair.Value, secondary))
                    return pair.Key;
            }
            return null;
        }

        /// <summary>How thick (mm) the view's slice through the volume is.</summary>
        public double SliceThickness { get; set; }

        /// <summary>The view's copies of the implants' direction arrows take their arrows' placement.</summary>
        public void UpdateImplantDirections()
        {
            if (ImplantPlanningHelper.Jaw?.ImplantPlanningData == null)
                return;
            foreach (CanvasObject direction in ImplantPlanningHelper.Jaw.ImplantPlanningData.ImplantDirectionObjects.Values)
            {
                ViewerObject secondary = GetSecondary(direction);
                if (secondary != null)
                    secondary.MatrixToWorld = direction.MatrixToWorld;
            }
        }

        /// <summary>The point the view is centered on (its slices cut through it).</summary>
        public Vec3 FocusPosition { get; private set; } = Vec3.NaN;

        public void SetFocusToPosition(Vec3 position)
        {
            FocusPosition = position;
        }

        /// <summary>The view centers on the focused implant (and, with redraw, is redrawn); the slices of an implant-dependent view follow it.</summary>
        public void UpdateImplantFocus(bool moveSlices, bool redraw)
        {
            if (ImplantPlanningHelper.FocusedImplant != null && !ImplantPlanningHelper.FocusedImplant.IsDisposedViewerObject)
                SetFocusToPosition(ImplantPlanningHelper.FocusedImplant.GetCenter());
            if (redraw)
                UpdateView(false);
        }

        /// <summary>Whether the view's cut is aligned with the focused implant (the views along its directions).</summary>
        public bool IsImplantDependent => ImplantPlanningViewTypeCollection.DirectionAlignedWithCustom.Contains(ImplantPlanningViewType);

        /// <summary>Whether the view hides its cursor indicator (while a step previews a placement).</summary>
        public bool HideCursorIndicator { get; set; }

        /// <summary>How a point of the view is carried to the case's scene.</summary>
        public enum ProjectionOption
        {
            Projection3d,
            ViewPlane,
        }

        /// <summary>The view's cut texture as an object of the case's own scene (the object a click on the cut lands on there).</summary>
        public ViewerObject CutTextureObjectPrimary { get; } = new ViewerObject();

        /// <summary>The case-scene point of a point of the view: the view's copies stand where their objects do, so it is the point itself.</summary>
        public Vec3 GetPrimaryCoordinate(Vec3 secondary, ProjectionOption projection)
        {
            return secondary;
        }

        /// <summary>The view's point of a point of the case's scene: the point itself (see GetPrimaryCoordinate).</summary>
        public Vec3 GetSecondaryCoordinate(Vec3 primary)
        {
            return primary;
        }

        /// <summary>The view's direction to its right (in its scene); set by the view's layout.</summary>
        public Vec3 SecondaryDirectionRight { get; set; } = new Vec3(1, 0, 0);

        /// <summary>The case's own scene (the one the view copies its objects from).</summary>
        public Scene ScenePrimary => ImplantPlanningHelper.ScenePrimary;

        /// <summary>The view's copy of the part, when the copy is a tooth part itself.</summary>
        public ToothPart GetSecondary(ToothPart primary)
        {
            return GetSecondary((ViewerObject)primary) as ToothPart;
        }

        /// <summary>The nearest visible tooth part of the view's scene that the ray hits, leaving out the parts of the types given; null when none is hit.</summary>
        public ToothPart GetFirstVisibleAndIntersectedToothPartUnderMouseRay(ToothPartTypeCollection ignoredTypes, Ray ray)
        {
            ToothPart nearest = null;
            double nearestDistance = double.PositiveInfinity;
            foreach (ViewerObject obj in SceneSecondary.ViewerObjects)
            {
                var part = obj as ToothPart;
                if (part == null || !part.Visible || (ignoredTypes != null && ignoredTypes.Contains(part.PartType)))
                    continue;
                ObjectPartInfo hit = part.findRayIntersection(ray);
                if (hit != null && hit.LocationGlobal.distanceTo(ray.Origin) < nearestDistance)
                {
                    nearest = part;
                    nearestDistance = hit.LocationGlobal.distanceTo(ray.Origin);
                }
            }
            return nearest;
        }
    }
}
