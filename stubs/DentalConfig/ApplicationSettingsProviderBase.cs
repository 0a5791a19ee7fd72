// Stand-in for the CAD host's DentalConfig.ApplicationSettingsProviderBase (settings provider); not the host's code.
// Holds each setting's value and type by name; a name never set has no value and no type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DentalConfig
{
    public class ApplicationSettingsProviderBase
    {
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        private readonly Dictionary<string, Type> m_Types = new Dictionary<string, Type>();

        public object GetValue(string name)
        {
            object value;
            return name != null && m_Values.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Stores value under name. The first non-null value fixes the setting's type; a later
        /// value of another type is converted to it (invariant culture), so a setting keeps its type.
        /// </summary>
        public void SetValue(string name, object value)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            Type type;
            if (!m_Types.TryGetValue(name, out type))
            {
                if (value != null)
                    m_Types[name] = value.GetType();
            }
            else if (value != null && !type.IsInstanceOfType(value))
            {
                if (type.IsEnum)
                    value = value is string ? Enum.Parse(type, (string)value) : Enum.ToObject(type, value);
                else
                    value = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            m_Values[name] = value;
        }

        public Type GetValueType(string name)
        {
            Type type;
            return name != null && m_Types.TryGetValue(name, out type) ? type : null;
        }

        /// <summary>The folder holding one sub-folder per language, beside the application.</summary>
        public string LanguageDir
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Language"); }
        }

        /// <summary>The user's settings file of this provider, under the user's application-data folder.</summary>
        public string UserSettingsFileFullName
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DentalCAD");
                return Path.Combine(dir, GetType().Name + ".xml");
            }
        }
    }
}
