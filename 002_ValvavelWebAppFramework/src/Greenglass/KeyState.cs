namespace Valvavel.WebApp.Framework.Greenglass
{
	/// <summary>
	/// Represents the key state on a keyboard
	/// </summary>
	public enum KeyState
	{
		/// <summary>
		/// Key pressed
		/// </summary>
		Pressed = 0x0000,
		/// <summary>
		/// Key released
		/// </summary>
		Released = 0x0001
	}
}
