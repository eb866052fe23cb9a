using System;

namespace Valvavel.Device.Greenglass
{
	/// <summary>
	/// Device Properties
	/// </summary>
	public enum PropertyID : ushort
	{
		#region Int32-Based Properties
		/// <summary>
		/// First valid based on <see cref="System.Int32"/>
		/// </summary>
		FirstIntProperty = 0x0000,

		/// <summary>
		/// Double-click time in ticks, where 1000 ticks is one second
		/// </summary>
		DoubleClickTime = 0,

		/// <summary>
		/// Device "family" identifier uniquely idenfifies a set
		/// of related devices
		/// </summary>
		FamilyID = 1,

		/// <summary>
		/// Device identifier within the family uniquely identifies
		/// a device within its related set of devices
		/// </summary>
		DeviceID = 2,

		/// <summary>The same as FamilyID.</summary>
		EndPointFormatCode = FamilyID,

		/// <summary>The same as DeviceID.</summary>
		EndPointFormatVersion = DeviceID,

		/// <summary>
		/// Communications protocol version
		/// </summary>
		ProtocolVersion = 3,

		/// <summary>
		/// Firmware version
		/// </summary>
		FirmwareVersion = 4,

		/// <summary>
		/// Flag determining whether or not removable media is present
		/// </summary>
		RemovableMediaIsPresent = 5,

		/// <summary>
		/// Audio sample rate per second in megahertz
		/// </summary>
		SampleRate = 6,

		/// <summary>
		/// Audio number of channels
		/// </summary>
		ChannelCount = 7,

		/// <summary>
		/// Audio bit depth or the number of bits used per sample
		/// </summary>
		BitDepth = 8,

		/// <summary>
		/// Flag determining whether multiple file names can be selected in OpenFileDialog commands
		/// </summary>
		FileDialogAllowMultiselect = 9,

		/// <summary>
		/// Amount of memory free on the NAND , in kilobytes
		/// </summary>
		KilobytesAvailableOnNand = 10,

		/// <summary>
		/// Total capacity of the NAND, in kilobytes
		/// </summary>
		KilobytesCapacityOnNand = 11,

		/// <summary>
		/// Amount of memory free on the removable SD media, in kilobytes
		/// </summary>
		KilobytesAvailableOnSd = 12,

		/// <summary>
		/// Total capacity of the removable SD media, in kilobytes
		/// </summary>
		KilobytesCapacityOnSd = 13,

		/// <summary>
		/// Read-only property providing the current overall disk state
		/// </summary>
		DiskState = 14,

		/// <summary>
		/// The current patch selected on the device
		/// </summary>
		CurrentBankAndPatch = 15,

		/// <summary>
		/// Read-only property expressing whether currently loaded audio has been modified since last being saved
		/// </summary>
		AudioIsDirty = 16,

		/// <summary>
		/// Read-only property expressing whether stored audio settings have been modified since last being saved
		/// </summary>
		SettingsAreDirty = 17,

		/// <summary>
		/// Last valid based on <see cref="System.Int32"/>
		/// </summary>
		LastIntProperty = 17,
		#endregion // Int32-Based Properties

		#region String-Based Properties
		/// <summary>
		/// First valid based on <see cref="System.String"/>
		/// </summary>
		FirstStringProperty = 0x8000,

		/// <summary>
		/// Path to the application executable, if any
		/// </summary>
		CurrentAppPath = 0x8000,

		/// <summary>
		/// Path to the user's home folder
		/// </summary>
		UserHomeFolderPath = 0x8001,

		/// <summary>
		/// Path to the user's documents folder
		/// </summary>
		UserDocumentsFolderPath = 0x8002,

		/// <summary>
		/// Path to the user's desktop folder
		/// </summary>
		UserDesktopFolderPath = 0x8003,

		/// <summary>
		/// Path to the user's application data folder
		/// </summary>
		UserAppDataFolderPath = 0x8004,

		/// <summary>
		/// Path to the user's own music folder
		/// </summary>
		UserMusicFolderPath = 0x8005,

		/// <summary>
		/// Path to the application data folder containing
		/// data that can be shared among users
		/// </summary>
		CommonAppDataFolderPath = 0x8006,

		/// <summary>
		/// Path to the subfolder in the application data folder
		/// designated specifically for apps
		/// </summary>
		AppsFolderPath = 0x8007,

		/// <summary>
		/// Path to the temporary file folder
		/// </summary>
		TempFolderPath = 0x8008,

		/// <summary>The same as TempFolderPath.</summary>
		TemporaryFolder = TempFolderPath,

		/// <summary>
		/// Device name or connection alias (e.g. "JamMan" or "USB #0")
		/// </summary>
		Name = 0x8009,

		/// <summary>
		/// Device unique identifier (aka Device Serial Number)
		/// </summary>
		Guid = 0x800A,

		/// <summary>
		/// Folder path to internal audio patch storage
		/// </summary>
		InternalPatchFolderPath = 0x800B,

		/// <summary>
		/// Folder path to removable media audio patch storage
		/// </summary>
		RemovablePatchFolderPath = 0x800C,

		/// <summary>
		/// Device directory separator character(s)
		/// </summary>
		DirectorySeparator = 0x800D,
		/// <summary>
		/// File dialog title
		/// </summary>
		FileDialogCaption = 0x800E,

		/// <summary>
		/// The default or initial file name in the file dialog box
		/// </summary>
		FileDialogDefaultFileName = 0x800F,

		/// <summary>
		/// The default file name extension for the file dialog box
		/// </summary>
		FileDialogDefaultExtension = 0x8010,

		/// <summary>
		/// The initial directory that is displayed by the file dialog box
		/// </summary>
		FileDialogInitialFolder = 0x8011,

		/// <summary>
		/// The file type filter string
		/// </summary>
		FileDialogFilter = 0x8012,

		/// <summary>
		/// The file names selected by the file dialog box
		/// </summary>
		FileDialogFileNames = 0x8013,

		/// <summary>
		/// Loop queue current item-advancement behavior
		/// </summary>
		QueueCurrentBehavior = 0x8014,

		/// <summary>
		/// Loop queue empty queue behavior
		/// </summary>
		QueueEmptyBehavior = 0x8015,

		/// <summary>
		/// Left button command assignment;
		/// for standard buttons, this is the only assignable button command;
		/// for foot switches, this is the CommandSingle button command
		/// </summary>
		LeftButtonCommand = 0x8016,

		/// <summary>
		/// Middle button command assignment;
		/// for foot switches, this is the CommandDouble button command;
		/// has no meaning for standard buttons
		/// </summary>
		MiddleButtonCommand = 0x8017,

		/// <summary>
		/// Right button command assignment;
		/// for foot switches, this is the CommandLong button command;
		/// has no meaning for standard buttons
		/// </summary>
		RightButtonCommand = 0x8018,

		/// <summary>
		/// Last valid based on <see cref="System.String"/>
		/// </summary>
		LastStringProperty = 0x8018,
		#endregion // String-Based Properties
	}
}
