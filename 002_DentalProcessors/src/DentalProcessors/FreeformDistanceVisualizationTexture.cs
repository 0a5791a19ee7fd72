/*
 * Keeps a one-dimensional false-color texture on the first object of each configured pair so
 * distances can be shown on it, and rebuilds it whenever that object is deformed, undone or
 * redone, or its render effect changes. Both constructors store the pairs, value range and texture
 * channel, then call Init followed by Update. EnableVisualization switches between Init plus
 * Update and Cleanup, and the event handlers only act while that flag is set. Each texture made
 * here gets a fixed name prefix, and RemoveTexture relies on it so that it leaves textures from
 * other tools on the same channel in place.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalNesting;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Color = System.Drawing.Color;


namespace DentalProcessors
{
    public partial class FreeformDistanceVisualizationTexture : IOnViewerFreeformDeformationHandlerManaged, IDisposable
    {
        /// <summary>
        /// Raw native pointer that starts out null; it is not tracked by the garbage collector.
        /// </summary>
        protected unsafe OnViewerFreeformDeformationHandlerNative* m_NativeViewerFreeformEventHandler = null;
        /// <summary>
        /// Every refresh path checks this gate. It starts true so that the Update call in each
        /// constructor does its work.
        /// </summary>
        protected bool m_EnableVisualization = true;
        /// <summary>
        /// Item1 of each pair is the object that gets the texture and the one IsObjectInPartsList
        /// compares against. The caller's list is stored by reference, so later changes to it are
        /// seen here.
        /// </summary>
        protected List<Tuple<ViewerObject, ViewerObject>> m_parts;
        protected int m_textureChannel;
        protected Viewer m_viewer;
        protected double m_min;
        protected double m_max;
        protected bool m_signedDistance;
        /// <summary>
        /// InitTexture sets this to the prefix that RemoveTexture uses to recognize textures
        /// created by this class.
        /// </summary>
        protected string m_textureName = string.Empty;

        /// <summary>
        /// Held for as long as UseDistanceToAntagonistVisualizationLock is set to true, and
        /// disposed when it is set to false.
        /// </summary>
        protected DentalHelperLib.DistanceToAntagonistVisualizationLock m_DistanceToAntagonistVisualizationLock = null;
        /// <summary>
        /// The last requested lock state; null means no request has been made.
        /// </summary>
        protected bool? m_UseDistanceToAntagonistVisualizationLock = null;

        /// <summary>
        /// Init must run before Update so the object has a texture to update.
        /// </summary>
        unsafe public FreeformDistanceVisualizationTexture(Viewer viewer, List< Tuple<ViewerObject, ViewerObject> > pairsOfObjectsToVisualizeDistanceOn, double min, double max, int textureChannel, bool signedDistance)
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
        /// Same as the other constructor, but signed distance is always on.
        /// </summary>
        unsafe public FreeformDistanceVisualizationTexture(Viewer viewer, List<Tuple<ViewerObject, ViewerObject>> pairsOfObjectsToVisualizeDistanceOn, double min, double max, int textureChannel)
        {
            m_parts = pairsOfObjectsToVisualizeDistanceOn;
            m_textureChannel = textureChannel;
            m_viewer = viewer;
            m_min = min;
            m_max = max;
            m_signedDistance = true;

            Init();
            Update();
        }

        /// <summary>
        /// Cleanup
        /// </summary>
        ~FreeformDistanceVisualizationTexture() => Cleanup();

        /// <summary>
        /// Refreshes the first object of every pair with no deformed-vertex list (null, 0), unlike
        /// OnViewerFreeformDeformation, which passes on the event's list. It does nothing while
        /// visualization is off.
        /// </summary>
        public virtual unsafe void Update()
        {
            if (m_EnableVisualization == true)
            {
                foreach (var item in m_parts)
                {
                    this.Update(item.Item1, null, 0);
                }
            }
        }

        /// <summary>
        /// Forwards straight to the per-object Update without checking m_EnableVisualization. As
        /// the parameter name warns, the vertex pointers may refer to duplicated or removed
        /// vertices.
        /// </summary>
        public virtual unsafe void OnViewerFreeformDeformation(ViewerObject viewerObject, DentalBase.CVertex** pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, int nDeformedVertices)
        {
            this.Update(viewerObject, pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, nDeformedVertices);
        }

        public bool EnableVisualization
        {
            get
            {
                return m_EnableVisualization;
            }
            set
            {
                // Assigning the current value does nothing, so Init and Cleanup run only on a real
                // change.
                if (m_EnableVisualization != value)
                {
                    if (value == true)
                    {
                        // Init runs before the flag is set, and Update runs after it, because
                        // Update returns early while the flag is false.
                        Init();
                        m_EnableVisualization = true;
                        Update();

                        foreach (var item in m_parts)
                        {
                            var vob = item.Item1;
                            if (vob != null) // check it anyway often not drawned by last draw, only after next draw
                            {
                                vob.ReapplyRenderEffectOnNextDraw();
                            }
                        }
                    }
                    else
                    {
                        // Cleanup runs before the flag is cleared; after that every handler
                        // ignores events.
                        Cleanup();
                        m_EnableVisualization = false;
                    }
                }
            }
        }

        /// <summary>
        /// The setter only stores the value and refreshes no texture; call Update for a new range
        /// to take effect. Max behaves the same way.
        /// </summary>
        public double Min
        {
            get
            {
                return m_min;
            }
            set
            {
                if (m_min != value) {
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
                if (m_max != value) {
                    m_max = value;
                }
            }
        }

        /// <summary>
        /// The getter returns true whenever a lock object exists, whatever was requested. In the
        /// setter, null keeps the current lock, true creates one only if none exists, and false
        /// disposes the lock and drops it.
        /// </summary>
        public bool? UseDistanceToAntagonistVisualizationLock
        {
            get
            {
                if (m_DistanceToAntagonistVisualizationLock != null)
                    return true;

                return m_UseDistanceToAntagonistVisualizationLock;
            }
            set
            {
                m_UseDistanceToAntagonistVisualizationLock = value;
                if (m_UseDistanceToAntagonistVisualizationLock.HasValue == true)
                {
                    if (m_UseDistanceToAntagonistVisualizationLock.Value == true)
                    {
                        if (m_DistanceToAntagonistVisualizationLock == null)
                        {
                            m_DistanceToAntagonistVisualizationLock = new DentalHelperLib.DistanceToAntagonistVisualizationLock(true);
                        }
                    }
                    else
                    {
                        if (m_DistanceToAntagonistVisualizationLock != null) {
                            m_DistanceToAntagonistVisualizationLock.Dispose();
                            m_DistanceToAntagonistVisualizationLock = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a ramp that runs from the object's diffuse color with alpha 0 to fully
        /// transparent and attaches it to m_textureChannel. The name is the prefix plus the start
        /// color's text; for example, a red diffuse color gives the prefix followed by "Color [A=0,
        /// R=255, G=0, B=0]".
        /// </summary>
        protected virtual void InitTexture(ViewerObject objectToUpdate)
        {
                // init 1D Texture
            RenderMaterial rm = objectToUpdate.RenderMaterial;

            Color startColor = rm.ColorDiffuse;
            // Keeps the diffuse color's RGB values and sets alpha to 0.
            startColor = Color.FromArgb(0, startColor);
            Color endColor = Color.Transparent;

            ITexture texture = ITexture.CreateFalseColorTexture1D(m_viewer, true, startColor, endColor, 0, true);

            // If creation returns null, nothing is attached and m_textureName keeps its earlier
            // value.
            if (texture != null)
            {
                m_textureName = "FreeformDistanceVisualizationTexture";
                string NameAppendix = startColor.ToString();
                texture.Name = m_textureName + NameAppendix;

                ABox3 box = texture.CustomUserArea;
                // Yes, this is kind of a hack...
                // CustomUserArea2 reads and writes from the same place as CustomUserArea, whenever the texture mode is UsePerViewerCustomArea.
                // And make sure by error there is never a crash....
                texture.CustomUserArea2 = box;


                objectToUpdate.SetTexture(m_textureChannel, true, texture);
                objectToUpdate.SetTextureMaterialMode(m_textureChannel, TextureMaterialMode.UsePerViewerCustomArea);
            // with TextureMaterialMode.UsePerViewerCustomArea, deactivate this:
                objectToUpdate.SetMaterialOverrideForTextures(m_textureChannel, false);
            }
        }


        /// <summary>
        /// Compares by reference against Item1 only, so an object that appears only as Item2 is not
        /// found. Null gives false.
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
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For a listed object, removes only this class's texture and rebuilds it, provided
        /// visualization is on and the TruSmile effect is not temporarily disabled.
        /// </summary>
        protected virtual unsafe void OnRenderEffectChanged(ViewerObject obj)
        {
            if (m_EnableVisualization && RenderEffectProvider.TruSmileTemporaryDisabled == false && obj != null && IsObjectInPartsList(obj) == true)
            {
                RemoveTexture(obj, false);
                Update(obj, null, 0);
            }
        }

        /// <summary>
        /// Acts only when the temporary disable has just been lifted and TruSmile is not enabled
        /// overall. It then strips and rebuilds the texture on every pair.
        /// </summary>
        protected virtual unsafe void OnRenderEffectProviderTemporaryDisabled(Jaw jaw, Scene scene, bool isTruSmileTemporaryDisabled)
        {
            if (m_EnableVisualization && isTruSmileTemporaryDisabled == false && RenderEffectProvider.TruSmileEnabled == false)
            {
                foreach (var item in m_parts)
                {
                    RemoveTexture(item.Item1, false);
                    Update(item.Item1, null, 0);
                }
            }
        }

        /// <summary>
        /// Unlike OnRenderEffectChanged, this keeps the existing texture and only updates it.
        /// </summary>
        protected virtual unsafe void OnBackup_OnUndoRedoEvent(ViewerObject obj)
        {
            if (m_EnableVisualization && obj != null && RenderEffectProvider.TruSmileTemporaryDisabled == false
                && IsObjectInPartsList(obj) == true
                )
            {
                Update(obj, null, 0);
            }
        }

        /// <summary>
        /// Does nothing for a null or disposed object, or when the channel has no texture. Without
        /// force, only a texture whose name starts with m_textureName is removed.
        /// </summary>
        protected void RemoveTexture(ViewerObject obj, bool forceRemoveEvenIfNotByThisTool)
        {
            if (obj != null && obj.IsDisposedViewerObject == false)
            {
                ITexture texture = obj.GetTexture(m_textureChannel);
                if (texture != null)
                {
                    // only remove the texture, if the name fits!
                    var currentName = texture.Name;
                    if (forceRemoveEvenIfNotByThisTool || (!string.IsNullOrWhiteSpace(currentName) && currentName.StartsWith(m_textureName) == true))
                    {
                        obj.RemoveTexture(m_textureChannel);
                    }
                }
            }
        }


        /// <summary>
        /// Both branches call Cleanup, so disposing and finalizing do the same work.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Cleanup();
            }
            else
            {
                Cleanup();
            }
        }

        /// <summary>
        /// Suppresses the finalizer so Cleanup does not run a second time from
        /// ~FreeformDistanceVisualizationTexture.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
