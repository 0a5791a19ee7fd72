using System;
using System.Collections.Generic;
using System.Diagnostics;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalHelperLib;
using DentalServices;

namespace DentalProcessors
{
    /// <summary>
    /// Processor to edit a part of a mesh (for the implant planning process).
    /// </summary>
    public class EditMeshForImplantPlanningProcessor : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// Internal cache with hash values of all tooth parts at the beginning of the processing. These values will be used when FinalizeAction is called to check if the tooth parts were changed in order to decide if changes must be reverted.
        /// </summary>
        public Dictionary<ToothPart, string> meshhashes;

        /// <summary>
        /// If this property is not null, the given tooth part types will be used instead of the processor default mechanism. The processor can proceed more freely then.
        /// </summary>
        public ToothPartTypeCollection CalledFromExternalOnlyWithTheseToothPartTypes;


		/// <summary>
		/// This scene will be used instead of the active one.
		/// </summary>
		public Scene ForceThisScene;


        /// <summary>
        /// Internal initialization.
        /// </summary>
        public EditMeshForImplantPlanningProcessor() : base()
        {
            CalledFromExternalOnlyWithTheseToothPartTypes = null;
						ForceThisScene = null;

						ControlTypeName = "DentalProcessorControls.EditMeshForImplantPlanningProcessorControl";
            m_DongleModuleID = 11;
            MultithreadAction = false;

			AllowZeroToothNumber = true;
        }


        /// <summary>
        /// Returns the teeth to process.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // check if the impression was labeled as invalid by checking if there is at least one tooth part which is forbidden
            if (tryTeeth != null && tryTeeth.Count > 0 && tryTeeth[0].Jaw != null)
            {
                // The jaw of the first tooth stands for the whole list. Any forbidden part
                // anywhere on that jaw blocks the processor.
                Jaw jaw = tryTeeth[0].Jaw;

                ToothPartTypeCollection forbiddenParts = GetForbiddenParts();

                if (jaw.AllPartsOfTypes(forbiddenParts).Count > 0)
                {
                    // impression invalid -> do not allow this processor to run
                    return new List<Tooth>();
                }

                // Callers that force part types may still edit while an STL file is being
                // inspected.
                if (CalledFromExternalOnlyWithTheseToothPartTypes == null
                    && GetCurrentInspectionModeState(tryTeeth[0].Jaw) == InspectionModeState.STLFile)
                {
                    // do not allow editing when inspecting an imported stl object
                    return new List<Tooth>();
                }

                return base.GetApplicableTeeth(tryTeeth, ref priority);
            }

