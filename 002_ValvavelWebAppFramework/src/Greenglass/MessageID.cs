/*
 * Assigns a 16-bit identifier to each Greenglass message kind. Values below 0x8000 are
 * request/response transaction messages, and most requests are followed by a matching response
 * identifier. Generic success and failure responses are included as well. Values from 0x8000
 * upward are notifications, so the high bit separates unsolicited notifications from transaction
 * messages.
 */
namespace Valvavel.WebApp.Framework.Greenglass
{
	/// <summary>
	/// Greenglass request/response transaction message IDs
	/// </summary>
	public enum MessageID : ushort
	{
		WhoAmIRequest = 0x0000,

		WhoAmIResponse = 0x0001,

		SuccessResponse = 0x0002,

		FailureResponse = 0x0003,

		FileSystemEntryInfoRequest = 0x0004,

		FileSystemEntryInfoResponse = 0x0005,

		FileSystemEntrySetInfoRequest = 0x0006,

		FileSystemEntryCreateRequest = 0x0007,

		FileSystemEntryMoveRequest = 0x0008,

		FileSystemEntryDeleteRequest = 0x0009,

		FileOpenRequest = 0x000A,

		FileOpenResponse = 0x000B,

		FileReadRequest = 0x000C,

		FileReadResponse = 0x000D,

		FileWriteRequest = 0x000E,

		FileSeekRequest = 0x000F,

		FileCloseRequest = 0x0010,

		FolderContentsRequest = 0x0011,

		FolderContentsResponse = 0x0012,

		GetPropertiesRequest = 0x0013,

		GetPropertiesResponse = 0x0014,

		SetPropertyRequest = 0x0015,

		IssueCommandRequest = 0x0016,

		ProcessLaunchRequest = 0x0017,

		ProcessLaunchResponse = 0x0018,

		EndPointDisconnectRequest = 0x0019,

		GetPropertyRequest = 0x001A,

		GetPropertyResponse = 0x001B,



		/// <summary>
		/// Notification identifiers start at 0x8000 and count up from there.
		/// </summary>
		ProcessTerminatedNotification = 0x8000,

		FileDragDropNotification = 0x8001,

		EventNotification = 0x8002,

		EndPointDisconnectedNotification = 0x8003,

		EndPointConnectedNotification = 0x8004,

		EndPointWantsToDisconnectNotification = 0x8005,

		PropertyChangedNotification = 0x8006,

	}

}
