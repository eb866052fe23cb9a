namespace Valvavel.Device.Greenglass
{
	/// <summary>
	/// Device Commands
	/// </summary>
	public enum CommandID : ushort
	{
		/// <summary>
		/// Request to the device host to show its main window
		/// </summary>
		ShowMainWindow = 0x0000,

		/// <summary>The same as ShowMainWindow: the app is ready to be shown.</summary>
		HostReady = ShowMainWindow,

		/// <summary>
		/// Request to the device host to show an "open file" dialog
		/// </summary>
		ShowOpenFileDialog = 0x0001,

		/// <summary>
		/// Request to the device host to show a "save file" dialog
		/// </summary>
		ShowSaveFileDialog = 0x0002,

		/// <summary>
		/// Request to the device host to test the loop engine
		/// </summary>
		LoopEngineTest = 0x1000,

		/// <summary>
		/// Request to the device host to command the loop engine
		/// to reload the current patch
		/// </summary>
		LoopEngineReloadCurrentPatch = 0x1001,

		/// <summary>
		/// Request to the device host to command the loop engine
		/// to stop immediately
		/// </summary>
		LoopEngineStopImmediately = 0x1002
	}
}
