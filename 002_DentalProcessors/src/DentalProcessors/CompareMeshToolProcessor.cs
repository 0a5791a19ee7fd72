/*
 * Draws coloured arrow markers in a 3D scene's viewer to show how an object's scaling and
 * translation differ from a reference, and stores a snapshot of an object's world matrix and
 * centre for later comparison. A caller sets the scene, the object to visualize and the four
 * marker lists, then calls VisualizeScaling or VisualizeTranslation with the difference values.
 * Each call adds arrows and their text labels to the viewer. It records every label and arrow both
 * in the combined list and in the list for that kind of change. X, Y and Z arrows are red, green
 * and blue, and the total translation arrow is yellow.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalProcessors;
using DentalServices;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DentalProcessors {
    public class CompareMeshToolProcessor {
        /// <summary>
        /// Holds a ToothPart kept as the comparison copy; this class only stores and returns it
        /// through its property.
        /// </summary>
        private ToothPart m_viewerObjectToCompareCopy;
        /// <summary>
        /// Holds the ToothPart whose mesh test() transforms; it must be assigned before test() is
        /// called.
        /// </summary>
        private ToothPart m_viewerObjectToCompare;
        /// <summary>
        /// Holds the object whose centre and bounding box anchor every arrow drawn by the Visualize
        /// methods; it must be set before either of them is called.
        /// </summary>
        private ViewerObject m_viewerObjectToVisualize;

        /// <summary>
        /// Holds the world matrix snapshot taken by CopyTransformationForComparison, so a later
        /// transformation can be compared against it.
        /// </summary>
        private Matrix4 m_transformationMatrixCopy;
        private Scene m_scene;

        private string m_nameOfCopiedViewerObject;
        private Enum m_toothPartTypeOfCopiedViewerObject;

        private Vec3 m_viewerObjectCenter;

        /// <summary>
        /// Receives every arrow and text marker from both Visualize methods, in the order label
        /// then arrow; nothing in this class creates the list, so it has to be assigned through its
        /// property first.
        /// </summary>
        private List<ViewerObject> m_visualizationObjects;
        /// <summary>
        /// Holds per-kind marker lists that are filled alongside the combined list; the rotation
        /// list is exposed but no method here fills it.
        /// </summary>
        private List<ViewerObject> m_visualizationObjectsRotation;
        private List<ViewerObject> m_visualizationObjectsTranslation;
        private List<ViewerObject> m_visualizationObjectsScaling;

        public CompareMeshToolProcessor(Scene scene) {
            this.m_scene = scene;
        }

        /// <summary>
        /// Leaves the scene unset, so Scene has to be assigned before any Visualize call, because
        /// both methods read m_scene.Viewer.
        /// </summary>
        public CompareMeshToolProcessor() { 
        }

        public Scene Scene { get => m_scene; set => m_scene = value; }
        public string NameOfCopiedViewerObject { get => m_nameOfCopiedViewerObject; set => m_nameOfCopiedViewerObject = value; }
        public ToothPart ViewerObjectToCompareCopy { get => m_viewerObjectToCompareCopy; set => m_viewerObjectToCompareCopy = value; }
        public ToothPart ViewerObjectToCompare { get => m_viewerObjectToCompare; set => m_viewerObjectToCompare = value; }
        public ViewerObject ViewerObjectToVisualize { get => m_viewerObjectToVisualize; set => m_viewerObjectToVisualize = value; }
        public Enum ToothPartTypeOfCopiedViewerObject { get => m_toothPartTypeOfCopiedViewerObject; set => m_toothPartTypeOfCopiedViewerObject = value; }
        public Matrix4 TransformationMatrixCopy { get => m_transformationMatrixCopy; set => m_transformationMatrixCopy = value; }
        public List<ViewerObject> VisualizationObjects { get => m_visualizationObjects; set => m_visualizationObjects = value; }
        public List<ViewerObject> VisualizationObjectsRotation { get => m_visualizationObjectsRotation; set => m_visualizationObjectsRotation = value; }
        public List<ViewerObject> VisualizationObjectsScaling { get => m_visualizationObjectsScaling; set => m_visualizationObjectsScaling = value; }
        public List<ViewerObject> VisualizationObjectsTranslation { get => m_visualizationObjectsTranslation; set => m_visualizationObjectsTranslation = value; }

        /// <summary>
        /// Takes a snapshot of the object's world matrix and its current centre; a null argument is
        /// ignored and leaves any earlier snapshot in place.
        /// </summary>
        public void CopyTransformationForComparison(ViewerObject viewerObjectToCompare) {
            if (viewerObjectToCompare != null) {
                m_transformationMatrixCopy = viewerObjectToCompare.MatrixToWorld;
                m_viewerObjectCenter = viewerObjectToCompare.GetCenter();
            }
        }

        /*Visualisierungsmethode für Skalierung*/
        public void VisualizeScaling(Vec3 scaleFactorsCopy, Vec3 scaleFactors) {
            Viewer viewer = m_scene.Viewer;
            Vec3 center = m_viewerObjectToVisualize.GetCenter();

            // The difference is reference minus current, so its sign is discarded below and only
            // the size of each component sets an arrow's length.
            Vec3 delta = scaleFactorsCopy - scaleFactors;

            // Arrows are drawn only if some axis differs by more than 0.1; once that holds, all
            // three are drawn. Example: copy (1,1,1) and current (1.5,1,1.05) give delta
            // (-0.5,0,-0.05), so X passes and X, Y and Z arrows are added, with the Y arrow having
            // zero length.
            if (Math.Abs(delta.x) > 0.1 || Math.Abs(delta.y) > 0.1 || Math.Abs(delta.z) > 0.1) {
                ABox3 boundingBox = m_viewerObjectToVisualize.BoundingBox;
                Vec3 cornerBottom = new Vec3(0,0,0);
                Vec3 origin = new Vec3(0,0,0);
                // Starting at float.MaxValue lets the first corner win the first comparison;
                // because the test is strict, a later corner at the same distance never replaces
                // an earlier one, and with no corners the start stays at (0,0,0).
                double comparisonDistance = float.MaxValue;
                // Picks the bounding box corner nearest the world origin as the common start point
                // for all three scaling arrows.
                for (int i=0; i < boundingBox.Corners.Count;i++) {
                    double currDist = origin.distanceTo(boundingBox.Corners[i]);
                    if (currDist < comparisonDistance) {
                        comparisonDistance = currDist;
                        cornerBottom = boundingBox.Corners[i];
                    }
                }

                Vec3 boxLeftBottom = boundingBox.Min;
                Vec3 boxRightTop = boundingBox.Max;

                // X arrow length is box width times the absolute X difference; for a width of 8
                // and a difference of 0.5 the arrow runs 4 units along +X from the chosen corner.
                Vec3 deltaX = new Vec3(Math.Abs(boxRightTop.x - boxLeftBottom.x) * Math.Abs(delta.x), 0, 0);
                Vec3 bottomRightX = cornerBottom + deltaX;
                LineSegment lineX = new LineSegment(cornerBottom, bottomRightX);
                ArrowObject arrowX = new ArrowObject(viewer, lineX);
                arrowX.LineThickness = 10;
                arrowX.DrawStyle3D = DrawStyle3D.Fill;
                Color colorX = Color.Red;
                arrowX.ColorDiffuse = colorX;
                viewer.AddObject(arrowX);

                // The text marker is created from the finished arrow, so the arrow's geometry must
                // be set before this call.
                ArrowTextObject arrowTextX = viewer.AddArrowTextMarker(arrowX, "X");
                m_visualizationObjects.Add(arrowTextX);
                m_visualizationObjects.Add(arrowX);

                m_visualizationObjectsScaling.Add(arrowTextX);
                m_visualizationObjectsScaling.Add(arrowX);

                //Y
                Vec3 deltaY = new Vec3(0, Math.Abs(boxRightTop.y - boxLeftBottom.y) * Math.Abs(delta.y), 0);
                Vec3 bottomRightY = cornerBottom + deltaY;
                LineSegment lineY = new LineSegment(cornerBottom, bottomRightY);
                ArrowObject arrowY = new ArrowObject(viewer, lineY);
                arrowY.LineThickness = 10;
                arrowY.DrawStyle3D = DrawStyle3D.Fill;
                Color colorY = Color.Green;
                arrowY.ColorDiffuse = colorY;
                viewer.AddObject(arrowY);

                ArrowTextObject arrowTextY = viewer.AddArrowTextMarker(arrowY, "Y");
                m_visualizationObjects.Add(arrowTextY);
                m_visualizationObjects.Add(arrowY);

                m_visualizationObjectsScaling.Add(arrowTextY);
                m_visualizationObjectsScaling.Add(arrowY);

                //Z
                Vec3 deltaZ = new Vec3(0, 0, Math.Abs(boxRightTop.z - boxLeftBottom.z) * Math.Abs(delta.z));
                Vec3 bottomRightZ = cornerBottom + deltaZ;
                LineSegment lineZ = new LineSegment(cornerBottom, bottomRightZ);
                ArrowObject arrowZ = new ArrowObject(viewer, lineZ);
                arrowZ.LineThickness = 10;
                arrowZ.DrawStyle3D = DrawStyle3D.Fill;
                Color colorZ = Color.Blue;
                arrowZ.ColorDiffuse = colorZ;
                viewer.AddObject(arrowZ);

                ArrowTextObject arrowTextZ = viewer.AddArrowTextMarker(arrowZ, "Z");
                m_visualizationObjects.Add(arrowTextZ);
                m_visualizationObjects.Add(arrowZ);

                m_visualizationObjectsScaling.Add(arrowTextZ);
                m_visualizationObjectsScaling.Add(arrowZ);
            }
        }

        /// <summary>
        /// typeOfVisualization selects the arrows: 0 draws only the total move, 1 only the per-axis
        /// moves, 2 both, and any other value draws nothing. Every arrow starts at the current
        /// centre of the visualized object.
        /// </summary>
        public void VisualizeTranslation(Vec3 transDelta, int typeOfVisualization) {
            Viewer viewer = m_scene.Viewer;
            Vec3 center = m_viewerObjectToVisualize.GetCenter();

            // Arrows are drawn only when at least one component is non-zero. A move that is zero
            // on every axis draws nothing, while other moves draw arrows, including ones pointing
            // in the negative direction.
            if (Math.Abs(transDelta.x) > 0 || Math.Abs(transDelta.y) > 0 || Math.Abs(transDelta.z) > 0) {

                //combine the values every time from 0 to transDelta
                if (typeOfVisualization == 0 || typeOfVisualization == 2) {
                    // The total arrow runs from the centre to centre + transDelta; for a delta of
                    // (2,0,-1) from centre (10,5,3) it ends at (12,5,2).
                    Vec3 centerTotalDelta = center + transDelta;
                    LineSegment lineTotal = new LineSegment(center, centerTotalDelta);
                    ArrowObject arrowTotal = new ArrowObject(viewer, lineTotal);
                    arrowTotal.LineThickness = 10;
                    arrowTotal.DrawStyle3D = DrawStyle3D.Fill;
                    Color colorTotal = Color.Yellow;
                    arrowTotal.ColorDiffuse = colorTotal;
                    viewer.AddObject(arrowTotal);

                    ArrowTextObject arrowTextTotal = viewer.AddArrowTextMarker(arrowTotal, "Translation");
                    m_visualizationObjects.Add(arrowTextTotal);
                    m_visualizationObjects.Add(arrowTotal);

                    m_visualizationObjectsTranslation.Add(arrowTextTotal);
                    m_visualizationObjectsTranslation.Add(arrowTotal);
                }

                //individual dimensions
                if (typeOfVisualization == 1 || typeOfVisualization == 2) {
                    //X
                    Vec3 centerDeltaX = new Vec3(transDelta.x, 0, 0);
                    Vec3 centerDeltaPlusX = center + centerDeltaX;
                    LineSegment lineX = new LineSegment(center, centerDeltaPlusX);
                    ArrowObject arrowX = new ArrowObject(viewer, lineX);
                    arrowX.LineThickness = 10;
                    arrowX.DrawStyle3D = DrawStyle3D.Fill;
                    Color colorX = Color.Red;
                    arrowX.ColorDiffuse = colorX;
                    viewer.AddObject(arrowX);

                    ArrowTextObject arrowTextX= viewer.AddArrowTextMarker(arrowX, "X");
                    m_visualizationObjects.Add(arrowTextX);
                    m_visualizationObjects.Add(arrowX);

                    m_visualizationObjectsTranslation.Add(arrowTextX);
                    m_visualizationObjectsTranslation.Add(arrowX);
                    
                    //Y
                    Vec3 centerDeltaY = new Vec3(0, transDelta.y, 0);
                    Vec3 centerDeltaPlusY = center + centerDeltaY;
                    LineSegment lineY = new LineSegment(center, centerDeltaPlusY);
                    ArrowObject arrowY = new ArrowObject(viewer, lineY);
                    arrowY.LineThickness = 10;
                    arrowY.DrawStyle3D = DrawStyle3D.Fill;
                    Color colorY = Color.Green;
                    arrowY.ColorDiffuse = colorY;
                    viewer.AddObject(arrowY);

                    ArrowTextObject arrowTextY = viewer.AddArrowTextMarker(arrowY, "Y");
                    m_visualizationObjects.Add(arrowTextY);
                    m_visualizationObjects.Add(arrowY);

                    m_visualizationObjectsTranslation.Add(arrowTextY);
                    m_visualizationObjectsTranslation.Add(arrowY);

                    //Z
                    Vec3 centerDeltaZ = new Vec3(0, 0, transDelta.z);
                    Vec3 centerDeltaPlusZ = center + centerDeltaZ;
                    LineSegment lineZ = new LineSegment(center, centerDeltaPlusZ);
                    ArrowObject arrowZ = new ArrowObject(viewer, lineZ);
                    arrowZ.LineThickness = 10;
                    arrowZ.DrawStyle3D = DrawStyle3D.Fill;
                    Color colorZ = Color.Blue;
                    arrowZ.ColorDiffuse = colorZ;
                    viewer.AddObject(arrowZ);

                    ArrowTextObject arrowTextZ = viewer.AddArrowTextMarker(arrowZ, "Z");
                    m_visualizationObjects.Add(arrowTextZ);
                    m_visualizationObjects.Add(arrowZ);

                    m_visualizationObjectsTranslation.Add(arrowTextZ);
                    m_visualizationObjectsTranslation.Add(arrowZ);
                }
            }
        }

        /// <summary>
        /// Asks the compared tooth part to apply its transformation to its mesh;
        /// ViewerObjectToCompare must be assigned first or this throws a NullReferenceException.
        /// </summary>
        public void test() {
            m_viewerObjectToCompare.ApplyTransformationToMesh();
            
        }
    }
}
