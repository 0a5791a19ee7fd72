/*
 * Declares a processor that has no control type and accepts tooth number zero. It reports false
 * for SetJawNeedSaveSceneFlagAfterAccept and exposes two static hooks, SaveHandler and
 * GetCustomBackupFileNameHandler, that outside code assigns.
 */
namespace DentalProcessors;

public class SaveSceneProcessor : DentalHelperLib.IProcessor
{
	/// <summary>
	/// Gets a jaw and a proposed file name and returns the name to use for the backup.
	/// </summary>
	public delegate string GetCustomBackupFileNameDelegate(DentalData.Jaw jaw, string proposedFileName);

	public static SaveMainSceneToFileHandler SaveHandler;

	public override bool SetJawNeedSaveSceneFlagAfterAccept
	{
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		get
		{
			return false;
		}
	}

	public static GetCustomBackupFileNameDelegate GetCustomBackupFileNameHandler = null;

	public SaveSceneProcessor()
	{
		bool constructed = false;
		try
		{
			ControlTypeName = null;
			AllowZeroToothNumber = true;
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				base.Dispose(true);
			}
		}
	}
}
