/*
 * Manages the reduction mask cubes for one processor: it creates them, restores them from saved
 * data, tracks which one is selected, and removes them. It also mirrors each mask into every open
 * non-panoramic implant-planning view. ReductionMasks is the list of live masks, and
 * ReductionDirections maps each mask to its world Z direction; add and remove paths keep the two
 * in step. Shape edit events refresh mask meshes and directions. Each structural or geometric
 * change ends in OnAnythingChangedThatRequiresRecalculation, which refreshes the validity messages
 * before raising the event. Static overloads build temporary masks from BoneReductionMask data to
 * derive cutting planes, then clean up and dispose them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalConfig;
using DentalConstruction;
using DentalData;
using DentalHelperLib;
using static DentalHelperLib.ImplantPlanningHelper;
using Tuple_Vec3Vec3 = System.Tuple<DentalBaseDotNet.Vec3, DentalBaseDotNet.Vec3>;

namespace DentalProcessors
{
    public partial class ReductionProfileController : IDisposable
    {
        /// <summary>
        /// True from create until cancel, and reported by pending().
        /// </summary>
        private bool _pending;
        private float m_TopOffset;
        private float m_BottomOffset;
        private IProcessor m_processor;
        private ToothPart m_toothPartToWorkOn;
        /// <summary>
        /// The mask last passed to SetActiveBoneReductionMask; it is cleared when that mask is
        /// removed or editing is turned off.
        /// </summary>
        private ReductionMaskCube m_activeMask;
        private bool m_MaskEditingEnabled;

        public UndoRedoControlInformation m_maskUndoRedoControlInformation { get; set; } = new UndoRedoControlInformation();
        public ObservableCollection<ReductionMaskCube> ReductionMasks { get; set; } = new ObservableCollection<ReductionMaskCube>();
        /// <summary>
        /// Each mask's shape Z axis in world space. Restore adds the entry, UpdateAllMasks
        /// refreshes it, and removal deletes it.
        /// </summary>
        public Dictionary<ReductionMaskCube, Vec3> ReductionDirections { get; set; } = new Dictionary<ReductionMaskCube, Vec3>();

        public event MaskCubePlacementFinishedEventHandler MaskCubePlacementFinished;
        public event MaskRemovedEventHandler MaskRemoved;
        public event MaskAddedEventHandler MaskAdded;
        public event AnythingChangedDelegate AnythingChangedThatRequiresRecalculation;

        /// <summary>
        /// Adds every existing mask to a newly opened planning view, skipping panoramic views, so
        /// new views show masks created earlier.
        /// </summary>
        public void OnOpenImplantPlanningView(object sender, ImplantPlanningEventArgs implant_planning_event_args)
        {
            if (implant_planning_event_args != null)
            {
                ImplantPlanningView ipv = implant_planning_event_args.ipv;
                if (ipv != null && !ipv.IsPanoramic)
                {
                    foreach (ReductionMaskCube GingivaMask in ReductionMasks)
                    {
                        AddMaskToSecondaryView(implant_planning_event_args.ipv, GingivaMask);
                    }
                }
            }
        }

        /// <summary>
        /// Subscribes to the static OpenImplantPlanningViewEvent; Dispose or the finalizer
        /// unsubscribes, otherwise the static event keeps this instance reachable.
        /// </summary>
        public ReductionProfileController(IProcessor processor)
        {
            m_TopOffset = 0f;
            m_BottomOffset = 0f;
            m_toothPartToWorkOn = null;
            m_activeMask = null;
            m_MaskEditingEnabled = true;
            _pending = false;
            m_processor = processor;
            ImplantPlanningHelper.OpenImplantPlanningViewEvent += new ImplantPlanningHelper.OnOpenImplantPlanningViewEventHandler(OnOpenImplantPlanningView);
        }

        /// <summary>
        /// Runs only if Dispose() was not called, because Dispose() suppresses finalization.
        /// </summary>
        ~ReductionProfileController()
        {
            Dispose(false);
        }

        private void ReleaseManaged()
        {
            ImplantPlanningHelper.OpenImplantPlanningViewEvent -= new ImplantPlanningHelper.OnOpenImplantPlanningViewEventHandler(OnOpenImplantPlanningView);
            RemoveAllMasks();
        }

        private void ReleaseOnFinalize()
        {
            ImplantPlanningHelper.OpenImplantPlanningViewEvent -= new ImplantPlanningHelper.OnOpenImplantPlanningViewEventHandler(OnOpenImplantPlanningView);
            RemoveAllMasks();
        }

        /// <summary>
        /// Both branches unsubscribe and remove all masks, so disposing and finalizing do the same
        /// cleanup.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseManaged();
            }
            else
            {
                ReleaseOnFinalize();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Collects the vanishing masks first and removes them afterwards, since removing items
        /// while enumerating ReductionMasks would invalidate the enumeration. It does not raise the
        /// recalculation event itself; callers such as OnShapeChangeCompleted follow with
        /// UpdateAllMasks.
        /// </summary>
        public void RemoveMasksWithNotEnoughPoints()
        {
            List<ReductionMaskCube> vanishingMasks = new List<ReductionMaskCube>();
            foreach (ReductionMaskCube reductionMaskCube in ReductionMasks)
            {
                if (reductionMaskCube.vanishes())
                {
                    vanishingMasks.Add(reductionMaskCube);
                }
            }
            foreach (ReductionMaskCube mask in vanishingMasks)
            {
                RemoveMaskWithouValidityUpdate(mask);
            }
        }

        /// <summary>
        /// Does nothing unless the mask was in ReductionMasks, so removing the same mask twice is
        /// harmless. The steps clear the active reference, the direction entry and the undo/redo
        /// part, run cleanup, take the mask out of the views (raising MaskRemoved), and finally
        /// dispose it. Dispose comes last because the earlier steps still use the mask and its
        /// shape.
        /// </summary>
        public void RemoveMaskWithouValidityUpdate(ReductionMaskCube mask)
        {
            if (ReductionMasks.Remove(mask))
            {
                if (m_activeMask == mask)
                {
                    m_activeMask = null;
                }
                ReductionDirections.Remove(mask);
                m_maskUndoRedoControlInformation.RemovePart(mask.shape);
                mask.cleanup(m_processor);
                RemoveProfileFromViews(mask);
                mask?.Dispose();
            }
        }

        /// <summary>
        /// The stored active mask always takes the argument, but while editing is disabled no mask
        /// ends up selected. Example: editing off, A already active, SetActiveBoneReductionMask(A)
        /// leaves activeMaskChanged false, but deselectAll is true, so every mask is deselected and
        /// the colors refresh.
        /// </summary>
        public void SetActiveBoneReductionMask(ReductionMaskCube activeMask)
        {
            bool activeMaskChanged = m_activeMask != activeMask;
            m_activeMask = activeMask;
            bool deselectAll = false;
            if (!m_MaskEditingEnabled)
            {
                // Clears only the local copy, so m_activeMask still remembers the choice if
                // editing is turned back on.
                activeMask = null;
                deselectAll = m_activeMask != null;
            }
            if (activeMaskChanged || deselectAll)
            {
                foreach (ReductionMaskCube reductionMaskCube in ReductionMasks)
                {
                    reductionMaskCube.selected = reductionMaskCube == activeMask;
                }
                UpdateMaskMarginColors();
            }
        }

        /// <summary>
        /// Each mask redraws its margin from the controller-wide editing flag, not from its own
        /// selected state.
        /// </summary>
        public void UpdateMaskMarginColors()
        {
            foreach (ReductionMaskCube reductionMaskCube in ReductionMasks)
            {
                bool gingivaMaskEditingEnabled = m_MaskEditingEnabled;
                reductionMaskCube.update_appearance(gingivaMaskEditingEnabled);
            }
        }

        /// <summary>
        /// Same as the quiet removal, but it also refreshes the validity messages and notifies
        /// subscribers.
        /// </summary>
        public void RemoveMask(ReductionMaskCube rmc)
        {
            RemoveMaskWithouValidityUpdate(rmc);
            OnAnythingChangedThatRequiresRecalculation();
        }

        /// <summary>
        /// Works on a snapshot because each removal changes ReductionMasks. It raises the
        /// recalculation event once at the end, even when there were no masks.
        /// </summary>
        public void RemoveAllMasks()
        {
            List<ReductionMaskCube> masksSnapshot = new List<ReductionMaskCube>();
            foreach (ReductionMaskCube reductionMaskCube in ReductionMasks)
            {
                masksSnapshot.Add(reductionMaskCube);
            }
            foreach (ReductionMaskCube mask in masksSnapshot)
            {
                RemoveMaskWithouValidityUpdate(mask);
                mask?.Dispose();
            }
            OnAnythingChangedThatRequiresRecalculation();
        }

        /// <summary>
        /// Clears selection on every mask before create starts the interactive placement, so no old
        /// mask looks selected during placement.
        /// </summary>
        public void AddBoneReductionMask(ToothPart toothPartToWorkOn, Vec3 direction, Vec3 center)
        {
            foreach (ReductionMaskCube reductionMaskCube in ReductionMasks)
            {
                reductionMaskCube.selected = false;
            }
            SetActiveBoneReductionMask(null);
            create(toothPartToWorkOn, direction, center);
        }

        public bool GingivaMaskEditingEnabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_MaskEditingEnabled;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // Only a real change does anything, so setting the same value twice does not
                // recolor the masks.
                if (m_MaskEditingEnabled != value)
                {
                    m_MaskEditingEnabled = value;
                    if (!value)
                    {
                        // Turning editing off forgets the active mask, so turning it back on
                        // selects nothing until a mask is chosen again. An exception is
                        // SetActiveBoneReductionMask called while editing is off, which stores the
                        // mask so that enabling editing selects it.
                        m_activeMask = null;
                    }
                    foreach (ReductionMaskCube reductionMaskCube in ReductionMasks)
                    {
                        reductionMaskCube.active = m_MaskEditingEnabled;
                        bool selected = m_MaskEditingEnabled && m_activeMask == reductionMaskCube;
                        reductionMaskCube.selected = selected;
                    }
                    UpdateMaskMarginColors();
                }
            }
        }

        public IProcessor GetProcessor()
        {
            return m_processor;
        }

        /// <summary>
        /// Static, so the re-entrancy guard in OnShapeChanged is shared by every controller
        /// instance, not kept per instance.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        private static bool m_lock;

        /// <summary>
        /// Starts interactive placement: it records the tooth part, puts the scene into polygon
        /// selection mode, turns the view to the given direction and center, and limits rotation
        /// around that axis to an angle of 60.
        /// </summary>
        public unsafe virtual void create(ToothPart toothPartToWorkOn, Vec3 direction, Vec3 center)
        {
            _pending = true;
            m_toothPartToWorkOn = toothPartToWorkOn;
            Scene scene = m_processor.GetScene();
            // Detaching the handler before attaching it means repeated create calls leave exactly
            // one subscription.
            scene.OnPolygonSelectionModeDone -= new DentalBaseDotNet.PolygonSelectionModeDoneEventHandler(scene_OnPolygonSelectionModeDone);
            m_processor.GetScene().OnPolygonSelectionModeDone += new DentalBaseDotNet.PolygonSelectionModeDoneEventHandler(scene_OnPolygonSelectionModeDone);
            m_processor.GetScene().PolygonSelectionMode = PolygonSelectionMode.PolygonSelectionMode_On;
            m_processor.GetScene().ViewDirection = direction;
            m_processor.GetScene().ViewCenter = center;
            m_processor.GetScene().SetLimitViewRotationToAxisAndAngle(direction, 60.0);
            OnAnythingChangedThatRequiresRecalculation();
        }

        /// <summary>
        /// Undoes create: it detaches the selection handler, turns polygon selection off and resets
        /// the rotation limit with a zero axis and zero angle. It does not raise the recalculation
        /// event.
        /// </summary>
        public unsafe virtual void cancel()
        {
            _pending = false;
            m_toothPartToWorkOn = null;
            Scene scene = m_processor.GetScene();
            scene.OnPolygonSelectionModeDone -= new DentalBaseDotNet.PolygonSelectionModeDoneEventHandler(scene_OnPolygonSelectionModeDone);
            m_processor.GetScene().PolygonSelectionMode = PolygonSelectionMode.PolygonSelectionMode_Off;
            Scene scene2 = m_processor.GetScene();
            Vec3 a = new Vec3(0.0, 0.0, 0.0);
            scene2.SetLimitViewRotationToAxisAndAngle(a, 0.0);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool pending()
        {
            return _pending;
        }

        /// <summary>
        /// Valid masks get a null Description, which clears any earlier message; invalid ones get
        /// the translated text for the fixed key.
        /// </summary>
        public void UpdateAllReductionMasks()
        {
            foreach (ReductionMaskCube reductionMaskCube in ReductionMasks)
            {
                string description;
                if (reductionMaskCube.is_valid())
                {
                    description = null;
                }
                else
                {
                    string key = "ModelDieWithBoreProcessor.GingivaMaskInvalid";
                    description = ConfigBase.Translation[key];
                }
                reductionMaskCube.Description = description;
            }
        }

        /// <summary>
        /// Interactive variant: the shape is in the viewer and excluded from serialization. Step
        /// edits go to OnShapeChanged, while finished edits and deletions both go to
        /// OnShapeChangeCompleted. The cube is not added to ReductionMasks here.
        /// </summary>
        public unsafe ReductionMaskCube CreateBoneReductionMaskCube(GingivaMaskEditObject* maskEditObject, [MarshalAs(UnmanagedType.U1)] bool isUpperJaw)
        {
            ReductionMaskCube reductionMaskCube = new ReductionMaskCube(m_processor.GetScene(), maskEditObject, isUpperJaw);
            reductionMaskCube.shape.IsAddedToViewer = true;
            reductionMaskCube.shape.SerializationDisabled = true;
            reductionMaskCube.shape.EditActionStepEvent += this.OnShapeChanged;
            reductionMaskCube.shape.EditActionStartEvent += this.OnEditActionStartEvent;
            reductionMaskCube.shape.EditActionFinishedEvent += this.OnShapeChangeCompleted;
            reductionMaskCube.shape.DeleteActionEvent += this.OnShapeChangeCompleted;
            return reductionMaskCube;
        }

        /// <summary>
        /// Only stores the two offsets; neither is read elsewhere in this class.
        /// </summary>
        public void SetReductionMaskOffsets(float bottomOffset, float topOffset)
        {
            m_BottomOffset = bottomOffset;
            m_TopOffset = topOffset;
        }

        /// <summary>
        /// A null source restores nothing. Each restored mask is registered in ReductionMasks,
        /// ReductionDirections and the open views, where MaskAdded is raised. Dictionary.Add throws
        /// if a cube is already a key. No recalculation event is raised here.
        /// </summary>
        public void restoreMasksWithoutInteraction(IEnumerable<BoneReductionMask> masks, [MarshalAs(UnmanagedType.U1)] bool isUpperJaw)
        {
            List<ReductionMaskCube> restoredMasks = new List<ReductionMaskCube>();
            if (masks != null)
            {
                restoredMasks = ReductionProfileController.createProfilesWithoutInteraction(m_processor.GetScene(), masks, isUpperJaw);
            }
            foreach (ReductionMaskCube reductionMaskCube in restoredMasks)
            {
                ReductionMasks.Add(reductionMaskCube);
                ReductionDirections.Add(reductionMaskCube, reductionMaskCube.shape.MatrixToWorld.MultDirMatrix(Vec3.AxisZ));
                AddProfileToViews(reductionMaskCube);
            }
        }

        /// <summary>
        /// Static variant that returns the restored cubes without registering them anywhere; the
        /// caller owns their cleanup and disposal.
        /// </summary>
        public static List<ReductionMaskCube> restoreMasksWithoutInteraction(Scene scene, IEnumerable<BoneReductionMask> masks, [MarshalAs(UnmanagedType.U1)] bool isUpperJaw)
        {
            List<ReductionMaskCube> restoredMasks = new List<ReductionMaskCube>();
            if (masks != null)
            {
                restoredMasks = ReductionProfileController.createProfilesWithoutInteraction(scene, masks, isUpperJaw);
            }
            return restoredMasks;
        }

        /// <summary>
        /// Non-interactive variant: the shape is disabled and no edit handlers are attached, so no
        /// edit events reach this controller from it.
        /// </summary>
        public static unsafe ReductionMaskCube CreateBoneReductionMaskCubeWithoutInteraction(GingivaMaskEditObject* maskEditObject, Scene scene, [MarshalAs(UnmanagedType.U1)] bool isUpperJaw)
        {
            ReductionMaskCube result = new ReductionMaskCube(scene, maskEditObject, isUpperJaw);
            result.shape.IsAddedToViewer = true;
            result.shape.SerializationDisabled = true;
            result.shape.IsEnabled = false;
            return result;
        }

        public List<CPlane> CreatePlanesFromReductionMasks([MarshalAs(UnmanagedType.U1)] bool useBottomOrTop)
        {
            List<CPlane> result = ReductionProfileController.CreatePlanesFromReductionMasks(ReductionMasks, useBottomOrTop);
            return result;
        }

        /// <summary>
        /// Each plane info holds the normal in Item1 and a point on the plane in Item2, and these
        /// go into CPlane in that order. There is one plane per returned info.
        /// </summary>
        public static List<CPlane> CreatePlanesFromReductionMasks(IEnumerable<ReductionMaskCube> masks, [MarshalAs(UnmanagedType.U1)] bool useBottomOrTop)
        {
            List<CPlane> planes = new List<CPlane>();
            foreach (Tuple_Vec3Vec3 planeInfo in CreatePlaneInfosFromReductionMasks(masks, useBottomOrTop))
            {
                Vec3 point = planeInfo.Item2;
                Vec3 normal = planeInfo.Item1;
                CPlane cplane = new CPlane(normal, point);
                planes.Add(cplane);
            }
            return planes;
        }

        /// <summary>
        /// Builds throwaway masks, always with isUpperJaw false, only to derive planes; then it
        /// cleans each up against the scene and disposes it. A null source gives an empty plane
        /// list.
        /// </summary>
        public static List<CPlane> CreatePlanesFromReductionMasks(Scene scene, IEnumerable<BoneReductionMask> masks, [MarshalAs(UnmanagedType.U1)] bool useBottomOrTop)
        {
            List<ReductionMaskCube> temporaryMasks = new List<ReductionMaskCube>();
            if (masks != null)
            {
                temporaryMasks = ReductionProfileController.createProfilesWithoutInteraction(scene, masks, false);
            }
            List<CPlane> result = ReductionProfileController.CreatePlanesFromReductionMasks(temporaryMasks, useBottomOrTop);
            foreach (ReductionMaskCube reductionMaskCube in temporaryMasks)
            {
                reductionMaskCube.cleanup(scene);
                reductionMaskCube?.Dispose();
            }
            temporaryMasks.Clear();
            return result;
        }

        /// <summary>
        /// Same temporary-mask lifetime as the plane overload above, but it returns the raw normal
        /// and point pairs.
        /// </summary>
        public static List<Tuple_Vec3Vec3> CreatePlaneInfosFromReductionMasks(Scene scene, IEnumerable<BoneReductionMask> masks, [MarshalAs(UnmanagedType.U1)] bool useBottomOrTop)
        {
            List<ReductionMaskCube> temporaryMasks = new List<ReductionMaskCube>();
            if (masks != null)
            {
                temporaryMasks = ReductionProfileController.createProfilesWithoutInteraction(scene, masks, false);
            }
            List<Tuple_Vec3Vec3> result = ReductionProfileController.CreatePlaneInfosFromReductionMasks(temporaryMasks, useBottomOrTop);
            foreach (ReductionMaskCube reductionMaskCube in temporaryMasks)
            {
                reductionMaskCube.cleanup(scene);
                reductionMaskCube?.Dispose();
            }
            temporaryMasks.Clear();
            return result;
        }

        public void ShowHideMasks([MarshalAs(UnmanagedType.U1)] bool show)
        {
            foreach (ReductionMaskCube reductionMaskCube in ReductionMasks)
            {
                reductionMaskCube.IsProfileVisible = show;
            }
        }

        /// <summary>
        /// Rebuilds each mesh and recomputes its direction by mapping local Z through the shape's
        /// to-world matrix. Example: a shape rotated so its Z axis points along world -Y stores
        /// (0,-1,0). Afterwards it raises one recalculation event for the whole batch.
        /// </summary>
        public void UpdateAllMasks()
        {
            foreach (ReductionMaskCube reductionMaskCube in ReductionMasks)
            {
                reductionMaskCube.UpdateMesh();
                Dictionary<ReductionMaskCube, Vec3> reductionDirections = ReductionDirections;
                ReductionMaskCube key = reductionMaskCube;
                Matrix4 dirMatrix4x = reductionMaskCube.shape.MatrixToWorld;
                Vec3 value = Vec3.AxisZ;
                reductionDirections[key] = dirMatrix4x.MultDirMatrix(value);
            }
            OnAnythingChangedThatRequiresRecalculation();
        }

        /// <summary>
        /// Left empty; it is subscribed only to match the shape's start-edit event.
        /// </summary>
        private void OnEditActionStartEvent(BasicEditInterface sender)
        {
        }

        /// <summary>
        /// Runs on each edit step. It finds the mask that owns the sender shape with a linear
        /// search, rebuilds that mask's mesh and raises recalculation.
        /// </summary>
        private void OnShapeChanged(BasicEditInterface sender)
        {
            // Any nested step event raised while this one is being handled is skipped.
            if (!m_lock)
            {
                m_lock = true;
                ReductionMaskCube reductionMaskCube = null;
                foreach (ReductionMaskCube reductionMaskCube2 in ReductionMasks)
                {
                    if (reductionMaskCube2.shape.Equals(sender))
                    {
                        reductionMaskCube = reductionMaskCube2;
                        break;
                    }
                }
                if (reductionMaskCube != null)
                {
                    reductionMaskCube.UpdateMesh();
                    OnAnythingChangedThatRequiresRecalculation();
                }
                m_lock = false;
            }
        }

        /// <summary>
        /// Runs on edit finish or delete. It first drops masks that vanish, then refreshes meshes
        /// and directions of the rest; UpdateAllMasks raises the recalculation event.
        /// </summary>
        private void OnShapeChangeCompleted(BasicEditInterface sender)
        {
            RemoveMasksWithNotEnoughPoints();
            UpdateAllMasks();
        }

        /// <summary>
        /// Mirrors a mask into one view as a fully opaque, visible object with pink diffuse and
        /// specular color. Null arguments are ignored.
        /// </summary>
        private static void AddMaskToSecondaryView(ImplantPlanningView ipv, ReductionMaskCube profile)
        {
            if (ipv != null && profile != null)
            {
                ViewerObject viewerObject = ipv.AddObject(profile);
                viewerObject.Opacity = 1.0;
                viewerObject.Visible = true;
                System.Drawing.Color color = System.Drawing.Color.Pink;
                viewerObject.SetColorDiffuseAndSpecular(color);
            }
        }

        /// <summary>
        /// Adds the mask to every open non-panoramic view, then raises MaskAdded even when no view
        /// is open.
        /// </summary>
        private void AddProfileToViews(ReductionMaskCube profile)
        {
            foreach (ImplantPlanningView implantPlanningView in OpenedImplantPlanningViews)
            {
                if (!implantPlanningView.IsPanoramic)
                {
                    AddMaskToSecondaryView(implantPlanningView, profile);
                }
            }
            this.MaskAdded?.Invoke(profile);
        }

        /// <summary>
        /// Mirror of AddProfileToViews: it takes the mask out of each non-panoramic view, then
        /// raises MaskRemoved.
        /// </summary>
        private void RemoveProfileFromViews(ReductionMaskCube profile)
        {
            foreach (ImplantPlanningView implantPlanningView in OpenedImplantPlanningViews)
            {
                if (!implantPlanningView.IsPanoramic)
                {
                    implantPlanningView.RemoveObject(profile);
                }
            }
            this.MaskRemoved?.Invoke(profile);
        }

        /// <summary>
        /// Protected raisers let derived classes fire the events; each does nothing when there are
        /// no subscribers.
        /// </summary>
        protected void raise_MaskCubePlacementFinished(ReductionMaskCube value0)
        {
            this.MaskCubePlacementFinished?.Invoke(value0);
        }

        protected void raise_MaskRemoved(ReductionMaskCube value0)
        {
            this.MaskRemoved?.Invoke(value0);
        }

        protected void raise_MaskAdded(ReductionMaskCube value0)
        {
            this.MaskAdded?.Invoke(value0);
        }

        protected void raise_AnythingChangedThatRequiresRecalculation()
        {
            this.AnythingChangedThatRequiresRecalculation?.Invoke();
        }

        /// <summary>
        /// Refreshes the validity descriptions first, so subscribers to the event already read
        /// current messages. The event is copied to a local before the null check and the invoke.
        /// </summary>
        private void OnAnythingChangedThatRequiresRecalculation()
        {
            UpdateAllReductionMasks();
            AnythingChangedDelegate message = AnythingChangedThatRequiresRecalculation;
            if (message != null)
            {
                message();
            }
        }
    }
}