            // Null or empty input, or a first tooth without a jaw, yields no teeth.
            return new List<Tooth>();
        }


        /// <summary>
        /// Returns a value indicating whether the specified tooth part was modified or not.
        /// </summary>
        public bool WasMeshModified(ToothPart modifiedPart)
        {
            if (meshhashes != null && meshhashes.ContainsKey(modifiedPart))
            {
                // A stored null checksum allows no comparison, so the part counts as unmodified.
                if (meshhashes[modifiedPart] != null)
                {
                    string newhash = meshhashes[modifiedPart];
                    if (ImplantPlanningHelper.GetChecksumOfMesh(modifiedPart) != newhash)
                    {
                        return true;
                    }
                }

                return false;
            }

            if (Debugger.IsAttached)
                throw new Exception(
                    "Dear developer: Why is this modified part not in the meshhashes list? For every modified part, it must be checkable if it was modified or not for safety reasons.");

            // A part that was not hashed in PrepareAction counts as modified, and so does every
            // part when PrepareAction has not run. Such a part gets marked as applied instead of
            // passing unnoticed. With a debugger attached, this throws instead.
            return true;
        }


        /// <summary>
        /// Returns a collection of tooth part types, that will be modified by the execution of this processor.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            var forced = CalledFromExternalOnlyWithTheseToothPartTypes;
            // An empty forced collection is treated like null and falls back to the default
            // editable types.
            if (forced != null && forced.Count > 0)
            {
                return CalledFromExternalOnlyWithTheseToothPartTypes;
            }

            return ToothPartTypeCollection.EditableInEditMeshForImplantPlanningProcessor;
        }


        /// <summary>
        /// Return the tooth part types that are necessary as input for this processor.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            var forced = CalledFromExternalOnlyWithTheseToothPartTypes;
			// With forced types, nothing is required as input. Otherwise the editable parts are
			// their own input.
			return forced != null && forced.Count > 0? ToothPartTypeCollection.None: GetModifiedParts();
		}


        /// <summary>
        /// Will be called after the given tooth is processed.
        /// </summary>
        public override void FinalizeAction()
        {
            base.FinalizeAction();

            // list parts, that were possibly changed by this processor
            foreach (var t in ApplicableTeeth)
            {
                // Parts are looked up again with the current GetModifiedParts. A part created
                // during editing has no stored checksum, so WasMeshModified reports it as
                // modified.
                var listToothParts = new List<ToothPart>(t.GetPartsOfTypes(GetModifiedParts()));

                foreach (var p in listToothParts)
                {
                    // if the user has changed one or multiple Meshes, this processor should be marked as applied
                    if (WasMeshModified(p))
                    {
                        int? did_apply = 1;
                        // The applied marker is written to the part's mesh data as 1 and is never
                        // cleared by this processor.
                        p.SetMeshData_Int("EditMeshForImplantPlanningProcessorWasApplied", did_apply);

                        // if we edited the (now registered) DICOM mesh after registering, inform the user that he can load the next dicom object and get instantly registered

                        if (GetJaw().ImplantPlanningData != null)
                        {
                            // The primary registration and the moving jaw registration are checked
                            // the same way. Each is flagged only when the edited part is its
                            // registration object in the primary view.
                            if (GetJaw().ImplantPlanningData.RegistrationInformation != null
                                && GetJaw().ImplantPlanningData.RegistrationInformation.SelectedRegistrationObject != null
                                && p == GetJaw().ImplantPlanningData.RegistrationInformation.SelectedRegistrationObject.RegistrationObjectInPrimaryView)
                            {
                                GetJaw().ImplantPlanningData.RegistrationInformation.DicomRegistrationMeshWasEditedAfterRegistration = true;
                            }

                            if (GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw != null
                                && GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw.SelectedRegistrationObject != null
                                && p == GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw.SelectedRegistrationObject.RegistrationObjectInPrimaryView)
                            {
                                GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw.DicomRegistrationMeshWasEditedAfterRegistration = true;
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Will be called before the given tooth is processed.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();

            // save a hash value of all modified parts to allow a fast (!) check later, if they were changed

            meshhashes = new Dictionary<ToothPart, string>();

            // Checksums must be taken before the user edits, and over all teeth of the jaw. That
            // way FinalizeAction finds a stored value for the parts of every applicable tooth.
            foreach (var t in GetJaw().Teeth)
            {
                var listToothParts = new List<ToothPart>(t.GetPartsOfTypes(GetModifiedParts()));

                foreach (var p in listToothParts)
                {
                    // A part returned for several teeth is hashed only once. Add would throw on a
                    // duplicate key.
                    if (!meshhashes.ContainsKey(p))
                    {
                        meshhashes.Add(p, ImplantPlanningHelper.GetChecksumOfMesh(p));
                    }
                }
            }

            // make the editable parts visible
            var visIntent = ViewerObjectVisibilities.VisibleInEditMeshForImplantPlanningProcessor;
            var modifiedParts = GetModifiedParts();

            // hide all the other visible tooth parts afterwards, that were visible by the processors before
            ApplyViewerObjectVisibilityForProcessor(GetJaw(), modifiedParts, visIntent);

            var listaaa = GetJaw().AllParts;

            // This overrides the visibility just applied. With a start location object, only that
            // part stays visible and even other editable parts are hidden. Without one, only parts
            // outside GetAllPartsToModify are hidden, and the rest keep their state.
            foreach (var p in listaaa)
            {
                if (StartLocationInfo != null && StartLocationInfo.ViewerObject != null)
                {
                    p.Visible = (p == StartLocationInfo.ViewerObject as ToothPart);
                } else if (!GetAllPartsToModify(false).Contains(p))
                {
                    p.Visible = false;
                }
            }
        }


        /// <summary>
        /// Return all tooth parts affected by this processing (for example if the processor does not process a tooth part directly, but another one (so the other one will be actually checked)
        /// </summary>
        public override List<ToothPart> GetAllPartsToModify(bool getOnlyFirstPartOfTooth)
        {
					// No query context?
					if(GetScene() == null && ForceThisScene == null)
					{
                return base.GetAllPartsToModify(getOnlyFirstPartOfTooth);
            }

            var forced = CalledFromExternalOnlyWithTheseToothPartTypes;
			// In this branch getOnlyFirstPartOfTooth is ignored. Parts are collected from the
			// whole scene, not per tooth, and each part appears once.
			if(forced != null && forced.Count > 0)
			{
				// collect the tooth parts of the scene that have one of the given part types
				var viewerObjectsFullJaw = new List< ToothPart > ();
				// ForceThisScene takes precedence over the active scene. The check at the top
				// guarantees that at least one of them is not null.
				Scene	scene = (ForceThisScene == null)? GetScene(): ForceThisScene;

				foreach(var viewerObject in scene.ViewerObjects)
				{
					var viewerObj = viewerObject as ToothPart;

					bool isAppropriateModifiedPart = viewerObj != null
					  && CalledFromExternalOnlyWithTheseToothPartTypes.Contains(viewerObj.PartType)
						&& !viewerObjectsFullJaw.Contains(viewerObj);

					if(isAppropriateModifiedPart)
					{
						viewerObjectsFullJaw.Add(viewerObj);
					}
				}

				return viewerObjectsFullJaw;
			}
			else
            {
                return base.GetAllPartsToModify(getOnlyFirstPartOfTooth);
            }
        }

		public override bool DicomObjectRequiredForProcessor
        {
            get { return false; }
        }


        public override bool IsAvailableInSurgicalGuideStandaloneMode
        {
            get { return true; }
        }


        public override bool IsCriticallyInfluencingOutputData
        {
            // Follows DeleteImplantPlanningOutputDataIfNecessary, which defaults to true.
            get { return DeleteImplantPlanningOutputDataIfNecessary; }
        }


        protected override ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted
        {
            get
            {
                // This processor's own output types and the EquilibrateContactProcessor type are
                // removed, so they are kept when output data is deleted.
                var returnCollection = ToothPartTypeCollection.SurgicalGuideDesignDeleteableByDeleteConstructedPartsProcessor.Minus(ToothPartTypeCollection.SurgicalGuideRelatedLibraryParts);

                // self
                returnCollection.Remove(ToothPartType.EditMeshForImplantPlanningProcessor_LowerJaw);
                returnCollection.Remove(ToothPartType.EditMeshForImplantPlanningProcessor_MovingJaw);
                returnCollection.Remove(ToothPartType.EditMeshForImplantPlanningProcessor_UpperJaw);
                returnCollection.Remove(ToothPartType.EquilibrateContactProcessor);

                return returnCollection;
            }
        }


        private bool _deleteImplantPlanningOutputDataIfNecessary = true;
        public bool DeleteImplantPlanningOutputDataIfNecessary { get => _deleteImplantPlanningOutputDataIfNecessary; set => _deleteImplantPlanningOutputDataIfNecessary = value; }


		public override bool? IsApplicableTooth(Tooth t, List< Tooth > tryTeeth, ref int toothPriority)
		{
			// No per-tooth decision is made here. Selection happens entirely in
			// GetApplicableTeeth.
			return null;
		}

        protected override bool LoadImplantPlanningViewUserArrangementsInBaseClass
        {
            // The base class loads saved view arrangements only when no part types are forced.
            get { return CalledFromExternalOnlyWithTheseToothPartTypes == null; }
        }

	}
}
