/*
 * Manages tooth-segmentation debug output: a native AlgorithmVisualizer pointer plus an array of
 * ToothPart objects, one slot per MeshVizLayers value, shown in the scene. Undo, dispose and
 * finalization all go through RemoveOurVisualizations. It ends recording, deletes the native
 * visualizer, removes each part from the scene and then drops the array. ShowVisualization adds a
 * single layer to the viewer, HideShowVisualizations toggles visibility of every part, and
 * ResultsExist reports whether a visualizer exists and either has stopped rendering or has
 * visualizations present.
 */
using System;
using System.Numerics;
using DentalBaseDotNet;
using DentalConstruction.ToothSegmentationDebug;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public class ToothSegmentationVisualizerProcessor : IProcessor
    {
        public VisualizerSettings Settings;

        public enum RenderPriorities : int
        {
            ColorVisualizations = 1000,
            SegmentedTooth = 2000
        }

        /// <summary>
        /// Null means no native visualizer is held; deletion happens through Unsafe.Delete, after
        /// which the field is set back to null.
        /// </summary>
        private unsafe AlgorithmVisualizer* visualizer = null;
        /// <summary>
        /// Indexed by the integer value of MeshVizLayers, and individual slots may be null.
        /// </summary>
        private ToothPart[] visualizations = null;

        public struct VisualizerSettings
        {
            public Boolean DrawToothCurve;
            public Boolean DrawClickPoint;
            public Boolean CervicalMargin;
            public Boolean CalculateAllCurvatureMetrics;
        }

        public unsafe ToothSegmentationVisualizerProcessor()
        {
            try
            {
                ControlTypeName = "DentalProcessorControls.ToothSegmentationVisualizerControl";
            }
            catch
            {
                // If setting ControlTypeName throws, the base part is disposed before the
                // exception is rethrown.
                base.Dispose(true);
                throw;
            }
        }

        private unsafe void RemoveOurVisualizations() //Reverts
        {
            if (visualizer != null)
            {
                // EndRecording deletes the visualizer and nulls the field, so the following check
                // finds null and no second delete happens.
                this.EndRecording();
                if (visualizer != null)
                {
                    Unsafe.Delete(visualizer);
                }
            }

            ToothPart[] teethToothParts = this.visualizations;
            if (teethToothParts != null)
            {
                foreach (ToothPart toothPart in teethToothParts)
                {
                    if (toothPart != null)
                    {
                        GetScene().RemoveObject(toothPart, true);
                    }
                }
                // Clearing and then nulling the array makes later calls here and in the other
                // methods skip the loops.
                Array.Clear(this.visualizations, 0, this.visualizations.Length);
                this.visualizations = null;
            }


        }

        private void PreDispose()
        {
            this.RemoveOurVisualizations();
        }

        ~ToothSegmentationVisualizerProcessor()
        {
            // The finalizer path still runs RemoveOurVisualizations through Dispose(false).
            Dispose(false);
        }

        public override void PrepareAction()
        {
            base.PrepareAction();

            // All settings are reset to false; only curvature metrics are then enabled.
            this.Settings = new VisualizerSettings();
            // This member assignment compiles because Settings is a field; a struct returned from
            // a property would be a copy.
            Settings.CalculateAllCurvatureMetrics = true;
        }

        public override void UndoAction()
        {
            this.RemoveOurVisualizations();

            base.UndoAction();
        }

        /// <summary>
        /// Convenience method that can be called to stop rendering segmentation visualizations and release any output rendering resources.
        /// </summary>
        public unsafe void EndRecording()
        {
            // The interop call is made even when no visualizer is held.
            Interop.SegmentationDebug_AlgorithmVisualizer_EndRecording();
            if (visualizer != null)
            {
                Unsafe.Delete(visualizer);
            }
            this.visualizer = null;
        }

        /// <summary>
        /// Delete the visualization geometry and all of its rendering data.
        /// </summary>
        public void ClearVisualizations()
        {
            // Unlike RemoveOurVisualizations, the array and its references are kept, so the show
            // and hide methods still act on parts already removed from the scene.
            if (this.visualizations != null)
            {
                foreach (ToothPart toothPart in this.visualizations)
                {
                    if (toothPart != null)
                    {
                        this.GetScene().RemoveObject(toothPart, true);
                    }
                }
            }
        }

        public void HideShowVisualizations(Boolean hideElseShow)
        {
            if (this.visualizations != null)
            {
                foreach (ToothPart toothPart in this.visualizations)
                {
                    if (toothPart != null)
                    {
                        // Passing true hides each part, and false shows it.
                        toothPart.Visible = (hideElseShow == false);
                    }
                }
            }
        }

        public void ShowVisualization(MeshVizLayers layer)
        {
            if (this.visualizations != null)
            {
                foreach (ToothPart toothPart in this.visualizations)
                {
                    if (toothPart != null)
                    {
                        // Every layer is detached first, so only the requested slot ends up in the
                        // viewer. For example, a layer with value 2 adds only visualizations[2]. A
                        // value at or beyond the array length throws IndexOutOfRangeException.
                        toothPart.IsAddedToViewer = false;
                    }
                }
                ToothPart visualizationPart = this.visualizations[(Int32)layer];
                if (visualizationPart != null)
                {
                    visualizationPart.IsAddedToViewer = true;
                }
            }
        }

        public unsafe Boolean ResultsExist
        {
            get
            {
                if (this.visualizer == null)
                {
                    return false;
                }

                // A non-null array counts even when ClearVisualizations has removed its parts from
                // the scene.
                return (Interop.IsSegmentationDebugRenderActive(this.visualizer) == false) ||
                    (this.visualizations != null);
            }
        }

        protected override void Dispose(Boolean disposing) 
        {
            // The disposing branch reaches RemoveOurVisualizations through PreDispose; the finally
            // blocks guarantee the base dispose.
            if (disposing)
            {
                try
                {
                    PreDispose();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    this.RemoveOurVisualizations();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
