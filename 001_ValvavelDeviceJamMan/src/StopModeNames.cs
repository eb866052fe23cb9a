/*
 * Gives each StopMode value its display name by indexing Names with the enum's integer value.
 */
namespace Valvavel.Device.JamMan
{
	public static class StopModeNames
	{
		public static readonly string[] Names = new string[]
			{
				"Instantly", "End of Loop", "Fade Out"
			};

		public static string GetFriendlyName(this StopMode mode)
		{
			return Names[(int)mode];
		}
	}
}
