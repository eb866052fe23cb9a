// Stand-in for the desktop host program's Greenglass server: it serves the host end point (this
// machine's files under the root folder, file dialogs answered on the console, process launch) and
// one pedal end point whose storage is a folder, over the protocol the framework's
// DesktopIntegrationManager speaks: frame u16 MessageID | i32 PayloadLength | payload, where the
// payload starts with u32 serial | i64 end-point handle.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Valvavel.Device.Greenglass;
using Valvavel.WebApp.Framework.Greenglass;
using FileMode = System.IO.FileMode;

namespace GreenglassHost
{
    /// <summary>An end point's file system: host paths as they are, device paths under its folder.</summary>
    internal sealed class EndPointFiles
    {
        public readonly long Handle;
        public readonly string Folder;
        public readonly Dictionary<PropertyID, object> Properties;

        public EndPointFiles(long handle, string folder, Dictionary<PropertyID, object> properties)
        {
            Handle = handle;
            Folder = folder;
            Properties = properties;
        }

        public string Map(string path)
        {
            if (Folder == null)
                return path;
            return Path.Combine(Folder, path.Replace('\\', '/').TrimStart('/'));
        }
    }

    internal sealed class HostServer
    {
        private const int FileDialogClosed = 3;
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly object _writeLock = new object();
        private readonly Dictionary<long, FileStream> _files = new Dictionary<long, FileStream>();
        private readonly EndPointFiles _host;
        private readonly HostOptions _options;
        private EndPointFiles _device;
        private long _nextHandle = 1;
        private long _nextDeviceHandle = 1;
        private Stream _stream;

        public HostServer(HostOptions options)
        {
            _options = options;
            _host = new EndPointFiles(0, null, HostProperties(options.Root));
            PlaceAudioTool((string)_host.Properties[PropertyID.CurrentAppPath]);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        public int Port { get; private set; }

        /// <summary>Raised when the client has asked to disconnect or has gone.</summary>
        public event Action Ended;

        /// <summary>
        /// Puts the audio tool where the app looks for it in the host's application folder
        /// (on this platform "Contents/Resources/Norm.app" below it): a launcher of the tool built beside the host.
        /// </summary>
        private static void PlaceAudioTool(string appFolder)
        {
            var folder = Path.Combine(appFolder, "Contents", "Resources");
            Directory.CreateDirectory(folder);
            var launcher = Path.Combine(folder, "Norm.app");
            File.WriteAllText(launcher, "#!/bin/sh\nexec dotnet \"" + Path.Combine(AppContext.BaseDirectory, "Norm.dll") + "\" \"$@\"\n");
            File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute);
        }

        private static Dictionary<PropertyID, object> HostProperties(string root)
        {
            Func<string, string> folder = name =>
            {
                var path = Path.Combine(root, name);
                Directory.CreateDirectory(path);
                return path;
            };
            return new Dictionary<PropertyID, object>
            {
                { PropertyID.EndPointFormatCode, 0 },
                { PropertyID.EndPointFormatVersion, 0 },
                { PropertyID.DoubleClickTime, 500 },
                { PropertyID.CurrentAppPath, folder("App") },
                { PropertyID.UserHomeFolderPath, root },
                { PropertyID.UserDocumentsFolderPath, folder("Documents") },
                { PropertyID.UserDesktopFolderPath, folder("Desktop") },
                { PropertyID.UserAppDataFolderPath, folder("AppData") },
                { PropertyID.UserMusicFolderPath, folder("Music") },
                { PropertyID.CommonAppDataFolderPath, folder("CommonAppData") },
                { PropertyID.AppsFolderPath, folder("Apps") },
                { PropertyID.TempFolderPath, folder("Temp") },
                { PropertyID.DirectorySeparator, Path.DirectorySeparatorChar.ToString() },
                { PropertyID.FileDialogDefaultFileName, string.Empty },
                { PropertyID.FileDialogFileNames, string.Empty },
                { PropertyID.Name, "Host" }
            };
        }

