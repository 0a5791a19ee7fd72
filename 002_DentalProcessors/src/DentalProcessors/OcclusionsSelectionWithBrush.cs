/*
 * Lets the user paint a selection onto tooth parts with a mouse brush. The painting is done by a
 * ShrinkProcessor, which keeps the marked region and shows it through a two-color 1D texture on
 * one texture channel. InitializeBrush prepares each part and the scene: it attaches mouse
 * handlers, backs up part flags and textures, and sets the brush, frame hook, touch buttons, wheel
 * slider and radius. DestroyBrush undoes all of this from the backups held in fields. Mouse move
 * and mouse down events share one handler, and the brush color follows the Shift key, which is
 * checked every frame. Static helpers re-texture, revisualize or test parts without an instance,
 * and a BrushSelectionUndoRedo stores and restores per-part deform widths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using DentalBaseDotNet;
using DentalHelperLib;

namespace DentalProcessors
{
    public partial class OcclusionsSelectionWithBrush : IDisposable
    {
        /// <summary>
        /// The two ends of the 1D marking texture: the low color comes from configuration and the
        /// high color is white. Both are also exposed read-only through Color1 and Color2.
        /// </summary>
        Color m_Color1 = Config.ColorParams.GetColor("FreeformProcessor.BrushMarkingColorOcclusionsSelectionMin");
        Color m_Color2 = Color.White;

        /// <summary>
        /// Channel that holds the marking texture, copied into the ShrinkProcessor by the
        /// constructor. The property setter changes only this field, while InitializeBrush and
        /// DisableVertexColoring read the ShrinkProcessor's copy.
        /// </summary>
        int m_selectedPartsOnlyTextureChannel = 0;
        /// <summary>
        /// Texture state of the parts, captured by InitializeBrush and disposed in
        /// DisableVertexColoring.
        /// </summary>
        TextureModeBackup m_TextureModeBackup = null;

        /// <summary>
        /// Does the actual painting on mouse events and owns the labels that record the selection.
        /// </summary>
        ShrinkProcessor m_shrinkProcessor = new ShrinkProcessor();

        BrushSelectionUndoRedo m_BrushSelectionUndoRedo = new BrushSelectionUndoRedo();

        /// <summary>
        /// Radius passed to ApplyShrinkByMouse on every stroke; it starts at 3.0 and is changed by
        /// BrushRadiusChanged or the BrushRadius property.
        /// </summary>
        double m_brushRadius = 3.0;
        /// <summary>
        /// Shift state at the last brush color update; OnBeginFrame compares it with the live key
        /// state.
        /// </summary>
        bool m_shiftKeySync = false;

        /// <summary>
        /// int.MaxValue means no backup has been taken. Only the first InitializeBrush that forces
        /// touch-button visibility stores the old value, so the restore returns to the state before
        /// that call.
        /// </summary>
        int m_touchScreenButtonVisibilityBackup = int.MaxValue;

        /// <summary>
        /// FreeformingAllowed of each part before InitializeBrush forced it to true. Only the first
        /// value per part is stored, so a repeated InitializeBrush doesn't record the forced true.
        /// Entries are removed once restored.
        /// </summary>
        Dictionary<ToothPart, bool> m_FreeformingAllowedBackup = new Dictionary<ToothPart, bool>();

        /// <summary>
        /// Null unless the constructor was asked to create it; released by
        /// DeleteDistanceToAntagonistTemporaryDisabledLock, which both DestroyBrush and Dispose
        /// call.
        /// </summary>
        DistanceToAntagonistVisualizationLock _DistanceToAntagonistTemporaryDisabledLock;

        /// <summary>
        /// You should also look at <seealso cref="FreeSelectionWithBrush"/>.
        /// </summary>
        /// <param name="createDistanceToAntagonistTemporaryDisabledLock">True if you want
        /// <see cref="DistanceToAntagonistVisualizationLock"/>.</param>
        public OcclusionsSelectionWithBrush(bool createDistanceToAntagonistTemporaryDisabledLock, int selectedPartsOnlyTextureChannel)
        {
            if (createDistanceToAntagonistTemporaryDisabledLock)
            {
                _DistanceToAntagonistTemporaryDisabledLock = new DistanceToAntagonistVisualizationLock(true);
            }
            else
            {
                _DistanceToAntagonistTemporaryDisabledLock = null;
            }

            m_selectedPartsOnlyTextureChannel = selectedPartsOnlyTextureChannel;

            // The three backup names are passed to the ShrinkProcessor so its backups for this
            // tool are stored under these names.
            m_shrinkProcessor.UsedByOcclusionsSelection = true;
            m_shrinkProcessor.SelectedPartsOnlyTextureChannel = m_selectedPartsOnlyTextureChannel;
            m_shrinkProcessor.DeformationWeightsBackupName    = "OcclusionsSelectionWithBrushDeformationWeightsBackup";
            m_shrinkProcessor.FeatureLabelsBackupName         = "OcclusionsSelectionWithBrushFeatureLabelsBacku";
            m_shrinkProcessor.BrushDeformWidthsBackupName     = "OcclusionsSelectionWithBrusDeformWidthsBrushSelectionBackup";

            GC.KeepAlive(this);
        }

        /// <summary>
        /// No visualization lock, and the marking texture goes on channel 0.
        /// </summary>
        public OcclusionsSelectionWithBrush()
            : this(false,0)
        {
        }

        /// <summary>
        /// Runs only when Dispose was not called, since Dispose suppresses finalization; it still
        /// releases the lock.
        /// </summary>
        ~OcclusionsSelectionWithBrush()
        {
            Dispose(false);
        }

        public void DeleteDistanceToAntagonistTemporaryDisabledLock()
        {
            // Reading into a local and then clearing the field makes a second call find null and
            // dispose nothing.
            DistanceToAntagonistVisualizationLock visualizationLock = _DistanceToAntagonistTemporaryDisabledLock;
            if (visualizationLock != null)
            {
                visualizationLock.Dispose();
            }
            
            _DistanceToAntagonistTemporaryDisabledLock = null;
        }

        public void InitializeBrush(List<ToothPart> allPartsToModify, Scene scene, IValueSlider slider)
        {
            // Does nothing unless the parts, scene and slider are all non-null.
            if (allPartsToModify != null && scene != null && slider != null)
            {
                using(HourGlassHolder hourGlassHolder = new HourGlassHolder())
                {
                    // The earlier backup goes through DisposeAndReturnNull before a new backup of
                    // the parts on the selection channel is taken.
                    m_TextureModeBackup = m_TextureModeBackup.DisposeAndReturnNull();

                    m_TextureModeBackup = new TextureModeBackup(allPartsToModify, m_selectedPartsOnlyTextureChannel);
                    
                    foreach (ToothPart toothPart in allPartsToModify)
                    {
                        if (toothPart != null)
                        {
                            // Removing before adding leaves one handler per event even when
                            // InitializeBrush runs again on the same part. Mouse down goes to the
                            // same handler as mouse move, so a click paints as well as a drag.
                            toothPart.OnMouseDownObject     -= OnMouseMoveOverObject;
                            toothPart.OnMouseDownObject     += OnMouseMoveOverObject;
                            toothPart.OnMouseMoveOverObject -= OnMouseMoveOverObject;
                            toothPart.OnMouseMoveOverObject += OnMouseMoveOverObject;
                            toothPart.IsMouseCollider = MouseColliderState.LATEST;

                            if (!m_FreeformingAllowedBackup.ContainsKey(toothPart))
                                m_FreeformingAllowedBackup[toothPart] = toothPart.FreeformingAllowed;
                            toothPart.FreeformingAllowed = true;

                            // Passing false is the same call Deselect makes, so each part starts
                            // unselected.
                            m_shrinkProcessor.ResetNonShrinkLabels(toothPart, false);
                            Color color = m_Color1;
                            // Without shader support the low color is made fully opaque by forcing
                            // alpha to 255.
                            if (((Viewer)toothPart.Scene).HasShaderSupport != true)
                                color = Color.FromArgb(255, m_Color1);

                            ITexture t2d = ITexture.CreateTwoColorTexture1D(toothPart.Scene, color, m_Color2, true);
                            // Moves only the lower corner of the texture's custom area to the
                            // origin; the upper corner stays as created.
                            ABox3 texArea = t2d.CustomUserArea;
                            texArea.Min = new Vec3(0, 0, 0);
                            t2d.CustomUserArea = texArea;

                            toothPart.SetTexture(m_shrinkProcessor.SelectedPartsOnlyTextureChannel, true, t2d);
                            toothPart.SetTextureMaterialMode(m_shrinkProcessor.SelectedPartsOnlyTextureChannel, TextureMaterialMode.ON_TOP_OF_VERTEX_COLOR_AND_MULTIPLY_WITH_VERTEX_ALPHA);
                            toothPart.SetMaterialOverrideForTextures(m_shrinkProcessor.SelectedPartsOnlyTextureChannel, false);
                            // Colors the vertices from the texture on this channel, mapping values
                            // 0.0 to 1.0 across it, with both label arguments set to
                            // NOFEATURELABELS.
                            toothPart.VisualizeVertexValuesByTextureCoordinates1D(m_shrinkProcessor.SelectedPartsOnlyTextureChannel, 0.0, 1.0, 1f, FeatureLabel.NOFEATURELABELS, FeatureLabel.NOFEATURELABELS);
                        }
                    }

                    // Ray accelerators are rebuilt once after all parts are set up, not once per
                    // part.
                    scene.InitMeshAcceleratorsForRays();
                }

                scene.ShowBrushOnMeshes = true;

                // Same remove-then-add pattern as for the part events, so the frame hook is
                // attached only once.
                scene.OnBeginFrame -= OnBeginFrame;
                scene.OnBeginFrame += OnBeginFrame;

                scene.BrushClipValue = 0.5f;
                // The brush color is replaced by UpdateBrushColor when BrushRadiusChanged runs
                // below or on the next mouse event.
                scene.BrushColorOnMeshes = Color.FromArgb(255, 0, 255, 0);

                FreeformSettings FS = scene.FreeformSettings;

                // Only when the touch screen is enabled and buttons are shown by default or touch
                // was used, visibility is forced to 2, after the old value is saved once.
                if (scene.TouchScreenEnabled != 0)
                    if (scene.TouchScreenButtonVisibilityByDefault > 0 || scene.TouchScreenWasUsedOnceSinceStart)//because I dont know what the User want
                    {
                        if (m_touchScreenButtonVisibilityBackup == int.MaxValue)
                            m_touchScreenButtonVisibilityBackup = scene.TouchScreenButtonVisibilityByDefault;
                        scene.TouchScreenButtonVisibilityByDefault = 2;
                    }

                // Shift plus wheel now drives the given slider and the Control wheel slider is
                // cleared; DisableVertexColoring clears the Shift slider again.
                scene.MouseWheelShiftSlider = slider;
                scene.MouseWheelControlSlider = null;

                scene.FreeformSettings = FS;

                // A null slider value leaves the radius and the falloff as they were.
                if (slider.Value != null)
                    BrushRadiusChanged(scene, (double)slider.Value);

                scene.EnforceDrawNow();
            }

            GC.KeepAlive(this);
        }




        /// <summary>
        /// Reverses InitializeBrush by detaching handlers, restoring scene and part state, clearing
        /// the selection channel and releasing the lock. Only the listed parts get their handlers
        /// and flags back, so the list should match the one given to InitializeBrush.
        /// </summary>
        public virtual void DestroyBrush(List<ToothPart> allPartsToModify, Scene scene)
        {
            if (allPartsToModify != null && scene != null)
            {
                Un_RegisterMouseOverEvents(allPartsToModify, false);

                DisableVertexColoring(allPartsToModify, scene);
                DeleteDistanceToAntagonistTemporaryDisabledLock();

                scene.EnforceDrawNow();
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Passing true to ResetNonShrinkLabels marks each non-null part as fully selected;
        /// DeselectAll passes false.
        /// </summary>
        public void SelectAll(List<ToothPart> allPartsToModify)
        {
            if (allPartsToModify != null)
            {
                foreach (ToothPart toothPart in allPartsToModify)
                    if(toothPart != null)
                        m_shrinkProcessor.ResetNonShrinkLabels(toothPart, true);

                GC.KeepAlive(this);
            }
        }

        public void DeselectAll(List<ToothPart> allPartsToModify)
        {
            if (allPartsToModify != null)
            {
                foreach (ToothPart toothPart in allPartsToModify)
                    if (toothPart != null)
                        m_shrinkProcessor.ResetNonShrinkLabels(toothPart, false);

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Single-part forms of SelectAll and DeselectAll; a null part is ignored.
        /// </summary>
        public void Select(ToothPart part)
        {
            if (part != null)
            {
                m_shrinkProcessor.ResetNonShrinkLabels(part, true);

                GC.KeepAlive(this);
            }
        }

        public void Deselect(ToothPart part)
        {
            if (part != null)
            {
                m_shrinkProcessor.ResetNonShrinkLabels(part, false);

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Setting this changes only the painting radius; BrushRadiusChanged also rebuilds the
        /// scene falloff and the brush color.
        /// </summary>
        public double BrushRadius
        {
            get { return m_brushRadius; }
            set { m_brushRadius = value; }
        }

        public static float DeformWeightBound { get { return ShrinkProcessor.DeformWeightBound; } }

        public Color Color1
        {
            get { return m_Color1; }
        }

        public Color Color2
        {
            get { return m_Color2; }
        }

        /// <summary>
        /// An explicit cast, so a viewer that is not a Scene throws InvalidCastException.
        /// </summary>
        public void BrushRadiusChanged(Viewer viewer, double newBrushRadius)
        {
            BrushRadiusChanged((Scene)viewer, newBrushRadius);
        }

        public void BrushRadiusChanged(Scene scene, double newBrushRadius)
        {
            if (scene != null)
            {
                m_brushRadius = newBrushRadius;

                FreeformSettings FS = scene.FreeformSettings;
                
                // The falloff width is the radius plus 0.001, so a radius of 3.0 gives 3.001; the
                // other three arguments are fixed at 1.0, 2.0 and 3.0.
                FS.wfnc = WeightFunction.smoothDistribution(newBrushRadius + 0.001, 1.0, 2.0, 3.0);

                scene.FreeformSettings = FS;

                UpdateBrushColor(scene);
            }
        }

        /// <summary>
        /// Returns true with textureId 2 at the first part whose channel-0 texture is 2D. Otherwise
        /// it returns false with textureId 0. For example, parts with 1D and 2D channel-0 textures
        /// give true and 2.
        /// </summary>
        public static bool CheckFor2DTextureAndChooseFreeTextureChannel(List<DentalData.ToothPart> allPartsToModify, out int textureId)
        {
            textureId = 0;

            if (allPartsToModify == null)
                return false;

            foreach (ToothPart toothPart in allPartsToModify)
            {
                if (toothPart.GetTexture(0) != null && toothPart.GetTexture(0).Dimension == 2)
                {
                    textureId = 2;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Static forms take the channel as an argument; the instance forms pass
        /// m_selectedPartsOnlyTextureChannel.
        /// </summary>
        public static void RevisualizeAccordingDeformWeights(ToothPart part, int selectedPartsOnlyTextureChannel)
        {
            if (part != null)
                ShrinkProcessor.ReVisualizeDeformationWeights(part, selectedPartsOnlyTextureChannel);
        }

        public void RevisualizeAccordingDeformWeights(ToothPart part)
        {
            RevisualizeAccordingDeformWeights(part, m_selectedPartsOnlyTextureChannel);

            GC.KeepAlive(this);
        }

        public static void RevisualizeAccordingDeformWeights(List<ToothPart> allPartsToModify, int selectedPartsOnlyTextureChannel)
        {
            if (allPartsToModify != null)
                foreach (ToothPart toothPart in allPartsToModify)
                    if (toothPart != null)
                        ShrinkProcessor.ReVisualizeDeformationWeights(toothPart, selectedPartsOnlyTextureChannel);
        }

        public void RevisualizeAccordingDeformWeights(List<ToothPart> allPartsToModify)
        {
            RevisualizeAccordingDeformWeights(allPartsToModify, m_selectedPartsOnlyTextureChannel);

            GC.KeepAlive(this);
        }

        public int SelectedPartsOnlyTextureChannel
        {
            get { return m_selectedPartsOnlyTextureChannel; }
            set { m_selectedPartsOnlyTextureChannel = value; }
        }

        public static int GetBrushSelectionFeatureLabelMarker()
        {
            return ShrinkProcessor.BrushSelectionFeatureLabelMarker;
        }

        protected void DeleteBackups()
        {
            m_BrushSelectionUndoRedo.DeleteBackups();

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Converts the parts to ViewerObject and hands the whole list to the undo store in one
        /// call; a null or empty list does nothing.
        /// </summary>
        public void StoreDeformWidthsParallel(List<ToothPart> allPartsToModify)
        {
            if (allPartsToModify != null && allPartsToModify.Count >= 1)
            {
                BrushSelectionUndoRedo undoRedo = m_BrushSelectionUndoRedo;
                if (undoRedo != null)
                {
                    undoRedo.StoreDeformWidthsParallel(allPartsToModify.ConvertAll<ViewerObject>(Module1.ToothPartToViewerObject));

                    GC.KeepAlive(this);
                }
            }
        }

        /// <summary>
        /// Counterpart of StoreDeformWidthsParallel, with the same list conversion and empty-list
        /// rule.
        /// </summary>
        public void RestoreDeformWidthsParallel(List<ToothPart> allPartsToModify)
        {
            if (allPartsToModify != null && allPartsToModify.Count >= 1)
            {
                BrushSelectionUndoRedo undoRedo = m_BrushSelectionUndoRedo;
                if (undoRedo != null)
                {
                    undoRedo.RestoreDeformWidthsParallel(allPartsToModify.ConvertAll<ViewerObject>(Module1.ToothPartToViewerObject));

                    GC.KeepAlive(this);
                }
            }
        }

        /// <summary>
        /// Stores widths only for a part that has a mesh.
        /// </summary>
        protected unsafe void StoreDeformWidthsOfPart(ToothPart part)
        {
            if (part != null && part.GetMesh() != null)
            {
                m_BrushSelectionUndoRedo.StoreDeformWidthsOfPart(part);

                GC.KeepAlive(this);
            }
            else
                GC.KeepAlive(this);
        }

        /// <summary>
        /// Passes the part straight to the undo store and returns its RetVal.
        /// </summary>
        protected RetVal RestoreDeformWidthsOfPart(ToothPart part)
        {
            RetVal ret = m_BrushSelectionUndoRedo.RestoreDeformWidthsOfPart(part);

            GC.KeepAlive(this);

            return ret;
        }

        /// <summary>
        /// Restores the parts one at a time and ignores each RetVal.
        /// </summary>
        public void RestoreDeformWidths(List<ToothPart> allPartsToModify)
        {
            if (allPartsToModify != null)
            {
                foreach (ToothPart toothPart in allPartsToModify)
                {
                    m_BrushSelectionUndoRedo.RestoreDeformWidthsOfPart(toothPart);
                }

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Returns true at the first non-null part that the single-part overload reports as marked;
        /// a null list or no marked part gives false.
        /// </summary>
        public static bool IsSomethingMarked(List<DentalData.ToothPart> allPartsToModify)
        {
            if (allPartsToModify == null)
                return false;

            foreach (ToothPart toothPart in allPartsToModify)
            {
                if (toothPart != null && IsSomethingMarked(toothPart))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True re-attaches the mouse handlers and false detaches them. Textures and backups are
        /// untouched, so painting can be paused without ending the brush.
        /// </summary>
        public void EnabeOrDisable(List<ToothPart> allPartsToModify, bool enabeElseDisable)
        {
            Un_RegisterMouseOverEvents(allPartsToModify, enabeElseDisable);
        }

        /// <summary>
        /// Builds the same two-color texture as InitializeBrush, but leaves out the vertex
        /// coloring, backups, labels and event handlers.
        /// </summary>
        public static void SetTextures(List<ToothPart> allPartsToModify, int selectedPartsOnlyTextureChannel)
        {
            if (allPartsToModify != null)
            {
                foreach (ToothPart toothPart in allPartsToModify)
                {
                    if (toothPart != null)
                    {
                        Color colorMin = Config.ColorParams.GetColor("FreeformProcessor.BrushMarkingColorOcclusionsSelectionMin");
                        Color colorMax = Color.White;
                        if (((Viewer)toothPart.Scene).HasShaderSupport != true)
                            colorMin = Color.FromArgb(255, colorMin);

                        ITexture texture = ITexture.CreateTwoColorTexture1D(toothPart.Scene, colorMin, colorMax, true);
                        ABox3 area = texture.CustomUserArea;
                        area.Min = new Vec3(0, 0, 0);
                        texture.CustomUserArea = area;

                        toothPart.SetTexture(selectedPartsOnlyTextureChannel, true, texture);
                        toothPart.SetTextureMaterialMode(selectedPartsOnlyTextureChannel, TextureMaterialMode.ON_TOP_OF_VERTEX_COLOR_AND_MULTIPLY_WITH_VERTEX_ALPHA);
                        toothPart.SetMaterialOverrideForTextures(selectedPartsOnlyTextureChannel, false);
                    }
                }
            }
        }

        public void SetTextures(List<ToothPart> allPartsToModify)
        {
            SetTextures(allPartsToModify, m_selectedPartsOnlyTextureChannel);

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Clears the channel on each part, the same reset DisableVertexColoring does.
        /// </summary>
        public static void RemoveTextures(List<ToothPart> allPartsToModify, int selectedPartsOnlyTextureChannel)
        {
            if (allPartsToModify != null)
                foreach (ToothPart toothPart in allPartsToModify)
                    if (toothPart != null)
                        toothPart.ResetTextureState(selectedPartsOnlyTextureChannel);
        }

        public void RemoveTextures(List<ToothPart> allPartsToModify)
        {
            RemoveTextures(allPartsToModify, m_selectedPartsOnlyTextureChannel);

            GC.KeepAlive(this);
        }

        /// <summary>
        /// True when any non-null part has a texture object on the channel that does not report
        /// IsNull.
        /// </summary>
        public static bool AreHereActiveTextures(List<ToothPart> allPartsToModify, int selectedPartsOnlyTextureChannel)
        {
            if (allPartsToModify == null)
                return false;

            foreach (ToothPart toothPart in allPartsToModify)
            {
                if (toothPart != null)
                {
                    ITexture texture = toothPart.GetTexture(selectedPartsOnlyTextureChannel);
                    if (texture != null && !texture.IsNull)
                        return true;
                }
            }
            return false;
        }

        public bool AreHereActiveTextures(List<ToothPart> allPartsToModify)
        {
            bool ret = AreHereActiveTextures(allPartsToModify, m_selectedPartsOnlyTextureChannel);

            GC.KeepAlive(this);

            return ret;
        }

        /// <summary>
        /// Copies the mesh's deformation weights into texture coordinates through Module1, with the
        /// three trailing arguments 0; the restore method below reads them back with the same
        /// arguments.
        /// </summary>
        public unsafe void StoreDeformationWeightsToTextureCoordinates(ToothPart tp)
        {
            if (tp != null)
            {
                Module1.StoreDeformationWeightsToTextureCoordinates((DentalBase.IMesh*)tp.GetMesh(), 0, 0, 0);

                GC.KeepAlive(this);
            }
        }

        public unsafe void RestoreDeformationWeightsFromTextureCoordinates(ToothPart tp)
        {
            if (tp != null)
            {
                Module1.RestoreDeformationWeightsFromTextureCoordinates((DentalBase.IMesh*)tp.GetMesh(), 0, 0, 0);

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// The brush color is refreshed on every event, even when no painting follows. Painting
        /// uses the current radius and happens only when the event reports the left button and
        /// neither the middle nor the right button is held.
        /// </summary>
        protected virtual void OnMouseMoveOverObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if ((argsMayBeNull != null) && (argsMayBeNull.ViewerObject != null))
            {
                UpdateBrushColor((Scene)argsMayBeNull.ViewerObject.Viewer);

                //middle mouse button pressed === zoom menu appears
                if ((Control.MouseButtons & MouseButtons.Middle) == MouseButtons.Middle)
                {
                    GC.KeepAlive(this);
                    return;
                }
                else
                {
                    //right mouse button pressed === rotation
                    if ((Control.MouseButtons & MouseButtons.Right) == MouseButtons.Right)
                    {
                        GC.KeepAlive(this);
                        return;//further on new button checks are not reached

                    }
                    else
                    {
                        //left mouse button pressed?
                        if (argsMayBeNull.Button != MouseButtons.Left)
                        {
                            GC.KeepAlive(this);
                            return;
                        }
                    }

                    //left mouse button pressed === freeforming!!!
                    m_shrinkProcessor.ApplyShrinkByMouse(argsMayBeNull, m_brushRadius);

                    GC.KeepAlive(this);
                }
            }
            else
                GC.KeepAlive(this);
        }

        /// <summary>
        /// Picks the Shift or the normal brush color from configuration and records which one in
        /// m_shiftKeySync.
        /// </summary>
        private void UpdateBrushColor(Scene scene)
        {
            if (scene != null)
            {
                if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                {
                    m_shiftKeySync = true;
                    scene.BrushColorOnMeshes = Config.ColorParams.GetColor("FreeformProcessor.BrushColorOcclusionsSelectionShift");
                }
                else
                {
                    m_shiftKeySync = false;
                    scene.BrushColorOnMeshes = Config.ColorParams.GetColor("FreeformProcessor.BrushColorOcclusionsSelection");
                }

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Used for Shift Sync
        /// </summary>
        private void OnBeginFrame(Viewer viewer)
        {
            if (viewer != null)
            {
                // Polled each frame because pressing or releasing Shift without moving the mouse
                // raises no mouse event.
                bool shiftDown = (Control.ModifierKeys & Keys.Shift) != 0;
                if (m_shiftKeySync != shiftDown)
                {
                    UpdateBrushColor((Scene)viewer);
                    m_shiftKeySync = shiftDown;
                }
            }
        }

        /// <summary>
        /// Both handlers are removed first and, with true, added back, so repeated calls do not
        /// stack handlers.
        /// </summary>
        private void Un_RegisterMouseOverEvents(List<ToothPart> allPartsToModify, bool registerElseUnregister)
        {
            if (allPartsToModify != null)
            {
                foreach (ToothPart toothPart in allPartsToModify)
                {
                    if (toothPart != null)
                    {
                        toothPart.OnMouseMoveOverObject -= OnMouseMoveOverObject; 
                        toothPart.OnMouseDownObject     -= OnMouseMoveOverObject; 
                        if (registerElseUnregister)
                        {
                            toothPart.OnMouseMoveOverObject += OnMouseMoveOverObject; 
                            toothPart.OnMouseDownObject     += OnMouseMoveOverObject; 
                        }
                    }
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Undoes the scene and part changes made by InitializeBrush. Each part's
        /// FreeformingAllowed backup entry is removed after it is restored, so a later
        /// InitializeBrush records a fresh value.
        /// </summary>
        private void DisableVertexColoring(List<ToothPart> allPartsToModify, Scene scene)
        {
            if (allPartsToModify != null && scene != null)
            {
                scene.MouseWheelShiftSlider = null;

                scene.OnBeginFrame -= OnBeginFrame;

                // Restores visibility only if InitializeBrush took a backup.
                if (m_touchScreenButtonVisibilityBackup != int.MaxValue)
                    scene.TouchScreenButtonVisibilityByDefault = m_touchScreenButtonVisibilityBackup;

                if (m_TextureModeBackup != null)
                    m_TextureModeBackup.Dispose();
                
                foreach (ToothPart toothPart in allPartsToModify)
                {
                    if (toothPart != null)
                    {
                        if (m_FreeformingAllowedBackup.ContainsKey(toothPart))
                            toothPart.FreeformingAllowed = m_FreeformingAllowedBackup[toothPart];
                        m_FreeformingAllowedBackup.Remove(toothPart);
                        toothPart.ResetTextureState(m_shrinkProcessor.SelectedPartsOnlyTextureChannel);
                        scene.ShowBrushOnMeshes = false;
                    }
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Both paths release only the lock; handlers, textures and part flags are restored by
        /// DestroyBrush, not here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            DeleteDistanceToAntagonistTemporaryDisabledLock();
        }

        public void Dispose()
        {
            // Finalization is suppressed after the release, so the lock is not released again by
            // the finalizer.
            Dispose(true);
            GC.SuppressFinalize(this);

            GC.KeepAlive(this);
        }
    }
}
