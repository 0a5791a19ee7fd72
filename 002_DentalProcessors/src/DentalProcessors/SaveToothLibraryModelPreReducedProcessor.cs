/*
 * Before saving edited library models, renames each part's file so that it carries "-reduced-" and
 * does not end with the file name of the tooth's original part. If a part has no usable name,
 * FinalizeAction tries the ToothModelFileName mesh value. A part is skipped with an error
 * notification when it still has no usable name, or when a clash is found and no avoid-overwrite
 * suffix is configured. All remaining parts are saved together at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalGUIHelper;

namespace DentalProcessors;

public class SaveToothLibraryModelPreReducedProcessor : SaveToothLibraryModelProcessor
{
	/// <summary>
	/// IsUsableFileName treats this sentinel the same as a missing name.
	/// </summary>
	private const string UninitializedFileName = "uninitialized_string";

	private const string MenuEntry = "SaveToothLibraryModelPreReducedProcessor.MenuEntry";

	private const string ReducedMarker = "-reduced-";

	public override DentalData.ToothPartTypeCollection GetInputParts()
	{
		DentalData.ToothPartTypeCollection result = new DentalData.ToothPartTypeCollection((DentalData.ToothPartTypeCollection)(DentalData.ToothPartType)63, (DentalData.ToothPartTypeCollection)(DentalData.ToothPartType)16, (DentalData.ToothPartTypeCollection)(DentalData.ToothPartType)15);
		GC.KeepAlive(this);
		return result;
	}

	private static bool IsUsableFileName(string fileName)
	{
		// Returns false for null, empty or whitespace-only names and for the sentinel.
		return !string.IsNullOrWhiteSpace(fileName) && fileName != UninitializedFileName;
	}

	public override void FinalizeAction()
	{
		// Using a set means a part shared by several teeth is saved only once.
		HashSet<DentalData.ToothPart> partsToSave = new HashSet<DentalData.ToothPart>();
		foreach (Tooth tooth in ApplicableTeeth)
		{
			DentalData.ToothPart part = GetPartForInput(tooth);
			if (part == null)
			{
				continue;
			}
			// This part is used only to detect a name clash further down.
			DentalData.ToothPart originalPart = tooth.GetPartByType(new DentalData.ToothPartTypeCollection((DentalData.ToothPartTypeCollection)(DentalData.ToothPartType)11, (DentalData.ToothPartTypeCollection)(DentalData.ToothPartType)12, (DentalData.ToothPartTypeCollection)(DentalData.ToothPartType)14));
			if (!IsUsableFileName(part.FileName))
			{
				// The fallback name is written to the part even when it turns out to be unusable
				// and the part is then skipped.
				part.FileName = part.GetMeshData_String("ToothModelFileName");
				if (!IsUsableFileName(part.FileName))
				{
					SolverenNotification.Show("SaveToothLibraryModelPreReducedProcessorInvalidFileNameError: " + part.ToString() + " FileName:" + part.FileName, MenuEntry, System.Windows.MessageBoxImage.Error);
					continue;
				}
			}

			string baseName = Path.GetFileNameWithoutExtension(part.FileName);
			// The case-insensitive check stops the marker from being added a second time.
			if (baseName != null && !baseName.ToLowerInvariant().Contains(ReducedMarker))
			{
				int dashIndex = baseName.IndexOf("-", StringComparison.Ordinal);
				if (dashIndex < 0)
				{
					dashIndex = baseName.Length;
				}
				// The marker goes in at the first dash. For example, "crown-12.stl" becomes
				// "crown-reduced-12.stl", and with no dash, "crown.stl" becomes
				// "crown-reduced-.stl".
				string reducedName = baseName.Substring(0, dashIndex).TrimEnd('-') + ReducedMarker + baseName.Substring(dashIndex).TrimStart('-') + Path.GetExtension(part.FileName);
				string reducedPath = Path.Combine(Path.GetDirectoryName(part.FileName), reducedName);
				ErrorReporting.AddSessionEvent("SaveToothLibraryModelPreReducedProcessorChangedFileName(" + part.FileName + " to " + reducedPath + ")");
				part.FileName = reducedPath;
			}

			// This is a suffix match on the whole path, so the same file name in another directory
			// also counts as a clash.
			if (originalPart != null && !ReferenceEquals(originalPart, part) && !string.IsNullOrWhiteSpace(originalPart.FileName) && part.FileName != null && part.FileName.EndsWith(Path.GetFileName(originalPart.FileName)))
			{
				string avoidOverwriteName = DentalData.Config.ApplicationSettings.SaveToothLibraryModelPreReducedAvoidUnknownOverwriteFileName;
				if (string.IsNullOrWhiteSpace(avoidOverwriteName))
				{
					SolverenNotification.Show("SaveToothLibraryModelPreReducedProcessorUnknownOverwriteFileNameError: " + part.ToString() + " FileName:" + part.FileName, MenuEntry, System.Windows.MessageBoxImage.Error);
					continue;
				}
				// The suffix is added to the original part's name in the original part's
				// directory. For example, "lib/crown.stl" with the setting "edit" becomes
				// "lib/crown-edit.stl".
				string newName = Path.GetFileNameWithoutExtension(originalPart.FileName) + "-" + avoidOverwriteName + Path.GetExtension(originalPart.FileName);
				string newPath = Path.Combine(Path.GetDirectoryName(originalPart.FileName), newName);
				SolverenNotification.Show("SaveToothLibraryModelPreReducedProcessorUnknownOverwriteFileNameChanged: " + part.ToString() + " NewFileName:" + newPath, MenuEntry, System.Windows.MessageBoxImage.Warning);
				ErrorReporting.AddSessionEvent("SaveToothLibraryModelPreReducedProcessorChangedFileName(" + part.FileName + " to " + newPath + ")");
				part.FileName = newPath;
			}
			partsToSave.Add(part);
		}
		// Only the parts that reached the end of the loop are in the set.
		ToothLibrary.SaveEditedToothLibraryModels(partsToSave);
		GC.KeepAlive(this);
	}
}
