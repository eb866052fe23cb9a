/*
 * Holds one update revision read from the update list for a device.
 */
using System;

namespace Valvavel.Device.JamMan
{
	public class RevisionInfo
	{
		public Uri ImageFileUrl { get; set; }
		public Version Version { get; set; }
		public string PreInstructions { get; set; }
		public string PostInstructions { get; set; }
		public bool IsPrerelease { get; set; }
	}
}
