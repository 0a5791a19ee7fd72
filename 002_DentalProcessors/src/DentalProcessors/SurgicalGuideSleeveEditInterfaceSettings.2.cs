/*
 * Holds six independent on/off options for editing a surgical-guide sleeve, each exposed through a
 * plain get/set property with no checks or side effects.
 */
#pragma warning disable CS1591, CS0168, CS0219

using DentalBaseDotNet;
using DentalHelperLib;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// This is a value type, so assigning it copies all six flags, and changing a copy leaves the
    /// original unchanged. A default instance has every flag false.
    /// </summary>
    public struct SurgicalGuideSleeveEditInterfaceSettings
    {
        private bool _sleeveMoveableElseImplant;
        private bool _isPositionChangeAllowed;
        private bool _openActive;
        private bool _disableRotationWhenImplantAndSleeveHaveMarker;
        private bool _showMeasurements;
        private bool _alwaysShowImplantConnectionMeasurementIfApplicable;

        #region Properties

        /// <summary>
        /// A plain wrapper over the backing field; setting it does not affect any of the other
        /// flags.
        /// </summary>
        public bool SleeveMoveableElseImplant
        {
            get
            {
                return _sleeveMoveableElseImplant;
            }
            set
            {
                _sleeveMoveableElseImplant = value;
            }
        }

        public bool IsPositionChangeAllowed
        {
            get
            {
                return _isPositionChangeAllowed;
            }
            set
            {
                _isPositionChangeAllowed = value;
            }
        }

        public bool OpenActive
        {
            get
            {
                return _openActive;
            }
            set
            {
                _openActive = value;
            }
        }

        public bool DisableRotationWhenImplantAndSleeveHaveMarker
        {
            get
            {
                return _disableRotationWhenImplantAndSleeveHaveMarker;
            }
            set
            {
                _disableRotationWhenImplantAndSleeveHaveMarker = value;
            }
        }

        public bool ShowMeasurements
        {
            get
            {
                return _showMeasurements;
            }
            set
            {
                _showMeasurements = value;
            }
        }

        /// <summary>
        /// Like the other properties, it only stores the value; whatever acts on the flag does so
        /// outside this struct.
        /// </summary>
        public bool AlwaysShowImplantConnectionMeasurementIfApplicable
        {
            get
            {
                return _alwaysShowImplantConnectionMeasurementIfApplicable;
            }
            set
            {
                _alwaysShowImplantConnectionMeasurementIfApplicable = value;
            }
        }

        #endregion
    }
}
