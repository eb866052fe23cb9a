/*
 * Maps each RhythmType value to a display name by indexing Names with the enum's integer value, so
 * the enum's order must match this array.
 */
namespace Valvavel.Device.JamMan
{
	public static class RhythmTypeNames
	{
		public static readonly string[] Names = new string[]
			{
				"Silent", "Wood Blocks", "Sticks", "Click", "Alt. Kick & High Hat", "Studio Kick & High Hat",
				"Techno Kick & Snare", "Cowbell", "Conga", "Tambourine"
			};

		public static string GetFriendlyName(this RhythmType rhythm)
		{
			return Names[(int)rhythm];
		}
	}
}
