/*
 * Keeps a false-color texture on the first object of each pair in a list, on one texture channel,
 * and stores a min/max range and a signed flag with it. The constructors run Init and then Update.
 * After that, listed objects are refreshed again when a freeform deformation is reported, when
 * their render effect changes, when undo or redo touches them, or when the render effect provider
 * is re-enabled. Each texture made here carries a name prefix, so RemoveTexture can tell it apart
 * from other textures on the same channel. Turning visualization off or disposing runs Cleanup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public partial class FreeformDistanceVisualizationTexture : IOnViewerFreeformDeformationHandlerManaged, IDisposable
    {
        unsafe protected OnViewerFreeformDeformationHandlerNative* m_NativeViewerFreeformEventHandler = null;

        /// <summary>
        /// Starts true, so the Update call in the constructor paints the parts. Update and every
        /// event handler below do nothing while this is false.
        /// </summary>
        protected bool m_EnableVisualization = true;

        /// <summary>
        /// Item1 of each pair is the object that gets textured and refreshed by the methods below.
        /// </summary>
        protected List<Tuple<ViewerObject, ViewerObject>> m_parts = null;
        protected int m_textureChannel;
        protected Viewer m_viewer = null;
        protected DistanceToAntagonistVisualizationLock m_DistanceToAntagonistVisualizationLock = null;
        /// <summary>
        /// Holds the last requested value, and null means no request was made. The getter still
        /// reports true whenever a lock object exists, whatever is stored here.
        /// </summary>
        protected bool? m_UseDistanceToAntagonistVisualizationLock = null;

        protected double m_min;
        protected double m_max;
        protected bool m_signedDistance;

        /// <summary>
        /// The settings are stored before Init and Update so both see them. The list is held by
        /// reference, so later changes to it by the caller affect which objects are refreshed.
        /// </summary>
        unsafe public FreeformDistanceVisualizationTexture(Viewer viewer, List<Tuple<ViewerObject, ViewerObject>> pairsOfObjectsToVisualizeDistanceOn, double min, double max, int textureChannel, bool signedDistance)
        {
            m_parts = pairsOfObjectsToVisualizeDistanceOn;
            m_textureChannel = textureChannel;
            m_viewer = viewer;

            m_min = min;
            m_max = max;
            m_signedDistance = signedDistance;

            Init();
            Update();
        }

        /// <summary>
        /// Same as the full constructor, with signedDistance set to true.
        /// </summary>
        unsafe public FreeformDistanceVisualizationTexture(Viewer viewer, List<Tuple<ViewerObject, ViewerObject>> pairsOfObjectsToVisualizeDistanceOn, double min, double max, int textureChannel)
            : this(viewer, pairsOfObjectsToVisualizeDistanceOn, min, max, textureChannel, true)
        { }

        /// <summary>
        /// Refreshes each listed object with a null vertex list and a count of zero, the same
        /// per-object call the event handlers make.
        /// </summary>
        unsafe public virtual void Update()
        {
            if (m_EnableVisualization)
            {
                foreach (var item in m_parts)
                {
                    var viewerObject = item.Item1;
                    Update(viewerObject, null, 0);
                }
                // GC.KeepAlive keeps this instance reachable until this point while native calls
                // run.
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Forwards the deformed vertices exactly as given, which may include duplicates or
        /// vertices already removed from the mesh. It checks neither the enabled flag nor whether
        /// the object is listed.
        /// </summary>
        public virtual unsafe void OnViewerFreeformDeformation(ViewerObject viewerObject, CVertex** pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, int nDeformedVertices)
        {
            Update(viewerObject, pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, nDeformedVertices);
        }

        public bool EnableVisualization
        {
            get
            {
                return m_EnableVisualization;
            }
            set
            {
                // Setting the current value again does nothing, so Init or Cleanup runs only on a
                // real change.
                if (m_EnableVisualization != value)
                {
                    if (value)
                    {
                        Init();
                        // The flag is set before Update because Update returns at once while it is
                        // false.
                        m_EnableVisualization = true;

                        Update();

                        foreach (var ob in m_parts)
                        {
                            var viewerObject = ob.Item1;
                            // Null objects are skipped here, which Update itself does not do.
                            if (viewerObject != null)
                            {
                                viewerObject.ReapplyRenderEffectOnNextDraw();
                            }
                        }
                    }
                    else
                    {
                        // Cleanup runs while the flag is still true, and only then is the flag
                        // cleared.
                        Cleanup();
                        m_EnableVisualization = false;
                    }
                }
            }
        }

        public double Min
        {
            get
            {
                return m_min;
            }
            set
            {
                // Only stores the value; nothing is recomputed here until the next Update.
                if (m_min != value)
                {
                    m_min = value;
                }
            }
        }

        public double Max
        {
            get
            {
                return m_max;
            }
            set
            {
                // Only stores the value; nothing is recomputed here until the next Update.
                if (m_max != value)
                {
                    m_max = value;
                }
            }
        }

        public bool? UseDistanceToAntagonistVisualizationLock
        {
            get
            {
                if (m_DistanceToAntagonistVisualizationLock != null)
                {
                    return true;
                }
                return m_UseDistanceToAntagonistVisualizationLock;
            }
            // Setting true creates a lock if none exists, and false disposes and drops an existing
            // one. Null only records the request and leaves any existing lock in place.
            set
            {
                m_UseDistanceToAntagonistVisualizationLock = value;
                if (m_UseDistanceToAntagonistVisualizationLock.HasValue)
                {
                    if (m_UseDistanceToAntagonistVisualizationLock.Value)
                    {
                        if (m_DistanceToAntagonistVisualizationLock == null)
                        {
                            m_DistanceToAntagonistVisualizationLock = new DistanceToAntagonistVisualizationLock(true);
                        }
                    }
                    else
                    {
                        if (m_DistanceToAntagonistVisualizationLock != null)
                        {
                            m_DistanceToAntagonistVisualizationLock.Dispose();
                            m_DistanceToAntagonistVisualizationLock = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a one-dimensional false-color texture from the object's diffuse color, with its
        /// alpha forced to zero, and transparent. It names the texture with the prefix plus the
        /// color text and puts it on the channel in multiply-to-source-alpha mode with material
        /// override off. If creation returns null, the object is left untouched.
        /// </summary>
        protected virtual void InitTexture(ViewerObject objectToUpdate)
        {
            Color objectMaterialColor = objectToUpdate.RenderMaterial.ColorDiffuse;
            objectMaterialColor = Color.FromArgb(0, objectMaterialColor);
            ITexture texture = ITexture.CreateFalseColorTexture1D(m_viewer, true, objectMaterialColor, Color.Transparent, 0, true);
            if (texture != null)
            {
                texture.Name = "FreeformDistanceVisualizationTexture" + objectMaterialColor.ToString();
                ABox3 area = texture.CustomUserArea;
                // Copies the texture's CustomUserArea into CustomUserArea2.
                texture.CustomUserArea2 = area;
                objectToUpdate.SetTexture(m_textureChannel, true, texture);
                objectToUpdate.SetTextureMaterialMode(m_textureChannel, TextureMaterialMode.TMM_MULTIPLYTOSOURCEALPHA);
                objectToUpdate.SetMaterialOverrideForTextures(m_textureChannel, false);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Matches on Item1 only. A null argument returns false without scanning the list.
        /// </summary>
        protected virtual bool IsObjectInPartsList(ViewerObject objectToVisualizeOn)
        {
            if (objectToVisualizeOn == null)
            {
                return false;
            }
            foreach (var item in m_parts)
            {
                if (item.Item1 == objectToVisualizeOn)
                {
                    { GC.KeepAlive(this); }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Acts only when visualization is on, the temporary disable flag is clear and the object
        /// is listed. This tool's texture is removed first, so the following Update starts without
        /// it.
        /// </summary>
        unsafe protected virtual void OnRenderEffectChanged(ViewerObject obj)
        {
            if (m_EnableVisualization)
            {
                if (!RenderEffectProvider.TruSmileTemporaryDisabled)
                {
                    if (obj != null)
                    {
                        if (IsObjectInPartsList(obj))
                        {
                            RemoveTexture(obj, false);
                            Update(obj, null, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Acts only when the provider reports it is no longer temporarily disabled and TruSmile is
        /// not enabled. In that case every listed object has this tool's texture removed and is
        /// refreshed. The jaw and scene arguments are not read.
        /// </summary>
        unsafe protected virtual void OnRenderEffectProviderTemporaryDisabled(Jaw jaw, Scene scene, bool isTruSmileTemporaryDisabled)
        {
            if (m_EnableVisualization)
            {
                if (!isTruSmileTemporaryDisabled)
                {
                    if (!RenderEffectProvider.TruSmileEnabled)
                    {
                        foreach (var item in m_parts)
                        {
                            var viewerObject = item.Item1;
                            RemoveTexture(viewerObject, false);
                            Update(viewerObject, null, 0);
                        }
                    }
                }
            }
            { GC.KeepAlive(this); }
        }

        /// <summary>
        /// Uses the same conditions as OnRenderEffectChanged, but refreshes without removing the
        /// texture first.
        /// </summary>
        unsafe protected virtual void OnBackup_OnUndoRedoEvent(ViewerObject obj)
        {
            if (m_EnableVisualization)
            {
                if (obj != null)
                {
                    if (!RenderEffectProvider.TruSmileTemporaryDisabled)
                    {
                        if (IsObjectInPartsList(obj))
                        {
                            Update(obj, null, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Null or disposed objects are ignored. Unless forced, a texture is removed only if its
        /// name starts with the prefix set in InitTexture, so blank-named textures or ones named
        /// otherwise stay on the channel.
        /// </summary>
        protected void RemoveTexture(ViewerObject obj, bool forceRemoveEvenIfNotByThisTool)
        {
            if (obj == null || obj.IsDisposedViewerObject)
            {
                GC.KeepAlive(this);
                return;
            }

            var texture = obj.GetTexture(m_textureChannel);
            if (texture != null)
            {
                string name = texture.Name;

                if (forceRemoveEvenIfNotByThisTool || (!String.IsNullOrWhiteSpace(name) && name.StartsWith("FreeformDistanceVisualizationTexture")))
                {
                    obj.RemoveTexture(m_textureChannel);
                }
            }

            { GC.KeepAlive(this); }
        }

        /// <summary>
        /// Runs Cleanup whether disposing is true or false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Cleanup();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

    } //eo class FreeformDistanceVisualizationTexture

} //eo namespace DentalProcessors
