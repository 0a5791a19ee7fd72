/*
 * Exports the prosthetic teeth of the current jaw as an XML preset file. GetApplicableTeeth offers
 * the action only when presets are enabled and the jaw is not a single-arch denture case.
 * GetForbiddenParts gates it on a one-time module check, and the outcome is cached in Module1.sty.
 * FinalizeAction does the work in a fixed order: stop if tooth sets are missing from the scene,
 * ask for a preset name, validate, make sure the user library folder exists, ask for a target
 * file, optionally attach preview images, save, then clear the preset library cache. The last
 * confirmed name is kept in a static field and offered on the next export.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DentalHelperLib;
using DentalData;
using DentalConfig;
using DentalGUIHelper;
using DentalConfig.GenericLibrary;
using DentalConfig.Utils;
using System.IO;
using static DentalData.Config;

namespace DentalProcessors
{
	public class ProstheticToothPresetExportProcessor : IProcessor
	{
		/// <summary>
		/// Static, so every instance shares it and it lasts beyond one export. FinalizeAction
		/// overwrites it with each confirmed name, which becomes the next default unless the loaded
		/// scene has a file name.
		/// </summary>
		private static string DefaultPresetName = ApplicationSettings.TotalProsthesisPresetExportDefaultPresetName;

		public ProstheticToothPresetExportProcessor()
			: base()
		{
			// releaseAll turns true only after every setting has been applied. If any assignment
			// throws, the finally block calls base.Dispose(true) before the exception leaves the
			// constructor.
			bool releaseAll = false;
			try
			{
				base.JawMovementAllowed = false;
				base.InteractivityRequired = false;
				// The same id that GetForbiddenParts passes to DongleActivatorCheckSyncT.
				m_DongleModuleID = 9;
				releaseAll = true;
			}
			finally
			{
				if (!releaseAll)
				{
					base.Dispose(true);
				}
			}
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// Module1.sty works as a shared three-state flag. On the first call (0) it is set to 1
			// and only a passing check moves it to 2. On failure Module1.anit is called and it
			// stays 1, so every later call returns All as the forbidden set without checking
			// again.
			if (Module1.sty == 0)
			{
				Module1.sty = 1;
				if (!Module1.DongleActivatorCheckSyncT(9, 0))
				{
					Module1.anit();
					ToothPartTypeCollection result = ToothPartTypeCollection.All;
					GC.KeepAlive(this);
					return result;
				}
				else
				{
					Module1.sty = 2;
				}
			}
			else if (Module1.sty == 1)
			{
				ToothPartTypeCollection result2 = ToothPartTypeCollection.All;
				GC.KeepAlive(this);
				return result2;
			}
			// Reached when sty is 2, including straight after a passing first check, so nothing is
			// forbidden.
			ToothPartTypeCollection result3 = ToothPartTypeCollection.None;
			GC.KeepAlive(this);
			return result3;
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ProstheticTeeth);
		}

		public override ReconstructionTypeCollection GetRequiredReconstructionType()
		{
			return new ReconstructionTypeCollection(ReconstructionType.Prosthetic);
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			// With presets disabled no tooth qualifies and the action is not offered.
			if (!ApplicationSettings.TotalProsthesisPresetsEnabled)
			{
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			tryTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			// Only the first tooth's jaw is inspected. A single-arch denture case also yields an
			// empty list.
			if (tryTeeth.Count > 0 && tryTeeth[0].Jaw != null && tryTeeth[0].Jaw.IsSingleArchDentureCase)
			{
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			return tryTeeth;
		}

		public override void FinalizeAction()
		{
			var jaw = GetJaw();
			// Stops before asking for a name if any tooth set used in the scene is missing. The
			// missing set names are joined one per line into the translated error text.
			var missingSets = ProstheticToothSet.GetMissingToothSetsInScene(jaw, null);
			if (missingSets.Count > 0)
			{
				SolverenMessageBox.Show(
					ConfigBase.Translation.StringFormat(
						"ProstheticToothPresetExportProcessor.ErrorMissingLibraries",
						string.Join("\n", missingSets)));
				GC.KeepAlive(this);
				return;
			}

			string presetName = DefaultPresetName;

			// The stored default is replaced by the base name of the last loaded scene file when
			// there is one, e.g. "case12.scene" gives "case12".
			string jawFileName = null;
			if (GetJaw() != null && !string.IsNullOrEmpty(GetJaw().LastSceneLoadedFileName))
				jawFileName = Path.GetFileNameWithoutExtension(GetJaw().LastSceneLoadedFileName);

			if (!String.IsNullOrEmpty(jawFileName))
				presetName = jawFileName;

			String title = ConfigBase.Translation["ProstheticToothPresetExportProcessor.PresetNameDialog.Title"];
			String name = ConfigBase.Translation["ProstheticToothPresetExportProcessor.PresetNameDialog.Name"];

			// Cancelling the name dialog returns without saving and without changing
			// DefaultPresetName.
			if (!TextInputDialog.ShowDialog(Application.Current.MainWindow, title, name, ref presetName))
			{
				GC.KeepAlive(this);
				return;
			}
			DefaultPresetName = presetName;

			ProstheticToothPreset preset = new ProstheticToothPreset(presetName, GetJaw());

			// A failed validation is shown as text and ends the action through
			// base.FinalizeAction.
			var result = preset.Validate(null);
			if (!result)
			{
				SolverenMessageBox.Show(ProstheticToothPreset.ValidateResultToString(result));
				base.FinalizeAction();
				return;
			}

			string fullPath = ProstheticToothPreset.LibraryUserFullDirectoryName;

			// If the user library folder cannot be created, GenerateFilename receives null instead
			// of the folder. Only IOException is caught here.
			if (!FileUtil.FileIOLongPath.DirectoryExists(fullPath))
			{
				try
				{
					FileUtil.FileIOLongPath.CreateDirectory(fullPath);
				}
				catch (IOException)
				{
					fullPath = null;
				}
			}

			String fileName = preset.GenerateFilename(fullPath, false, true);
			SaveFileDialogFixedFolder dlg = new SaveFileDialogFixedFolder();

			// The save dialog starts in the folder and with the file name proposed by
			// GenerateFilename.
			dlg.InitialDirectory = Path.GetDirectoryName(fileName);
			dlg.FileName = Path.GetFileName(fileName);
			dlg.DefaultExt = "xml";
			dlg.Filter = "XML format|*.xml";
			dlg.AddExtension = true;
			dlg.OverwritePrompt = true;
			dlg.Title = ConfigBase.Translation["ProstheticToothPresetExportProcessor.SaveDialogTitle"];
			// The TemporaryDisabledLock scope covers the save dialog, the save and the
			// notification.
			using (var hourGlass = new HourGlassHolder.TemporaryDisabledLock())
			{
				if (dlg.ShowDialog())
				{
					// The image names are built from the chosen file's base name inside
					// InitialDirectory: for "preset1.xml" they are "preset1.png" and
					// "preset1.mouseover.png". Each name goes through Module1.ajhu, and the
					// results become PreviewImage and ToolTipPreviewImage.
					if (ApplicationSettings.TotalProsthesisPresetsEmbedPreviewImagesInXML)
					{
						string justNameNoExtension = Path.GetFileNameWithoutExtension(dlg.FileName);
						string previewImageFile = String.Format("{0}.png", justNameNoExtension);
						string previewImageFile_full = Path.Combine(dlg.InitialDirectory, previewImageFile);

						preset.PreviewImage = Module1.ajhu(previewImageFile_full);

						string tooltipImageFile = String.Format("{0}.mouseover.png", justNameNoExtension);
						string tooltipImageFile_full = Path.Combine(dlg.InitialDirectory, tooltipImageFile);

						preset.ToolTipPreviewImage = Module1.ajhu(tooltipImageFile_full);
					}

					String fileName_relative = dlg.FileName;
					// Path.Combine returns FileName unchanged when it is already rooted, so this
					// gives a full path whether the dialog holds a bare name or a full one.
					String fileName_full = Path.Combine(dlg.InitialDirectory, fileName_relative);
					preset.SaveToFile(fileName_full);

					String title2 = ConfigBase.Translation["ProstheticToothPresetExportProcessor.SaveNotification.Title"];
					SolverenNotification.Show(
						ConfigBase.Translation.StringFormat("ProstheticToothPresetExportProcessor.SaveNotification.Message", fileName_full),
						title2, MessageBoxImage.Information, true);

					// Cleared only after a successful save. Cancelling the save dialog leaves the
					// cache as it was.
					ProstheticToothPreset.ClearLibraryCache();
				}
			}

			// Reached both after saving and after the save dialog is cancelled.
			base.FinalizeAction();
		}
	}
}
