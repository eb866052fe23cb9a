/*
 * Supplies sorted artist and tag suggestions, each without duplicates, drawn from the patches of
 * the shared local library through one shared instance.
 */
using System.Collections.Generic;
using System.Linq;
using Valvavel.WebApp.Framework;

namespace Valvavel.Device.JamMan
{
	public class PatchAutoCompleteManager
	{
		private static readonly PatchAutoCompleteManager _instance = new PatchAutoCompleteManager();
		private IEnumerable<string> _cachedArtistList;

		private PatchAutoCompleteManager() { }

		public static PatchAutoCompleteManager Instance
		{
			get { return _instance; }
		}

		private LibraryViewModel Library
		{
			get { return LibraryViewModel.Instance; }
		}

		public IEnumerable<string> ArtistList
		{
			get
			{
				if(_cachedArtistList == null)
				{
					// Only the deferred query is stored, so it runs again on each enumeration and
					// later library changes still appear; null or empty artists are skipped.
					_cachedArtistList = (from p in Library.LocalLibrary.Model.Patches
					                     where !string.IsNullOrEmpty(p.Artist)
					                     orderby p.Artist
					                     select p.Artist).Distinct();
				}

				return _cachedArtistList;
			}
		}

		public IEnumerable<string> TagsList
		{
			get
			{
				// Rebuilt on each call; patches whose Tags is null are skipped.
				return (from p in Library.LocalLibrary.Model.Patches
				        where p.Tags != null
				        from t in p.Tags
				        select t).Distinct().OrderBy(tag => tag);
			}
		}
	}
}
