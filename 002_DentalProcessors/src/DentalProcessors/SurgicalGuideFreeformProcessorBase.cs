/*
 * Abstract base for surgical-guide freeform processors. Subclasses supply the input, modified,
 * required and clearance part sets and the colliding parts. PrepareAction checks the jaw data,
 * snapshots the jaw's protected-parts-modified flag, applies viewer visibility to the modified
 * parts and registers events before calling the base class. UndoAction and FinalizeAction remove
 * the events and switch off freeforming of protected areas before calling their base versions.
 * Undo also writes the snapshot back to the jaw.
 */
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using Color = System.Windows.Media.Color;

namespace DentalProcessors
{
    public abstract partial class SurgicalGuideFreeformProcessorBase : FreeformMergedProcessor, ISurgicalGuideFreeformProcessorBase, IOnViewerFreeformDeformationHandlerManaged
    {
        /// <summary>
        /// GetModifiedParts also decides which parts receive the freeform visibility in
        /// PrepareAction.
        /// </summary>
        public abstract override ToothPartTypeCollection GetInputParts();
        public abstract override ToothPartTypeCollection GetModifiedParts();
        public abstract override ToothPartTypeCollection GetRequiredParts();
        public abstract ToothPartTypeCollection GetClearanceObjects();

        /// <summary>
        /// Written in PrepareAction from the jaw's surgical guide data and written back in
        /// UndoAction.
        /// </summary>
        public bool WasProtectedAreaFreeformedAlready;
        protected string m_DebugFileName;
        private unsafe OnViewerFreeformDeformationHandlerNative* m_NativeViewerFreeformEventHandler;
        public SurgicalGuideFreeformProcessorBase()
        {
            WasProtectedAreaFreeformedAlready = false;
            ControlTypeName = "DentalProcessorControls.FreeformProcessorControl";
            m_DongleModuleID = (int)DongleModule.ImplantPlanningSurgicalGuide;
        }

        /// <summary>
        /// Subclasses return the tooth parts that collide with invasive parts.
        /// </summary>
        public abstract List<ToothPart> CollidingToothPartsWithInvasiveParts();
        // this is required because we need it delayed so that initial rendering can complete
        public override void PrepareAction()
        {
            // All three must be non-null. If any is missing, no visibility is applied, no events
            // are registered and base.PrepareAction is not called.
            if (GetJaw() != null && GetJaw().ImplantPlanningData != null && GetJaw().SurgicalGuideData != null)
            {
                // The snapshot is taken before base.PrepareAction runs, so it holds the flag as it
                // was before this action.
                WasProtectedAreaFreeformedAlready = GetJaw().SurgicalGuideData.MergedPartsProtectedPartsWereModifiedByUser;

                ViewerObjectVisibilities viewerObjectVisibility = ViewerObjectVisibilities.VisibleInFreeformSurgicalGuideProcessor;

                // Modified parts get the freeform surgical-guide visibility.
                var modifiedParts = GetModifiedParts();           

                // we do this here, instead of in the applicability of the stackable item, since we want to avoid flicker
                ImplantPlanningProcessorBase.ApplyViewerObjectVisibilityForProcessor(GetJaw(), modifiedParts, viewerObjectVisibility);
                
                // Events are registered before the base preparation. UndoAction and FinalizeAction
                // unregister them with AddRemoveEvents(false).
                this.AddRemoveEvents(true);  //important!
                base.PrepareAction();
            }
            else
            {
                GC.KeepAlive(this);
            }
        }
     
        public override void UndoAction()
        {
            // Events are removed first, before the flag is restored and the base undo runs.
            this.AddRemoveEvents(false);         
            bool wasProtectedAreaFreeformedAlreadyCopy = this.WasProtectedAreaFreeformedAlready; //required because undo resets the data
            // Restores the flag captured in PrepareAction to the jaw's surgical guide data.
            GetJaw().SurgicalGuideData.MergedPartsProtectedPartsWereModifiedByUser = wasProtectedAreaFreeformedAlreadyCopy;
            ToggleFreeformingOfProtectedAreas(false); // disable the freeforming
            base.UndoAction();

        }

        public override void FinalizeAction()
        {
            // Follows the same teardown order as UndoAction but does not restore the
            // protected-parts flag.
            this.AddRemoveEvents(false);
            ToggleFreeformingOfProtectedAreas(false); // disable the freeforming
            base.FinalizeAction();
        }
        public override void FinalizeActionForTooth(Tooth t)
        {
            // Per-tooth finalization does nothing; all cleanup happens in FinalizeAction.
            return;
        }
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // No parts are reported as indirectly modified.
            ToothPartTypeCollection modifiedPartsIndirectly = ToothPartTypeCollection.None;
            
            GC.KeepAlive(this);
            return modifiedPartsIndirectly;
        }
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // No parts are forbidden for this processor.
            ToothPartTypeCollection forbiddenParts = ToothPartTypeCollection.None;
          
            GC.KeepAlive(this);
            return forbiddenParts;
        }
        public override bool IsAvailableInImplantPlanning => true;
      
        /// <summary>
        /// Empty by default; subclasses may override it to react to a successful undo or redo.
        /// </summary>
        public virtual void OnUndoRedoActionSuccessEvent(UndoRedoControlInformation sender, bool undo_otherwise_redo)
        {
        }

        #region IDisposable Support
        /// <summary>
        /// Both try blocks are empty, so disposal only forwards the flag to the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {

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

                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
        #endregion
        // overriding in case we want to update correctly the NRBGOnlyXXX for the gingiva exclusion
        public virtual unsafe void OnViewerFreeformDeformation(ViewerObject viewerObject, CVertex** pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, Int32 nDeformedVertices)
        {

        }

        /// <summary>
        /// Any freeform movement forces a redraw of everything. The moved objects and the matrix
        /// are not used here.
        /// </summary>
        public void OnViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            ImplantPlanningHelper.EnforceDrawSoonAll();
            GC.KeepAlive(this);
        }

        public bool WasAdaptToModel { get; set; } = false;
    }
}
