/*
 * Wraps one implant configuration and the teeth it applies to, and turns them into display
 * strings. The constructor starts the tooth list with a single tooth, and callers may later
 * replace either the config or the list. Each display property returns an empty string instead of
 * failing when the list, the config or its selection is null.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
    public class ImplantConfigViewModel
    {
        private ImplantConfig _config;
        private List<Tooth> _teeth;

        public ImplantConfigViewModel(ImplantConfig config, Tooth t)
        {
            _config = config;
            _teeth = new List<Tooth>();
            _teeth.Add(t);
        }

        public ImplantConfig Config { get => _config; set => _config = value; }
        public List<Tooth> Teeth { get => _teeth; set => _teeth = value; }

        public string ToothNrsForDisplay
        {
            get
            {
                // A null or empty list yields "", so no label is shown.
                if (_teeth != null && _teeth.Count >= 1)
                {
                    string teethStr = ToothList.ToothNumbersCommaseparated(_teeth, true, true);
                    // The label depends on the count: one tooth uses the "Tooth" translation, two
                    // or more use "Teeth", each followed by " : " and the joined numbers.
                    return (_teeth.Count > 1 ? ConfigBase.Translation["Teeth"] : ConfigBase.Translation["Tooth"]) + " : " + teethStr;
                }
                else
                    return "";
            }
        }

        public string Name
        {
            get
            {
                // The name, type and subtype properties each read only the DisplayInformation of
                // the matching selection.
                return (_config != null && _config.SelectedLibraryEntry != null ? _config.SelectedLibraryEntry.DisplayInformation : "");
            }
        }

        public string Type
        {
            get
            {
                return (_config != null && _config.SelectedType != null ? _config.SelectedType.DisplayInformation : "");
            }
        }

        public string SubType
        {
            get
            {
                return (_config != null && _config.SelectedSubtype != null ? _config.SelectedSubtype.DisplayInformation : "");
            }
        }
    }
}
