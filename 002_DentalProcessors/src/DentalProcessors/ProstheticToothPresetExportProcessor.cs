using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using DentalHelperLib;

namespace DentalProcessors
{
	/// <summary>
	/// The processor for exporting a prosthesis preset
    /// You need a dongle for 'ProstheticToothPresetExportModule'
	/// </summary>
	[Serializable]
	public class ProstheticToothPresetExportProcessor : IProcessor
    {
        /// <summary>
        /// Static, so the last name entered in the dialog becomes the default for every later
        /// export until the process ends. It starts from the application setting.
        /// </summary>
        static string DefaultPresetName = DentalData.Config.ApplicationSettings.TotalProsthesisPresetExportDefaultPresetName;

        /// <summary>
        /// Standard constructor for initialization
        /// </summary>
        public ProstheticToothPresetExportProcessor()
            : base()
        {
            JawMovementAllowed = false;
            InteractivityRequired = false;
            m_DongleModuleID = (uint)DongleChecks.Module_ID.PROSTHETIC_TOOTH_PRESET_EXPORT;
        }

        /// <summary>
        /// Returns the teeth parts that are forbidden for processing
        /// </summary>
        /// <returns>The forbidden parts</returns>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Without the preset export dongle module, every part is forbidden, so no tooth can be
            // processed. With it, nothing is forbidden.
            if (DongleActivatorCheckSyncT((uint)DongleChecks.Module_ID.PROSTHETIC_TOOTH_PRESET_EXPORT, 0U))
            {
                return ToothPartTypeCollection.None;
            }
            else
            {
                return ToothPartTypeCollection.All;
            }
        }