        private Dictionary<PropertyID, object> DeviceProperties()
        {
            var o = _options;
            Directory.CreateDirectory(Path.Combine(o.Device, "Internal"));
            Directory.CreateDirectory(Path.Combine(o.Device, "Update"));
            return new Dictionary<PropertyID, object>
            {
                { PropertyID.FamilyID, o.Family },
                { PropertyID.DeviceID, o.Product },
                { PropertyID.Name, "JamMan" },
                { PropertyID.Guid, o.DeviceGuid.ToString() },
                { PropertyID.FirmwareVersion, o.Firmware },
                { PropertyID.DirectorySeparator, "/" },
                { PropertyID.InternalPatchFolderPath, "/Internal" },
                { PropertyID.RemovablePatchFolderPath, "/SD" },
                { PropertyID.RemovableMediaIsPresent, o.CardIn ? 1 : 0 },
                { PropertyID.ChannelCount, o.Channels },
                { PropertyID.SampleRate, o.SampleRate },
                { PropertyID.BitDepth, o.Bits },
                { (PropertyID)0x8019, "/Update" }
            };
        }

        /// <summary>Stops listening: the port stays known, with nothing behind it.</summary>
        public void Stop()
        {
            _listener.Stop();
        }

        /// <summary>Accepts the plug-in's connection and serves it on a thread of its own.</summary>
        public void Serve()
        {
            new Thread(() =>
            {
                var client = _listener.AcceptTcpClient();
                client.NoDelay = true;
                _stream = client.GetStream();
                try
                {
                    ReadRequests(new BinaryReader(_stream));
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (Exception ex)
                {
                    Program.Print("[host] " + ex);
                }
                Ended?.Invoke();
            }) { IsBackground = true, Name = "Greenglass server" }.Start();
        }

        private void ReadRequests(BinaryReader reader)
        {
            while (true)
            {
                var id = (MessageID)reader.ReadUInt16();
                var length = reader.ReadInt32();
                var payload = new BinaryReader(new MemoryStream(reader.ReadBytes(length)));
                var serial = payload.ReadUInt32();
                if (id == MessageID.WhoAmIRequest)
                {
                    Send(MessageID.WhoAmIResponse, serial, 0, w => WriteProperties(w, _host.Properties));
                    if (_options.Device != null)
                        Plug();
                    continue;
                }
                var handle = payload.ReadInt64();
                var endPoint = handle == 0 ? _host : _device != null && _device.Handle == handle ? _device : null;
                try
                {
                    if (endPoint == null)
                        throw new IOException("No end point " + handle);
                    if (!Answer(id, serial, endPoint, payload))
                        return;
                }
                catch (Exception ex)
                {
                    Send(MessageID.FailureResponse, serial, handle, w => w.Write(ex.Message));
                }
            }
        }

        private void Success(uint serial, EndPointFiles endPoint)
        {
            Send(MessageID.SuccessResponse, serial, endPoint.Handle, null);
        }

        /// <summary>Does what the request asks and answers it; false once the client has said goodbye.</summary>
        private bool Answer(MessageID id, uint serial, EndPointFiles endPoint, BinaryReader r)
        {
            switch (id)
            {
                case MessageID.FileSystemEntryInfoRequest:
                    {
                        var path = r.ReadString();
                        var isFolder = r.ReadBoolean();
                        var local = endPoint.Map(path);
                        FileSystemInfo info = isFolder ? new DirectoryInfo(local) : new FileInfo(local);
                        Send(MessageID.FileSystemEntryInfoResponse, serial, endPoint.Handle, w =>
                        {
                            w.Write(info.Exists);
                            w.Write(path);
                            w.Write(info.Exists ? info.CreationTimeUtc.Ticks : 0L);
                            w.Write(info.Exists ? info.LastWriteTimeUtc.Ticks : 0L);
                            w.Write(info.Exists ? info.LastAccessTimeUtc.Ticks : 0L);
                            w.Write(info is FileInfo file && file.Exists ? file.Length : 0L);
                            w.Write(info.Exists && info.Attributes.HasFlag(FileAttributes.ReadOnly));
                            w.Write(info.Exists && info.Attributes.HasFlag(FileAttributes.Hidden));
                        });
                        return true;
                    }
                case MessageID.FileSystemEntrySetInfoRequest:
                    {
                        var local = endPoint.Map(r.ReadString());
                        var isFolder = r.ReadBoolean();
                        var readOnly = r.ReadBoolean();
                        var recursive = r.ReadBoolean();
                        var times = new[] { r.ReadInt64(), r.ReadInt64(), r.ReadInt64() };
                        var entries = new List<FileSystemInfo> { isFolder ? new DirectoryInfo(local) : new FileInfo(local) };
                        if (isFolder && recursive)
                            entries.AddRange(new DirectoryInfo(local).EnumerateFileSystemInfos("*", SearchOption.AllDirectories));
                        foreach (var entry in entries)
                        {
                            entry.Attributes = readOnly ? entry.Attributes | FileAttributes.ReadOnly : entry.Attributes & ~FileAttributes.ReadOnly;
                            if (entry == entries[0])
                            {
                                if (times[0] != 0) entry.CreationTimeUtc = new DateTime(times[0], DateTimeKind.Utc);
                                if (times[1] != 0) entry.LastWriteTimeUtc = new DateTime(times[1], DateTimeKind.Utc);
                                if (times[2] != 0) entry.LastAccessTimeUtc = new DateTime(times[2], DateTimeKind.Utc);
                            }
                        }
                        Success(serial, endPoint);
                        return true;
                    }
                case MessageID.FileSystemEntryCreateRequest:
                    {
                        var local = endPoint.Map(r.ReadString());
                        var overwrite = r.ReadBoolean();
                        if (r.ReadBoolean())
                            Directory.CreateDirectory(local);
                        else
                            new FileStream(local, overwrite ? FileMode.Create : FileMode.CreateNew).Dispose();
                        Success(serial, endPoint);
                        return true;
                    }
                case MessageID.FileSystemEntryMoveRequest:
                    {
                        var source = endPoint.Map(r.ReadString());
                        var target = endPoint.Map(r.ReadString());
                        var copy = r.ReadBoolean();
                        var overwrite = r.ReadBoolean();
                        if (r.ReadBoolean())
                            MoveFolder(source, target, copy, overwrite);
                        else if (copy)
                            File.Copy(source, target, overwrite);
                        else
                            File.Move(source, target, overwrite);
                        Success(serial, endPoint);
                        return true;
                    }
                case MessageID.FileSystemEntryDeleteRequest:
                    {
                        var local = endPoint.Map(r.ReadString());
                        var isFolder = r.ReadBoolean();
                        var recursive = r.ReadBoolean();
                        if (isFolder)
                            Directory.Delete(local, recursive);
                        else if (File.Exists(local))
                            File.Delete(local);
                        else
                            throw new FileNotFoundException("The file does not exist: " + local);
                        Success(serial, endPoint);
                        return true;
                    }
                case MessageID.FileOpenRequest:
                    {
                        var local = endPoint.Map(r.ReadString());
                        var access = (FileAccess)r.ReadInt32();
                        var mode = r.ReadInt32() == 0 ? FileMode.Create : FileMode.Open;
                        var stream = new FileStream(local, mode, access, FileShare.ReadWrite | FileShare.Delete);
                        long handle;
                        lock (_files)
                            _files[handle = _nextHandle++] = stream;
                        Send(MessageID.FileOpenResponse, serial, endPoint.Handle, w =>
                        {
                            w.Write(handle);
                            w.Write(stream.Length);
                        });
                        return true;
                    }
                case MessageID.FileReadRequest:
                    {
                        var stream = OpenFile(r.ReadInt64());
                        var data = new byte[r.ReadInt32()];
                        var count = stream.ReadAtLeast(data, data.Length, false);
                        Send(MessageID.FileReadResponse, serial, endPoint.Handle, w =>
                        {
                            w.Write(count);
                            w.Write(data, 0, count);
                        });
                        return true;
                    }
                case MessageID.FileWriteRequest:
                    {
                        var stream = OpenFile(r.ReadInt64());
                        var data = r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position));
                        stream.Write(data, 0, data.Length);
                        stream.Flush();
                        Success(serial, endPoint);
                        return true;
                    }
                case MessageID.FileSeekRequest:
                    {
                        var stream = OpenFile(r.ReadInt64());
                        var offset = r.ReadInt64();
                        stream.Seek(offset, (SeekOrigin)r.ReadInt32());
                        Success(serial, endPoint);
                        return true;
                    }
                case MessageID.FileCloseRequest:
                    {
                        var handle = r.ReadInt64();
                        OpenFile(handle).Dispose();
                        lock (_files)
                            _files.Remove(handle);
                        Success(serial, endPoint);
                        return true;
                    }
                case MessageID.FolderContentsRequest:
                    {
                        var folder = new DirectoryInfo(endPoint.Map(r.ReadString()));
                        var files = folder.GetFiles().Select(f => f.Name).ToArray();
                        var folders = folder.GetDirectories().Select(d => d.Name).ToArray();
                        Send(MessageID.FolderContentsResponse, serial, endPoint.Handle, w =>
                        {
                            WriteStrings(w, files);
                            WriteStrings(w, folders);
                        });
                        return true;
                    }
                case MessageID.GetPropertiesRequest:
                    Send(MessageID.GetPropertiesResponse, serial, endPoint.Handle, w => WriteProperties(w, endPoint.Properties));
                    return true;
                case MessageID.SetPropertyRequest:
                    {
                        var property = (PropertyID)r.ReadUInt16();
                        endPoint.Properties[property] = ReadValue(r, property);
                        Success(serial, endPoint);
                        return true;
                    }
                case MessageID.IssueCommandRequest:
                    {
                        var command = (CommandID)r.ReadUInt16();
                        Success(serial, endPoint);
                        if (command == CommandID.ShowOpenFileDialog || command == CommandID.ShowSaveFileDialog)
                            new Thread(() => FileDialog(command == CommandID.ShowOpenFileDialog)) { IsBackground = true }.Start();
                        else
                            Program.Print("[host] command " + command);
                        return true;
                    }
                case MessageID.ProcessLaunchRequest:
                    {
                        var fileName = r.ReadString();
                        var arguments = ReadStrings(r);
                        r.ReadBoolean();
                        Launch(fileName, arguments, endPoint, serial);
                        return true;
                    }
                case MessageID.EndPointDisconnectRequest:
                    Success(serial, endPoint);
                    if (endPoint != _host)
                        return true;
                    Program.Print("[host] the plug-in closed the connection");
                    _stream.Close();
                    return false;
                default:
                    throw new NotSupportedException("Unknown request " + id);
            }
        }

