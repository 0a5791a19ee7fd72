using DentalData;

namespace DentalProcessors;

public partial class ModelSegmentationProcessor
{
	/// <summary>
	/// The printer preset selected when the step was prepared; the undo selects it again.
	/// </summary>
	private string _selectedPrinterPresetBackup;

	public override void PrepareAction()
	{
		_selectedPrinterPresetBackup = PrinterPresetLibrary.SingleInstance.SelectedPresetName;
		base.PrepareAction();
	}

	private void RestoreSelectedPrinterPreset()
	{
		PrinterPresetLibrary.SingleInstance.SelectedPresetName = _selectedPrinterPresetBackup;
	}

	/// <summary>
	/// Releases the cut controller (its cuts and the viewer settings it changed).
	/// </summary>
	private void aykh()
	{
		_cutController?.Dispose();
		_cutController = null;
	}
}
