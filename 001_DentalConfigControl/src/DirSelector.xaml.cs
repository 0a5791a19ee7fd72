/*
 * Shows a chosen folder and lets the user pick another through the Windows Forms folder browser,
 * starting at the current one. A confirmed choice updates the display and, when a Setting is
 * linked, either writes the path into it or, if the path equals DirectoryToBeHandledAsDefault,
 * marks the setting for removal from user settings.
 */
using System;
using DentalConfig;

namespace DentalConfigControl
{
	/// <summary>
	/// Interaction logic for DirSelector.xaml
	/// </summary>

	public partial class DirSelector
	{
		private string _currDir;
		private Setting _IOPathSetting = null;
		public DirSelector()
		{
			InitializeComponent();
			this.DataContext = this;
			DentalConfig.VisualTreeConfigurator.Walk(this);
		}

		/// <summary>
		/// The setter only mirrors the path into the label text and both tooltips; the linked
		/// Setting is updated in the click handler.
		/// </summary>
		public string CurrentDirectory
		{
			get { return _currDir; }
			set
			{
				_currDir = value;
				lCurrentPath.Text = value;
				lCurrentPath.ToolTip = value; 
				bSelectNewPath.ToolTip = value;
			}
		}

		public Setting IOPathSetting { get { return _IOPathSetting; } set { _IOPathSetting = value; } }
		public string Description { get; set; }
		public string DirectoryToBeHandledAsDefault { get; set; }

		private void bSelectNewPath_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Windows.Forms.FolderBrowserDialog d = new System.Windows.Forms.FolderBrowserDialog();
			d.RootFolder = Environment.SpecialFolder.MyComputer;
			d.Description = Description;
			if (!string.IsNullOrEmpty(CurrentDirectory))
			{
				d.SelectedPath = CurrentDirectory;
			}
			if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				string newDir = d.SelectedPath;
				CurrentDirectory = newDir;

				if (_IOPathSetting != null)
				{
					// Case-insensitive match: with default C:\Data, choosing c:\data marks removal
					// and leaves SelectedValue and CurrentValue unchanged.
					if (!string.IsNullOrWhiteSpace(DirectoryToBeHandledAsDefault) && DirectoryToBeHandledAsDefault.Equals(newDir, StringComparison.InvariantCultureIgnoreCase))
					{
						_IOPathSetting.MarkForRemovalFromUserSettings = true;
					}
					else
					{
						_IOPathSetting.MarkForRemovalFromUserSettings = false;
						_IOPathSetting.WasModifiedByUser = true;
						_IOPathSetting.SelectedValue = newDir;
						_IOPathSetting.CurrentValue = newDir;
					}
				}
			}
		}
	}
}
