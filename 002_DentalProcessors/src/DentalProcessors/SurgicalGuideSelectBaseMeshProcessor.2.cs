/*
 * Decides whether the surgical-guide base-mesh selection step applies to a set of teeth, and
 * declares the parts it reads, needs and may change. A licence-module check guards both
 * GetApplicableTeeth and GetForbiddenParts; its result is kept in static fields, so it runs at
 * most once per process for each method. PrepareAction saves a backup before the base work runs,
 * and UndoAction restores it after the base undo. FinalizeAction clears the jaw's forced-selection
 * flag. Dispose drops the backup fields through DeleteBackup.
 */
#pragma warning disable CS1591, CS0168, CS0219

using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalConfig;
using DentalData;
using DentalNesting;
using DentalData.ImplantPlanning;

namespace DentalProcessors
{
    public partial class SurgicalGuideSelectBaseMeshProcessor : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// Module id passed to the dongle check and assigned to m_DongleModuleID; no other module
        /// id is used in this class.
        /// </summary>
        private const int SurgicalGuideDongleModuleId = 34;

        /// <summary>
        /// Tri-state shared by all instances: 0 means not yet checked, 1 means a check is running
        /// or has failed, 2 means it passed.
        /// </summary>
        private static int s_applicableTeethDongleModuleChecked;
        private static int s_forbiddenPartsDongleModuleChecked;

        /// <summary>
        /// Backup slots for the jaw's surgical-guide state; they are filled by SaveBackup and
        /// emptied by DeleteBackup.
        /// </summary>
        public Dictionary<JawType, SurgicalGuideDesignInformation> _surgicalGuideDesignInformationForEachJawBackup;
        public bool _isBaseMeshForSurgicalGuideDesignDefinedBackup;
        public bool _forceBaseMeshSelectionInWizardBackup;

        #region Constructors

        public SurgicalGuideSelectBaseMeshProcessor()
        {
            _surgicalGuideDesignInformationForEachJawBackup = null;
            _isBaseMeshForSurgicalGuideDesignDefinedBackup = false;
            _forceBaseMeshSelectionInWizardBackup = false;
            bool initialized = false;

            try
            {   
                ControlTypeName = "DentalProcessorControls.SurgicalGuide.SurgicalGuideSelectBaseMeshProcessorControl";
                
                m_DongleModuleID = SurgicalGuideDongleModuleId; 
                MultithreadAction = false;            

                initialized = true;                
            }
            finally
            {                
                // If any setup step threw, the base resources are released here, and the exception
                // still propagates to the caller.
                if (!initialized)
                {                    
                    base.Dispose(true);                    
                }
            }
        }
        #endregion

        #region Destructor/Dispose

        private void ___BeginDestructor___()
        {             
        }

