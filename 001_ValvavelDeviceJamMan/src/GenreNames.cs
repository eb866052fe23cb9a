/*
 * Maps each Genre value to a display name by using the enum's integer value as an index into
 * Names.
 */
namespace Valvavel.Device.JamMan
{
	public static class GenreNames
	{
		public static readonly string[] Names = new string[] 
			{
				"Unspecified", "Alternative", "Blues", "Country", "Folk", "Funk",
				"Fusion", "Hip Hop", "Jazz", "Latin", "Metal", "New Age", "Rock", "Pop", "R&B",
				"Techno"
			};

		public static string GetFriendlyName(this Genre genre)
		{
			return Names[(int)genre];
		}
	}
}
