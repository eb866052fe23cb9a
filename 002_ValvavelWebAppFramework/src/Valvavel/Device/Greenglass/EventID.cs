namespace Valvavel.Device.Greenglass
{
	/// <summary>
	/// Device Events
	/// </summary>
	public enum EventID : ushort
	{
		/// <summary>
		/// Identifier for a host close request event
		/// </summary>
		HostCloseRequest = 0x0000,

		/// <summary>
		/// Identifier for a key down event
		/// </summary>
		KeyDown = 0x0001,

		/// <summary>
		/// Identifier for a key up event
		/// </summary>
		KeyUp = 0x0002,

		/// <summary>
		/// Identifier for a file dialog closed event
		/// </summary>
		FileDialogClosed = 0x0003,
	}
}
