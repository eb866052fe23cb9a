using System.Windows;

namespace Valvavel.WebApp.Framework
{
	/// <summary>
	/// Determines how the availability of a command is shown on the UI
	/// </summary>
	public enum CommandAvailabilityCue
	{
		/// <summary>
		/// Enables or disables the command bindings the command's associated UI element(s)
		/// </summary>
		ControlEnabled,

		/// <summary>The same as ControlEnabled: an unavailable command's element shows disabled.</summary>
		DisabledGraphic = ControlEnabled,

		/// <summary>
		/// Causes the command's associated UI element(s) to become visible/invisible
		/// </summary>
		ElementVisibility,
	}

	/// <summary>
	/// Determines how a command action displays its caption on the UI
	/// </summary>
	public enum CommandCaptionMode
	{
		/// <summary>
		/// Displays the command action caption passed to the constructor
		/// </summary>
		Default = 0,

		/// <summary>
		/// Displays a caption that depends on the command action state (e.g. Play/Stop, Loop/Stop, etc.)
		/// </summary>
		Contextual
	}
}
