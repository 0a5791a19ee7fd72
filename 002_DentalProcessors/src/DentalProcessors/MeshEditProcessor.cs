/*
 * Mesh-editing processors decide which tooth part types an edit may change and which teeth it
 * applies to. The part the edit started on and the application settings drive both decisions.
 * MeshEditProcessor sets the general rules and owns an undo/redo object that it disposes. The
 * waxup, antagonist, face-scan and duplicate-denture subclasses narrow the editable parts and
 * adjust applicability. Priority is passed by ref through each GetApplicableTeeth override, and
 * each level may overwrite the value its base set. GetInputParts calls the virtual
 * GetModifiedParts, so an override of that method changes both the input set and the modified set.
 */
namespace DentalProcessors
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;

    using DentalData;
    using DentalHelperLib;

    using DentalConfig;
    using DentalProcessors.Models.Interface.Services;
    using static DentalData.Config;

    public class MeshEditProcessor : IProcessor
    {
        public int TextureCoordIndex;
        /// <summary>
        /// This processor owns the object: ReleaseUndoRedoControlInformation disposes it and sets
        /// the field to null, so a later release does nothing.
        /// </summary>
        public UndoRedoControlInformation m_UndoRedoControlInformation;

        public MeshEditProcessor()
        {
            // The flag stays false if any assignment below throws, and then the finally block
            // calls base.Dispose(true) before the exception leaves the constructor.
            bool constructionSucceeded = false;
            try
            {
                base.ControlTypeName = null;
                // The control is named by a string, so renaming that class will not update this
                // literal.
                base.ControlTypeName = "DentalProcessorControls.MeshEditProcessorControl";
                this.AllowZeroToothNumber = true;
                this.TextureCoordIndex = 0;
                constructionSucceeded = true;
            }
            finally
            {
                if (!constructionSucceeded)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Picks the editable types from the part the edit started on. Starting on
        /// ToothModelUnmerged returns all four scan types. Starting on some other type returns only
        /// that type, minus the non-modifiable set, which leaves nothing when the type is excluded.
        /// With no starting part, the result is every surface mesh type minus the non-modifiable
        /// ones.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            // The type pattern fails when ViewerObject is null or is not a ToothPart, and control
            // then falls through to the general set at the end.
            if (this.StartLocationInfo != null 
                && (this.StartLocationInfo.ViewerObject as ToothPart) is ToothPart startLocationPart)
            {
                ToothPartType startingPartType = startLocationPart.PartType;                
                ToothPartTypeCollection allowed = new ToothPartTypeCollection(ToothPartType.ToothModelScan, ToothPartType.ToothModelUnmerged, ToothPartType.ToothModelScanWithTextureCoords, ToothPartType.ToothModelScanWithTextureCoordsUnmerged);
                // The scan family is returned whole; these four types are not checked against
                // GetNonModifiableParts.
                if (allowed.Contains(startingPartType))
                {                    
                    return allowed;
                }
                else
                {
                    ToothPartTypeCollection allowedParts = new ToothPartTypeCollection(startingPartType);
                    ToothPartTypeCollection disallowedParts = this.GetNonModifiableParts();
                    ToothPartTypeCollection differenceOfSets = allowedParts.Minus(disallowedParts);

                    return differenceOfSets;
                }
            }

            return ToothPartTypeCollection.AllSurfaceMeshes.Minus(this.GetNonModifiableParts());
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return this.GetModifiedParts();
        }

        /// <summary>
        /// Rejects every tooth when there is no starting ToothPart or its type is non-modifiable.
        /// Otherwise it returns null rather than true, so this method never accepts a tooth by
        /// itself.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (this.StartLocationInfo == null 
                || (this.StartLocationInfo.ViewerObject as ToothPart) is not ToothPart part
                || this.GetNonModifiableParts().Contains(part.PartType))
            {
                return false;
            }
            return null;
        }

        /// <summary>
        /// Keeps the base selection unchanged. Priority is set to 0 if any applicable tooth has a
        /// merged part or a part saved without merging; otherwise it is left as the base set it.
        /// Null entries are skipped.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (applicableTeeth != null && applicableTeeth.Count > 0)
            {
                foreach (Tooth t in applicableTeeth)
                {
                    if (t == null)
                        continue;
                    List<ToothPart> parts = t.GetAllPartsByType(ToothPartTypeCollection.MergedPartsAndPartsThatAreSavedWithoutMerging);
                    if (parts != null && parts.Count > 0)
                    {
                        priority = 0;
                    }
                }
            }
            return applicableTeeth;
        }


        /// <summary>
        /// The setting chooses between two fixed exclusion sets. It is read on every call, so a
        /// change to the setting takes effect on the next applicability check.
        /// </summary>
        public ToothPartTypeCollection GetNonModifiableParts()
        {
            if (ApplicationSettings.MeshEditorCanEditAnything) {
                return ToothPartTypeCollection.IgnoredByMeshEditorEvenWithSettingMeshEditorCanEditAnything;
            }
            return ToothPartTypeCollection.IgnoredByMeshEditor;
        }
        #region IDisposable Support


        /// <summary>
        /// With disposing true, cleanup runs and base.Dispose(true) follows even if cleanup throws.
        /// With false, the undo/redo object is still released before base.Dispose(false). Both
        /// paths release the same field.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.DestructorLogic();
                    
                }
                finally
                {
                    base.Dispose(true);
                }
                // The return keeps the disposing path from also running the non-disposing branch
                // below.
                return;
            }
            try
            {
                this.ReleaseUndoRedoControlInformation();
            }
            finally
            {
                base.Dispose(false);
            }
        }

        private void DestructorLogic()
        {
            this.ReleaseUndoRedoControlInformation();
        }

        private void ReleaseUndoRedoControlInformation()
        {
            // Reading the field into a local first means the object is disposed and the field is
            // cleared only once, so repeated calls are harmless.
            UndoRedoControlInformation undoRedoInformation = this.m_UndoRedoControlInformation;
            if (undoRedoInformation != null)
            {
                undoRedoInformation.Dispose();
                this.m_UndoRedoControlInformation = null;
            }
        }
        #endregion
    }


    /// <summary>
    /// Edits only the two waxup part types returned by GetModifiedParts. Applicability and priority
    /// depend on whether those parts have already been marked as used by this processor type.
    /// </summary>
    public class WaxupSituScanEditProcessor : MeshEditProcessor
    {     
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ToothModelWaxup, ToothPartType.WaxupScanUnmergedFromBackOfWaxup);
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // A tooth with neither waxup part is rejected before the base start-location checks
            // run.
            if (t.GetPartByType(this.GetModifiedParts()) == null)
            {
                return false;
            }
            return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
        }

        /// <summary>
        /// Overwrites whatever priority the base set. It gives HighPriority when some tooth's waxup
        /// part is not yet marked as used by this type and the first tooth's jaw has a
        /// ToothModelWaxup part; otherwise NotApplicablePriority. For example, with two teeth where
        /// one part is marked and one is not, the flag ends false, so priority is HighPriority if
        /// the jaw holds a waxup model.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (applicableTeeth == null || applicableTeeth.Count == 0)
                return new List<Tooth>();

            // Starts true and is ANDed once per tooth, so one unmarked part makes it false; teeth
            // with no part to modify leave it unchanged.
            bool applicableTeethHaveProcessorUsed = true;
            foreach (Tooth t in applicableTeeth)
            {
                ToothPart part = this.GetPartToModify(t);
                if (part != null)
                {
                    applicableTeethHaveProcessorUsed = (part.GetProcessorsUsed(this.GetType()) && applicableTeethHaveProcessorUsed);
                }
            }
            // Only the jaw of applicableTeeth[0] is checked for a ToothModelWaxup part.
            if (applicableTeethHaveProcessorUsed == false && applicableTeeth[0].Jaw.AllPartsOfType(ToothPartType.ToothModelWaxup).Count > 0)
            {
                priority = IProcessor.HighPriority;
            }
            else
            {
                priority = IProcessor.NotApplicablePriority;
            }
            return applicableTeeth;
        }
    }

    /// <summary>
    /// Edits antagonist parts, and applies only when the edit starts on one.
    /// </summary>
    public class AntagonistEditProcessor : MeshEditProcessor
    {
        /// <summary>
        /// Returning null for every tooth means the base class's start-location and non-modifiable
        /// checks are bypassed here; GetApplicableTeeth does the filtering instead.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            return null;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ToothModelAntagonist);
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ToothModelAntagonist);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // With no start location, part is null and the method returns an empty list without
            // touching priority.
            ToothPart part = this.StartLocationInfo?.ViewerObject as ToothPart;
            if (part != null && part.PartType == ToothPartType.ToothModelAntagonist)
            {
                return base.GetApplicableTeeth(tryTeeth, ref priority);
            }
            return new List<Tooth>();
        }
    }

    public class FaceScanEditProcessor : MeshEditProcessor
    {
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // When the setting is on, every tooth is rejected before the base checks run.
            if (ApplicationSettings.FaceScanEditProcessorIsDisabled)
            {
                return false;
            }
            return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.FaceScan);
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.FaceScan);
        }
    }

    /// <summary>
    /// Edits the duplicate denture scan copy, and applies only when the duplicate denture workflow
    /// is in use. It can be limited to one jaw, and it marks its parts as edited both by itself and
    /// by ScanDataEditProcessor.
    /// </summary>
    public class DuplicateDentureMeshEditProcessor : ScanDataEditProcessor
    {
        /// <summary>
        /// null means both jaws, true means upper only, false means lower only.
        /// </summary>
        public bool? m_RunOnUpperOrLowerOnly = null;

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.DuplicateDentureScanCopy);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Returns an empty list, leaving priority unchanged, unless the duplicate denture
            // workflow applies to the teeth passed in.
            if (ProstheticToothSet.UseDuplicateDentureToothWorkflow(tryTeeth) != true)
            {
                return new List<Tooth>();
            }            

            List<Tooth> upperTeethThatNeedProcessor = new List<Tooth>();
            List<Tooth> lowerTeethThatNeedProcessor = new List<Tooth>();

            if (tryTeeth != null && tryTeeth.Count > 0)
            {
                foreach (Tooth t in tryTeeth)
                {
                    if (t.IsUpper == true &&
                        (m_RunOnUpperOrLowerOnly == null || m_RunOnUpperOrLowerOnly.Value == true))
                    {
                        upperTeethThatNeedProcessor.Add(t);
                    }
                    if (t.IsLower == true &&
                        (m_RunOnUpperOrLowerOnly == null || m_RunOnUpperOrLowerOnly.Value == false))
                    {
                        lowerTeethThatNeedProcessor.Add(t);
                    }
                }
            }

            // Narrows the input to the chosen jaw. Clearing the other list keeps the two-jaw
            // branch below from being taken.
            if (m_RunOnUpperOrLowerOnly != null)
            {
                if (m_RunOnUpperOrLowerOnly.Value)
                {
                    tryTeeth = upperTeethThatNeedProcessor;
                    lowerTeethThatNeedProcessor.Clear();
                }
                else
                {
                    tryTeeth = lowerTeethThatNeedProcessor;
                    upperTeethThatNeedProcessor.Clear();
                }
            }

            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (applicableTeeth == null || applicableTeeth.Count == 0)
            {
                return applicableTeeth;
            }

            // Checks the teeth that survived the base filters, not the original input.
            bool hideInWizard = ProstheticToothSet.UseDuplicateDentureToothWorkflow(applicableTeeth) == true && ApplicationSettings.DuplicateDentureHideMeshEditProcessorInWizard;
            // When running on both jaws is off and both lists are non-empty, this method calls
            // itself once for each jaw. Each of those calls receives one jaw's teeth, so at most
            // one of its lists is non-empty and the recursion stops there, provided no tooth is
            // both upper and lower.
            if (ApplicationSettings.DuplicateDentureMeshEditProcessorRunOnBothJaws == false && upperTeethThatNeedProcessor.Count > 0 && lowerTeethThatNeedProcessor.Count > 0)
            {
                int priority1 = 0;
                int priority2 = 0;
                List<Tooth> upperTeethApplicable = this.GetApplicableTeeth(upperTeethThatNeedProcessor, ref priority1);
                List<Tooth> lowerTeethApplicable = this.GetApplicableTeeth(lowerTeethThatNeedProcessor, ref priority2);
                // Upper wins a tie. Lower is returned only if it is non-empty and either its
                // priority is strictly higher or the upper list is empty; for example, priorities
                // 5 and 5 pick upper.
                if (priority1 >= priority2 && (upperTeethApplicable != null && upperTeethApplicable.Count > 0))
                {
                    priority = hideInWizard ? 0 : priority1;
                    return upperTeethApplicable;
                }
                else if (lowerTeethApplicable != null && lowerTeethApplicable.Count > 0)
                {
                    priority = hideInWizard ? 0 : priority2;
                    return lowerTeethApplicable;
                }
                return new List<Tooth>();
            }
            else
            {
                // On this path priority drops to 0 if any part was already edited by this type, by
                // MeshEditProcessor or by ScanDataEditProcessor, or if the processor is hidden in
                // the wizard.
                foreach (Tooth t in applicableTeeth)
                {
                    ToothPart part = this.GetPartToModify(t);
                    if (part != null)
                    {
                        if (part.GetProcessorsUsed(this.GetType()) || part.GetProcessorsUsed(typeof(MeshEditProcessor)) || part.GetProcessorsUsed(typeof(ScanDataEditProcessor)) || hideInWizard)
                        {
                            priority = 0;
                        }
                    }
                }
                return applicableTeeth;
            }
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.DuplicateDenture);
        }

        /// <summary>
        /// After base finalization, each part to modify is marked as used by this type and by
        /// ScanDataEditProcessor. Later priority checks in both classes then see the part as
        /// already edited. Existing marks are not set again.
        /// </summary>
        public override void FinalizeAction()
        {
            base.FinalizeAction();
            foreach (ToothPart part in this.GetAllPartsToModify(false))
            {
                if (part.GetProcessorsUsed(this.GetType()) == false)
                {
                    part.SetProcessorsUsed(this.GetType());
                }
                if (part.GetProcessorsUsed(typeof(ScanDataEditProcessor)) == false)
                {
                    part.SetProcessorsUsed(typeof(ScanDataEditProcessor));
                }
            }
        }
    }
}
