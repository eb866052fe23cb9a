namespace Valvavel.Device.JamMan
{
	/// <summary>
	/// Names of the library's commands that are looked up by name.
	/// </summary>
	public static class LibraryCommandNames
	{
		public const string SetPhraseProperty = "SetPhraseProperty";
	}
}
