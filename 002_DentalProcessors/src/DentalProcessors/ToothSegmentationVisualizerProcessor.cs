/*
 * A processor that drives a native segmentation algorithm visualizer and the ToothPart layers it
 * produces. It holds an unmanaged pointer to the visualizer and an array of visualization parts
 * indexed by MeshVizLayers. The public methods remove, hide, show or select among those layers.
 * EndRecording frees the native object through Module1 calls and nulls the pointer.
 * ReleaseResources, called on undo, dispose and finalization, also removes the parts from the
 * scene and drops the array. PrepareAction resets the settings so that only curvature metrics are
 * enabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalServices;
using DentalConstruction;
using ToothSegmentationDebug = DentalConstruction.ToothSegmentationDebug;

namespace DentalProcessors
{
    public class ToothSegmentationVisualizerProcessor : IProcessor
    {
        /// <summary>
        /// A mutable struct field. PrepareAction replaces it as a whole, so earlier flag changes
        /// are lost on each run.
        /// </summary>
        public VisualizerSettings Settings = new();
        
        /// <summary>
        /// Indexed by casting a MeshVizLayers value to int, as in ShowVisualization.
        /// </summary>
        private ToothPart[] visualizations;
        
        /// <summary>
        /// Null means no active recording. Non-null values are released only through EndRecording
        /// or ReleaseResources.
        /// </summary>
        private unsafe ToothSegmentationDebug.AlgorithmVisualizer* visualizer;
        
        public unsafe ToothSegmentationVisualizerProcessor()
        {
            visualizer = null;
            ControlTypeName = "DentalProcessorControls.ToothSegmentationVisualizerControl";
        }

        /// <summary>
        /// The finalizer still reaches ReleaseResources through Dispose(false).
        /// </summary>
        ~ToothSegmentationVisualizerProcessor()
        {
            Dispose(false);
        }
        
        private unsafe void ReleaseResources()
        {
            ToothSegmentationDebug.AlgorithmVisualizer* algorithmVisualizer;
            if (visualizer != null)
            {
                // EndRecording frees the visualizer and sets the field to null. The local copy
                // taken afterwards is therefore null, and the delete below does not run a second
                // time.
                EndRecording();
                algorithmVisualizer = visualizer;
                if (algorithmVisualizer != null)
                {
                    Module1.awoi(algorithmVisualizer);
                    Module1.delete(algorithmVisualizer, 128uL);
                }
            }
            ToothPart[] toothPartArray = visualizations;
            if (toothPartArray != null)
            {
                for (int index = 0; index < toothPartArray.Length; index++)
                {
                    ToothPart visualization = toothPartArray[index];
                    if (visualization != null)
                    {
                        GetScene().RemoveObject(visualization, true);
                    }
                }
                // The array is cleared and dropped, so ResultsExist and the layer methods treat it
                // as absent from then on.
                ToothPart[] visualizationsToClear = visualizations;
                Array.Clear(visualizationsToClear, 0, visualizationsToClear.Length);
                visualizations = null;
            }
        }
        
        private void DisposeManaged()
        {
            ReleaseResources();
        }
        
        public override void PrepareAction()
        {
            base.PrepareAction();
            // The default value turns every flag off. Only CalculateAllCurvatureMetrics is then
            // switched on.
            VisualizerSettings visualizerSettings = default(VisualizerSettings);
            Settings = visualizerSettings;
            Settings.CalculateAllCurvatureMetrics = true;
        }
        
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Every offered tooth is accepted and priority is left unchanged.
            return tryTeeth;
        }
        
        public override void UndoAction()
        {
            ReleaseResources();
            base.UndoAction();
        }
        
        public unsafe void EndRecording()
        {
            // Module1.awoj is called even when no visualizer exists. Nulling the pointer
            // afterwards makes repeated calls free nothing further.
            Module1.awoj();
            ToothSegmentationDebug.AlgorithmVisualizer* algorithmVisualizer = visualizer;
            if (algorithmVisualizer != null)
            {
                Module1.awoi(algorithmVisualizer);
                Module1.delete(algorithmVisualizer, 128uL);
            }
            visualizer = null;
        }
        
        /// <summary>
        /// Removes the parts from the scene but keeps the array and its references, unlike
        /// ReleaseResources.
        /// </summary>
        public void ClearVisualizations()
        {
            ToothPart[] toothPartArray = visualizations;
            if (toothPartArray != null)
            {
                for (int index = 0; index < toothPartArray.Length; index++)
                {
                    ToothPart visualization = toothPartArray[index];
                    if (visualization != null)
                    {
                        GetScene().RemoveObject(visualization, true);
                    }
                }
            }
        }
        
        /// <summary>
        /// Passing true hides every layer and passing false shows every layer.
        /// </summary>
        public void HideShowVisualizations(bool hideElseShow)
        {
            ToothPart[] toothPartArray = visualizations;
            if (toothPartArray != null)
            {
                for (int index = 0; index < toothPartArray.Length; index++)
                {
                    ToothPart visualization = toothPartArray[index];
                    if (visualization != null)
                    {
                        visualization.Visible = !hideElseShow;
                    }
                }
            }
        }
        
        /// <summary>
        /// All layers are taken out of the viewer and then only the chosen one is added back. The
        /// layer's int value must be a valid index into the array.
        /// </summary>
        public void ShowVisualization(MeshVizLayers layer)
        {
            ToothPart[] toothPartArray = visualizations;
            if (toothPartArray != null)
            {
                for (int index = 0; index < toothPartArray.Length; index++)
                {
                    ToothPart visualization = toothPartArray[index];
                    if (visualization != null)
                    {
                        visualization.IsAddedToViewer = false;
                    }
                }
                ToothPart layerVisualization = visualizations[(int)layer];
                if (layerVisualization != null)
                {
                    layerVisualization.IsAddedToViewer = true;
                }
            }
        }
        
        public unsafe bool ResultsExist
        {
            
            get
            {
                // Returns false without a visualizer. Otherwise returns true when Module1.awog
                // returns false for it or when a visualization array exists.
                ToothSegmentationDebug.AlgorithmVisualizer* algorithmVisualizer = visualizer;
                if (algorithmVisualizer == null)
                {
                    return false;
                }
                return !Module1.awog(algorithmVisualizer) || visualizations != null;
            }
        }
        
        /// <summary>
        /// Both paths release resources before base.Dispose, which runs in a finally block.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    base.Dispose(true);
                }
                return;
            }
            try
            {
                ReleaseResources();
            }
            finally
            {
                base.Dispose(false);
            }
        }
        
        public enum RenderPriorities
        {
            ColorVisualizations = 1000,
            SegmentedTooth = 2000,
        }
        
        public struct VisualizerSettings
        {
            public bool DrawToothCurve;
            
            public bool DrawClickPoint;
            
            public bool CervicalMargin;
            
            public bool CalculateAllCurvatureMetrics;
        }
    }
}
