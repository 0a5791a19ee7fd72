using System.Collections.Generic;
using DentalData;
using static DentalData.ImplantPlanning;

namespace DentalProcessors
{
    /// <summary>
    /// The base of the steps that register the patient's DICOM volume to a second DICOM volume, a scan of the
    /// prosthesis: the volume is registered to the mesh extracted from the second volume (ExtractedProsthesisMesh),
    /// as the load step of that volume made it. Accepting the step marks the patient's volumes as used by it.
    /// </summary>
    public abstract class RegisterDicomToDicomProcessor : RegisterDicomProcessorBase
    {
        protected RegisterDicomToDicomProcessor()
        {
            ControlTypeName = "DentalProcessorControls.RegisterDicomProcessorControl";
            // Implant planning, as the licence question of the derived steps asks it.
            m_DongleModuleID = 11;
            MultithreadAction = false;
        }

        /// <summary>The second volume (of the prosthesis) of the jaw: the static jaw's unless a step says otherwise.</summary>
        public virtual SecondDICOMObjectInformation ProsthesisDICOMInfo
        {
            get { return GetJaw()?.ImplantPlanningData?.ProsthesisDICOMInfoForStaticJaw; }
            set { GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw = value; }
        }

        /// <summary>The mesh extracted from the second volume that the patient's volume is registered to, or null.</summary>
        protected abstract ToothPart ExtractedProsthesisMesh { get; }

        protected override RegisterDicomWorkflow CurrentRegisterDicomWorkflow => RegisterDicomWorkflow.CT_to_CT;

        /// <summary>The meshes extracted from a second volume.</summary>
        public override List<RegisterDicomProcessorRegistrationObject> GetRegistrationObjects()
        {
            var objects = new List<RegisterDicomProcessorRegistrationObject>();
            if (GetJaw() == null)
                return objects;
            foreach (ToothPart tp in GetJaw().AllPartsOfType(ToothPartType.ExtractedProsthesisMesh))
                objects.Add(new RegisterDicomProcessorRegistrationObject { RegistrationObjectInPrimaryView = tp });
            return objects;
        }

        public override void FinalizeAction()
        {
            if (GetJaw() == null)
                return;
            base.FinalizeAction();
            foreach (DicomScan ds in GetJaw().DicomHeadScans)
                ds.SetProcessorUsed(GetType());
        }
    }
}
