/*
 * Serves as the shared base for freeform processors on merged parts and adds the work done when a
 * freeform session is finalized. FinalizeAction first flags gingiva bottoms and rebuilds
 * minimum-thickness markers on teeth whose merged part needs a finalization update, then runs the
 * base finalization. After that it rebuilds the markers of the flagged teeth in bulk and either
 * thickens their other merged parts against the marker or updates their bottoms. It ends by
 * switching off error measurement on merged parts. Subclasses override the part-type getters to
 * narrow which merged parts one processor touches.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using DentalData;
using DentalServices;
using DentalHelperLib;
using DentalProcessors;
using System.Windows;
using DentalBaseDotNet;
using System.Resources;
using System.Xml.XPath;
using DentalBase;

namespace DentalProcessors
{
    /// <summary>
    /// This is the base class for freeform of parts marked with MergedParts.
    /// Class FreeformMergedProcessor is a base class so it will be subclassed for each MergedParts; this 
    /// is necessary because for many MergedParts we need to restrict GetModifiedParts to only
    /// that type.
    /// </summary>
    public partial class FreeformMergedProcessor : FreeformProcessor
    {
        /// <summary>
        /// Reset to false at the start of every FinalizeAction and exposed read-only through
        /// FreeformOnlyEmergenceProfile.
        /// </summary>
        bool freeformOnlyEmergenceProfile = false;
        /// <summary>
        /// True if only the emergence profile is freeformed.
        /// </summary>
        public bool FreeformOnlyEmergenceProfile
        {
            get
            {
                return freeformOnlyEmergenceProfile;
            }
        }

        /// <summary>
        /// emergenceProfileFreeformed is true if the EmergenceProfile (for this kind of freeform) is freeformed
        /// </summary>
        bool emergenceProfileFreeformed = false;

        // flag where we can set true from subclasses to hide/show slider.
        bool _canFreeformEmergenceProfile = false;

        readonly Dictionary<ToothPart, DentalBaseDotNet.FeatureLabel> staticFeatureBackup = new Dictionary<ToothPart, DentalBaseDotNet.FeatureLabel>();//for restoring if cancel

        private DentalBaseDotNet.FeatureLabel _NotEmergenceProfileFeatureLabel = DentalBaseDotNet.FeatureLabel.XHandle0;

        private unsafe RestrictFreeformEmergence* _restrictFreeformEmergence = null;

        /// <summary>
        /// Created lazily in FinalizeAction, which only appends to it and skips parts already
        /// present, so entries from earlier finalizations of the same instance stay in the list.
        /// </summary>
        public List<DentalData.ToothPart> AdditionalMergedPartsThatWereUpdatedInFinalizeAction;

        /// <summary>
        /// Final action before the Freeform Finalization.
        /// </summary>
        public override unsafe void FinalizeAction()
        {
            freeformOnlyEmergenceProfile = false;

            // Holds the teeth whose gingiva bottom was flagged in the first pass. They get their
            // markers rebuilt and their merged parts or bottoms updated after base.FinalizeAction.
            List<DentalData.Tooth> updateOtherPartsList = new List<DentalData.Tooth>();
            if (AdditionalMergedPartsThatWereUpdatedInFinalizeAction == null)
            {
                AdditionalMergedPartsThatWereUpdatedInFinalizeAction = new List<DentalData.ToothPart>();
            }

            // First pass: a tooth is handled only if its part to modify needs a finalization
            // update, is not VirtualGingiva, and is a non-splitted merged part or its hull. A
            // DentinTelescope part, for example, is skipped here.
            foreach (DentalData.Tooth toothB in ApplicableTeeth)
            {
                DentalData.ToothPart partB = GetPartToModify(toothB);
                if (partB != null)
                {
                    if (DoesPartRequireFreeformFinalizationUpdate(partB) && (partB.PartType != ToothPartType.VirtualGingiva))
                    {
                        if ((partB.PartType == ToothPartType.MergedPartsNonSplitted) || (partB.PartType == ToothPartType.MergedPartsNonSplittedHull))
                        {
                            DentalData.ToothPart emergenceTp = toothB[ToothPartType.VirtualGingivaBottom];
                            // A marker is rebuilt when the tooth has a gingiva bottom or the
                            // emergence profile was freeformed. Without a bottom, the marker is
                            // made with a null part type and the tooth is not queued for the
                            // second pass.
                            if ((emergenceTp != null) || emergenceProfileFreeformed)
                            {
                                ToothPartType? markerPartType = null;
                                if (emergenceTp != null)
                                {
                                    // The bottom is backed up before it is flagged, so the undo
                                    // backup holds its state from before this finalization.
                                    UndoActionStoreBackupForAdditionalPartInExistingToothBackup(toothB, emergenceTp, false);
                                    emergenceTp.SetMeshData_Int("BottomProcessorRequiresUpdate", 1);
                                    markerPartType = partB.PartType;
                                    updateOtherPartsList.Add(toothB);
                                }

                                // The old marker is removed first so the one made here replaces
                                // it. The IsPart check stops the same part object from being added
                                // twice.
                                toothB.RemovePartByType(ToothPartType.MinimumThicknessMarker);
                                ToothPart mp = MinThicknessMarkerMaker.MakeMarker(toothB, this.ProcessorException, markerPartType);

                                //make sure that there is always this marker
                                if ((mp != null) && (!toothB.IsPart(mp)))
                                {
                                    toothB.AddPart(mp);
                                }
                            }

                        }
                    }
                }
            }

            // The flags and markers are in place before the base finalization runs. The second
            // pass below works on the parts as that finalization leaves them.
            base.FinalizeAction();

            if (updateOtherPartsList.Count > 0)
            {
                foreach (DentalData.Tooth toothB in updateOtherPartsList)
                {
                    // Markers made in the first pass are discarded again and rebuilt for all
                    // queued teeth in one multithreaded call.
                    toothB.RemovePartByType(ToothPartType.MinimumThicknessMarker);
                }

                MinThicknessMarkerMaker.PrepareMarkerForTeethWithMultiThreading (updateOtherPartsList, ProcessorException);

                List<DentalData.Tooth> manageBottom = new List<DentalData.Tooth>();

                // Makes AssureThickness run at most once per part object in this call. The
                // instance-wide list cannot serve that purpose because it also holds parts from
                // earlier calls.
                List<DentalData.ToothPart> updatedAdditionalParts = new List<ToothPart>();

                foreach (DentalData.Tooth toothI in updateOtherPartsList)
                {
                    DentalData.ToothPart tpmt = toothI[ToothPartType.MinimumThicknessMarker];

                    bool specialPartsFound = false;

                    // Any merged part other than the hull counts as found even when the tooth has
                    // no marker. In that case the part is not thickened and the bottom is not
                    // updated either.
                    foreach(DentalData.ToothPart additionalPart in toothI.GetAllPartsByType(DentalData.ToothPartTypeCollection.MergedParts))
                    {
                        if (additionalPart.PartType != ToothPartType.MergedPartsNonSplittedHull)
                        {
                            specialPartsFound = true;
                            if (tpmt != null)
                            {
                                UndoActionStoreBackupForAdditionalPartInExistingToothBackup(toothI, additionalPart, false);
                                //store the additional parts that were changed in case of abort of freeform
                                if (!updatedAdditionalParts.Contains(additionalPart))
                                {
                                    if (!AdditionalMergedPartsThatWereUpdatedInFinalizeAction.Contains(additionalPart))
                                    {
                                        AdditionalMergedPartsThatWereUpdatedInFinalizeAction.Add(additionalPart);
                                    }

                                    updatedAdditionalParts.Add(additionalPart);
                                    MinThicknessMarkerMaker.AssureThickness(additionalPart, tpmt);
                                }
                            }
                        }
                    }

                    //if no additional parts were modified we need to update the bottom
                    if (!specialPartsFound)
                    {
                        {
                            // Example: a queued tooth whose only merged part is the hull leaves
                            // specialPartsFound false, so if it has a VirtualGingivaBottom it is
                            // passed to UpdateBottomsOfTeeth instead.
                            DentalData.ToothPart tpBottom = toothI[ToothPartType.VirtualGingivaBottom];
                            if (tpBottom != null)
                            {
                                manageBottom.Add(toothI);
                            }
                        }
                    }
                }

                if (manageBottom.Count > 0)
                {
                    List<DentalData.Tooth> absentBottoms = new List<Tooth>();
                    DentalProcessors.InsertionDirectionProcessor.UpdateBottomsOfTeeth(this, manageBottom, absentBottoms);
                }

            }

            // Runs whether or not any tooth was queued. Error measurement is switched off on each
            // part to modify whose type is in MergedParts, and parts of other types are left as
            // they are.
            List<ToothPart> unionStoreParts = GetAllPartsToModify(true);
            if((unionStoreParts != null) && (unionStoreParts.Count > 0))
            {
                foreach (DentalData.ToothPart tpI in unionStoreParts)
                {
                    if(ToothPartTypeCollection.MergedParts.Contains(tpI.PartType))
                    {
                        DentalBase.IMesh* mErr = (DentalBase.IMesh*)tpI.GetMesh();
                        if (mErr != null)
                        {
                            Module1.anmc(mErr, false);//deactivate error measure
                        }
                    }
                }
            }
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Managed cleanup consists only of releasing unmanaged resources, so both Dispose paths
        /// end in DisposeUnmanagedResources.
        /// </summary>
        private void DisposeManagedResources()
        {
            DisposeUnmanagedResources();
        }

        /// <summary>
        /// Each path releases this class's resources and then calls base.Dispose with the same flag
        /// in a finally block, so the base cleanup runs even if the release throws.
        /// </summary>
        protected override void Dispose(bool A_0)
        {
            if (A_0 == true)
            {
                // Cleanup managed objects
                try
                {
                    DisposeManagedResources();
                }
                finally
                {
                    base.Dispose(true);
                }
                return;
            }

            // Cleanup unmanaged resources
            try
            {
                DisposeUnmanagedResources();
            }
            finally
            {
                base.Dispose(false);
            }
        }

        public override DentalData.ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return null;
        }

        /// <summary>
        /// Starts from MergedParts joined with BasisConstructionOverlapped. ProstheticToothPart is
        /// dropped unless TotalProsthesisProstheticToothFreeformOnProstheticBaseWithTeeth is true,
        /// and with the setting false such a part is neither modified nor, through GetInputParts,
        /// read as input.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection tpc = ToothPartTypeCollection.MergedParts.Join(ToothPartType.BasisConstructionOverlapped);
            if (DentalData.Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformOnProstheticBaseWithTeeth==false)
            {
                tpc.Remove(ToothPartType.ProstheticToothPart);
            }
            System.GC.KeepAlive(this);
            return tpc;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            var pts = ToothPartTypeCollection.None;
            System.GC.KeepAlive(this);
            return pts;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return this.GetModifiedParts();
        }

        /// <summary>
        /// The first applicable tooth with a VirtualVarDirectionalThimbleCrownBridge reconstruction
        /// decides the mapping: Strength gives VirtualFreeformOfferedThicknessPercentage, Size
        /// gives VirtualFreeformOfferedWithPercentage, and any other slider gives
        /// ThicknessForAbutmentCrowns. Without such a tooth, the base mapping applies.
        /// </summary>
        public override ConstructionParam GetConstructionParam(SliderType type)
        {
            foreach (Tooth toothI in this.ApplicableTeeth)
            {
                if (toothI.ReconstructionType == ReconstructionType.VirtualVarDirectionalThimbleCrownBridge)
                {
                    if (type == SliderType.Strength)
                    {
                        System.GC.KeepAlive(this);
                        return ConstructionParam.VirtualFreeformOfferedThicknessPercentage;
                    }
                    else if (type == SliderType.Size)
                    {
                        System.GC.KeepAlive(this);
                        return ConstructionParam.VirtualFreeformOfferedWithPercentage;
                    }
                    else
                    {
                        System.GC.KeepAlive(this);
                        return ConstructionParam.ThicknessForAbutmentCrowns;
                    }
                }
            }
            return base.GetConstructionParam(type);
        }
    }
}
