/*
 * Extends the freeform processor so that merged multi-tooth parts, the total-prosthesis block-out
 * and, when a setting allows, the milled prosthetic tooth are the parts it edits. FinalizeAction
 * runs in three stages. First, for prosthetic base or Discus rimlock parts, it rebuilds
 * minimum-thickness markers. Next it runs the base finalization. Last, for teeth with a crown, it
 * rebuilds the implant bottoms in one batch and thickens merged parts against them, or has the
 * insertion direction processor update the bottoms. At each native step it checks the WatchDog for
 * cancellation, removes half-built markers and throws UserBreakException. Meshes of merged parts
 * have their surface lists invalidated at the end.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using DentalNesting;
using DentalServices;

namespace DentalProcessors
{
    public partial class FreeformMergedProcessor : FreeformProcessor
    {
        /// <summary>
        /// Reset to false at the start of every FinalizeAction and exposed through
        /// FreeformOnlyEmergenceProfile, whose setter only subclasses can use.
        /// </summary>
        private bool freeformOnlyEmergenceProfile;

        /// <summary>
        /// When true, FinalizeAction builds a minimum-thickness marker for a prosthetic base or
        /// Discus rimlock part even if the tooth has no crown.
        /// </summary>
        private bool emergenceProfileFreeformed;

        private bool _canFreeformEmergenceProfile;

        private readonly Dictionary<ToothPart, FeatureLabel> staticFeatureBackup;

        /// <summary>
        /// Starts as FeatureLabel.Custom6.
        /// </summary>
        private FeatureLabel _NotEmergenceProfileFeatureLabel;

        /// <summary>
        /// Native pointer, null after construction.
        /// </summary>
        private unsafe RestrictFreeformEmergence* _restrictFreeformEmergence;

        /// <summary>
        /// Merged parts thickened against an implant bottom during FinalizeAction. The list is
        /// created on first use, and a part is added only if it is not already in it.
        /// FinalizeAction adds entries but never clears them.
        /// </summary>
        public List<ToothPart> AdditionalMergedPartsThatWereUpdatedInFinalizeAction;

        public bool FreeformOnlyEmergenceProfile
        {
            // The getter returns the bool as a single byte for native interop callers.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return freeformOnlyEmergenceProfile;
            }
            protected set { freeformOnlyEmergenceProfile = value; }
        }

        public unsafe FreeformMergedProcessor()
        {
            freeformOnlyEmergenceProfile = false;
            emergenceProfileFreeformed = false;
            _canFreeformEmergenceProfile = false;
            staticFeatureBackup = new Dictionary<ToothPart, FeatureLabel>();
            _NotEmergenceProfileFeatureLabel = FeatureLabel.Custom6;
            _restrictFreeformEmergence = null;
        }

        /// <summary>
        /// Every marker or thickness step is followed by a WatchDog check, so cancelling mid-way
        /// leaves no new implant bottom on the affected tooth.
        /// </summary>
        public override unsafe void FinalizeAction()
        {
            freeformOnlyEmergenceProfile = false;
            // Teeth whose crown was flagged in the first loop. Their implant bottoms are rebuilt
            // together after base.FinalizeAction.
            List<Tooth> queuedCrownTeeth = new List<Tooth>();
            if (AdditionalMergedPartsThatWereUpdatedInFinalizeAction == null)
            {
                AdditionalMergedPartsThatWereUpdatedInFinalizeAction = new List<ToothPart>();
            }
            bool hasTotalProsthesisTooth = false;
            List<Tooth> applicableTeeth = ApplicableTeeth;
            foreach (Tooth tooth in applicableTeeth)
            {
                ToothPart partToModify = GetPartToModify(tooth);
                if (partToModify == null)
                {
                    continue;
                }
                if (tooth[ToothPartType.TotalProsthesisTooth] != null)
                {
                    hasTotalProsthesisTooth = true;
                }

                // Implant abutment protection parts are excluded even when they report that they
                // need a freeform finalization update.
                if (DoesPartRequireFreeformFinalizationUpdate(partToModify) && partToModify.PartType != ToothPartType.ImplantAbutmentProtection)
                {
                    if (partToModify.PartType == ToothPartType.ProstheticBase || partToModify.PartType == ToothPartType.DiscusRimlock)
                    {
                        ToothPart crown = tooth[ToothPartType.Crown];
                        // Without a crown, a marker is built only if the emergence profile was
                        // freeformed. In that case no crown backup is made and no part type is
                        // passed to MakeMarker.
                        if (crown != null || emergenceProfileFreeformed)
                        {
                            Nullable<ToothPartType> implantBottomUpdatedCheckPartType = new Nullable<ToothPartType>();
                            if (crown != null)
                            {
                                // The crown is stored in the tooth's existing undo backup before
                                // it is flagged, so undo restores the unflagged crown.
                                UndoActionStoreBackupForAdditionalPartInExistingToothBackup(tooth, crown, false);
                                crown.SetMeshData_Int("BottomProcessorRequiresUpdate", 1);
                                implantBottomUpdatedCheckPartType = new Nullable<ToothPartType>(partToModify.PartType);
                                queuedCrownTeeth.Add(tooth);
                            }
                            // The old implant bottom is removed so that MakeMarker starts from a
                            // tooth without one.
                            tooth.RemovePartByType(ToothPartType.ImplantBottom);
                            AsyncOperationWatchDog watchDog = WatchDog;
                            ToothPart marker = MinThicknessMarkerMaker.MakeMarker(tooth, ProcessorException, implantBottomUpdatedCheckPartType, default(Nullable<bool>), watchDog);
                            // On cancellation, the freshly made marker is removed before throwing,
                            // so no half-built part stays on the tooth.
                            if (WatchDog != null && WatchDog.CancellationPending)
                            {
                                if (marker != null)
                                {
                                    marker.RemovePart();
                                }
                                throw new UserBreakException();
                            }
                            // The marker is added only if it is not already part of the tooth, so
                            // no part is added twice.
                            if (marker != null && !tooth.IsPart(marker))
                            {
                                tooth.AddPart(marker);
                            }
                        }
                    }
                }
            }

            // If the setting is null, the choice falls back to whether any applicable tooth has a
            // total prosthesis tooth. A set value, true or false, overrides that fallback.
            if (ApplicationSettings.FreeformProcessorFinalizeActionForToothCallOnlyOncePerFirstApplicableToothOfModifiedPart ?? hasTotalProsthesisTooth)
            {
                Type typeFromHandle = typeof(FreeformProcessor);
                Type mergedTypeFromHandle = typeof(FreeformMergedProcessor);
                // Only an exact FreeformProcessor or FreeformMergedProcessor instance switches to
                // the call-once mode. Subclasses keep their own behaviour.
                if (GetType() == typeFromHandle || GetType() == mergedTypeFromHandle)
                {
                    FinalizeActionForToothCallOnlyOncePerFirstApplicableToothOfModifiedPart = GetPartToModifyIsConsistentForEachToothOfTheToothPart(ApplicableTeeth);
                }
            }
            // Runs between the two marker passes. The crowns flagged above are then handled
            // against the geometry this base step produces.
            base.FinalizeAction();

            if (queuedCrownTeeth.Count > 0)
            {
                foreach (Tooth queuedTooth in queuedCrownTeeth)
                {
                    // Markers from the first loop are dropped, and all queued teeth get new ones
                    // in one multithreaded call.
                    queuedTooth.RemovePartByType(ToothPartType.ImplantBottom);
                }
                AsyncOperationWatchDog watchDog = WatchDog;
                MinThicknessMarkerMaker.PrepareMarkerForTeethWithMultiThreading(queuedCrownTeeth, ProcessorException, watchDog);
                // If cancelled, every queued tooth loses its implant bottom again, so partly
                // prepared markers are not kept.
                if (WatchDog != null && WatchDog.CancellationPending)
                {
                    foreach (Tooth queuedTooth in queuedCrownTeeth)
                    {
                        queuedTooth.RemovePartByType(ToothPartType.ImplantBottom);
                    }
                    throw new UserBreakException();
                }
                List<Tooth> teethForBottomUpdate = new List<Tooth>();
                List<ToothPart> thickenedParts = new List<ToothPart>();
                foreach (Tooth queuedTooth in queuedCrownTeeth)
                {
                    ToothPart implantBottom = queuedTooth[ToothPartType.ImplantBottom];
                    // Becomes true as soon as the tooth has any merged part other than a
                    // prosthetic base, even when no implant bottom exists. Such a tooth is then
                    // left out of the bottom update below.
                    bool handledByMergedPart = false;
                    foreach (ToothPart mergedPart in queuedTooth.GetAllPartsByType(ToothPartTypeCollection.MergedParts))
                    {
                        if (mergedPart.PartType != ToothPartType.ProstheticBase)
                        {
                            handledByMergedPart = true;
                            if (implantBottom != null)
                            {
                                UndoActionStoreBackupForAdditionalPartInExistingToothBackup(queuedTooth, mergedPart, false);
                                // A merged part returned for several queued teeth is thickened
                                // only once, against the implant bottom of the first of those
                                // teeth. Example: for teeth 11 and 12 sharing one part, only tooth
                                // 11's bottom is used.
                                if (!thickenedParts.Contains(mergedPart))
                                {
                                    if (!AdditionalMergedPartsThatWereUpdatedInFinalizeAction.Contains(mergedPart))
                                    {
                                        AdditionalMergedPartsThatWereUpdatedInFinalizeAction.Add(mergedPart);
                                    }
                                    thickenedParts.Add(mergedPart);
                                    // The merged part was backed up for undo just above, so it can
                                    // be restored after thickening changes it.
                                    MinThicknessMarkerMaker.AssureThickness(mergedPart, implantBottom, WatchDog, (ICrownDesignService)null);
                                    if (WatchDog != null && WatchDog.CancellationPending)
                                    {
                                        implantBottom.RemovePart();
                                        throw new UserBreakException();
                                    }
                                }
                            }
                        }
                    }
                    if (handledByMergedPart)
                    {
                        continue;
                    }
                    if (queuedTooth[ToothPartType.Crown] != null)
                    {
                        teethForBottomUpdate.Add(queuedTooth);
                    }
                }
                // Contains only crowned teeth that had no merged part besides a prosthetic base.
                if (teethForBottomUpdate.Count > 0)
                {
                    InsertionDirectionProcessor.UpdateBottomsOfTeeth(this, teethForBottomUpdate, new List<Tooth>());
                }
            }

            // Surface lists are invalidated for parts whose type is in the merged set, and only
            // when the part has a native mesh.
            List<ToothPart> allPartsToModify = GetAllPartsToModify(true);
            if (allPartsToModify != null && allPartsToModify.Count > 0)
            {
                foreach (ToothPart part in allPartsToModify)
                {
                    if (!ToothPartTypeCollection.MergedParts.Contains(part.PartType))
                    {
                        continue;
                    }
                    IMesh* mesh = (IMesh*)part.GetMesh();
                    if (mesh != null)
                    {
                        Module1.InvalidateSurfaceLists(mesh, false);
                    }
                }
            }
            // Keeps this object alive until the native mesh calls above have finished.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Managed disposal also releases the native resources, so both Dispose paths free them.
        /// </summary>
        private void DisposeManagedResources()
        {
            ReleaseNativeResources();
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return null;
        }

        /// <summary>
        /// The merged part types plus the total-prosthesis block-out. The milled prosthetic tooth
        /// is included only when freeforming it on a prosthetic base with teeth is enabled.
        /// </summary>
        public override unsafe ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection modifiedParts = ToothPartTypeCollection.MergedParts.Join(ToothPartType.TotalProsthesisBlockOut);
            if (!ApplicationSettings.TotalProsthesisProstheticToothFreeformOnProstheticBaseWithTeeth)
            {
                modifiedParts.Remove(ToothPartType.TotalProsthesisToothAfterMillingToBase);
            }
            GC.KeepAlive(this);
            return modifiedParts;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            ToothPartTypeCollection none = ToothPartTypeCollection.None;
            GC.KeepAlive(this);
            return none;
        }

        /// <summary>
        /// Input parts equal the modified parts, so the processor reads the same parts it writes.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            return GetModifiedParts();
        }

        /// <summary>
        /// The first applicable tooth that is a posterior abutment or a wax-up occlusion decides.
        /// Strength and Size get the abutment-specific parameters, and any other slider gets the
        /// abutment default. If no tooth matches, the base processor decides.
        /// </summary>
        public override ConstructionParam GetConstructionParam(SliderType type)
        {
            foreach (Tooth tooth in ApplicableTeeth)
            {
                if (tooth.ReconstructionType == ReconstructionType.ABUTMENTPOSTERIOR || tooth.ReconstructionType == ReconstructionType.WAXUPOCCLUSION)
                {
                    switch (type)
                    {
                        case SliderType.Strength:
                            GC.KeepAlive(this);
                            return ConstructionParam.AbutmentFreeformStrength;
                        case SliderType.Size:
                            GC.KeepAlive(this);
                            return ConstructionParam.AbutmentFreeformSize;
                    }
                    GC.KeepAlive(this);
                    return ConstructionParam.AbutmentFreeformDefault;
                }
            }
            return base.GetConstructionParam(type);
        }

        /// <summary>
        /// The disposing path returns early but still reaches base.Dispose(true) through finally.
        /// The finalizer path releases native resources and then calls base.Dispose(false).
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManagedResources();
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            try
            {
                ReleaseNativeResources();
            }
            finally
            {
                base.Dispose(false);
            }
        }
    }
}
