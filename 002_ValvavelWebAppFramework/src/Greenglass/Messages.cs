/*
 * Defines the binary messages exchanged with the desktop host. Each request subclass names its
 * MessageID and writes only its own fields. EndPointRequest.Serialize puts the serial number and
 * end-point handle in front of those fields and wraps the result in the ID and the exact payload
 * length. Each response subclass reads its fields from a reader positioned after the serial and
 * handle, in the order the host writes them. GreenglassCodec holds the string, array, time and
 * property encodings that requests and responses share. Notification types carry the handle and
 * event data that DesktopIntegrationManager fills in while routing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Valvavel.Device.Greenglass;

namespace Valvavel.WebApp.Framework.Greenglass
{
    /// <summary>
    /// A request addressed to an end point. Its frame is u16 MessageID, i32 PayloadLength, then the
    /// payload: u32 serial number, i64 end-point handle and the request's own fields.
    /// </summary>
    public abstract class EndPointRequest : GreenglassRequest
    {
        /// <summary>Set by the manager to the end point the request is sent to.</summary>
        internal long EndPointHandle { get; set; }

        /// <summary>
        /// Written as the first u16 of the frame; the reader uses the same numbering to tell
        /// responses from notifications.
        /// </summary>
        internal abstract MessageID Id { get; }

        /// <summary>
        /// The default writes nothing, so the payload is only the serial number and handle, as for
        /// GetPropertiesRequest.
        /// </summary>
        internal virtual void SerializeBody(BinaryWriter writer)
        {
        }

        public override void Serialize(BinaryWriter writer)
        {
            // The payload is built separately because its length must be written before it; the
            // length covers the payload only, not the six header bytes.
            var payload = new MemoryStream();
            var payloadWriter = new BinaryWriter(payload);
            payloadWriter.Write(SerialNumber);
            payloadWriter.Write(EndPointHandle);
            SerializeBody(payloadWriter);
            payloadWriter.Flush();
            writer.Write((ushort)Id);
            writer.Write((int)payload.Length);
            // GetBuffer can be longer than the data, so only Length bytes are copied.
            writer.Write(payload.GetBuffer(), 0, (int)payload.Length);
        }
    }

    /// <summary>
    /// Encodings shared by the messages: strings with their length, null written as "", string
    /// arrays with a count (-1 for null), UTC ticks (0 for "not supplied"), and property values
    /// as Int32 below 0x8000 and strings from 0x8000.
    /// </summary>
    internal static class GreenglassCodec
    {
        public static void WriteString(BinaryWriter writer, string value)
        {
            // BinaryWriter writes a 7-bit encoded length and then the UTF-8 bytes; null and ""
            // produce the same bytes, so the other side cannot tell them apart.
            writer.Write(value ?? string.Empty);
        }

        public static void WriteStrings(BinaryWriter writer, string[] values)
        {
            // -1 marks a null array and 0 an empty one; null elements go out as "".
            writer.Write(values == null ? -1 : values.Length);
            if (values != null)
                foreach (var value in values)
                    WriteString(writer, value);
        }

        public static string[] ReadStrings(BinaryReader reader)
        {
            var count = reader.ReadInt32();
            // Any negative count, not only -1, reads as null.
            if (count < 0)
                return null;
            var values = new string[count];
            for (int i = 0; i < count; i++)
                values[i] = reader.ReadString();
            return values;
        }

        public static void WriteTime(BinaryWriter writer, DateTime time)
        {
            // default(DateTime) equals MinValue and so sends 0; a Local or Unspecified time is
            // converted to UTC before taking ticks.
            writer.Write(time == DateTime.MinValue ? 0L : time.ToUniversalTime().Ticks);
        }

        public static DateTime ReadTime(BinaryReader reader)
        {
            var ticks = reader.ReadInt64();
            // A non-zero value comes back as local time, so a UTC time written out round-trips
            // with Kind Local.
            return ticks == 0 ? DateTime.MinValue : new DateTime(ticks, DateTimeKind.Utc).ToLocalTime();
        }

        public static void WriteValue(BinaryWriter writer, PropertyID property, object value)
        {
            // For an Int32 property, Convert.ToInt32 turns null into 0, parses a numeric string
            // and throws on other text; for a string property any non-string value becomes ""
            // through the as cast and WriteString.
            if ((ushort)property < (ushort)PropertyID.FirstStringProperty)
                writer.Write(Convert.ToInt32(value));
            else
                WriteString(writer, value as string);
        }

        public static object ReadValue(BinaryReader reader, PropertyID property)
        {
            if ((ushort)property < (ushort)PropertyID.FirstStringProperty)
                return reader.ReadInt32();
            return reader.ReadString();
        }

        public static Dictionary<PropertyID, object> ReadProperties(BinaryReader reader)
        {
            var properties = new Dictionary<PropertyID, object>();
            // Count, then each entry as u16 property ID and a value in that property's encoding; a
            // repeated ID keeps its last value.
            var count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var property = (PropertyID)reader.ReadUInt16();
                properties[property] = ReadValue(reader, property);
            }
            return properties;
        }
    }

    #region Requests

    public sealed class FileSystemEntryInfoRequest : EndPointRequest
    {
        public string Path { get; set; }
        public bool IsForFolder { get; set; }
        internal override MessageID Id { get { return MessageID.FileSystemEntryInfoRequest; } }
        /// <summary>
        /// Field order here must match the order in which the host reads the body.
        /// </summary>
        internal override void SerializeBody(BinaryWriter writer)
        {
            GreenglassCodec.WriteString(writer, Path);
            writer.Write(IsForFolder);
        }
    }

    public sealed class FileSystemEntrySetInfoRequest : EndPointRequest
    {
        public string Path { get; set; }
        public bool IsForFolder { get; set; }
        public bool IsReadOnly { get; set; }
        public bool ApplyReadOnlyRecursively { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime ModifiedTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        internal override MessageID Id { get { return MessageID.FileSystemEntrySetInfoRequest; } }
        internal override void SerializeBody(BinaryWriter writer)
        {
            GreenglassCodec.WriteString(writer, Path);
            writer.Write(IsForFolder);
            writer.Write(IsReadOnly);
            writer.Write(ApplyReadOnlyRecursively);
            // Leaving a time at its default sends 0, the "not supplied" value.
            GreenglassCodec.WriteTime(writer, CreationTime);
            GreenglassCodec.WriteTime(writer, ModifiedTime);
            GreenglassCodec.WriteTime(writer, LastAccessTime);
        }
    }

    public sealed class FileSystemEntryCreateRequest : EndPointRequest
    {
        public string Path { get; set; }
        public bool OverwriteExisting { get; set; }
        public bool IsForFolder { get; set; }
        internal override MessageID Id { get { return MessageID.FileSystemEntryCreateRequest; } }
        internal override void SerializeBody(BinaryWriter writer)
        {
            GreenglassCodec.WriteString(writer, Path);
            writer.Write(OverwriteExisting);
            writer.Write(IsForFolder);
        }
    }

    public sealed class FileSystemEntryMoveRequest : EndPointRequest
    {
        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }
        /// <summary>True copies the entry instead of moving it.</summary>
        public bool KeepOriginal { get; set; }
        public bool OverwriteExisting { get; set; }
        public bool IsForFolder { get; set; }
        internal override MessageID Id { get { return MessageID.FileSystemEntryMoveRequest; } }
        internal override void SerializeBody(BinaryWriter writer)
        {
            GreenglassCodec.WriteString(writer, SourcePath);
            GreenglassCodec.WriteString(writer, DestinationPath);
            writer.Write(KeepOriginal);
            writer.Write(OverwriteExisting);
            writer.Write(IsForFolder);
        }
    }

    public sealed class FileSystemEntryDeleteRequest : EndPointRequest
    {
        public string Path { get; set; }
        public bool IsForFolder { get; set; }
        public bool DeleteFoldersRecursively { get; set; }
        internal override MessageID Id { get { return MessageID.FileSystemEntryDeleteRequest; } }
        internal override void SerializeBody(BinaryWriter writer)
        {
            GreenglassCodec.WriteString(writer, Path);
            writer.Write(IsForFolder);
            writer.Write(DeleteFoldersRecursively);
        }
    }

    public sealed class FileOpenRequest : EndPointRequest
    {
        public string Path { get; set; }
        public FileAccess Access { get; set; }
        public FileMode Mode { get; set; }
        internal override MessageID Id { get { return MessageID.FileOpenRequest; } }
        internal override void SerializeBody(BinaryWriter writer)
        {
            GreenglassCodec.WriteString(writer, Path);
            // Both enums go out as i32 values.
            writer.Write((int)Access);
            writer.Write((int)Mode);
        }
    }

    public sealed class FileReadRequest : EndPointRequest
    {
        public long Handle { get; set; }
        public int Count { get; set; }
        internal override MessageID Id { get { return MessageID.FileReadRequest; } }
        internal override void SerializeBody(BinaryWriter writer)
        {
            writer.Write(Handle);
            writer.Write(Count);
        }
    }

    /// <summary>
    /// Carries at most as many bytes as fit beside its 20 fixed payload bytes; ActualCount says how
    /// many of the window given that is.
    /// </summary>
    public sealed class FileWriteRequest : EndPointRequest
    {
        /// <summary>
        /// 4 + 8 + 8 = 20 bytes: serial number, end-point handle and file handle.
        /// </summary>
        private const int FixedPayloadSize = sizeof(uint) + sizeof(long) + sizeof(long);
        private readonly byte[] _buffer;
        private int _offset;

        public FileWriteRequest(long handle, byte[] buffer, int offset, int count)
        {
            Handle = handle;
            _buffer = buffer;
            SetWindow(offset, count);
        }

        public long Handle { get; private set; }
        public int ActualCount { get; private set; }

        /// <summary>Takes a new serial number and the next window of the buffer.</summary>
        public void Renew(int offset, int count)
        {
            // A caller can write a long buffer by advancing offset by ActualCount and lowering
            // count by the same amount after each reply.
            Renew();
            SetWindow(offset, count);
        }

        private void SetWindow(int offset, int count)
        {
            _offset = offset;
            // Caps the data so the whole payload fits MaxPayloadSize; a count below the cap is
            // kept as given.
            ActualCount = Math.Min(count, MaxPayloadSize - FixedPayloadSize);
        }

        internal override MessageID Id { get { return MessageID.FileWriteRequest; } }
        internal override void SerializeBody(BinaryWriter writer)
        {
            writer.Write(Handle);
            // The data has no length prefix of its own; it fills the rest of the payload after the
            // fixed 20 bytes.
            writer.Write(_buffer, _offset, ActualCount);
        }
    }

    public sealed class FileSeekRequest : EndPointRequest
    {
        public long Handle { get; set; }
        public long Offset { get; set; }
        public SeekOrigin Origin { get; set; }
        internal override MessageID Id { get { return MessageID.FileSeekRequest; } }
        internal override void SerializeBody(BinaryWriter writer)
        {
            writer.Write(Handle);
            writer.Write(Offset);
            writer.Write((int)Origin);
        }
    }

    public sealed class FileCloseRequest : EndPointRequest
    {
        public long Handle { get; set; }
        internal override MessageID Id { get { return MessageID.FileCloseRequest; } }
        internal override void SerializeBody(BinaryWriter writer)
        {
            writer.Write(Handle);
        }
    }

    public sealed class FolderContentsRequest : EndPointRequest
    {
        public string Path { get; set; }
        internal override MessageID Id { get { return MessageID.FolderContentsRequest; } }
        internal override void SerializeBody(BinaryWriter writer)
        {
            GreenglassCodec.WriteString(writer, Path);
        }
    }

    public sealed class GetPropertiesRequest : EndPointRequest
    {
        internal override MessageID Id { get { return MessageID.GetPropertiesRequest; } }
    }

    public sealed class SetPropertyRequest : EndPointRequest
    {
        public PropertyID Property { get; set; }
        public object Value { get; set; }
        internal override MessageID Id { get { return MessageID.SetPropertyRequest; } }
        internal override void SerializeBody(BinaryWriter writer)
        {
            // The u16 property ID comes first because it decides how the value that follows is
            // encoded.
            writer.Write((ushort)Property);
            GreenglassCodec.WriteValue(writer, Property, Value);
        }
    }

    public sealed class IssueCommandRequest : EndPointRequest
    {
        public CommandID Command { get; set; }
        public long Argument { get; set; }
        internal override MessageID Id { get { return MessageID.IssueCommandRequest; } }
        internal override void SerializeBody(BinaryWriter writer)
        {
            // The command is a u16, followed by its i64 argument.
            writer.Write((ushort)Command);
            writer.Write(Argument);
        }
    }

    public sealed class ProcessLaunchRequest : EndPointRequest
    {
        public string ExecutableFileName { get; set; }
        public string[] Arguments { get; set; }
        public bool ShowUI { get; set; }
        internal override MessageID Id { get { return MessageID.ProcessLaunchRequest; } }
        internal override void SerializeBody(BinaryWriter writer)
        {
            GreenglassCodec.WriteString(writer, ExecutableFileName);
            // A null Arguments array is sent as a count of -1.
            GreenglassCodec.WriteStrings(writer, Arguments);
            writer.Write(ShowUI);
        }
    }

    /// <summary>Asks the end point to disconnect (MessageID.EndPointDisconnectRequest).</summary>
    public sealed class EndPointCloseRequest : EndPointRequest
    {
        /// <summary>
        /// The class name and the message ID differ; the ID is what goes on the wire.
        /// </summary>
        internal override MessageID Id { get { return MessageID.EndPointDisconnectRequest; } }
    }

    #endregion Requests

    #region Responses

    public sealed class SuccessResponse : GreenglassResponse
    {
    }

    public sealed class FailureResponse : GreenglassResponse
    {
        public string ErrorMessage { get; internal set; }
        /// <summary>
        /// The body is the error text alone; failures raised locally set ErrorMessage from the
        /// exception instead.
        /// </summary>
        internal override void ReadBody(BinaryReader reader, EndPoint owner)
        {
            ErrorMessage = reader.ReadString();
        }
    }

    public sealed class WhoAmIResponse : GreenglassResponse
    {
        public Dictionary<PropertyID, object> Properties { get; internal set; }
        internal override void ReadBody(BinaryReader reader, EndPoint owner)
        {
            // The handshake reply carries the host's properties in the ReadProperties encoding.
            Properties = GreenglassCodec.ReadProperties(reader);
        }
    }

    public sealed class GetPropertiesResponse : GreenglassResponse
    {
        public Dictionary<PropertyID, object> Properties { get; internal set; }
        internal override void ReadBody(BinaryReader reader, EndPoint owner)
        {
            Properties = GreenglassCodec.ReadProperties(reader);
        }
    }

    public sealed class FileSystemEntryInfoResponse : GreenglassResponse
    {
        public AsyncFileSystemEntry FileSystemEntry { get; internal set; }
        internal override void ReadBody(BinaryReader reader, EndPoint owner)
        {
            // Relies on Answer having set Request first; the file or folder type is chosen from
            // the request's IsForFolder, not from the reply, and a reply to another request type
            // fails this cast.
            var request = (FileSystemEntryInfoRequest)Request;
            var entry = request.IsForFolder ? (AsyncFileSystemEntry)new AsyncFolder(owner) : new AsyncFile(owner);
            entry.Exists = reader.ReadBoolean();
            entry.FullName = reader.ReadString();
            // All three times use the ReadTime encoding, so 0 comes back as DateTime.MinValue.
            entry.CreationTime = GreenglassCodec.ReadTime(reader);
            entry.LastWriteTime = GreenglassCodec.ReadTime(reader);
            entry.LastAccessTime = GreenglassCodec.ReadTime(reader);
            entry.Size = reader.ReadInt64();
            entry.IsReadOnly = reader.ReadBoolean();
            entry.IsHidden = reader.ReadBoolean();
            FileSystemEntry = entry;
        }
    }

    public sealed class FileOpenResponse : GreenglassResponse
    {
        public long Handle { get; internal set; }
        public long Size { get; internal set; }
        internal override void ReadBody(BinaryReader reader, EndPoint owner)
        {
            // The file handle returned here is the one the read, write, seek and close requests
            // send back.
            Handle = reader.ReadInt64();
            Size = reader.ReadInt64();
        }
    }

    public sealed class FileReadResponse : GreenglassResponse
    {
        public byte[] Data { get; internal set; }
        internal override void ReadBody(BinaryReader reader, EndPoint owner)
        {
            // An i32 count, then that many bytes; ReadBytes returns fewer if the payload is
            // shorter.
            Data = reader.ReadBytes(reader.ReadInt32());
        }
    }

    public sealed class FolderContentsResponse : GreenglassResponse
    {
        public FolderContents FolderContents { get; internal set; }
        internal override void ReadBody(BinaryReader reader, EndPoint owner)
        {
            // Each list may come back null when the host sends a negative count.
            FolderContents = new FolderContents
            {
                FileNames = GreenglassCodec.ReadStrings(reader),
                SubfolderNames = GreenglassCodec.ReadStrings(reader)
            };
        }
    }

    public sealed class ProcessLaunchResponse : GreenglassResponse
    {
        public long ProcessHandle { get; internal set; }
        internal override void ReadBody(BinaryReader reader, EndPoint owner)
        {
            // The handle later arrives again in ProcessTerminatedEventArgs.Handle.
            ProcessHandle = reader.ReadInt64();
        }
    }

    #endregion Responses

    #region Notifications

    /// <summary>An unsolicited message from the host about one of its end points.</summary>
    public abstract class GreenglassNotification : GreenglassMessage
    {
        /// <summary>
        /// Filled from the frame's handle when the manager builds the notification.
        /// </summary>
        public long EndPointHandle { get; internal set; }
    }

    public sealed class ProcessTerminatedNotification : GreenglassNotification
    {
        public ProcessTerminatedEventArgs TerminationArgs { get; internal set; }
    }

    /// <summary>One step of a property path (never sent with any steps by the host).</summary>
    public struct PropertyPathComponent
    {
        /// <summary>
        /// Read as a u16 and followed by an i32 Index, in that order.
        /// </summary>
        public PropertyID Property;
        public int Index;
    }

    #endregion Notifications
}
