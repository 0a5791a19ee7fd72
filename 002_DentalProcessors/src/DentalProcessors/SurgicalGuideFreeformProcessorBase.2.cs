/*
 * Shared base for freeform surgical guide processors. Derived classes supply the part-type sets
 * and the invasive-part collision check, and the base handles disposal, finalize and undo, the
 * thickness visualization and a check of the designed bottom against the splint. The thickness
 * properties forward to m_FreeformThicknessVisualization and read as false or 0 while it is null.
 * UndoAction and FinalizeAction both unsubscribe the freeform-movement handler from the scene
 * before calling the base. Undo also writes three stored user-proceeds flags back to the jaw's
 * surgical guide data.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System.Collections.Generic;

namespace DentalProcessors
{
    public unsafe abstract partial class SurgicalGuideFreeformProcessorBase : FreeformMergedProcessor, ISurgicalGuideFreeformProcessorBase
    {
        /// <summary>
        /// Raw pointers into DentalBase types, which is why the class is marked unsafe.
        /// </summary>
        protected DentalBase.dlv* m_clearanceCylindersForUpperJaw;
        protected DentalBase.dlv* m_clearanceCylindersForLowerJaw;

        private bool _wasAdaptToModel;

        /// <summary>
        /// Readonly, so the list instance itself is never replaced; only its contents can change.
        /// </summary>
        protected readonly List<ViewerObject> m_TempBottomMeshesForThicknessVisual = new List<ViewerObject>();
        protected FreeformDistanceVisualizationTexture m_FreeformThicknessVisualization;
        protected string m_DebugFileName;

        /// <summary>
        /// Null means no value was stored; UndoAction writes null back to the jaw as false.
        /// </summary>
        private bool? m_hasCollissionWithInvasivPartsButUserProceeds;
        private bool? m_hasIntersectionsWithBottomAfterFreeformingButUserProceeds;
        private bool? m_hasIntersectionsWithClearanceObjectsButUserProceeds;

        public abstract override ToothPartTypeCollection GetInputParts();

        public abstract override ToothPartTypeCollection GetModifiedParts();

        public abstract override ToothPartTypeCollection GetRequiredParts();

        /// <summary>
        /// Each derived processor names the parts its guide must keep clear of.
        /// </summary>
        public abstract ToothPartTypeCollection GetClearanceObjects();

        /// <summary>
        /// Each derived processor decides which part-type pairs are tested for collisions.
        /// </summary>
        public abstract List<ToothPart> CollidingToothPartsWithInvasiveParts();

        /// <summary>
        /// Sets the freeform control type and the auto-plan dongle module, and starts with no
        /// thickness visualization; on a throw, Dispose(true) runs before the exception is
        /// rethrown.
        /// </summary>
        public SurgicalGuideFreeformProcessorBase()
        {
            try
            {
                ControlTypeName = "DentalProcessorControls.FreeformProcessorControl";

                m_DongleModuleID = DentalLicenseModule.ImplantPlanningAutoPlan.ToInt();

                m_FreeformThicknessVisualization = null;
            }
            catch
            {
                Dispose(true);

                throw;
            }
        }

        /// <summary>
        /// Both branches reach DisposeUnmanagedResources, and base.Dispose runs in finally even if
        /// releasing the visualization throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    DisposeManagedResources();
                }
                else
                {
                    DisposeUnmanagedResources();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private void DisposeManagedResources()
        {
            DisposeUnmanagedResources();
        }

        /// <summary>
        /// Releasing the thickness visualization here means both dispose paths, as well as
        /// FinalizeAction, free it.
        /// </summary>
        private void DisposeUnmanagedResources()
        {
            DisposeFreeformThicknessVisualizationAndHelpers();
        }

        /// <summary>
        /// The handler is removed first so freeform movement no longer triggers redraws. The three
        /// flags are then restored from the stored values, with null written as false, before the
        /// base undo runs.
        /// </summary>
        public override void UndoAction()
        {
            var scene = GetScene();
            scene.OnViewerFreeformMovement -= OnOnViewerFreeformMovement;

            GetJaw().SurgicalGuideData.HasCollissionWithInvasivPartsButUserProceeds = m_hasCollissionWithInvasivPartsButUserProceeds ?? false;
            GetJaw().SurgicalGuideData.HasIntersectionsWithClearanceObjectsButUserProceeds = m_hasIntersectionsWithClearanceObjectsButUserProceeds ?? false;
            GetJaw().SurgicalGuideData.HasIntersectionsWithBottomAfterFreeformingButUserProceeds = m_hasIntersectionsWithBottomAfterFreeformingButUserProceeds ?? false;

            base.UndoAction();
        }

        /// <summary>
        /// Drops the movement handler and the visualization before the base finalize, matching the
        /// cleanup done in undo and dispose.
        /// </summary>
        public override void FinalizeAction()
        {
            var scene = GetScene();
            scene.OnViewerFreeformMovement -= OnOnViewerFreeformMovement;

            DisposeFreeformThicknessVisualizationAndHelpers();

            base.FinalizeAction();
        }

        /// <summary>
        /// No part is modified indirectly, and no part is forbidden, for any freeform surgical
        /// guide processor.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return ToothPartTypeCollection.None;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return ToothPartTypeCollection.None;
        }

        /// <summary>
        /// Returns false when the jaw, its planning data or its surgical guide data is missing.
        /// </summary>
        public bool HasIntersectionWithDesignedBottom()
        {
            if (GetJaw() != null &&
                GetJaw().ImplantPlanningData != null &&
                GetJaw().SurgicalGuideData != null)
            {
                var intersection = false;

                // Example order upper Bottom, upper TargetSplint, lower Bottom, lower
                // TargetSplint: the upper pair is tested at the second item, and if it does not
                // intersect, the lower pair is tested at the fourth. Once a pair is complete, its
                // test repeats on each later item.
                if (GetJaw().ImplantPlanningData.IsDualJawPlanning)
                {
                    ToothPart draggedUpperJawBottom = null, staticPartUpperJawNoBottom = null;

                    ToothPart draggedLowerJawBottom = null, staticPartLowerJawNoBottom = null;

                    // In dual-jaw planning, for each jaw the first Bottom part found is compared
                    // with the first TargetSplint part found. The loop stops at the first intersection.
                    var bottomParts = GetJaw().AllPartsOfType(ToothPartType.Bottom);
                    foreach (var toothPart in GetJaw().AllPartsOfTypes(new ToothPartTypeCollection
                             {
                                 ToothPartType.Bottom,
                                 ToothPartType.TargetSplint
                             }))
                    {
                        if (toothPart.JawType == JawType.UpperJaw && draggedUpperJawBottom == null && bottomParts.Contains(toothPart))
                        {
                            draggedUpperJawBottom = toothPart;
                        }

                        if (toothPart.JawType == JawType.UpperJaw && staticPartUpperJawNoBottom == null && !bottomParts.Contains(toothPart))
                        {
                            staticPartUpperJawNoBottom = toothPart;
                        }

                        if (draggedUpperJawBottom != null && staticPartUpperJawNoBottom != null)
                        {
                            intersection = IsIntersectionWithDesignedBottom(draggedUpperJawBottom, staticPartUpperJawNoBottom);
                        }

                        if (toothPart.JawType == JawType.LowerJaw && draggedLowerJawBottom == null && bottomParts.Contains(toothPart))
                        {
                            draggedLowerJawBottom = toothPart;
                        }

                        if (toothPart.JawType == JawType.LowerJaw && staticPartLowerJawNoBottom == null && !bottomParts.Contains(toothPart))
                        {
                            staticPartLowerJawNoBottom = toothPart;
                        }

                        if (draggedLowerJawBottom != null && staticPartLowerJawNoBottom != null)
                        {
                            if (intersection)
                            {
                                break;
                            }

                            intersection = IsIntersectionWithDesignedBottom(draggedLowerJawBottom, staticPartLowerJawNoBottom);
                        }

                        if (intersection)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // Single-jaw planning reads index 0 of both lists directly, so at least one
                    // Bottom and one TargetSplint part must exist.
                    var draggedBottom = GetJaw().AllPartsOfType(ToothPartType.Bottom)[0];
                    var staticPartNoBottom = GetJaw().AllPartsOfType(ToothPartType.TargetSplint)[0];

                    intersection = IsIntersectionWithDesignedBottom(draggedBottom, staticPartNoBottom);
                }

                return intersection;
            }

            return false;
        }

        public override bool IsAvailableInImplantPlanning => true;

        public override bool IsAvailableInSurgicalGuideStandaloneMode => true;

        /// <summary>
        /// The getter reads false without a visualization, and the setter does nothing in that
        /// case.
        /// </summary>
        public bool EnableVisualization
        {
            get => m_FreeformThicknessVisualization?.EnableVisualization ?? false;
            set
            {
                if (m_FreeformThicknessVisualization != null)
                {
                    if (ThicknessVisualizationMin != m_FreeformThicknessVisualization.Min)
                    {
                        m_FreeformThicknessVisualization.Min = ThicknessVisualizationMin;
                    }

                    if (ThicknessVisualizationMax != m_FreeformThicknessVisualization.Max)
                    {
                        m_FreeformThicknessVisualization.Max = ThicknessVisualizationMax;
                    }

                    m_FreeformThicknessVisualization.EnableVisualization = value;
                }
            }
        }

        /// <summary>
        /// Update runs only when the value actually changes. Example: setting 0.5 when Min is
        /// already 0.5 skips the redraw.
        /// </summary>
        public double ThicknessVisualizationMin
        {
            get => m_FreeformThicknessVisualization?.Min ?? 0;
            set
            {
                if (m_FreeformThicknessVisualization != null)
                {
                    var visualisationUpdateNeeded = m_FreeformThicknessVisualization.Min != value;

                    m_FreeformThicknessVisualization.Min = value;

                    if (visualisationUpdateNeeded)
                    {
                        m_FreeformThicknessVisualization.Update();
                    }
                }
            }
        }

        /// <summary>
        /// Same rule as the minimum: Update runs only on a real change, and nothing happens without
        /// a visualization.
        /// </summary>
        public double ThicknessVisualizationMax
        {
            get => m_FreeformThicknessVisualization?.Max ?? 0;
            set
            {
                if (m_FreeformThicknessVisualization != null)
                {
                    var visualisationUpdateNeeded = m_FreeformThicknessVisualization.Max != value;

                    m_FreeformThicknessVisualization.Max = value;

                    if (visualisationUpdateNeeded)
                    {
                        m_FreeformThicknessVisualization.Update();
                    }
                }
            }
        }

        /// <summary>
        /// The lower bound is the highest DGRGapTop minimum across the applicable teeth, and the
        /// upper bound the lowest ThicknessTop maximum.
        /// </summary>
        public double ThicknessVisualizationAbsMin => IProcessor.GetHighestParameterMinimumForTeeth(ApplicableTeeth, ConstructionParam.DGRGapTop);

        public double ThicknessVisualizationAbsMax => IProcessor.GetLowestParameterMaximumForTeeth(ApplicableTeeth, ConstructionParam.ThicknessTop);

        /// <summary>
        /// A plain stored flag; setting it has no side effects here.
        /// </summary>
        public bool WasAdaptToModel
        {
            get => _wasAdaptToModel;
            set => _wasAdaptToModel = value;
        }

        /// <summary>
        /// Each freeform move of a viewer object requests a redraw of all views; the event
        /// arguments are not used.
        /// </summary>
        public void OnOnViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            ImplantPlanningHelper.EnforceDrawSoonAll();
        }
    }
}
