using System;

namespace Valvavel.Device.Greenglass
{
	/// <summary>
	/// Greenglass Device Family Identifiers
	/// </summary>
	public struct FamilyIDs
	{
		/// <summary>
		/// An invalid Family ID
		/// </summary>
		public const UInt16 None = 0;

		/// <summary>
		/// JamMan Family ID
		/// </summary>
		public const UInt16 JamMan = 0x5D;
	}

	/// <summary>
	/// Greenglass JamMan Product Identifiers
	/// </summary>
	public struct JamManProductIDs
	{
		/// <summary>
		/// JamMan product ID for the JamMan Classic variant
		/// </summary>
		public const UInt16 JamManClassic = 0x01;

		/// <summary>
		/// JamMan product ID for the JamMan Solo variant
		/// </summary>
		public const UInt16 JamManSolo = 0x02;

		/// <summary>
		/// JamMan product ID for the JamMan Stereo variant
		/// </summary>
		public const UInt16 JamManStereo = 0x03;

		/// <summary>
		/// JamMan product ID for the JamMan Delay variant
		/// </summary>
		public const UInt16 JamManDelay = 0x04;
	}
}
