namespace Valvavel.WebApp.Framework.Greenglass
{
	/// <summary>
	/// Specifies create file open options
	/// </summary>
	public enum FileMode
	{
		/// <summary>
		/// Specifies that the file is to be created if it does not exist (and creates
		/// a new file). If the file exists (and would otherwise be opened) it is
		/// overwritten (and truncated to zero length file).
		/// </summary>
		CreateOrTruncate = 0x00000000,
		/// <summary>The same as CreateOrTruncate.</summary>
		Create = CreateOrTruncate,
		/// <summary>The same as CreateOrTruncate.</summary>
		CreateNew = CreateOrTruncate,
		/// <summary>
		/// The file is to be opened, and should fail if the file doesn't already exist.
		/// </summary>
		OpenExisting = 0x00000001,
		/// <summary>The same as OpenExisting.</summary>
		Open = OpenExisting,
		/// <summary>The same as OpenExisting.</summary>
		Extant = OpenExisting
	}
}
