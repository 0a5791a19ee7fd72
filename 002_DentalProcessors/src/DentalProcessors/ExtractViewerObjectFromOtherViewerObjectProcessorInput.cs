using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public abstract partial class ExtractViewerObjectFromOtherViewerObjectProcessor
    {
        /// <summary>
        /// The mesh the new part is cut out of: the part set through OverwriteInputMesh, else the
        /// first applicable tooth's part of the input type; null when there is none.
        /// </summary>
        public ToothPart GetInputMesh()
        {
            if (m_overwriteInputMesh != null)
                return m_overwriteInputMesh;
            foreach (Tooth t in ApplicableTeeth)
            {
                ToothPart part = t[GetInputToothPartType()];
                if (part != null)
                    return part;
            }
            return null;
        }

        /// <summary>
        /// A margin curve is drawn on the input mesh only, with the control point sizes, colours and
        /// line of the extraction control, and is kept by the undo/redo of its control.
        /// </summary>
        private void setupSplineCurveRenderingProperties(SplineCurveDrawingInterface spline, ToothPart inputMesh, UndoRedoControlInformation undoRedo)
        {
            spline.CurrentClickTargetObjectSingle = inputMesh;
            spline.ControlPointRadius = 0.5;
            spline.ControlPointRadiusNearMouse = 0.75;
            spline.ColorOfHighlightedEndPoints = System.Drawing.Color.Blue;
            spline.HighlightedEndPoints = 1;
            spline.LineThickness = 5;
            spline.IsMouseCollider = MouseColliderState.MOUSE_COLLIDER_SELF;
            spline.IgnoreNonClickTargetObjectsWhileMovingControlPoints = true;
            spline.RecomputeRenderPoints();
            undoRedo.AddPart(spline, false);
        }
    }
}
