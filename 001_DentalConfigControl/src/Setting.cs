/*
 * Builds editable WPF controls for single application settings and persists the values users
 * choose into per-user XML settings files. Static factories create a Setting and read its stored
 * value, first from the user file and then from the settings provider. They preselect the matching
 * control state and then attach event handlers. Those handlers set WasModifiedByUser and
 * CurrentValue, and can also push the value straight to the provider when
 * SettingsUpdateToApplicationInRealtime is on. ApplySetting or ApplySettings later rewrites each
 * target XML file, replacing the elements named after the setting, and reports whether a restart
 * is needed. The static ApplicationSettingsDefault provider is shared by every Setting instance.
 */
using DentalConfig;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Xml;
using DentalGUIHelper;
using System.Diagnostics;

namespace DentalConfigControl
{
    /// <summary>
    /// Pairs one setting name with one WPF control. The factories fill WpfControl, the control's
    /// handlers fill CurrentValue, and ApplySetting persists that value.
    /// </summary>
    public class Setting
    {
        public Setting(string ApplicationSettingName)
        {
            this.ApplicationSettingName = ApplicationSettingName;
        }

        /// <summary>
        /// Leaves ApplicationSettingName null, so DisplayName and ToString return null until a
        /// derived type assigns a name.
        /// </summary>
        protected Setting() { } 


        /// <summary>
        /// A handler that sets cancelSelection to true makes cb_SelectionChanged clear the combo
        /// box selection and return before CurrentValue is changed.
        /// </summary>
        public delegate void OnComboBoxSettingSelectionChangedEventHandler(Setting setting, ComboBoxItem ci,ref bool cancelSelection );
        public event OnComboBoxSettingSelectionChangedEventHandler OnComboBoxSettingSelectionChanged;

