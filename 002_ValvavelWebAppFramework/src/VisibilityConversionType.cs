namespace Valvavel.WebApp.Framework
{
	/// <summary>
	/// Determines how a boolean value is converted to a visibility
	/// </summary>
	public enum VisibilityConversionType
	{
		/// <summary>
		/// Visible when the value is true
		/// </summary>
		VisibleIfTrue = 0,

		/// <summary>
		/// Visible when the value is false
		/// </summary>
		VisibleIfFalse = 1,
	}
}
