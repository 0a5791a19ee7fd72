/*
 * Hosts a settings editor that lays each Setting's control out in a two-column grid, optionally
 * preceded by a button that opens the system information text in a modal window. Callers pass a
 * list to SetUp, which makes the control its own data context, runs VisualTreeConfigurator.Walk
 * and builds the grid through UpdateGridFromSettings. Right-clicking a label toggles that
 * setting's removal mark. Apply hands the same list to Setting.ApplySettings, reports a needed
 * restart or a failure in a message box, applies the registerer control in XP mode and raises
 * SettingsApplied. ConfigureAndShowApplicationRegisterer fills the file-association state that
 * Apply later reads.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DentalConfig.SolverenDentalApplicationRegisterer;
using System.IO;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Input;
using DentalConfig;
using GalaSoft.MvvmLight;

namespace DentalConfigControl
{

	public partial class ConfigControl
	{
		/// <summary>
		/// Grid source; SetUp stores the caller's list itself here, so Apply and the indexer work
		/// on that same list object.
		/// </summary>
		private List<Setting> _Settings = new List<Setting>();
		/// <summary>
		/// Backing field of SystemInformationStringToShow; when it is null or empty,
		/// UpdateGridFromSettings adds no system information button.
		/// </summary>
		public string _SystemInformationStringToShow;
		/// <summary>
		/// Filled only by ConfigureAndShowApplicationRegisterer; a non-empty list is what makes
		/// AppRegisterSettingsRequired true.
		/// </summary>
		private List<string> _extensions = new List<string>();

		public ConfigControl()
		{
			InitializeComponent();
			bCancel.Content = ConfigBase.Translation["Cancel"];
		}

		#region Public methods

		/// <summary>
		/// Gets settings collection.
		/// <see cref="DentalConfig.Setting"/>
		/// </summary>
		public List<Setting> Settings { get { return _Settings; } }

		public List<string> Extensions { get { return _extensions; } private set { _extensions = value; } }

		/// <summary>
		/// Apply combines this with ShowXPFileAssociationsManager to decide whether to call
		/// appRegistererControl.Apply.
		/// </summary>
		public bool AppRegisterSettingsRequired { get { return _extensions != null && _extensions.Count > 0; } }

		/// <summary>
		/// Backed by a dependency property so bindings see each replacement list; it ends up empty
		/// in XP mode or holding one Windows 7 view model otherwise.
		/// </summary>
		public IList<ViewModelBase> AppRegistererList
		{
			get { return (IList<ViewModelBase>)GetValue(AppRegistererListProperty); }
			private set { SetValue(AppRegistererListProperty, value); }
		}
		
		public static readonly DependencyProperty AppRegistererListProperty =
			DependencyProperty.Register("AppRegistererList", typeof(IList<ViewModelBase>), typeof(ConfigControl));

		/// <summary>
		/// Set to true by ConfigureAndShowApplicationRegisterer when running on Windows XP or
		/// earlier, or when XP association mode is forced.
		/// </summary>
		public bool ShowXPFileAssociationsManager
		{
			get { return (bool)GetValue(ShowXPFileAssociationsManagerProperty); }
			private set { SetValue(ShowXPFileAssociationsManagerProperty, value); }
		}

		public static readonly DependencyProperty ShowXPFileAssociationsManagerProperty =
			DependencyProperty.Register("ShowXPFileAssociationsManager", typeof(bool), typeof(ConfigControl));

		/// <summary>
		/// Linear search with ordinal string equality; with duplicate names the first match wins,
		/// and null comes back when nothing matches.
		/// </summary>
		public Setting this[string ApplicationSettingsName]
		{
			get
			{
				foreach (Setting setting in _Settings)
				{
					if (setting.ApplicationSettingName == ApplicationSettingsName)
						return setting;
				}
				return null;
			}
		}

		/// <summary>
		/// Builds up view from configuration in <see cref="Settings">Settings</see> property.
		/// Any previously added configuration elements are destroyed.
		/// </summary>
		public void UpdateGridFromSettings()
		{
			// Clearing children and row definitions first lets the grid be rebuilt repeatedly
			// without stacking old controls.
			settingsGrid.Children.Clear();
			settingsGrid.Margin = new Thickness(8);
			settingsGrid.RowDefinitions.Clear();

			// A null list leaves an empty grid that still has its 8-unit margin.
			if (_Settings == null)
				return;

			// r is the next free row; when the info button is shown it takes row 0, so the first
			// setting lands in row 1.
			int r = 0;
			if (!string.IsNullOrEmpty(SystemInformationStringToShow))
			{
				Button systemInformationButton = new Button();
				systemInformationButton.Height = 30;
				systemInformationButton.Click += systemInformationButton_Click;
				systemInformationButton.Content = ConfigBase.Translation["SystemInformation"];
				systemInformationButton.Margin = new Thickness(0, 0, 0, 4);
				settingsGrid.Children.Add(systemInformationButton);
				Grid.SetColumn(systemInformationButton, 0);
				Grid.SetRow(systemInformationButton, r);
				Grid.SetColumnSpan(systemInformationButton, 2);
				r++;
				RowDefinition rR = new RowDefinition();
				rR.Height = System.Windows.GridLength.Auto;
				settingsGrid.RowDefinitions.Add(rR);
			}

			// Each setting takes exactly one row, matching the single RowDefinition added at the
			// end of the loop body.
			for (int i = 0; i < _Settings.Count; i++)
			{
				Setting s = _Settings[i];

				

				// The label carries its Setting in Tag so the right-click handler can tell which
				// setting to toggle.
				Label l = new Label();
				TextBlock lC = new TextBlock();

				l.Tag = s;
				lC.Text = ConfigBase.Translation[s.DisplayName];
				l.Content = lC;
				l.VerticalAlignment = VerticalAlignment.Center;
				l.VerticalContentAlignment = VerticalAlignment.Center;

				// Toggle buttons and INoLabelSetting controls span both columns: a toggle button
				// shows the label as its own content, while an INoLabelSetting control gets no
				// label in the grid. All other controls sit in column 1 beside the label in column
				// 0.
				if (s.WpfControl is ToggleButton || s.WpfControl is INoLabelSetting)
				{
					l.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
					l.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right;

					if(s.WpfControl is ToggleButton)
						((ToggleButton)s.WpfControl).Content = l;

					if (s.ToolTipContent != null && s.WpfControl is FrameworkElement)
					{
						((FrameworkElement)s.WpfControl).ToolTip = s.ToolTipContent;
					}

					settingsGrid.Children.Add(s.WpfControl);
					Grid.SetColumn(s.WpfControl, 0);
					Grid.SetRow(s.WpfControl, r);
					Grid.SetColumnSpan(s.WpfControl, 2);
					r++;
				}
				else
				{
					settingsGrid.Children.Add(l);
					Grid.SetColumn(l, 0);
					Grid.SetRow(l, r);
					if (s.ToolTipContent != null)
					{
						l.ToolTip = s.ToolTipContent;
					}

					settingsGrid.Children.Add(s.WpfControl);
					Grid.SetColumn(s.WpfControl, 1);
					Grid.SetRow(s.WpfControl, r);
					r++;

					if (s.WpfControl is FrameworkElement)
					{
						FrameworkElement fe = s.WpfControl as FrameworkElement;
						fe.VerticalAlignment = System.Windows.VerticalAlignment.Center;

						if (s.ToolTipContent != null)
						{
							fe.ToolTip = s.ToolTipContent;
						}
					}
				}

				// Only labels that reach the visual tree, in column 0 or inside a toggle button,
				// can raise this event.
				l.MouseRightButtonDown += l_MouseRightButtonDown;

				//fix place for edit control UI
				RowDefinition rRow = new RowDefinition();
				rRow.Height = System.Windows.GridLength.Auto;
				settingsGrid.RowDefinitions.Add(rRow);

			}

			// Run after all children are added so the newly created labels and setting controls
			// are covered.
			VisualTreeConfigurator.Walk(settingsGrid);
		}

		/// <summary>
		/// Opens a modal 800x600 window owned by the window containing this control, showing the
		/// text in a non-wrapping text box inside a scroll viewer.
		/// </summary>
		void systemInformationButton_Click(object sender, RoutedEventArgs e)
		{
			Window w = new Window();
			w.Owner = Window.GetWindow(this);

			ScrollViewer v = new ScrollViewer();
			v.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
			v.VerticalAlignment = VerticalAlignment.Stretch;

			w.Content = v;
			w.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
			w.VerticalContentAlignment = VerticalAlignment.Stretch;


			w.Width = 800;
			w.Height = 600;
			w.Title = ConfigBase.Translation["SystemInformation"];

			TextBox tb = new TextBox();
			tb.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
			tb.VerticalAlignment = VerticalAlignment.Stretch;

			v.Content = tb;
			v.VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
			v.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
			v.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
			v.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			tb.Text = SystemInformationStringToShow;
			tb.TextWrapping = TextWrapping.NoWrap;
			// NaN means automatic size, so the text box grows with long lines and the scroll
			// viewer scrolls instead of clipping them.
			tb.Width = double.NaN;
			tb.Height = double.NaN;
			tb.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
			tb.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
			tb.Select(0, 0);

			// ShowDialog blocks until the user closes the window.
			w.ShowDialog();
		}

		/// <summary>
		/// First right-click marks the setting for removal and greys the label; a second clears the
		/// mark and paints the label white.
		/// </summary>
		void l_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (!(sender is Label))
				return;
			Label l = sender as Label;
			// Relies on UpdateGridFromSettings having put a Setting in every Tag of labels wired
			// to this handler.
			Setting s = l.Tag as Setting;

			if(!s.MarkForRemovalFromUserSettings)
			{
				l.Background = new SolidColorBrush(Colors.LightGray);
				s.MarkForRemovalFromUserSettings = true;
			}
			else
			{
				s.MarkForRemovalFromUserSettings = false;
				l.Background = new SolidColorBrush(Colors.White);
			}
		}

		/// <summary>
		/// Use this method when you want to set up user config dialogue
		/// and you want to configure settings manually by adding and modifying them;
		/// if you used SetUp method before, you should not use it instead of setting <see cref="Settings">Settings</see> property.
		/// </summary>
		/// <param name="settings">Settings to be set</param>
		public void SetUp(List<Setting> settings)
		{
			_Settings = settings;
			// Makes the control its own data context so bindings in its markup resolve against its
			// properties.
			this.DataContext = this;
			VisualTreeConfigurator.Walk(this);
			UpdateGridFromSettings();
		}

		/// <summary>
		/// Call this method and then call <see cref="ShowApplicationRegisterer"/> to show Application Register user control at <see cref="ConfigControl"/>.
		/// Use this method wheter you prefer default application executable path and default program group name.
		/// </summary>
		/// <param name="extensions">Extensions to be associated with application.</param>
		public void ConfigureAndShowApplicationRegisterer(List<string> extensions)
		{
			if (extensions == null) throw new ArgumentNullException("extensions");
			if (extensions.Count == 0) throw new ArgumentException("extensions");
			// For an entry assembly at C:\App\Viewer.exe this yields the command
			// "C:\App\Viewer.exe" "%1" and program group name Viewer; %1 is the shell's
			// placeholder for the opened file.
			string executablePath = Assembly.GetEntryAssembly().Location;
			string exeParamsInDoubleQuotes = "\"" + executablePath + "\" " + @"""%1""";
			string executableFilename = Path.GetFileName(executablePath);
			string executableFilenameWithoutExtension = Path.GetFileNameWithoutExtension(executableFilename);
			ConfigureAndShowApplicationRegisterer(extensions, exeParamsInDoubleQuotes, executableFilenameWithoutExtension);
		}

		/// <summary>
		/// Call this method and then call <see cref="ShowApplicationRegisterer"/> to show Application Register user control at <see cref="ConfigControl"/>
		/// </summary>
		/// <param name="extensions">Extensions to be associated with application.</param>
		/// <param name="executablePath">Application executable path with parametres usually wrapped in double qoutes (i.e. "{path to exe file}" "%1"</param>
		/// <param name="programGroupName">Application program group name.</param>
		public void ConfigureAndShowApplicationRegisterer(List<string> extensions, string executablePath, string programGroupName)
		{
			// Every argument is checked before any state changes, so a throwing call leaves the
			// earlier registerer setup in place.
			if (extensions == null) throw new ArgumentNullException("extensions");
			if (extensions.Count == 0) throw new ArgumentException("extensions");
			if (programGroupName == null) throw new ArgumentNullException("programGroupName");
			if (string.IsNullOrWhiteSpace(programGroupName)) throw new ArgumentException("programGroupName");
			if (executablePath == null) throw new ArgumentNullException("executablePath");
			if (string.IsNullOrWhiteSpace(executablePath)) throw new ArgumentException("executablePath");

			Extensions = extensions;
			appRegistererControl.ProgramGroupName = programGroupName;
			appRegistererControl.ExecutablePath = executablePath;
			appRegistererControl.Extensions = extensions;
			// The registerer's own action buttons are hidden; in XP mode Apply calls
			// appRegistererControl.Apply(true) from this control instead.
			appRegistererControl.IsActionsPanelVisible = false;

			List<ViewModelBase> vms = new List<ViewModelBase>();

			if (ConfigBase.ApplicationSettings.IsWindowsXPOrEarlier || ConfigBase.ApplicationSettings.ForceWindowsXPFileAssociationMode)
			{
				ShowXPFileAssociationsManager = true;
			}
			else
			{
				vms.Add(new FileAssociationsWin7ViewModel(extensions, programGroupName, executablePath));
			}

			// Assigned after the branch so the list is replaced on every call, even with an empty
			// one.
			AppRegistererList = vms;

		}
		#endregion

		#region Events

		#region SettingsApplied event
		public event SettingsAppliedHandler SettingsApplied;

		/// <summary>
		/// Called when configuration settings has been saved to user configuration successfully
		/// </summary>
		protected void OnSettingsApplied()
		{
			// The null check skips raising when nobody has subscribed.
			if (SettingsApplied != null)
				SettingsApplied(this);
		}
		#endregion

		#region SettingsEditCanceled event
		public event SettingsEditCanceledHandler SettingsEditCanceled;

		/// <summary>
		/// Called when "Cancel" button is clicked.
		/// </summary>
		protected void OnSettingsEditCanceled()
		{
			if (SettingsEditCanceled != null)
				SettingsEditCanceled(this);
		}
		#endregion

		#region buttons handler

		/// <summary>
		/// Handles click on 'Apply' button
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void bApply_Click(object sender, RoutedEventArgs e)
		{
			// Settings returns _Settings, which is null only after SetUp was given null.
			if (Settings == null)
				return;


			try
			{
				bool reqRestart = false;
				// ApplySettings reports through reqRestart whether the saved changes take effect
				// only after a restart.
				DentalConfigControl.Setting.ApplySettings(_Settings, out reqRestart);
				if (reqRestart)
				{
					string msg = "You have to restart application to apply changes.";
					// msg starts with English text that TryTranslate may replace with the
					// translated string for the key.
					ConfigBase.Translation.TryTranslate("RestartToApplyChanges", ref msg);
					SolverenMessageBox.Show(msg);
				}
			}
			catch (Exception ex)
			{
				string msg = "An error occured while saving user settings.";
				ConfigBase.Translation.TryTranslate("ErrorSavingUserSettings", ref msg);
				SolverenMessageBox.Show(msg + Environment.NewLine + Environment.NewLine + ex.ToString());
				// Returning here skips file associations and SettingsApplied, so subscribers hear
				// only about successful saves.
				return;
			}

			// Outside XP mode this step is skipped even when extensions were configured.
			if (AppRegisterSettingsRequired && ShowXPFileAssociationsManager)
			{
				appRegistererControl.Apply(true);
			}

			OnSettingsApplied();
		}

		public string SystemInformationStringToShow { get { return _SystemInformationStringToShow; } set { _SystemInformationStringToShow = value; } }

		/// <summary>
		/// Handles click on 'Cancel' button.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void bCancel_Click(object sender, RoutedEventArgs e)
		{
			// Only raises the event; nothing here undoes control edits or removal marks already
			// made on the settings.
			OnSettingsEditCanceled();
		}
		#endregion
		#endregion


	}
}