        /// <summary>
        /// Falls back to ApplicationSettingName while no override is set, so assigning null brings
        /// the fallback back.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if(this._DisplayNameOverriden==null)
                    return this.ApplicationSettingName;
                else
                    return this._DisplayNameOverriden;
            }
            set
            {
                _DisplayNameOverriden = value;
            }
        }
        string _DisplayNameOverriden = null;


        /// <summary>
        /// Uses the language directory of the current provider.
        /// </summary>
        public static Setting GenerateLanguageSettings()
        {
            return GenerateLanguageSettings(ApplicationSettingsDefault.LanguageDir);
        }
        /// <summary>
        /// Returns null when the path is null or missing. Otherwise each immediate subdirectory
        /// name becomes one choice. For example, subfolders "de" and "en" give items whose stored
        /// values are "de" and "en", with their translations as display text.
        /// </summary>
        public static Setting GenerateLanguageSettings(string LanguageFilesDir)
        {
            if (LanguageFilesDir == null || !Directory.Exists(LanguageFilesDir))
                return null;

            DirectoryInfo rootDIR = new DirectoryInfo(LanguageFilesDir);

            var possiblelanguageDIRs = (from DirectoryInfo fi in rootDIR.GetDirectories() select fi).ToList();

            Setting s = Setting.FromStringList("LanguageId", possiblelanguageDIRs.Select(fi => fi.Name).ToList());

            return s;
        }
        /// <summary>
        /// Adds one item per DentalNotation member, using display text from the translation key
        /// "DentalNotation.&lt;member&gt;" and the boxed enum as value. Preselection therefore
        /// compares enum values, which QueryUserConfigFile produces for this type.
        /// </summary>
        public static Setting GenerateDentalNotationSettings()
        {
            List<KeyValuePair<string, object>> kvlist = new List<KeyValuePair<string, object>>();

            foreach (var dn in Enum.GetValues(typeof(DentalNotation)))
            {
                kvlist.Add(new KeyValuePair<string, object>(ConfigBase.Translation["DentalNotation." + dn], dn));
            }

            return Setting.FromKeyValueList(nameof(DentalNotation), kvlist);
        }

        /// <summary>
        /// Lists the pairs of expected root element name and file path that reading and writing go
        /// through. When unset or empty, a one-entry list is built from the provider on every get,
        /// without being stored.
        /// </summary>
        public List<KeyValuePair<string, string>> ApplicationSettingsProviderClassNameAndFileName
        {
            get
            {
                var ret = this._ApplicationSettingsProviderClassNameAndFileName;

                if(ret==null || ret.Count==0)
                {
                    ret = new List<KeyValuePair<string, string>>();

                    var n = ApplicationSettingsDefault.GetType().ToString();
                    // Keeps the text after the last dot of the full type name; for example,
                    // "A.B.UserSettings" becomes "UserSettings". That is the root element name
                    // expected in the file.
                    n = n.Substring(n.LastIndexOf(".")+1);


                    ret.Add(new KeyValuePair<string,string> ( n, ApplicationSettingsDefault.UserSettingsFileFullName ) );
                }
                return ret;
            }
            set
            {
                this._ApplicationSettingsProviderClassNameAndFileName = value;
            }
        }                                                           
        private List<KeyValuePair<string,string>>  _ApplicationSettingsProviderClassNameAndFileName = null;
    

        /// <summary>
        /// Does nothing unless the setting was edited or marked for removal. For every target file
        /// it loads the XML, or starts from an empty document if loading fails. It discards the
        /// document when the root name differs and removes every element named after the setting.
        /// It then appends one new element holding CurrentValue, unless the setting is being
        /// removed, and writes through a temporary file. needRestart collects
        /// SettingNeedsRestartAfterChange whenever a file is deleted or written.
        /// </summary>
        public void ApplySetting(out bool needRestart)
        {
            needRestart = false;
            if (!this.MarkForRemovalFromUserSettings && !this.WasModifiedByUser)
                return;

            string ApplicationSettingsClassName;
            string fileToHandle;

            foreach (KeyValuePair<string,string> data in this.ApplicationSettingsProviderClassNameAndFileName)
            {
                ApplicationSettingsClassName = data.Key;
                fileToHandle = data.Value;

                try
                {
                    bool fileexists = true;
                    // A missing file has nothing to remove, so removal skips it; for writing, a
                    // fresh document is built further down.
                    if (fileToHandle == null || !File.Exists(fileToHandle))
                    {
                        fileexists = false;
                        if (this.MarkForRemovalFromUserSettings)
                            continue;
                    }
                    XmlDocument xmldoc = new XmlDocument();


                    XmlElement root = null; //Der <Settings>
                    if (fileexists)
                    {
                        using (FileStream fileOpenStream = File.OpenRead(fileToHandle))
                        {
                            try
                            {
                                // A parse failure swaps in an empty document. Its DocumentElement
                                // is null, so it takes the delete-and-recreate path below.
                                xmldoc.Load(fileOpenStream);
                            }
                            catch (Exception)
                            {
                                xmldoc = new XmlDocument();
                            }
                        }
                    }

                    root = xmldoc.DocumentElement;
                    if (root != null)
                    {
                        // A root with another name means the file belongs to a different settings
                        // class, so it is treated as invalid.
                        if (root.Name != ApplicationSettingsClassName)
                        {
                            root = null;
                        }
                    }
                    if (root == null)//Does not exists, means file is completely invalid, so delete it
                    {
                        // Errors while deleting are swallowed. root is still null, so a new
                        // document replaces the old content when it is written.
                        if (fileexists)
                            try
                            {
                                needRestart |= SettingNeedsRestartAfterChange;
                                File.Delete(fileToHandle);
                                fileexists = false;
                            }
                            catch (Exception)
                            {
                            }
                    }

                    if (!fileexists)
                        root = null; //else the element is invalid and must be initialized


                    // Starts a new document with a version 1.0 XML declaration and a root element
                    // named after the class key of this pair.
                    if (root == null)
                    {
                        //Ansatz erstellen
                        xmldoc = new XmlDocument();

                        var voXmlDeclaration = xmldoc.CreateXmlDeclaration("1.0", null, null);
                        xmldoc.AppendChild(voXmlDeclaration);

                        root = xmldoc.CreateElement(ApplicationSettingsClassName);
                        xmldoc.AppendChild(root);

                    }

                    //Delete all required settings
                    var nl = root.GetElementsByTagName(this.ApplicationSettingName);
                    // The node list from GetElementsByTagName is live: removing a match shifts the
                    // ones after it, so the matches are removed from the last to the first.
                    for (int i = nl.Count - 1; i >= 0; i--)
                    {
                        // GetElementsByTagName also finds matches nested at any depth, but
                        // RemoveChild accepts only direct children of root. Failures for nested
                        // matches are therefore ignored.
                        try
                        {
                            root.RemoveChild(nl[i]);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Decides whether there is a value to write. A null CurrentValue writes
                    // nothing, so the file is saved with the old elements stripped, which is the
                    // same on disk as removal.
                    bool reallyHandleValue = false;
                    if (!ReferenceEquals(this.CurrentValue, null))
                    {
                        if (this.CurrentValue.GetType() == typeof(Nullable<bool>))
                        {
                            if (((Nullable<bool>)this.CurrentValue).HasValue)
                                reallyHandleValue = true;
                        }
                        else
                            reallyHandleValue = true;

                        if (this.CurrentValue.GetType() == typeof(Nullable<bool>))
                        {
                            if (!((Nullable<bool>)this.CurrentValue).HasValue)
                                reallyHandleValue = false;
                        }
                        if (this.CurrentValue.GetType() == typeof(Nullable<int>))
                        {
                            if (!((Nullable<int>)this.CurrentValue).HasValue)
                                reallyHandleValue = false;
                        }
                        if (this.CurrentValue.GetType() == typeof(Nullable<double>))
                        {
                            if (!((Nullable<double>)this.CurrentValue).HasValue)
                                reallyHandleValue = false;
                        }

                    }

                    // Only a setting that is not being removed gets a new element; removal saves
                    // the file with the matching elements gone.
                    if (reallyHandleValue && !this.MarkForRemovalFromUserSettings && !ReferenceEquals(this.CurrentValue, null))
                    {
                        //Add New one
                        var n = xmldoc.CreateElement(this.ApplicationSettingName);


                        // Booleans are stored as "1" or "0", which QueryUserConfigFile reads back
                        // through integer parsing, where any nonzero value is true.
                        if (this.CurrentValue.GetType() == typeof(bool))
                            n.InnerText = ((bool)this.CurrentValue) ? "1" : "0";
                        else if (this.CurrentValue.GetType() == typeof(Nullable<bool>))
                        {
                            var nb = ((Nullable<bool>)this.CurrentValue);
                            if (nb.HasValue)
                                n.InnerText = ((bool)this.CurrentValue) ? "1" : "0";
                        }
                        else if (this.CurrentValue is IXmlConvertible && (this.CurrentValue as IXmlConvertible).IsConvertible)
                        {
                            var xmlCO = this.CurrentValue as IXmlConvertible;
                            switch (xmlCO.WriteType)
                            {
                                case XmlConvertibleWriteType.Node:
                                    xmlCO.WriteObjectInNode(n);
                                    break;
                                case XmlConvertibleWriteType.String:
                                    {
                                        n.InnerXml = (this.CurrentValue as IXmlConvertible).GetObjectAsXML();
                                        break;
                                    }
                            }
                        }
                        else
                        {
                            //always use this !
                            try
                            {
                                // IConvertible values are formatted with invariant culture, so a
                                // double 1.5 is written as "1.5" whatever the UI culture. This
                                // matches the invariant parsing in QueryUserConfigFile. If
                                // formatting throws, plain ToString is used.
                                if (this.CurrentValue is IConvertible)
                                    n.InnerText = (this.CurrentValue as IConvertible).ToString(NumberFormatInfo.InvariantInfo);
                            }
                            catch (Exception)
                            {
                                n.InnerText = this.CurrentValue.ToString();
                            }

                        }
                        root.AppendChild(n);



                        try
                        {
                            // Also updates the live provider so the running application sees the
                            // value. Failures are ignored unless a debugger is attached; then they
                            // are rethrown and wrapped again by the outer catch.
                            ApplicationSettingsDefault.SetValue(this.ApplicationSettingName, this.CurrentValue);
                        }
                        catch (Exception ex)
                        {
                            if (System.Diagnostics.Debugger.IsAttached)
                                throw new Exception(@"ApplySettingsFailed " + ex);
                        }
                    }

                    //Write file to temporary Directory
                    string filenameNew = fileToHandle + ".confNew";

                    try
                    {
                        // Creates the directory when a user settings file is written for the first
                        // time.
                        if (!Directory.Exists(Path.GetDirectoryName(filenameNew)))
                            Directory.CreateDirectory(Path.GetDirectoryName(filenameNew));

                        try
                        {
                            // Removes a temporary file left by an earlier run that did not finish;
                            // failures here are ignored.
                            if (File.Exists(filenameNew))
                                File.Delete(filenameNew);
                        }
                        catch (Exception)
                        {
                        }
                        // The new content is fully written and closed before the original is
                        // touched, so a failure while writing leaves the old file as it was.
                        using (FileStream fs = File.OpenWrite(filenameNew))
                        {
                            XmlWriterSettings xws = new XmlWriterSettings();
                            xws.Indent = true;
                            using (XmlWriter xw = XmlWriter.Create(fs, xws))
                            {
                                xmldoc.WriteTo(xw);
                                needRestart |= SettingNeedsRestartAfterChange;
                            }
                        }

                        // File.Move throws when the destination exists, so the old file is deleted
                        // first.
                        if (File.Exists(fileToHandle))
                            File.Delete(fileToHandle);

                        File.Move(filenameNew, fileToHandle);
                    }
                    finally
                    {
                        // Cleans up the temporary file whenever the move did not happen.
                        try
                        {
                            if (File.Exists(filenameNew))
                                File.Delete(filenameNew);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure for one pair stops the loop, so later files are not handled. The
                    // exception carries the setting name and path.
                    throw new Exception(@"Error writing Setting:" + ApplicationSettingName + " to " + fileToHandle, ex);
                }
            }
        }

        /// <summary>
        /// With a null list, needRestart stays false and nothing happens. Otherwise each setting's
        /// flag is ORed in, and an exception from one setting stops the remaining ones.
        /// </summary>
        public static void ApplySettings(List<Setting> settings, out bool needRestart)
        {
            needRestart = false;
            if (settings == null)
                return;
            foreach (Setting s in settings)
            {
                bool thisupdate = false;
                s.ApplySetting(out thisupdate);
                needRestart |= thisupdate;
            }
        }

        /// <summary>
        /// Returns the parsed value of the first element, by name, that converts to
        /// ApplicationSettingType. existed turns true as soon as any matching element is found,
        /// even if its text then fails to parse. For a double setting with elements "abc" and
        /// "2.5", existed is true and the result is 2.5. If every element fails, the method returns
        /// null with existed true. A missing file, a wrong root or invalid XML yields null.
        /// </summary>
        public static object QueryUserConfigFile(string userFileName, string applicationSettingsClassName, string ApplicationSettingName, Type ApplicationSettingType, out bool existed)
        {
            existed = false;
            try
            {
                if (userFileName == null || !File.Exists(userFileName))
                {
                    existed = false;
                    //Not existent
                    return null;
                }
                XmlDocument doc = new XmlDocument();
                using (FileStream fileOpenStream = File.OpenRead(userFileName))
                {

                    try
                    {
                        doc.Load(fileOpenStream);

                        XmlElement root = doc.DocumentElement;
                        if (root != null)
                        {
                            if (root.Name != applicationSettingsClassName)
                            {
                                return null;
                            }

                            var l = root.GetElementsByTagName(ApplicationSettingName);

                            //alle bearbeiten, zuerst einer der erfolgreich geladen werden kann gewinnt..
                            foreach (XmlElement e in l)
                            {
                                string innerText = e.InnerText;
                                // An empty element has empty InnerText, not null, so it still
                                // counts as existing and gives "" for a string setting.
                                if (innerText != null)
                                {
                                    existed = true;
                                    // A null type or string returns the raw text without parsing.
                                    if (ApplicationSettingType != null && ApplicationSettingType != typeof(string))
                                    {
                                        // NumberStyles.Number allows signs, a decimal point and
                                        // thousands separators but no exponent. With invariant
                                        // format, "1,000.5" parses as 1000.5 while "1e3" fails and
                                        // moves on to the next element.
                                        if (ApplicationSettingType == typeof(double))
                                        {
                                            double parsedValue;
                                            if (double.TryParse(innerText, NumberStyles.Number, NumberFormatInfo.InvariantInfo, out parsedValue))
                                                return Convert.ChangeType(parsedValue, ApplicationSettingType);

                                            continue;
                                        }
                                        if (ApplicationSettingType == typeof(float))
                                        {
                                            float parsedValue;
                                            if (float.TryParse(innerText, NumberStyles.Number, NumberFormatInfo.InvariantInfo, out parsedValue))
                                                return Convert.ChangeType(parsedValue, ApplicationSettingType);
                                            continue;
                                        }




                                        if (ApplicationSettingType == typeof(int))
                                        {
                                            int parsedValue;
                                            if (int.TryParse(innerText, NumberStyles.Number, NumberFormatInfo.InvariantInfo, out parsedValue))
                                                return Convert.ChangeType(parsedValue, ApplicationSettingType);
                                            continue;
                                        }


                                        // Integer text gives true for any nonzero value, so "2" is
                                        // true. Other text is true only for a case-insensitive
                                        // "true". This branch never continues, so the first
                                        // matching element decides.
                                        if (ApplicationSettingType == typeof(bool))
                                        {
                                            int parsedValue;
                                            if (int.TryParse(innerText, NumberStyles.Number, NumberFormatInfo.InvariantInfo, out parsedValue))
                                                return parsedValue == 0 ? false : true;
                                            else
                                            {
                                                if (innerText.ToLowerInvariant() == "true")
                                                    return true;
                                                else
                                                    return false;
                                            }
                                        }

                                        // Enum.TryParse accepts a member name or numeric text.
                                        // Unparsable text is returned as the raw string instead of
                                        // trying later elements.
                                        if (ApplicationSettingType == typeof(DentalNotation))
                                        {
                                            DentalNotation dn;
                                            if (Enum.TryParse<DentalNotation>(innerText, out dn))
                                                return dn;
                                            else
                                                return innerText;
                                        }


                                        // Any other type falls through to decimal parsing and
                                        // Convert.ChangeType. For example, "42" for a long setting
                                        // gives 42L. A failing conversion lands in the catch below
                                        // and yields null.
                                        if(Debugger.IsAttached)
                                            throw new Exception("Unknown Settings-Type, please add an if here above");

                                        //else use decimal !
                                        {
                                            decimal parsedValue;
                                            if (decimal.TryParse(innerText, NumberStyles.Number, NumberFormatInfo.InvariantInfo, out parsedValue))
                                                return Convert.ChangeType(parsedValue, ApplicationSettingType);
                                            continue;
                                        }
                                    }
                                    return innerText;
                                }
                            }
                        }
                    }
                    catch (Exception )//No valid XML
                    {
                        return null;
                    }
                }
            }
            catch(Exception ex)
            {
                Trace.WriteLine(@"ErrorOpeningUserFile:"+ex);
                return null;
            }
                return null;
        }

        /// <summary>
        /// The first pair whose file contains the element wins, even if its value is null. Later
        /// files are read only when earlier ones had no matching element.
        /// </summary>
        public object CurrentValueFromUserSettingsFile{
            get
            {
                //load the user config file
                foreach (KeyValuePair<string,string> data in this.ApplicationSettingsProviderClassNameAndFileName)
                {
                    string ApplicationSettingsClassName = data.Key;
                    string fileToHandle = data.Value;

                    bool fileexists;
                    var ret = Setting.QueryUserConfigFile(fileToHandle, ApplicationSettingsClassName, ApplicationSettingName, this.ApplicationSettingType, out fileexists);
                    if(fileexists)
                        return ret;
                }

                return null;
            }
        }
        /// <summary>
        /// Asks the provider for the type only when a class key matches the end of the provider's
        /// full type name. The default pair list always matches, since it is built from that same
        /// name.
        /// </summary>
        public Type CurrentTypeFromApplicationSettingsProvider
        {
            get
            {
                foreach (KeyValuePair<string, string> data in this.ApplicationSettingsProviderClassNameAndFileName)
                {
                    string ApplicationSettingsClassName = data.Key;
                    string fileToHandle = data.Value;

                    if (ApplicationSettingsClassName != null)
                        if (ApplicationSettingsDefault.GetType().ToString().EndsWith(ApplicationSettingsClassName))
                        {
                            //Get valueType from Setting Provider
                            return ApplicationSettingsDefault.GetValueType(ApplicationSettingName);

                        }
                }
                return null;
            }
        }

        /// <summary>
        /// A non-null value from the user file takes priority. Otherwise the provider's value is
        /// returned when a class key matches its type name.
        /// </summary>
        public object CurrentValueFromApplicationSettingsProvider
        {
            get
            {
                var ret = this.CurrentValueFromUserSettingsFile;
                if (ret != null) return ret;

                foreach (KeyValuePair<string,string> data in this.ApplicationSettingsProviderClassNameAndFileName)
                {
                    string ApplicationSettingsClassName = data.Key;
                    string fileToHandle = data.Value;

                    if (ApplicationSettingsClassName != null)
                        if (ApplicationSettingsDefault.GetType().ToString().EndsWith(ApplicationSettingsClassName))
                        {
                            return ApplicationSettingsDefault.GetValue(ApplicationSettingName);
                            //NOTE: This may be null, e.g.if not set in user/global, but this.Default setting is also null
                        }
                }
                return null;
            }
        }

        public static Setting FromStringList(string ApplicationSettingName, IEnumerable<string> stringList)
        {
            return FromStringList(ApplicationSettingName, stringList, null);
        }


        /// <summary>
        /// Each string is both the stored value and the translation key for its display text. A
        /// non-null overrideSelectedString preselects the item with that value instead of the
        /// stored one.
        /// </summary>
        public static Setting FromStringList(string ApplicationSettingName, IEnumerable<string> stringList, string overrideSelectedString)
        {
            List<KeyValuePair<string, object>> kvlist = new List<KeyValuePair<string, object>>();

            foreach (var s in stringList)
            {
                kvlist.Add(new KeyValuePair<string, object>( DentalConfig.ConfigBase.Translation[s], s));
            }

            return FromKeyValueList(ApplicationSettingName, kvlist, overrideSelectedString);
        }

        void cb_SelectionChanged(Object sender, SelectionChangedEventArgs e)
        {
            // Marks the setting as modified before the cancel check, so a cancelled change still
            // counts as an edit for ApplySetting.
            this.WasModifiedByUser = true;
            ComboBox ctrl = sender as ComboBox;

            ComboBoxItem ci = ctrl.SelectedItem as ComboBoxItem;

            if (this.OnComboBoxSettingSelectionChanged != null)
            { //use the event handler

                bool cancelSelection = false;
                this.OnComboBoxSettingSelectionChanged(this, ci, ref cancelSelection);
                if (cancelSelection)
                {
                    ctrl.SelectedItem = null;
                    return;
                }
            }

            // A cleared selection leaves CurrentValue at its previous value. Realtime updates skip
            // null values.
            if (ci != null)
            {
                this.CurrentValue = ci.Value;
                if (this.SettingsUpdateToApplicationInRealtime && this.CurrentValue != null)
                    this.ApplySettingsToApplicationWithoutWriting();
            }
        }

        public static Setting FromKeyValueList(string ApplicationSettingName, List<KeyValuePair<string, object>> keyValues)
        {
            return FromKeyValueList(ApplicationSettingName,keyValues, null);
        }
        /// <summary>
        /// Preselects the item whose value equals the override if one is given, otherwise the
        /// stored value. When several items match, the last one wins; for example, a stored "en"
        /// selects the "en" item. The handler is attached only after preselection, so setup does
        /// not mark the setting as modified.
        /// </summary>
        public static Setting FromKeyValueList(string ApplicationSettingName, List<KeyValuePair<string, object>> keyValues, object overrideSettingByThisValue)
        {
            Setting ret = new Setting(ApplicationSettingName);
            ComboBox ComboBoxSettings = new ComboBox();


            var snValue = ret.CurrentValueFromApplicationSettingsProvider;

            object SelectedItem = null;

            foreach (var kv in keyValues)
            {
                ComboBoxItem item = new ComboBoxItem() { Key = kv.Key, Value = kv.Value };
                ComboBoxSettings.Items.Add(item);

                if (overrideSettingByThisValue != null)
                {
                    if (overrideSettingByThisValue.Equals(kv.Value))
                        SelectedItem = item;
                }
                else
                    if (snValue != null && snValue.Equals(kv.Value))
                        SelectedItem = item;
            }
            // Stays null when nothing matched, so the combo box starts with no selection.
            ComboBoxSettings.SelectedItem = SelectedItem;


            ComboBoxSettings.SelectionChanged += new SelectionChangedEventHandler(ret.cb_SelectionChanged);
            ret.WpfControl = ComboBoxSettings;
            return ret;
        }
        /// <summary>
        /// Searches the items by Key, the display text, and returns the first match. It returns
        /// null for a null key or when the control is not a combo box. Reading the field avoids the
        /// WpfControl getter, which would create a Label.
        /// </summary>
        public ComboBoxItem GetComboBoxSettingsItemForKey(string key)
        {
            if (key == null)
                return null;

            ComboBox ComboBoxSettings = this._wpfControl as ComboBox;
            if (ComboBoxSettings == null)
                return null;

            foreach (var x in ComboBoxSettings.Items)
            {
                ComboBoxItem ci = x as ComboBoxItem;
                if (ci != null)
                {
                    if (ci.Key == key)
                        return ci;
                }
            }
            return null;
        }

        public static Setting FromNumberRange(string ApplicationSettingName, double dmin, double dmax, double step, int? decimalsInTextbox, string unitString)
        {
            Setting s = new Setting(ApplicationSettingName);

            var vs = new ValueSlider();
            s.WpfControl = vs;
            vs.Value = null;
            vs.MaxSlider = dmax;
            vs.MinSlider = dmin;

            // Only a boxed double unboxes here. Any other stored type, such as a boxed int 3,
            // throws InvalidCastException and leaves the slider empty.
            var value = s.CurrentValueFromApplicationSettingsProvider;
            if (value == null)
                vs.Value = null;
            else
            {
                try
                {
                    vs.Value = (double)value;
                }
                catch (Exception)
                {
                    vs.Value = null;
                }
            }

            // Without a decimal count the slider's text box is hidden.
            if (decimalsInTextbox != null)
                vs.Decimals = decimalsInTextbox.Value;
            else
                vs.TextBoxVisible = false;

            // Attached after the initial value is set, so that assignment does not reach the
            // handler.
            vs.ValueChanged += new ValueSliderChangedEventHandler(s.vs_ValueChanged);

            // The unit label is shown only for a non-null unit string, and Description is cleared
            // either way.
            vs.UnitLabelVisible = (unitString != null);
            vs.Description = null; //replace default property description by unit string
            if (unitString != null)
                vs.Unit = unitString;
            return s;
        }

        void vs_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            ValueSlider vs = sender as ValueSlider;



            // Clearing the slider changes neither CurrentValue nor the modified flag, so a later
            // ApplySetting still writes the last numeric value.
            if (!vs.Value.HasValue)
                return;

            this.WasModifiedByUser = true;

            this.CurrentValue = vs.Value.GetValueOrDefault(double.NaN);

            if (this.SettingsUpdateToApplicationInRealtime && this.CurrentValue != null)
                this.ApplySettingsToApplicationWithoutWriting();
        }


        /// <summary>
        /// Pushes CurrentValue into the live provider without touching any file. Errors are
        /// suppressed unless a debugger is attached.
        /// </summary>
        void ApplySettingsToApplicationWithoutWriting()
        {

            try
            {
                ApplicationSettingsDefault.SetValue(ApplicationSettingName, this.CurrentValue);
            }
            catch (Exception)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                    throw new Exception("ApplyApplicationSettingsDefault failed");
            }
        }


        public static Setting FromBoolean(string ApplicationSettingName, object onValue, object offValue)
        {
            return FromBoolean(ApplicationSettingName, onValue, offValue, null);
        }

        /// <summary>
        /// A forced value below 0 gives a three-state box in the indeterminate state, 0 gives
        /// unchecked, and anything above 0 gives checked. Without a forced value, the stored value
        /// is compared with onValue and offValue, and a value matching neither shows as
        /// indeterminate.
        /// </summary>
        public static Setting FromBoolean(string ApplicationSettingName, object onValue, object offValue,int? forceToUseThisCurrentValue_where_0_means_off_1_means_on_minus_one_means_null)
        {
            Setting s = new Setting(ApplicationSettingName);

            CheckBox CheckBoxSettings = new CheckBox();
            s.WpfControl = CheckBoxSettings;




            if (forceToUseThisCurrentValue_where_0_means_off_1_means_on_minus_one_means_null != null)
            {
                if (forceToUseThisCurrentValue_where_0_means_off_1_means_on_minus_one_means_null.Value < 0)
                {
                    CheckBoxSettings.IsThreeState = true;
                    CheckBoxSettings.IsChecked = null;
                }
                else if (forceToUseThisCurrentValue_where_0_means_off_1_means_on_minus_one_means_null.Value == 0)
                    CheckBoxSettings.IsChecked = false;
                else
                    CheckBoxSettings.IsChecked = true;
            }
            else
            { //Let operating be determined from settings

                var snValueType = s.CurrentTypeFromApplicationSettingsProvider;
                var snValue = s.CurrentValueFromApplicationSettingsProvider;
                if (snValue != null)
                {
                    try
                    {
                        // Equals compares boxed values including their type. With the default
                        // true/false pair, a stored "1" read as bool true checks the box, whereas
                        // an int 1 would match neither value.
                        if (snValue.Equals(onValue))
                            CheckBoxSettings.IsChecked = true;
                        else if (snValue.Equals(offValue))
                            CheckBoxSettings.IsChecked = false;
                        else
                            CheckBoxSettings.IsChecked = null;
                    }
                    catch (Exception)
                    {
                        try
                        {

                            if (snValue.Equals(offValue)) CheckBoxSettings.IsChecked = false;
                        }
                        catch (Exception)
                        {
                        }

                    }
                }
                else  //null value is null
                    CheckBoxSettings.IsChecked = null;
            }


            // Tag holds the (on, off) pair that cb_Checked and cb_Unchecked read back as the value
            // to store.
            CheckBoxSettings.Tag = new KeyValuePair<object, object>(onValue, offValue);
            CheckBoxSettings.Checked += new RoutedEventHandler(s.cb_Checked);
            CheckBoxSettings.Unchecked += new RoutedEventHandler(s.cb_Unchecked);
            // Click is hooked only for three-state boxes, which happens only for a negative forced
            // value.
            if (CheckBoxSettings.IsThreeState)
                CheckBoxSettings.Click += new RoutedEventHandler(s.cb_Click);

            return s;
        }

        /// <summary>
        /// Shows the stored value's text, or an empty string for null. The handler is attached
        /// afterwards, so filling the box does not mark the setting as modified.
        /// </summary>
        public static Setting FromString(string ApplicationSettingName)
        {
            Setting s = new Setting(ApplicationSettingName);
            TextBox SettingsCtrl = new TextBox();
            s.WpfControl = SettingsCtrl;

            var snValue = s.CurrentValueFromApplicationSettingsProvider;

            SettingsCtrl.Text = (snValue == null ? "" : snValue.ToString());
            SettingsCtrl.TextChanged += new TextChangedEventHandler(s.tb_TextChanged);
            return s;
        }

        /// <summary>
        /// Shares tb_TextChanged with FromString; that handler tells the two apart by the sender's
        /// type.
        /// </summary>
        public static Setting FromPassword(string ApplicationSettingName)
        {
            Setting s = new Setting(ApplicationSettingName);
            PasswordBox SettingsCtrl = new PasswordBox();
            s.WpfControl=SettingsCtrl;

            var snValue = s.CurrentValueFromApplicationSettingsProvider;

            SettingsCtrl.Password = (snValue == null ? "" : snValue.ToString());
            SettingsCtrl.PasswordChanged += new RoutedEventHandler(s.tb_TextChanged);
            return s;

        }


        public static Setting FromIOPathDirectory(string ApplicationSettingName)
        {
            return FromIOPathDirectory(ApplicationSettingName, null);
        }
        /// <summary>
        /// A non-blank default directory must be rooted, otherwise ArgumentException is thrown. A
        /// control is created only when the stored value is a string; otherwise the WpfControl
        /// getter later shows the developer message and returns a Label.
        /// </summary>
        public static Setting FromIOPathDirectory(string ApplicationSettingName,string handleThisDirNameAsDefault )
        {

            if(handleThisDirNameAsDefault!=null && handleThisDirNameAsDefault.Trim()!="")
                if(!Path.IsPathRooted(handleThisDirNameAsDefault))
                    throw new ArgumentException("handleThisDirNameAsDefault is not rooted!");


            Setting s = new Setting(ApplicationSettingName);
            s.IsDirectorySelector = true;

            var snValue = s.CurrentValueFromApplicationSettingsProvider;


            if (snValue is string)
            {
                DirSelector ds = new DirSelector();
                ds.DirectoryToBeHandledAsDefault = handleThisDirNameAsDefault;
                //Direkt für Notify
                ds.IOPathSetting = s;


                string tmpPath = (snValue == null ? "" : snValue.ToString());
                ds.CurrentDirectory = tmpPath;
                s.WpfControl = ds;
            }

            return s;
        }


        /// <summary>
        /// Records an edit of a text or password box.
        /// </summary>
        void tb_TextChanged(object sender, RoutedEventArgs e)
        {
            // Text and password edits are stored exactly as entered. An empty string is written by
            // ApplySetting as an empty element, which reads back as "" for a string setting.
            this.WasModifiedByUser = true;

            //store user settings
            if (sender is PasswordBox)
                this.CurrentValue = ((PasswordBox)sender).Password;
            else
                this.CurrentValue = ((TextBox)sender).Text;

            if (this.SettingsUpdateToApplicationInRealtime)
                this.ApplySettingsToApplicationWithoutWriting();
        }

        /// <summary>
        /// Uses true and false as the on and off values, so CurrentValue becomes a boxed bool that
        /// ApplySetting writes as "1" or "0".
        /// </summary>
        public static Setting FromBoolean(string ApplicationSettingName)
        {
            return FromBoolean(ApplicationSettingName,true,false);
        }

        /// <summary>
        /// Stores the on value from the Tag pair.
        /// </summary>
        void cb_Checked(object sender, RoutedEventArgs e)
        {
            this.WasModifiedByUser = true;

            //store user settings

            CheckBox ctrl = sender as CheckBox;
            if (ctrl.IsChecked == null)
                this.CurrentValue = null;
            else
                this.CurrentValue = ((KeyValuePair<object, object>)ctrl.Tag).Key;

            if (this.SettingsUpdateToApplicationInRealtime && this.CurrentValue != null)
                this.ApplySettingsToApplicationWithoutWriting();
        }
        /// <summary>
        /// Click is used to recognise 3-State-Logics
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void cb_Click(object sender, RoutedEventArgs e)
        {
            // Handles only the move to the indeterminate state, since checked and unchecked go
            // through their own handlers. The null value is pushed in realtime, and ApplySetting
            // then writes no element for it.
            CheckBox cb = sender as CheckBox;
            if (cb.IsChecked == null)
            {
                this.WasModifiedByUser = true;
                this.CurrentValue = null;

                if (this.SettingsUpdateToApplicationInRealtime)
                    this.ApplySettingsToApplicationWithoutWriting();
            }
        }

        /// <summary>
        /// Stores the off value from the Tag pair.
        /// </summary>
        void cb_Unchecked(object sender, RoutedEventArgs e)
        {
            this.WasModifiedByUser = true;

            //store user settings

            CheckBox ctrl = sender as CheckBox;
            if (ctrl.IsChecked == null)
                this.CurrentValue = null;
            else
                this.CurrentValue = ((KeyValuePair<object, object>)ctrl.Tag).Value;


            if (this.SettingsUpdateToApplicationInRealtime && this.CurrentValue != null)
                this.ApplySettingsToApplicationWithoutWriting();
        }


        public UIElement WpfControl
        {
            get
            {
                // A directory setting without a control shows the developer message once; the label
                // made in its place is kept.
                if (IsDirectorySelector && _wpfControl == null)
                {
                    SolverenMessageBox.Show(
                        "DEVELOPER: FromIOPathDirectory needs to create a TextBox or Button as _WPFControl to show the current directory, where you can click to create a System.Windows.Forms.FolderBrowserDialog, where you can chose the directiory"
                        );
                }

                // The Label is kept in the field, so later calls return the same instance.
                if (_wpfControl != null)
                    return _wpfControl;

                //Returns special control to indicate invalid setting or materialized later
                return _wpfControl = new Label();
            }
            set
            {
                this._wpfControl = value;
            }
        }
        private UIElement _wpfControl = null;


        public bool Visible = true;

        public object SelectedValue = null;
        public string ApplicationSettingName;

        public object ToolTipContent = null;

        /// <summary>
        /// Filled by the control handlers, and null until the user edits. ApplySetting writes it
        /// and also passes it to the provider.
        /// </summary>
        public object CurrentValue = null;

        /// <summary>
        /// ApplySetting acts only when this flag or MarkForRemovalFromUserSettings is set.
        /// </summary>
        public bool WasModifiedByUser = false;
        /// <summary>
        /// Strips the setting's elements from existing files and writes none back; missing files
        /// are skipped.
        /// </summary>
        public bool MarkForRemovalFromUserSettings = false;

        /// <summary>
        /// When set, the handlers push each change into the provider immediately, in addition to
        /// the later write by ApplySetting.
        /// </summary>
        public bool SettingsUpdateToApplicationInRealtime = false;
        /// <summary>
        /// Defaults to true and is ORed into needRestart whenever ApplySetting writes or deletes a
        /// file.
        /// </summary>
        public bool
            SettingNeedsRestartAfterChange = true;
        public bool IsDirectorySelector = false;

        /// <summary>
        /// Uses the override first, then the provider's declared type, and finally string. The
        /// result picks the parsing branch in QueryUserConfigFile.
        /// </summary>
        public Type ApplicationSettingType
        {
            get
            {
                if (_ApplicationSettingTypeOverridden != null)
                    return _ApplicationSettingTypeOverridden;

                var x = ApplicationSettingsDefault.GetValueType(this.ApplicationSettingName);
                if (x != null) return x;
                return typeof(string);
            }
            set
            {
                _ApplicationSettingTypeOverridden = value;
            }
        }


        public Type _ApplicationSettingTypeOverridden = null;

        static ApplicationSettingsProviderBase _ApplicationSettingsDefaultOverridden = null;
        /// <summary>
        /// Falls back to ConfigBase.ApplicationSettings while no override is set, so assigning null
        /// restores the fallback. Because the field is static, a change affects every Setting.
        /// </summary>
        public static ApplicationSettingsProviderBase ApplicationSettingsDefault
        {
            get
            {
                if (_ApplicationSettingsDefaultOverridden == null)
                    return ConfigBase.ApplicationSettings;
                return _ApplicationSettingsDefaultOverridden;
            }
            set
            {
                _ApplicationSettingsDefaultOverridden = value;
            }
        }

        /// <summary>
        /// Key is the display text and the lookup key for GetComboBoxSettingsItemForKey, while
        /// Value is what gets stored as CurrentValue.
        /// </summary>
        public class ComboBoxItem
        {
            public string Key { get; set; }
            public object Value { get; set; }

            /// <summary>
            /// Items are equal when their keys match and their values are both null, the same
            /// reference, or equal by Equals. For example, two "A" items holding separately boxed
            /// 1s are equal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is ComboBoxItem))
                    return false;

                var other = obj as ComboBoxItem;
                if (this.Key != other.Key) return false;


                if (this.Value == other.Value) 
                    return true;

                if(this.Value==null && other.Value!=null) 
                    return false;
                if(this.Value!=null && other.Value==null) 
                    return false;
                
                return this.Value.Equals(other.Value);

            }

            /// <summary>
            /// Combines the key hash times 13 with the value hash, so items that Equals treats as
            /// equal hash alike. The product wraps around in the default unchecked context.
            /// </summary>
            public override int GetHashCode()
            {
                var i = Key == null ? 0 : Key.GetHashCode(); 
                var j = Value == null ? 0 : Value.GetHashCode();
                return i * 13 + j;
            }

            public bool IsStarred{ get; set; }

            public string TextPostFix { get; set; }

            /// <summary>
            /// Key "English" with TextPostFix "default" and IsStarred gives "English [default]*". A
            /// blank postfix adds nothing.
            /// </summary>
            public override string ToString()
            {
                string s=Key;
                if(TextPostFix!=null && TextPostFix.Trim() != "")
                    s=s+" ["+TextPostFix+"]";
                if (IsStarred)
                    s = s + "*";
                return s;
            }
        }

        /// <summary>
        /// Returns the raw setting name, not DisplayName.
        /// </summary>
        public override string ToString()
        {
            return this.ApplicationSettingName;
        }
    }

    internal delegate void VoidInvoker();
    public delegate void SettingsAppliedHandler(ConfigControl ctrl);
    public delegate void SettingsEditCanceledHandler(ConfigControl ctrl);

    /// <summary>
    /// Chooses how ApplySetting writes an IXmlConvertible value into its element.
    /// </summary>
    public enum XmlConvertibleWriteType
    {
        String,
        Node
    }

    /// <summary>
    /// When IsConvertible is false, ApplySetting writes the value through the IConvertible or
    /// ToString path instead. QueryUserConfigFile reads the element back only through its
    /// InnerText.
    /// </summary>
    public interface IXmlConvertible
    {
        bool IsConvertible { get; }
        XmlConvertibleWriteType WriteType { get;  }

        /// <summary>
        /// The returned string is assigned to the element's InnerXml, so it must be a well-formed
        /// XML fragment.
        /// </summary>
        string GetObjectAsXML();

        /// <summary>
        /// Receives the new, empty element for the setting before ApplySetting appends it to the
        /// root.
        /// </summary>
        void WriteObjectInNode( XmlElement xmlElement);
    }
}
