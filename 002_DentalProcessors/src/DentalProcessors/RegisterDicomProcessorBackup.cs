using DentalBase;

namespace DentalProcessors
{
    public partial class RegisterDicomProcessor
    {
        /// <summary>
        /// Keeps the registration matrices and the three-point alignment information as the processor
        /// starts with them, which RestoreRegistrationInformationAtProcessorStart writes back.
        /// </summary>
        protected override void SaveRegistrationInformationAtProcessorStart()
        {
            if (RegInfo == null)
                return;
            base.SaveRegistrationInformationAtProcessorStart();
            _bestFitRegistrationAtProcessorStart = RegInfo.BestFitRegistrationMatrix;
            _threePointRegistrationAtProcessorStart = RegInfo.ThreePointRegistrationMatrix;
            _automaticCTtoMeshRegistrationAtProcessorStart = RegInfo.AutomaticCTtoMeshMatrix;
            _threePointAlignmentInfoAtProcessorStart = RegInfo.ThreePointAlignmentInfo;
        }

        /// <summary>Releases the registration mesh kept from the processor's start, if one was kept.</summary>
        private unsafe void DisposeNative()
        {
            if (_dicomRegistrationMeshAtProcessorStart != null)
            {
                IMesh.Release(_dicomRegistrationMeshAtProcessorStart);
                _dicomRegistrationMeshAtProcessorStart = null;
            }
        }
    }
}
