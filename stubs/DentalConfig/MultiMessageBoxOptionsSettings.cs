// Stand-in for the CAD host's DentalConfig.MultiMessageBoxOptionsSettings<T> (the options a question with several
// answer buttons offers to choose from); not the host's code. It keeps what it is given.
using System.Collections.Generic;
using System.Windows;

namespace DentalConfig
{
    public class MultiMessageBoxOptionsSettings<T>
    {
        public MultiMessageBoxOptionsSettings(string key, DataTemplate optionTemplate, List<T> options, List<int> preSelectedOptions, object tag)
        {
            Key = key;
            OptionTemplate = optionTemplate;
            Options = options;
            PreSelectedOptions = preSelectedOptions ?? new List<int>();
            Tag = tag;
        }

        public string Key { get; }

        public DataTemplate OptionTemplate { get; }

        public List<T> Options { get; }

        /// <summary>The indices of the options selected when the question opens.</summary>
        public List<int> PreSelectedOptions { get; }

        public object Tag { get; }

        public bool AllowMultipleSelection { get; set; }

        public bool DisableButtonRequiringUserSelectionWhenNoSelection { get; set; }
    }
}
