// Stand-in for the CAD host's DentalConfig.Translation (language tables); not the host's code.
// No language file is loaded: a key without an entry translates to itself.
using System.Collections.Generic;

namespace DentalConfig
{
    public class Translation
    {
        private readonly Dictionary<string, string> m_Entries = new Dictionary<string, string>();

        public string this[string key]
        {
            get
            {
                string text;
                return key != null && m_Entries.TryGetValue(key, out text) ? text : key;
            }
        }

        /// <summary>Sets msg to the translation of key and tells whether there was one.</summary>
        public bool TryTranslate(string key, ref string msg)
        {
            string text;
            if (key == null || !m_Entries.TryGetValue(key, out text))
                return false;
            msg = text;
            return true;
        }

        public string StringFormat(string key, params object[] args)
        {
            return string.Format(this[key], args);
        }
    }
}
