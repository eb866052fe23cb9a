using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvavel.Device.JamMan
{
	public static class PatchExtensions
	{
		/// <summary>
		/// The loop with the ID, or null.
		/// </summary>
		public static Patch TryFindPatch(this IEnumerable<Patch> patches, Guid id)
		{
			return patches.FirstOrDefault(patch => patch.ID == id);
		}
	}
}