        /// <summary>
        /// Returns the required teeth parts
        /// </summary>
        /// <returns>The required parts</returns>
        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.TOOTH_PART_PROSTHETIC_TOOTH);
        }

        /// <summary>
        /// Returns the required reconstruction type
        /// </summary>
        /// <returns>The required reconstruction type</returns>
        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.RECONSTRUCTION_TYPE_NATURAL);
        }

        /// <summary>
        /// Sets which teeth can be processed from the given list
        /// </summary>
        /// <param name="tryTeeth">The teeth that are allowed to be processed</param>
        /// <param name="priority">The execution priority, is '0' by default. If is processor is applicable for teeth, higher priorities can be set</param>
        /// <returns>The list of teeth</returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // An empty list means the processor is not offered. That happens when presets are
            // disabled or the case is a single-arch denture. Only the first tooth's jaw is
            // checked.
            if (!Config.ApplicationSettings.TotalProsthesisPresetsEnabled)
                return new List<Tooth>();

            var t = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (t.Count>0 && t[0].Jaw != null && t[0].Jaw.IsSingleArchDentureCase)
                return new List<Tooth>();

            return t;
        }

        public override void FinalizeAction()
        {
            // Export is refused while the scene uses tooth sets missing from the library. The
            // missing names are listed one per line.
            var missingLibraries = ProstheticToothSet.GetMissingToothSetsInScene(GetJaw(), null);
            if(missingLibraries.Count>0)
            {
                SolverenMessageBox.Show(ConfigBase.Translation.StringFormat("ProstheticToothPresetExportProcessor.ErrorMissingLibraries", string.Join("\n", missingLibraries)));
            }
            else
            {
                var presetName = DefaultPresetName;
                // The loaded scene's file name without its extension replaces the default name. A
                // null jaw or an empty file name keeps the default.
                var sceneFileName = this.GetJaw()?.LastSceneLoadedFileName is string loadedFileName && !string.IsNullOrEmpty(loadedFileName) ? System.IO.Path.GetFileNameWithoutExtension(loadedFileName) : null;
                if (!string.IsNullOrEmpty(sceneFileName))
                    presetName = sceneFileName;

                // Cancelling returns before base.FinalizeAction runs.
                if (!TextInputDialog.ShowDialog(Application.Current.MainWindow, ConfigBase.Translation["ProstheticToothPresetExportProcessor.PresetNameDialog.Title"],
                                                ConfigBase.Translation["ProstheticToothPresetExportProcessor.PresetNameDialog.Name"], ref presetName))
                {
                    // user canceled
                    return;
                }
                DefaultPresetName = presetName;

                ProstheticToothPreset newPreset = new ProstheticToothPreset(presetName, this.GetJaw());
                // An invalid preset shows the reason and stops before anything is written.
                var validResult = newPreset.Validate();
                if(!validResult)
                {
                    SolverenMessageBox.Show(ProstheticToothPreset.ValidateResultToString(validResult));
                    return;
                }

                var fileName = ProstheticToothPreset.LibraryUserFullDirectoryName ;

                if (!DentalConfig.Utils.FileUtil.FileIOLongPath.DirectoryExists(fileName))
                {
                    try
                    {
                        // If the folder cannot be created, fileName becomes null and
                        // GenerateFilename gets no directory.
                        DentalConfig.Utils.FileUtil.FileIOLongPath.CreateDirectory(fileName);
                    }
                    catch (System.IO.IOException)
                    {
                        fileName = null; // initial directory will be resolved later
                    }
                }

                fileName = newPreset.GenerateFilename(fileName, false, true);

                // Dialog box to allow the user to select the destination .xml location and filename
                SaveFileDialogFixedFolder dialog = new DentalGUIHelper.SaveFileDialogFixedFolder();
                dialog.InitialDirectory = System.IO.Path.GetDirectoryName(fileName);
                dialog.FileName = System.IO.Path.GetFileName(fileName);	// Default file name
                dialog.DefaultExt = "xml";
                dialog.Filter = "XML format|*.xml"; // Filter files by extension
                dialog.AddExtension = true;
                dialog.OverwritePrompt = true;
                dialog.Title = ConfigBase.Translation["ProstheticToothPresetExportProcessor.SaveDialogTitle"];

                // Show save file dialog box
                using (var hourglassLock = new HourGlassHolder.TemporaryDisabledLock())
                {
                    // The using block holds the hourglass lock for the dialog, the image writes
                    // and the save.
                    if (!dialog.ShowDialog())
                        return; // user cancelled

                    // Preview images are written as PNG files next to the XML with the same base
                    // name, e.g. "Upper.xml" gives "Upper.png" and "Upper.mouseover.png". They are
                    // assigned before SaveToFile so the saved preset carries them.
                    if (Config.ApplicationSettings.TotalProsthesisPresetsEmbedPreviewImagesInXML)
                    {
                        var previewFileName = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
                        var fileNameImage = System.IO.Path.Combine(dialog.InitialDirectory, $"{previewFileName}.png");
                        newPreset.PreviewImage = DentalBaseDotNet.Other.SaveImage(fileNameImage);

                        var fileNameImageMouseOver = System.IO.Path.Combine(dialog.InitialDirectory, $"{previewFileName}.mouseover.png");
                        newPreset.ToolTipPreviewImage = DentalBaseDotNet.Other.SaveImage(fileNameImageMouseOver);
                    }

                    // If dialog.FileName is already a full path, Path.Combine returns it
                    // unchanged.
                    string saveFileName = System.IO.Path.Combine(dialog.InitialDirectory, dialog.FileName);

                    newPreset.SaveToFile(saveFileName);

                    SolverenNotification.Show(string.Format(DentalConfig.ConfigBase.Translation["ProstheticToothPresetExportProcessor.SaveNotification.Message"], saveFileName), DentalConfig.ConfigBase.Translation["ProstheticToothPresetExportProcessor.SaveNotification.Title"], System.Windows.MessageBoxImage.Information);
                    
                    // Force refresh of the cache in case the user exports a preset in the directory
                    DentalData.ProstheticToothPreset.ClearLibraryCache();
                }
            }
            
            base.FinalizeAction();
        }
    }
}