        private void ___EndDestructor___()
        {   
            // Clears the backup state before the base class disposes.
            DeleteBackup(); 
            ___BeginDestructor___();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                try { ___EndDestructor___(); }finally { base.Dispose(true) ;}
            }
            else {
                try { ___BeginDestructor___(); }finally { base.Dispose(false) ;}
            }
        }        
        #endregion        

        #region Properties

        public override bool SetJawNeedSaveSceneFlagAfterAccept
        {
            get { return false; }
        }

        public override bool DicomObjectRequiredForProcessor
        {
            get { return false; }
        }

        public override bool IsCriticallyInfluencingOutputData
        {
            get { return false; }
        }   

        public override bool IsAvailableInSurgicalGuideStandaloneMode
        {
            get { return true; }
        }        
        #endregion

        #region Methods       

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth,ref int priority)
        {           
            List<Tooth> retValue = base.GetApplicableTeeth(tryTeeth, ref priority);
            // Only the first tooth's jaw is inspected, and every tooth is treated as belonging to
            // it; outside implant-planning mode, or without surgical-guide data, the step never
            // applies.
            if (Config.ApplicationSettings.ImplantPlanningMode && retValue.Count > 0 && retValue[0].Jaw != null &&
                retValue[0].Jaw.SurgicalGuideData != null)
            {
                #region --- Check -------------------------------------------------------------

                // The flag becomes 1 before the check runs, so after a failure every later call
                // takes the state-1 branch and returns an empty list without checking again.
                if (s_applicableTeethDongleModuleChecked == 0)
                {
                    s_applicableTeethDongleModuleChecked = 1;
                    if (!DongleActivatorCheckSyncT(SurgicalGuideDongleModuleId, 0))
                    {
                        OnDongleModuleCheckFailed();
                        GC.KeepAlive(this);
                        return new List<Tooth>();
                    }
                    s_applicableTeethDongleModuleChecked = 2;
                }
                else if (s_applicableTeethDongleModuleChecked == 1)
                {
                    return new List<Tooth>();
                }
                #endregion                

                if(Config.ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled)
                {
                	GC.KeepAlive(this);
                	return new List<Tooth>();
                }

                Jaw jaw = retValue[0].Jaw;
                // When the licence check has failed, GetForbiddenParts returns All, so any jaw
                // that holds parts is rejected here.
                if (jaw.AllPartsOfTypes(GetForbiddenParts()).Count > 0)
                {                    
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }                

                foreach (Tooth tooth in retValue)
                {
                    // An implant that still needs setting but has no study-case mesh rules out the
                    // whole set, not just that tooth.
                    if (tooth != null && ImplantPlanningHelper.ImplantTypesToBeSet.Contains(tooth.ImplantType) &&
                        tooth[ToothPartType.SurgicalStudyCaseMesh] == null )
                    {
                       
                       GC.KeepAlive(this);
                       return new List<Tooth>();
                    }                    
                }

                // A base mesh that is already defined drops the step to priority 0. The
                // forced-selection block below runs afterwards and can raise it again.
                if (jaw.SurgicalGuideData.IsBaseMeshForSurgicalGuideDesignDefined)
                {
                    priority = 0;
                }

                if (jaw.SurgicalGuideData.ForceBaseMeshSelectionInWizard)
                {
                    #region --- Set additionale information, if processor has to be executed -----
                    
                    // Priority returns to the default when a tooth's planning implant was handled
                    // by SelectNextStepImplantPlanningProcessor, or when the jaw has imported
                    // planning with precise registration. In the second case the first tooth whose
                    // implant check fails already triggers it, because the jaw test does not
                    // depend on the tooth.
                    foreach (Tooth tooth in retValue)
                    {
                        PlanningImplant oPlanningImplant = (PlanningImplant)tooth[ToothPartType.PlanningImplant];
                        if (oPlanningImplant != null &&
                            oPlanningImplant.GetProcessorsUsed(typeof(SelectNextStepImplantPlanningProcessor)) == true)
                        {
                            priority = DentalProcessorInfo.DefaultPriorityIfNotSetInfile;
                            break;
                        }
                        
                        if(jaw.HasImportedImplantPlanningInformationWithPreciseRegistration != true)
                        {
                            continue;
                        }
                        
                        priority = DentalProcessorInfo.DefaultPriorityIfNotSetInfile;
                        break;
                    }                    
                    #endregion
                }
                // GC.KeepAlive keeps this instance reachable until the return, so it cannot be
                // collected while the method still runs.
                GC.KeepAlive(this);
                return retValue;
            }
            GC.KeepAlive(this);
            return new List<Tooth>();
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.SurgicalStudyCaseMesh);
        }

 
        public override ToothPartTypeCollection GetModifiedParts()
        {
            // The modified parts also serve as the filter in GetAllGuideDesignBaseMeshesForJaw.
            ToothPartTypeCollection returnValue = ToothPartTypeCollection.SurgicalGuideBasePartTypes;
            GC.KeepAlive(this);
            return returnValue;
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return GetInputParts();
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
           	// Same tri-state pattern as the GetApplicableTeeth check, but with its own static, so
           	// each method performs its own single check.
           	if (s_forbiddenPartsDongleModuleChecked == 0)
            {
                s_forbiddenPartsDongleModuleChecked = 1;
                if (!DongleActivatorCheckSyncT(SurgicalGuideDongleModuleId, 0))
                {
                    OnDongleModuleCheckFailed();
                    // Forbidding every part type makes the processor unusable when the licence
                    // module is missing.
                    ToothPartTypeCollection returnValueErr = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return returnValueErr;
                }
                s_forbiddenPartsDongleModuleChecked = 2;
            }
            else if (s_forbiddenPartsDongleModuleChecked == 1)
            {
                ToothPartTypeCollection returnValue1 = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return returnValue1;
            }

            // An existing guide base or prepared guide blocks this step.
            ToothPartTypeCollection returnValue = new ToothPartTypeCollection(
                ToothPartType.SurgicalGuideBase, ToothPartType.SurgicalGuidePrepared);
            GC.KeepAlive(this);
            return returnValue;
        }

        public override bool? GetAutoAcceptOnWizardClose()
        {
            return true;
        }

        public override void PrepareAction()
        {
            // The backup must be taken before the base PrepareAction changes anything, so that
            // UndoAction can restore the earlier state.
            SaveBackup();
            base.PrepareAction();
        }

        public override void FinalizeAction()
        {
            if(GetJaw() != null && GetJaw().SurgicalGuideData != null)
            {
                // Resetting the flag means a later GetApplicableTeeth call no longer raises the
                // priority for forced selection.
                GetJaw().SurgicalGuideData.ForceBaseMeshSelectionInWizard = false;
            }
            base.FinalizeAction();
        }  

        public override void UndoAction()
        {
            base.UndoAction();
            // The restore runs after the base undo, so the saved guide state is the one left in
            // place.
            RestoreBackup();
        }

        public List<ToothPart> GetAllGuideDesignBaseMeshesForJaw(JawType jawType)
        {
            if (GetJaw() == null)
            {
                return new List<ToothPart>();
            }            
            ToothPart foundToothPart;            
            List<ToothPart> collectionOfToothParts = new List<ToothPart>();
            Jaw jaw = GetJaw();
            ToothPartTypeCollection toothPartTypes = GetModifiedParts();
            // Parts are taken from the current jaw; jawType only chooses upper or lower among
            // them, and parts that lie in both jaws are skipped.
            foreach (ToothPart toothPart in jaw.AllPartsOfTypes(toothPartTypes))
            {
                foundToothPart = toothPart;
                if (foundToothPart.IsInBothJaws == false)
                {
                    if (((bool)foundToothPart.IsLower && jawType == JawType.Lower) ||
                        ((bool)foundToothPart.IsUpper && jawType == JawType.Upper))
                    {
                        if (foundToothPart.PartType == ToothPartType.NewMesh &&
                            String.IsNullOrEmpty(foundToothPart.FileName))
                        {
                            // This fills in a missing file name on the part itself, so the change
                            // stays after the call returns.
                            foundToothPart.FileName = ImplantPlanningHelper.GetFilePathOfProsthesisMesh(
                                                        foundToothPart, GetJaw().ProjectDir);
                        }

                        collectionOfToothParts.Add(foundToothPart);
                    }
                }
            }          
            GC.KeepAlive(this);
            return collectionOfToothParts;
        }        

        public void DeleteBackup()
        {
            // The field is read once into a local. Clear empties the dictionary for any other
            // holder of the same reference before the field is set to null.
            Dictionary<JawType, SurgicalGuideDesignInformation> currentForEachJawBackup = _surgicalGuideDesignInformationForEachJawBackup;            
            if(currentForEachJawBackup != null)
            {
                currentForEachJawBackup.Clear();
                _surgicalGuideDesignInformationForEachJawBackup = null;
            }
            _isBaseMeshForSurgicalGuideDesignDefinedBackup = false;
            _forceBaseMeshSelectionInWizardBackup = false;
        }
        #endregion
    }
}
