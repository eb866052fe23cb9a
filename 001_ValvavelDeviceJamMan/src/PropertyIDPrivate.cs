namespace Valvavel.Device.Greenglass
{
	/// <summary>
	/// The JamMan's own properties, under the names the device code uses; where the public
	/// PropertyID has the same property, the value is its ID.
	/// </summary>
	public enum PropertyIDPrivate : ushort
	{
		/// <summary>
		/// Int32: 1 when a memory card is in the removable media slot.
		/// </summary>
		MediaPresent = PropertyID.RemovableMediaIsPresent,

		/// <summary>
		/// Int32: sample rate of the audio in the device's memory.
		/// </summary>
		MemorySampleRate = PropertyID.SampleRate,

		/// <summary>
		/// Int32: channel count of the audio in the device's memory.
		/// </summary>
		MemoryChannels = PropertyID.ChannelCount,

		/// <summary>
		/// Int32: bits per sample of the audio in the device's memory.
		/// </summary>
		MemoryBits = PropertyID.BitDepth,

		/// <summary>
		/// String: the folder of the internal memory's patches.
		/// </summary>
		MemoryPath = PropertyID.InternalPatchFolderPath,

		/// <summary>
		/// String: the folder of the memory card's patches.
		/// </summary>
		RemovableMemoryPath = PropertyID.RemovablePatchFolderPath,

		/// <summary>
		/// String: the folder a firmware update image is written to.
		/// </summary>
		UpdateFile = 0x8019,
	}
}
