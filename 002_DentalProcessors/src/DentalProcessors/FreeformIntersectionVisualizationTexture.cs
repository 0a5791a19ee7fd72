/*
 * Paints freeform intersections onto a viewer object with a one-dimensional texture that ramps
 * from fully transparent to red. It builds on the distance-visualization texture, adds a jaw
 * reference, and limits updates to the first object pair it was given.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using DentalData;

namespace DentalProcessors
{
    public class FreeformIntersectionVisualizationTexture : FreeformDistanceVisualizationTexture
    {
        private Jaw _jaw;

        /// <summary>
        /// Every argument except the jaw is passed straight to the base constructor.
        /// </summary>
        public FreeformIntersectionVisualizationTexture(Viewer viewer, List<Tuple<ViewerObject,ViewerObject>> pairsOfObjectsToVisualizeDistanceOn, Jaw jaw, double min, double max, int textureChannel, bool signedDistance) : base(viewer, pairsOfObjectsToVisualizeDistanceOn, min, max, textureChannel, signedDistance) {
            _jaw = jaw;
        }
        protected override void InitTexture(ViewerObject objectToUpdate)
        {
            var textureColorEnd = System.Drawing.Color.Red;
            // Alpha is 0, so the low end of the ramp is transparent black and only values toward
            // the red end show colour.
            var textureColorStart = System.Drawing.Color.FromArgb(0, 0, 0, 0);
            ITexture texture2D = ITexture.CreateTwoColorTexture1D(this.m_viewer, textureColorStart, textureColorEnd, true);
            if (texture2D != null)
            {
                string textureName = "FreeformIntersectionVisualizationTexture";
                this.m_textureName = textureName;
                texture2D.Name = textureName;
                
                // The same bounds are copied into CustomUserArea2, so both areas match.
                var bounds = texture2D.CustomUserArea;
                texture2D.CustomUserArea2 = bounds;

                // These steps run only when texture creation returned non-null; otherwise the
                // object is untouched and m_textureName keeps its previous value.
                objectToUpdate.SetTexture(m_textureChannel, true, texture2D);
                objectToUpdate.SetTextureMaterialMode(this.m_textureChannel, TextureMaterialMode.TextureMaterialMix2);
                objectToUpdate.SetMaterialOverrideForTextures(this.m_textureChannel, false);
            }
            // Keeps this instance reachable until the method has finished.
            GC.KeepAlive(this);
        }

        public unsafe override void Update()
        {
            // The count check matters: an empty m_parts list would make m_parts[0] throw.
            if (this.EnableVisualization && this.m_parts.Count != 0)
            {
                // here we call it only for one
                var targetAndSource = this.m_parts[0];
                // Only Item1 of the first pair is passed on, with null and 0 as the other
                // arguments; any other pairs and the second object of the pair are ignored.
                Update(targetAndSource.Item1, null, 0);
                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }
        }
    }
}
