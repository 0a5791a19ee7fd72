/*
 * Lets the meshes of an implant-planning jaw be edited, and records which meshes really changed.
 * PrepareAction stores a checksum for every modifiable part of the applicable teeth in meshhashes,
 * then sets viewer visibility and hides the parts that are not being edited. FinalizeAction
 * recomputes each checksum. For a part whose checksum differs, it sets a "was applied" mesh flag,
 * and it marks the registration data as edited when that part is the registration object.
 * PrepareAction must run before FinalizeAction, which reads meshhashes. A non-empty
 * CalledFromExternalOnlyWithTheseToothPartTypes narrows the modified part types and, when a scene
 * is present, draws the parts from that scene's viewer objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using DentalHelperLib;
using DentalBaseDotNet;

namespace DentalProcessors
{
    public class EditMeshForImplantPlanningProcessor : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// Sets the control type, module id 11 and single-threaded action, and allows tooth number
        /// zero. If any of these throws, Dispose(true) runs before the exception is rethrown.
        /// </summary>
        public EditMeshForImplantPlanningProcessor()
        {
            try
            {
                ControlTypeName = "DentalProcessorControls.EditMeshForImplantPlanningProcessorControl";
                this.m_DongleModuleID = 11;
                this.MultithreadAction = false;
                this.AllowZeroToothNumber = true;
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }


        /// <summary>
        /// Works on the jaw of the first tooth. It returns an empty list when tryTeeth is null or
        /// empty, when that tooth has no jaw, or when the jaw holds any part of a forbidden type;
        /// otherwise the inspection-mode test below decides.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if ((tryTeeth != null) && (tryTeeth.Count > 0) && (tryTeeth[0].Jaw != null))
            {
                Jaw j = tryTeeth[0].Jaw;
                ToothPartTypeCollection forbiddenParts = GetForbiddenParts();
                if (j.AllPartsOfTypes(forbiddenParts).Count<=0)
                {
                    // In Design inspection mode the teeth pass only when the processor was called
                    // externally; in any other mode they pass to the base check.
                    if (((CalledFromExternalOnlyWithTheseToothPartTypes != null) || (this.GetCurrentInspectionModeState(tryTeeth[0].Jaw) != InspectionModeState.Design)))
                    {
                        return base.GetApplicableTeeth(tryTeeth, ref priority);
                    }
                }
            }
            // GC.KeepAlive keeps the instance reachable up to this point; the same call recurs
            // before most returns below.
            GC.KeepAlive(this);
            return new List<Tooth>();
        }


        /// <summary>
        /// A non-null but empty external collection does not count, so the default editable set is
        /// returned in that case.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            if ((CalledFromExternalOnlyWithTheseToothPartTypes != null) && (CalledFromExternalOnlyWithTheseToothPartTypes.Count > 0))
            {
                GC.KeepAlive(this);
                return CalledFromExternalOnlyWithTheseToothPartTypes;
            }
            GC.KeepAlive(this);
            return ToothPartTypeCollection.EditableInEditMeshForImplantPlanningProcessor;
        }


        /// <summary>
        /// Runs the base finalization first, then compares each part's current checksum with the
        /// one PrepareAction stored.
        /// </summary>
        public override void FinalizeAction()
        {
            base.FinalizeAction();

            foreach (Tooth tooth in this.ApplicableTeeth)
            {
                // ToArray takes a snapshot, so the loop does not run over the live part list while
                // meshes and flags are written.
                foreach (ToothPart toothpart in tooth.GetPartsOfTypes(this.GetModifiedParts()).ToArray())
                {
                    if (this.meshhashes.ContainsKey(toothpart)) // check if key is present, could be that toothpart was not visible and therefore not considered, eg when using command line
                    if (this.meshhashes[toothpart] != null)
                    {
                        string hash = this.meshhashes[toothpart];
                        // An edited mesh yields a different checksum string, so unchanged parts
                        // are skipped and keep their mesh data as it was.
                        if (ImplantPlanningHelper.GetChecksumOfMesh(toothpart) != hash)
                        {
                                // The flag is stored as the integer 1 under a fixed mesh-data key.
                                int? wasAppliedValue = 1;
                                toothpart.SetMeshData_Int("EditMeshForImplantPlanningProcessorWasApplied", wasAppliedValue);

                                // The registration flag is set only when registration info and its
                                // selected object both exist and this exact part is that object in
                                // the primary view. The moving-jaw registration below is checked
                                // the same way, on its own.
                                if((GetJaw().ImplantPlanningData.RegistrationInformation != null) && (GetJaw().ImplantPlanningData.RegistrationInformation.SelectedRegistrationObject!=null) && (toothpart == GetJaw().ImplantPlanningData.RegistrationInformation.SelectedRegistrationObject.RegistrationObjectInPrimaryView))
                                {
                                    GetJaw().ImplantPlanningData.RegistrationInformation.DicomRegistrationMeshWasEditedAfterRegistration = true;
                                }
                                if ((GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw != null) && (GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw.SelectedRegistrationObject != null) && (toothpart == GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw.SelectedRegistrationObject.RegistrationObjectInPrimaryView))
                                {
                                    GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw.DicomRegistrationMeshWasEditedAfterRegistration = true;
                                }
                        }
                    }
                }
            }
            GC.KeepAlive(this);
        }


        /// <summary>
        /// Part-to-checksum map. It is null until PrepareAction fills it, and FinalizeAction only
        /// reads it.
        /// </summary>
        public Dictionary<ToothPart, string> meshhashes;

        public override void PrepareAction()
        {
            base.PrepareAction();

            // A fresh map on each call drops checksums from any earlier run.
            this.meshhashes = new Dictionary<ToothPart, string>();
            foreach (Tooth tooth in this.ApplicableTeeth)
            {
                foreach (ToothPart toothpart in tooth.GetPartsOfTypes(this.GetModifiedParts()).ToArray())
                {
                    // A part met twice keeps only its first checksum; Add would throw on a
                    // duplicate key.
                    if (!this.meshhashes.ContainsKey(toothpart)) this.meshhashes.Add(toothpart, ImplantPlanningHelper.GetChecksumOfMesh(toothpart));
                }
            }

            var viewvisibility = DentalData.ImplantPlanning.ViewerObjectVisibilities.VisibleInEditMeshForImplantPlanningProcessor;
            var partsvisible = GetModifiedParts();

            // Applies the edit-mesh viewer visibility to the modified part types before the
            // per-part hiding below.
            ImplantPlanningProcessorBase.ApplyViewerObjectVisibilityForProcessor(GetJaw(), partsvisible, viewvisibility);


            // With a start-location viewer object, only that part stays visible. Without one,
            // parts outside GetAllPartsToModify(false) are hidden, and the remaining parts keep
            // their current visibility.
            foreach (ToothPart t in GetJaw().AllParts)
            {
                if (StartLocationInfo != null && StartLocationInfo.ViewerObject != null)
                {
                    // The byte round trip gives the same result as the comparison itself. If the
                    // viewer object is not a ToothPart, the as-cast yields null and every part is
                    // hidden.
                    t.Visible = Convert.ToByte(t == (StartLocationInfo.ViewerObject as ToothPart)) != 0;
                }
                else
                if (!GetAllPartsToModify(false).Contains(t))
                {
                    t.Visible = false;
                }
            }
            GC.KeepAlive(this);
        }


        /// <summary>
        /// Null by default. When set, it changes the inspection-mode check, the modified parts, the
        /// parts to modify and the loading of view arrangements.
        /// </summary>
        public ToothPartTypeCollection CalledFromExternalOnlyWithTheseToothPartTypes = null;

        /// <summary>
        /// When set, it is used in place of GetScene() in GetAllPartsToModify.
        /// </summary>
        public Scene ForceThisScene = null;


        /// <summary>
        /// Falls back to the base unless a scene exists and external types are set. In that case it
        /// collects the ToothPart viewer objects of those types, without duplicates, and ignores
        /// getOnlyFirstPartOfTooth.
        /// </summary>
        public override List<ToothPart> GetAllPartsToModify(bool getOnlyFirstPartOfTooth)
        {
            if ((this.GetScene() == null) && (ForceThisScene==null))
            {
                return base.GetAllPartsToModify(getOnlyFirstPartOfTooth);
            }

            if ((CalledFromExternalOnlyWithTheseToothPartTypes != null) && (CalledFromExternalOnlyWithTheseToothPartTypes.Count > 0))
            {
                List<ToothPart> ToothPartsToModify = new List<ToothPart>();
                // The as-cast filter drops viewer objects that are not tooth parts before the
                // foreach casts them.
                foreach (ToothPart t in (ForceThisScene == null ? this.GetScene() : ForceThisScene).ViewerObjects.Where(o => (o as ToothPart) != null))
                {
                    if (CalledFromExternalOnlyWithTheseToothPartTypes.Contains(t.PartType))
                    {
                        if (!ToothPartsToModify.Contains(t))
                        {
                            ToothPartsToModify.Add(t);
                        }
                    }
                }
                GC.KeepAlive(this);
                return ToothPartsToModify;
            }
            else
            {
                return base.GetAllPartsToModify(getOnlyFirstPartOfTooth);
            }
        }

        public override bool DicomObjectRequiredForProcessor
        {
            get
            {
                return false;
            }
        }



        public override bool IsAvailableInSurgicalGuideStandaloneMode
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Follows DeleteImplantPlanningOutputDataIfNecessary, which starts as true.
        /// </summary>
        public override bool IsCriticallyInfluencingOutputData
        {
            get
            {
                return this.DeleteImplantPlanningOutputDataIfNecessary;
            }
        }

        public override ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted
        {
            get
            {
                // Takes the deletable surgical-guide design types minus the library parts, then
                // removes four more analog, connector and scanbody types.
                ToothPartTypeCollection r = ToothPartTypeCollection.SurgicalGuideDesignDeleteableByDeleteConstructedPartsProcessor.Minus(ToothPartTypeCollection.SurgicalGuideRelatedLibraryParts);
                r.Remove(ToothPartType.Surgicalguide_Analogimplant);
                r.Remove(ToothPartType.Surgicalguide_Analogimplant_library);
                r.Remove(ToothPartType.Surgicalguide_Connectorbody_library);
                r.Remove(ToothPartType.ImplantplanningScanbody_library);
                GC.KeepAlive(this);
                return r;
            }
        }

        private bool _deleteImplantPlanningOutputDataIfNecessary = true;
        public bool DeleteImplantPlanningOutputDataIfNecessary { get => _deleteImplantPlanningOutputDataIfNecessary; set => _deleteImplantPlanningOutputDataIfNecessary = value; }

        /// <summary>
        /// Gives null for every tooth rather than true or false.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            return null;
        }

        protected override bool LoadImplantPlanningViewUserArrangementsInBaseClass
        {
            get
            {
                // View arrangements are loaded in the base class only when the processor is not
                // called externally.
                return CalledFromExternalOnlyWithTheseToothPartTypes==null? true : false;
            }
        }
    }

}