        private FileStream OpenFile(long handle)
        {
            lock (_files)
            {
                FileStream stream;
                if (!_files.TryGetValue(handle, out stream))
                    throw new IOException("Unknown file handle " + handle);
                return stream;
            }
        }

        private static void MoveFolder(string source, string target, bool copy, bool overwrite)
        {
            if (Directory.Exists(target))
            {
                if (!overwrite)
                    throw new IOException("The folder already exists: " + target);
                Directory.Delete(target, true);
            }
            if (!copy)
            {
                Directory.Move(source, target);
                return;
            }
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            foreach (var folder in Directory.GetDirectories(source))
                MoveFolder(folder, Path.Combine(target, Path.GetFileName(folder)), true, false);
        }

        /// <summary>
        /// Starts the program, answers with its handle and then reports its end; a web address is
        /// printed (no browser runs here) and nothing is started (handle 0).
        /// </summary>
        private void Launch(string fileName, string[] arguments, EndPointFiles endPoint, uint serial)
        {
            if (fileName.StartsWith("http://") || fileName.StartsWith("https://"))
            {
                Program.Print("[host] open " + fileName);
                Send(MessageID.ProcessLaunchResponse, serial, endPoint.Handle, w => w.Write(0L));
                return;
            }
            var start = new ProcessStartInfo(fileName, string.Join(" ", arguments ?? new string[0])) { UseShellExecute = false };
            // A downloaded file that is not executable is opened as the shell would: run as a script.
            if (File.Exists(fileName) && (File.GetUnixFileMode(fileName) & UnixFileMode.UserExecute) == 0)
                start = new ProcessStartInfo("/bin/sh", "\"" + fileName + "\" " + start.Arguments) { UseShellExecute = false };
            var process = Process.Start(start);
            var handle = Interlocked.Increment(ref _nextHandle);
            Program.Print("[host] launched " + fileName);
            Send(MessageID.ProcessLaunchResponse, serial, endPoint.Handle, w => w.Write(handle));
            new Thread(() =>
            {
                process.WaitForExit();
                Notify(MessageID.ProcessTerminatedNotification, endPoint.Handle, w =>
                {
                    w.Write(handle);
                    w.Write(process.ExitCode);
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Shows the dialog on the console: the answer is the chosen file paths, separated by '|'
        /// for an open dialog, or an empty line to cancel. An open dialog without multi-select
        /// takes the first path only.
        /// </summary>
        private void FileDialog(bool open)
        {
            var caption = _host.Properties.TryGetValue(PropertyID.FileDialogCaption, out var c) ? c : string.Empty;
            // The dialog window takes a moment to open, as on the desktop; the plug-in meanwhile
            // takes the command's answer and starts listening for the dialog's result.
            Thread.Sleep(250);
            var answer = (Program.Ask((open ? "[OpenFileDialog] " : "[SaveFileDialog] ") + caption + "\n" +
                (open ? "[answer: file paths separated by |, or empty to cancel]" : "[answer: file path, or empty to cancel]")) ?? string.Empty).Trim();
            string names = answer;
            if (open && answer.Length > 0)
            {
                var paths = answer.Split('|').Select(p => p.Trim()).ToArray();
                if (!(_host.Properties.TryGetValue(PropertyID.FileDialogAllowMultiselect, out var multiselect) && multiselect is int m && m != 0))
                    paths = paths.Take(1).ToArray();
                names = Path.GetDirectoryName(paths[0]) + "|" + string.Join("|", paths.Select(Path.GetFileName));
            }
            _host.Properties[PropertyID.FileDialogFileNames] = names;
            Notify(MessageID.PropertyChangedNotification, 0, w =>
            {
                w.Write(0);
                w.Write((ushort)PropertyID.FileDialogFileNames);
                w.Write(names);
            });
            if (!open)
                Notify(MessageID.EventNotification, 0, w =>
                {
                    w.Write((ushort)FileDialogClosed);
                    w.Write(0L);
                });
        }

        #region Console commands

        /// <summary>The pedal is connected: a new end point is announced.</summary>
        public void Plug()
        {
            _device = new EndPointFiles(_nextDeviceHandle++, _options.Device, DeviceProperties());
            Notify(MessageID.EndPointConnectedNotification, _device.Handle, null);
        }

        public void Unplug()
        {
            if (_device == null)
                return;
            Notify(MessageID.EndPointDisconnectedNotification, _device.Handle, null);
            _device = null;
        }

        /// <summary>The SD card is taken out or put in.</summary>
        public void Card(bool present)
        {
            _options.CardIn = present;
            if (_device == null)
                return;
            _device.Properties[PropertyID.RemovableMediaIsPresent] = present ? 1 : 0;
            Notify(MessageID.PropertyChangedNotification, _device.Handle, w =>
            {
                w.Write(0);
                w.Write((ushort)PropertyID.RemovableMediaIsPresent);
                w.Write(present ? 1 : 0);
            });
        }

        /// <summary>The user closes the host window.</summary>
        public void Close()
        {
            Notify(MessageID.EndPointWantsToDisconnectNotification, 0, null);
        }

        /// <summary>Desktop files dragged onto the window and dropped at the point.</summary>
        public void Drop(int x, int y, string[] files)
        {
            foreach (var action in new[] { DragDropAction.Start, DragDropAction.Drag, DragDropAction.Drop })
                Notify(MessageID.FileDragDropNotification, 0, w =>
                {
                    w.Write((byte)action);
                    w.Write(x);
                    w.Write(y);
                    WriteStrings(w, files);
                });
        }

        #endregion

        #region Encoding

        private void Notify(MessageID id, long handle, Action<BinaryWriter> body)
        {
            Send(id, 0, handle, body);
        }

        private void Send(MessageID id, uint serial, long handle, Action<BinaryWriter> body)
        {
            var payload = new MemoryStream();
            var w = new BinaryWriter(payload);
            w.Write(serial);
            w.Write(handle);
            body?.Invoke(w);
            w.Flush();
            var frame = new MemoryStream();
            var f = new BinaryWriter(frame);
            f.Write((ushort)id);
            f.Write((int)payload.Length);
            f.Write(payload.ToArray());
            f.Flush();
            lock (_writeLock)
            {
                if (_stream == null)
                    return;
                try
                {
                    _stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private static void WriteStrings(BinaryWriter w, string[] values)
        {
            w.Write(values == null ? -1 : values.Length);
            foreach (var value in values ?? new string[0])
                w.Write(value ?? string.Empty);
        }

        private static string[] ReadStrings(BinaryReader r)
        {
            var count = r.ReadInt32();
            return count < 0 ? null : Enumerable.Range(0, count).Select(_ => r.ReadString()).ToArray();
        }

        private static object ReadValue(BinaryReader r, PropertyID property)
        {
            return (ushort)property < 0x8000 ? (object)r.ReadInt32() : r.ReadString();
        }

        private static void WriteProperties(BinaryWriter w, Dictionary<PropertyID, object> properties)
        {
            w.Write(properties.Count);
            foreach (var p in properties)
            {
                w.Write((ushort)p.Key);
                if ((ushort)p.Key < 0x8000)
                    w.Write(Convert.ToInt32(p.Value));
                else
                    w.Write((string)p.Value ?? string.Empty);
            }
        }

        #endregion
    }
}
