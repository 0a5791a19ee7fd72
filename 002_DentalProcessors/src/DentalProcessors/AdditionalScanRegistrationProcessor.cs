/*
 * Registers an additional scan onto a jaw. It picks one "from" part that will move and a set of
 * "to" parts it is aligned against. It then writes m_RegistrationMatrix onto the from parts and
 * refreshes every part to modify. PrepareAction fills _CurrentFromParts and _CurrentToParts, and
 * it rebuilds them only when one of the two lists is empty. FinalizeAction consumes both lists
 * together with the matrix. GetApplicableTeeth decides which offered teeth qualify and raises the
 * shared priority, and WouldReattachExistingProcessorCallUndoAction reads the same two lists.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
    public class AdditionalScanRegistrationProcessor : JawRegistrationProcessor
    {
        /// <summary>
        /// The directly modified part types are exactly the input part types, so any input that
        /// gets registered counts as changed.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return GetInputParts();
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            ToothPartTypeCollection result = TransferSurfaceGeometryProcessor.GetModifiedPartsStatic();
            // GC.KeepAlive only keeps this instance reachable until this point and does not affect
            // the returned collection.
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// An empty collection, so no part type has to exist before the processor can run.
        /// </summary>
        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection();
        }

        public override ToothPartTypeCollection GetInputParts()
        {
           // Candidate sources are jaw scans, optical scans, implant, jig, contour and DICOM
           // parts, and the three LasercomBar parts.
           return new ToothPartTypeCollection(ToothPartType.LowerJaw, ToothPartType.OtherImplanttooth, ToothPartType.ImplantHead,
                    ToothPartType.Jigset, ToothPartType.Contourdata, ToothPartType.LasercomBarBasis, ToothPartType.LasercomBarStructure,
                    ToothPartType.LasercomBarFixing, ToothPartType.UpperJaw, ToothPartType.LowerJawOptical, ToothPartType.UpperJawOptical,
                    ToothPartType.DicomTooth);
        }

        public AdditionalScanRegistrationProcessor()
        { 
            // The flag drives the finally block: if setting the backup flags throws, constructed
            // stays false and the base object is disposed before the exception leaves the
            // constructor.
            bool constructed = false;
            try
            {
                _GetPartForInputShouldIncludePartsFromCurrentProcessorBackup = true;
                _GetPartToModifyShouldIncludePartsFromCurrentProcessorBackup = true;
                constructed = true;
               
            }
            finally
            {
                if (!constructed)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// The managed path runs DisposeManaged and then base.Dispose(true), even on failure, and
        /// returns so the finalizer branch below is not also run. The finalizer path only runs
        /// DisposeUnManaged before base.Dispose(false).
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
                
                DisposeUnManaged();
            }
            finally
            {
                base.Dispose(false);
            } 
        }

        /// <summary>
        /// Managed disposal also performs the unmanaged cleanup, so the disposing path covers both.
        /// </summary>
        private void DisposeManaged()
        {
            DisposeUnManaged();
        }

        /// <summary>
        /// Holds no resources; both dispose paths reach it.
        /// </summary>
        private void DisposeUnManaged()
        {
        }

        public override void PrepareAction()
        {
            LogPrepareActionCall();
            StoreIsUnregisteredBackup(false);
            // A selection already present in both lists is reused unchanged. Otherwise both lists
            // are cleared and rebuilt from the current inputs.
            if (_CurrentToParts.Count > 0 && _CurrentFromParts.Count > 0)
            {
                GC.KeepAlive(this);
            }
            else
            {
                _CurrentFromParts.Clear();
                _CurrentToParts.Clear();
                bool? isUpper;
                bool isOtherImplantTooth;
                // The object at the start location is kept as a preferred source only if it is a
                // ToothPart among the inputs. It must also have a known IsUnregistered state or be
                // one of the three LasercomBar types.
                ObjectPartInfo startLocationInfo = StartLocationInfo;
                ToothPart oldObjectSelected = null;
                if(startLocationInfo != null)
                {
                    oldObjectSelected = startLocationInfo.ViewerObject as ToothPart;
                }

                if(oldObjectSelected != null)
                {
                    bool isContained = GetAllPartsForInput().Contains(oldObjectSelected);
                    if( !isContained || 
                        (oldObjectSelected.IsUnregistered == null && 
                         oldObjectSelected.PartType != ToothPartType.LasercomBarBasis && 
                         oldObjectSelected.PartType != ToothPartType.LasercomBarStructure && 
                         oldObjectSelected.PartType != ToothPartType.LasercomBarFixing))
                    {
                        oldObjectSelected = null;
                    }
                } 
                 
                // Waxup, reduced waxup and antagonist waxup are the usual targets. The second
                // collection adds LowerJaw and is used only when the source is an
                // OtherImplanttooth.
                ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.Waxup, ToothPartType.ReduceWaxup, ToothPartType.AntagonistWaxup);
                ToothPartTypeCollection toothPartTypeCollection2 = new ToothPartTypeCollection(ToothPartType.Waxup, ToothPartType.ReduceWaxup, ToothPartType.AntagonistWaxup, ToothPartType.LowerJaw);
                // Two passes. Priority 1 prefers an unregistered part or the still-valid start
                // selection, and priority 0 accepts any input with a non-null IsUnregistered or a
                // bar basis. Example: with a registered LowerJaw and an unregistered
                // UpperJawOptical, pass 1 picks the optical scan. If both were registered and no
                // bar parts exist, pass 0 takes whichever of them GetAllPartsForInput yields
                // first.
                for (int priority = 1; priority >= 0; priority--)
                {
                    ToothPart partToUse = null;
                    ToothPart objFrom = null;
                    foreach (ToothPart part in GetAllPartsForInput())
                    {
                        if (part.PartType == ToothPartType.LasercomBarStructure)
                        {
                            // Bar structure and bar fixing parts never become the source here. The
                            // last one seen is kept as the fallback partToUse. In pass 1, a
                            // selected part of the same type restricts this to the selected part
                            // itself.
                            if (priority == 0 || oldObjectSelected == null || oldObjectSelected.PartType != ToothPartType.LasercomBarStructure || object.ReferenceEquals(part, oldObjectSelected))
                            {
                                partToUse = part;
                            }
                        }
                        else if (part.PartType == ToothPartType.LasercomBarFixing)
                        {
                            // Same rule as for bar structures, applied to bar fixings.
                            if (priority == 0 || oldObjectSelected == null || oldObjectSelected.PartType != ToothPartType.LasercomBarFixing || object.ReferenceEquals(part, oldObjectSelected))
                            {
                                partToUse = part;
                            }
                        }
                        else if (priority == 1)
                        {
                            // In pass 1, the first unregistered part or the selected part wins and
                            // ends the scan. A null IsUnregistered counts as not unregistered.
                            if ((part.IsUnregistered ?? false) || (oldObjectSelected != null && object.ReferenceEquals(part, oldObjectSelected)))
                            {
                                objFrom = part;
                                break;
                            }
                        }
                        else if (part.IsUnregistered != null || part.PartType == ToothPartType.LasercomBarBasis)
                        {
                            // Pass 0 takes the first part whose registration state is known at
                            // all, or a bar basis.
                            objFrom = part;
                            break;
                        }
                    }

                    if (objFrom != null)
                    {
                        _CurrentFromParts.Add(objFrom);
                        // Every source type except UpperJawOptical is aligned to the waxup-type
                        // parts of its jaw. UpperJawOptical only gets virtual articulator parts
                        // further down.
                        if (objFrom.PartType != ToothPartType.UpperJawOptical)
                        {
                            Jaw jaw = GetJaw();
                            if (objFrom.PartType == ToothPartType.LowerJaw)
                            {
                                // For LowerJaw, AllPartsOfType receives null rather than the
                                // part's IsUpper value.
                                isUpper = null;
                            }
                            else
                            {
                                isUpper = objFrom.IsUpper;
                            }
                            // An OtherImplanttooth source also aligns to LowerJaw parts, through
                            // the second collection.
                            isOtherImplantTooth = objFrom.PartType == ToothPartType.OtherImplanttooth;

                            foreach (ToothPart targetPart in jaw.AllPartsOfType((!isOtherImplantTooth) ? toothPartTypeCollection : toothPartTypeCollection2, isUpper))
                            {
                                _CurrentToParts.Add(targetPart);
                            }
                        }

                        // For a lower optical scan, each of its teeth contributes one DICOM part,
                        // taken from the first present of four types in a fixed order. The
                        // fallbacks below run only when none of the four exists.
                        if (objFrom.PartType == ToothPartType.LowerJawOptical)
                        {
                            foreach (Tooth tooth in objFrom.Teeth)
                            {
                                ToothPart partByType = tooth[ToothPartType.DicomToothForVirtualArticulator];
                                if (partByType == null)
                                {
                                    partByType = tooth[ToothPartType.RbDicomTooth];
                                    if (partByType == null)
                                    {
                                        partByType = tooth[ToothPartType.DicomToothForPaintingTool];
                                        if (partByType == null)
                                        {
                                            partByType = tooth[ToothPartType.DicomToothForCutView];
                                            if (partByType == null)
                                            {
                                                // Fallback: the task panel DICOM part if present,
                                                // otherwise the tooth's reduced and waxup parts. The
                                                // tooth's bar parts are added in either case.
                                                ToothPart taskPanelPart = tooth[ToothPartType.DicomToothForTaskPanel];
                                                if (taskPanelPart != null)
                                                {
                                                    if (!_CurrentToParts.Contains(taskPanelPart))
                                                    {
                                                        _CurrentToParts.Add(taskPanelPart);
                                                    }
                                                }
                                                else
                                                {
                                                    foreach (ToothPart allPartsByType in tooth.GetAllPartsByType(ToothPartTypeCollection.ReducedPartsWaxupsFirst))
                                                    {
                                                        if (!_CurrentToParts.Contains(allPartsByType))
                                                        {
                                                            _CurrentToParts.Add(allPartsByType);
                                                        }
                                                    }
                                                }

                                                foreach (ToothPart allPartsByType2 in tooth.GetAllPartsByType(ToothPartTypeCollection.BarParts))
                                                {
                                                    if (!_CurrentToParts.Contains(allPartsByType2))
                                                    {
                                                        _CurrentToParts.Add(allPartsByType2);
                                                    }
                                                }

                                                // A tooth that has a waxup or reduced part stops
                                                // here. Otherwise its milling block, or failing that
                                                // its implant waxup, is added once; a tooth with
                                                // neither adds nothing more.
                                                if (tooth.GetPartByType(ToothPartTypeCollection.WaxupsReducedFirst) != null)
                                                {
                                                    continue;
                                                }

                                                partByType = tooth[ToothPartType.MillingBlock];
                                                if (partByType == null)
                                                {
                                                    partByType = tooth[ToothPartType.WaxupImplant];
                                                    if (partByType == null)
                                                    {
                                                        continue;
                                                    }
                                                }

                                                if (_CurrentToParts.Contains(partByType))
                                                {
                                                    continue;
                                                }

                                                _CurrentToParts.Add(partByType);
                                                continue;
                                            }
                                        }
                                    }
                                }

                                // Reached only when one of the four DICOM types was found. Every
                                // Contains check keeps _CurrentToParts free of duplicates.
                                if (!_CurrentToParts.Contains(partByType))
                                {
                                    _CurrentToParts.Add(partByType);
                                }
                            }
                        }

                        // An upper optical scan aligns to the virtual articulator part of each
                        // tooth, looked up under both type spellings. Teeth with neither are
                        // skipped.
                        if (objFrom.PartType == ToothPartType.UpperJawOptical)
                        {
                            foreach (Tooth tooth2 in objFrom.Teeth)
                            {
                                ToothPart partByType2 = tooth2[ToothPartType.VirtualArticulator];
                                if (partByType2 == null)
                                {
                                    partByType2 = tooth2[ToothPartType.Virtualarticulator];
                                    if (partByType2 == null)
                                    {
                                        continue;
                                    }
                                }

                                if (!_CurrentToParts.Contains(partByType2))
                                {
                                    _CurrentToParts.Add(partByType2);
                                }
                            }
                        }
                    }
                    // A chosen source ends the search, even if no target parts were found for it.
                    if (_CurrentFromParts.Count > 0)
                    {
                        break;
                    }
                    if (priority == 1)
                    {
                        // Still in pass 1 with nothing chosen: the first LasercomBarBasis input
                        // becomes the source and is aligned to the waxup-type parts on its side.
                        // Only that first basis is used.
                        foreach(ToothPart basisPart in GetAllPartsForInput())
                        {
                            if (basisPart.PartType != ToothPartType.LasercomBarBasis)
                            {
                                continue;
                            }

                            _CurrentFromParts.Add(basisPart);
                            Jaw jaw = GetJaw();
                            if (basisPart.PartType == ToothPartType.LowerJaw)
                            {
                                isUpper = null;
                            }
                            else
                            {
                                isUpper = basisPart.IsUpper;
                            }
                            
                            foreach (ToothPart targetPart in jaw.AllPartsOfType(toothPartTypeCollection, isUpper))
                            {
                                _CurrentToParts.Add(targetPart);
                            }

                            break;
                        }

                        if (_CurrentFromParts.Count > 0)
                        {
                            break;
                        }
                    }

                    // A bar structure or fixing is the last resort of a pass. A fixing aligns to
                    // the ImplantHead parts of its teeth, and a structure aligns to their Jigset
                    // parts.
                    if (partToUse != null && _CurrentFromParts.Count == 0)
                    {
                        _CurrentFromParts.Add(partToUse);
                        foreach (Tooth tooth3 in partToUse.Teeth)
                        {
                            if (partToUse.PartType == ToothPartType.LasercomBarFixing)
                            {
                                foreach (ToothPart allPartsByType3 in tooth3.GetAllPartsByType(ToothPartType.ImplantHead))
                                {
                                    if (!_CurrentToParts.Contains(allPartsByType3))
                                    {
                                        _CurrentToParts.Add(allPartsByType3);
                                    }
                                }
                            }
                            else
                            {
                                foreach (ToothPart allPartsByType4 in tooth3.GetAllPartsByType(ToothPartType.Jigset))
                                {
                                    if (!_CurrentToParts.Contains(allPartsByType4))
                                    {
                                        _CurrentToParts.Add(allPartsByType4);
                                    }
                                }
                            }
                        }

                        // The bar source is kept only if it found a target. Otherwise the from
                        // list is emptied so pass 0 can retry, and after pass 0 both lists can end
                        // up empty.
                        if (_CurrentToParts.Count != 0)
                        {
                            break;
                        }
                        _CurrentFromParts.Clear();
                    }
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Commits the prepared registration. The from parts are marked as handled by this
        /// processor type and as registered, then receive m_RegistrationMatrix as their world
        /// matrix and are resaved.
        /// </summary>
        public override void FinalizeAction()
        {
            foreach (ToothPart currentFromPart in CurrentFromParts)
            {
                currentFromPart.SetProcessorsUsed(GetType());
                currentFromPart.IsUnregistered = false;
            }
            
            // A NaN, infinite or all-zero matrix aborts with ToothProcessorException before any
            // world matrix is written.
            if (m_RegistrationMatrix.isNaN_Or_Infinity || m_RegistrationMatrix.isZero)
            {
                throw new ToothProcessorException("m_RegistrationMatrix is invalid");
            }

            foreach (ToothPart currentFromPart in CurrentFromParts)
            {
                currentFromPart.MatrixToWorld = m_RegistrationMatrix;
                ResaveService.ReSaveFileIfUnregisteredToRegistered(currentFromPart);
            }

            // The registration matrix goes back to identity once it has been applied.
            m_RegistrationMatrix = Matrix4.Identity;
            // Every part to modify then has its mesh transformed by the jaw matrix, its
            // accelerators rebuilt and its colour and opacity reset. A failure to collect these
            // parts shows no error message.
            foreach (ToothPart part in GetAllPartsToModify(showErrorMessageWhenFails: false))
            {
                part.ApplyTransformationToMeshUsingJawMatrix();
                part.InitMeshAccelerators();
                part.SetColorAndOpacityByType();
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Adds nothing to the base undo.
        /// </summary>
        public override void UndoAction()
        {
            base.UndoAction();
        }

        /// <summary>
        /// Keeps only teeth that have an input part which can be paired with a registered
        /// waxup-type target, or a bar part whose partner part is registered. priority is shared
        /// across all teeth, so one qualifying tooth raises it for the whole call.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (applicableTeeth != null && applicableTeeth.Count != 0)
            {
                priority = 0;
                ToothPart toothPart = null;
                Jaw jaw = applicableTeeth[0].Jaw;
                // When a bite registration is required and the jaw already holds a Bite part, no
                // tooth is applicable.
                bool biteRegistrationRequired = jaw.BiteRegistrationRequired;
                if(biteRegistrationRequired && jaw.AllPartsOfType(ToothPartType.Bite).Count > 0)
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
                
                for (int index = 0; index < applicableTeeth.Count; index++)
                {
                    Tooth tooth = applicableTeeth[index];
                    bool hasRegistrationTarget = false;
                    ToothPart oldObjectSelected = null;
                    foreach (ToothPart allPartsForInput in GetAllPartsForInput(tooth))
                    {
                        // Parts whose DuplicateDentureJawCreated value is above zero are ignored.
                        // A missing value counts as 0.
                        int? meshData_Int = allPartsForInput.GetMeshData_Int("DuplicateDentureJawCreated");
                        if (meshData_Int.GetValueOrDefault(0) > 0)
                        {
                            continue;
                        }

                        bool isContainedTmp = allPartsForInput.PartType == ToothPartType.LasercomBarBasis;
                        // A bar structure, or a bar fixing on a tooth that has an implant head, is
                        // only remembered for the check after the loop. If several occur, the last
                        // one is kept.
                        if (allPartsForInput.PartType == ToothPartType.LasercomBarStructure || 
                            (allPartsForInput.PartType == ToothPartType.LasercomBarFixing && tooth[ToothPartType.ImplantHead] != null))
                        {
                            oldObjectSelected = allPartsForInput;
                            continue;
                        }
                        
                        // Parts with an unknown registration state are skipped unless they are a
                        // bar basis.
                        if (allPartsForInput.IsUnregistered == null && !isContainedTmp)
                        {
                            continue;
                        }

                        // A LowerJaw input is skipped once the jaw has a Bite part. All other
                        // inputs are skipped when bite registration is required, so in that case
                        // only LowerJaw can qualify.
                        if (allPartsForInput.PartType == ToothPartType.LowerJaw &&
                            tooth.Jaw.AllPartsOfType(ToothPartType.Bite).Count > 0)
                        {
                            continue;
                        }

                        if (allPartsForInput.PartType != ToothPartType.LowerJaw && biteRegistrationRequired)
                        {
                            continue;
                        }

                        ToothPartTypeCollection toothToothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.Waxup, ToothPartType.ReduceWaxup, ToothPartType.AntagonistWaxup);
                        // A target is a waxup-type part on the input's side (null side for
                        // LowerJaw) that is neither unregistered nor a duplicate-denture part. The
                        // first match ends the search for this input only.
                        foreach (ToothPart allPartsOfType in jaw.AllPartsOfType(toothToothPartTypeCollection, (allPartsForInput.PartType == ToothPartType.LowerJaw) ? (bool?)null : allPartsForInput.IsUpper))
                        {
                            if (!(allPartsOfType.IsUnregistered ?? false))
                            {
                                int? duplicateDentureMarker = allPartsOfType.GetMeshData_Int("DuplicateDentureJawCreated");
                                if (duplicateDentureMarker.GetValueOrDefault(0) <= 0)
                                {
                                    // HighPriority needs an unregistered input or a bar basis; a
                                    // registered input with a target only keeps the tooth.
                                    if ((allPartsForInput.IsUnregistered ?? false) || isContainedTmp)
                                    {
                                        priority = HighPriority;
                                    }

                                    hasRegistrationTarget = true;
                                    break;
                                }
                            }
                        }
                    }

                    // A remembered bar part can still keep the tooth, or raise priority, when its
                    // partner part is present and not unregistered. The partner is ImplantHead for
                    // a fixing and Jigset for a structure.
                    if (oldObjectSelected != null && (!hasRegistrationTarget || priority < HighPriority))
                    {
                        ToothPartType toothPartType ;
                        if (oldObjectSelected.PartType == ToothPartType.LasercomBarFixing)
                        {
                            
                            toothPartType = ToothPartType.ImplantHead;
                        }
                        else
                        {
                            toothPartType = ToothPartType.Jigset;
                        }

                        toothPart = tooth[toothPartType];
                        if (toothPart != null && !(toothPart.IsUnregistered ?? false))
                        {
                            priority = HighPriority;
                        }
                        else if (!hasRegistrationTarget)
                        {
                            // After RemoveAt the next tooth shifts into this slot. Example:
                            // removing index 2 of five moves the old index 3 to 2, and the
                            // decrement plus the loop increment land on it.
                            applicableTeeth.RemoveAt(index);
                            index--;
                        }
                    }
                    else if (!hasRegistrationTarget)
                    {
                        applicableTeeth.RemoveAt(index);
                        index--;
                    }
                }
                GC.KeepAlive(this);
                return applicableTeeth;
            }
            
            GC.KeepAlive(this);
            return applicableTeeth;
        }

        /// <summary>
        /// Returns true when a full selection exists and either IsExtraBiteScanRegistration is set,
        /// a source is a bar, jigset or voxel part, or a target is a jigset or implant head. It
        /// returns false without both a from part and a to part.
        /// </summary>
        public override bool? WouldReattachExistingProcessorCallUndoAction()
        {
            if (_CurrentFromParts.Count != 0 && _CurrentToParts.Count != 0)
            {
                if (IsExtraBiteScanRegistration)
                {
                    return true;
                }
                foreach (ToothPart currentFromPart in CurrentFromParts)
                {
                    if (currentFromPart.PartType == ToothPartType.LasercomBarStructure || currentFromPart.PartType == ToothPartType.LasercomBarBasis ||
                        currentFromPart.PartType == ToothPartType.Jigset || currentFromPart.PartType == ToothPartType.VoxelData ||
                        currentFromPart.PartType == ToothPartType.LasercomBarFixing)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
                foreach (ToothPart currentToPart in CurrentToParts)
                {
                    if (currentToPart.PartType == ToothPartType.Jigset || currentToPart.PartType == ToothPartType.ImplantHead)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
                return false;
            }
            GC.KeepAlive(this);
            return false;
        }

    }
}
