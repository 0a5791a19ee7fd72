/*
 * Turns one implant configuration and its teeth into display strings. The constructor starts the
 * tooth list with one tooth. Each text property returns an empty string when the configuration or
 * its selection is null.
 */
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
    public class ImplantConfigViewModel
    {
        DentalData.ImplantConfig _config;
        List<DentalData.Tooth> _teeth;
        public DentalData.ImplantConfig Config { get { return _config; } set { _config = value; } }
        public List<DentalData.Tooth> Teeth { get { return _teeth; } set { _teeth = value; } }

        public string ToothNrsForDisplay
        {
            get
            {
                // The label is chosen by count: two teeth give the "Teeth" translation, then " : "
                // and the comma-separated numbers. A null or empty list yields "".
                if ((_teeth != null) && (_teeth.Count >= 1))
                {
                    return (_teeth.Count > 1 ? DentalConfig.ConfigBase.Translation["Teeth"] : DentalConfig.ConfigBase.Translation["Tooth"]) + " : " + DentalData.ToothList.ToothNumbersCommaseparated(_teeth, true, true);
                }
                return "";
            }
        }
        public string Name
        {
            get
            {
                return _config?.SelectedLibraryEntry == null ? "" : _config.SelectedLibraryEntry.DisplayInformation;
            }
        }

        public string Type
        {
            get
            {
                return _config?.SelectedType == null ? "" : _config.SelectedType.DisplayInformation;
            }
        }

        public string SubType
        {
            get
            {
                return _config?.SelectedSubtype == null ? "" : _config.SelectedSubtype.DisplayInformation;
                
            }
        }

        public ImplantConfigViewModel(DentalData.ImplantConfig config, DentalData.Tooth t)
        {
            _config = config;
            // The field holds the same list object, so the tooth added after assignment is visible
            // through Teeth.
            List<DentalData.Tooth> teeth = new List<DentalData.Tooth>();
            _teeth = teeth;
            teeth.Add(t);
        }
    }
}
