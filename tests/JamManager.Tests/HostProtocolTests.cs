using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Silverlight.Hosting;
using Valvavel.WebApp.Framework.Greenglass;
using Xunit;
using FileMode = Valvavel.WebApp.Framework.Greenglass.FileMode;

namespace JamManager.Tests
{
    /// <summary>The host stand-in started as a process, with the framework's client connected to it.</summary>
    public sealed class ConnectedHost : IDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory("host").FullName;
        public readonly string Device;
        private readonly Process _host;

        public ConnectedHost()
        {
            // The pedal's files live in a folder inside the same temp root, so one temp folder
            // holds everything a run writes.
            Device = Path.Combine(Root, "Pedal");
            _host = TestPrograms.StartHost("--root", Root, "--device", Device, "--no-plugin");
            var port = TestPrograms.WaitForLine(_host, "listening on 127.0.0.1 port ").Split(' ').Last();
            PlugIn.Start(() => new Application(), new Dictionary<string, string> { { "port", port } });
            var manager = new TaskCompletionSource<DesktopIntegrationManager>();
            // The manager is read inside PlugIn.Invoke and handed back through a
            // TaskCompletionSource. Task.Result then blocks the constructor until that invoked
            // call has run.
            PlugIn.Invoke(() => manager.SetResult(DesktopIntegrationManager.Instance));
            Manager = manager.Task.Result;
            // Tests may only begin once the manager is initialized and has seen at least one
            // device. PedalFiles then calls Single, which throws unless there is exactly one
            // device end point.
            TestPrograms.WaitUntil(() => Manager.IsInitialized && Manager.DeviceEndPoints.Any());
        }

        public DesktopIntegrationManager Manager { get; private set; }
        public FileSystem HostFiles { get { return Manager.HostEndPoint.FileSystem; } }
        public FileSystem PedalFiles { get { return Manager.DeviceEndPoints.Single().FileSystem; } }

        public void Dispose()
        {
            // Only the host process is ended here; the temp Root folder stays on disk.
            _host.Kill();
        }
    }

    /// <summary>
    /// The name must match the [Collection("Host")] attribute on the test classes. All of them get
    /// the same ConnectedHost instance, and xUnit does not run tests of one collection in parallel.
    /// </summary>
    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<ConnectedHost>
    {
    }

    [Collection("Host")]
    public class HostProtocolTests
    {
        private readonly ConnectedHost _host;

        public HostProtocolTests(ConnectedHost host)
        {
            _host = host;
        }

        /// <summary>Calls an asynchronous operation with its callbacks and waits for the outcome.</summary>
        internal static T Call<T>(Action<Action<T>, Action<Exception>> operation)
        {
            var outcome = new TaskCompletionSource<T>();
            // Both callbacks use TrySet, so only the first outcome counts and any later callback
            // is ignored instead of throwing.
            operation(v => outcome.TrySetResult(v), e => outcome.TrySetException(e));
            // A call that never answers fails the test after 20 seconds. If the failure callback
            // ran, Result throws an AggregateException wrapping the error, which is why callers
            // assert with ThrowsAny<Exception>.
            Assert.True(outcome.Task.Wait(TimeSpan.FromSeconds(20)), "no answer");
            return outcome.Task.Result;
        }

        internal static void Call(Action<Action, Action<Exception>> operation)
        {
            // The void form reuses the generic one by completing with a dummy true.
            Call<bool>((done, fail) => operation(() => done(true), fail));
        }

        private static AsyncFileStream Open(FileSystem files, string path, FileAccess access, FileMode mode)
        {
            return Call<AsyncFileStream>((done, fail) => files.OpenFileAsync(path, access, mode, done, fail, null));
        }

        private static byte[] Read(AsyncFileStream stream, int count)
        {
            var buffer = new byte[count];
            // The read callback reports how many bytes arrived, which may be fewer than count.
            // Only those bytes are returned, so one call does not guarantee count bytes.
            var read = Call<int>((done, fail) => stream.Read(buffer, 0, count, (s, b, o, n) => done(n), (s, e) => fail(e)));
            return buffer.Take(read).ToArray();
        }

        [Fact]
        public void FilesAreWrittenReadSoughtAndListedOnTheHost()
        {
            var files = _host.HostFiles;
            var folder = Path.Combine(_host.Root, "Documents", "Made");
            Call((done, fail) => files.CreateFolderAsync(folder, false, done, fail, null));
            Assert.True(Directory.Exists(folder));

            // Byte i is (i * 7) truncated to a byte; for example, i = 40 gives 280, which becomes
            // 24. The varying pattern makes a misplaced offset or a dropped block show up in the
            // comparison.
            var data = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray();
            var path = Path.Combine(folder, "big.bin");
            var writer = Open(files, path, FileAccess.Write, FileMode.CreateOrTruncate);
            // Write reports how many bytes it wrote, and the test expects all 20000. Close must
            // finish before the file is compared on the real disk.
            Assert.Equal(20000, Call<int>((done, fail) => writer.Write(data, 0, data.Length, (s, n) => done(n), (s, e) => fail(e), null)));
            Call((done, fail) => writer.Close(s => done(), (s, e) => fail(e), null));
            Assert.Equal(data, File.ReadAllBytes(path));

            var reader = Open(files, path, FileAccess.Read, FileMode.OpenExisting);
            Assert.Equal(data, Read(reader, 20000));
            // After the whole file has been read, the test seeks back to 12345. The next 100 bytes
            // must be data[12345] through data[12444].
            Call((done, fail) => reader.Seek(12345, SeekOrigin.Begin, s => done(), (s, e) => fail(e), null));
            Assert.Equal(data.Skip(12345).Take(100), Read(reader, 100));
            Call((done, fail) => reader.Close(s => done(), (s, e) => fail(e), null));

            // Listing the parent folder must show the folder created above among its subfolders,
            // and the folder itself must list only the written file.
            var contents = Call<FolderContents>((done, fail) => files.GetFolderContentsAsync(Path.Combine(_host.Root, "Documents"), done, fail, null));
            Assert.Contains("Made", contents.SubfolderNames);
            var listed = Call<FolderContents>((done, fail) => files.GetFolderContentsAsync(folder, done, fail, null));
            Assert.Equal(new[] { "big.bin" }, listed.FileNames);

            // Asking for information about a missing file succeeds and returns Exists false with
            // the full path. Opening the same path with OpenExisting must fail instead.
            var missing = Call<AsyncFile>((done, fail) => files.GetFileInfoAsync(Path.Combine(folder, "none.bin"), done, fail, null));
            Assert.False(missing.Exists);
            Assert.Equal(Path.Combine(folder, "none.bin"), missing.FullName);
            Assert.ThrowsAny<Exception>(() => Open(files, Path.Combine(folder, "none.bin"), FileAccess.Read, FileMode.OpenExisting));
        }

        [Fact]
        public void AFileIsCopiedFromTheHostToThePedalThenMovedAndDeleted()
        {
            // Here the pattern is i % 251, so the values 0 to 250 repeat throughout the 9000
            // bytes.
            var data = Enumerable.Range(0, 9000).Select(i => (byte)(i % 251)).ToArray();
            var source = Path.Combine(_host.Root, "Documents", "loop.wav");
            File.WriteAllBytes(source, data);
            var pedal = _host.PedalFiles;
            Call((done, fail) => pedal.CreateFolderAsync("/Internal/Patch01", false, done, fail, null));

            // The copy goes from the host end point to the pedal end point with overwrite set to
            // true, and the source must remain in place.
            Call((done, fail) => FileSystem.CopyFileAsync(_host.HostFiles, source, pedal, "/Internal/Patch01/phrase.wav", true, done, fail, null));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_host.Device, "Internal", "Patch01", "phrase.wav")));
            Assert.True(File.Exists(source));
            // The source is shrunk to three bytes. The copy with overwrite false must then fail
            // and leave the earlier pedal copy unchanged.
            File.WriteAllBytes(source, new byte[] { 1, 2, 3 });
            Assert.ThrowsAny<Exception>(() => Call((done, fail) => FileSystem.CopyFileAsync(_host.HostFiles, source, pedal, "/Internal/Patch01/phrase.wav", false, done, fail, null)));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_host.Device, "Internal", "Patch01", "phrase.wav")));

            // The move is within the pedal, and afterwards only the new name exists on disk.
            Call((done, fail) => pedal.MoveFileAsync("/Internal/Patch01/phrase.wav", "/Internal/Patch01/moved.wav", false, done, fail, null));
            Assert.True(File.Exists(Path.Combine(_host.Device, "Internal", "Patch01", "moved.wav")));
            Assert.False(File.Exists(Path.Combine(_host.Device, "Internal", "Patch01", "phrase.wav")));

            Call((done, fail) => pedal.DeleteFileAsync("/Internal/Patch01/moved.wav", done, fail, null));
            Assert.Empty(Directory.GetFiles(Path.Combine(_host.Device, "Internal", "Patch01")));
        }

        [Fact]
        public void SocketReadsWaitForTheirOwnDataAndReportSocketErrors()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                client.Connect((IPEndPoint)listener.LocalEndpoint);
                var peer = listener.AcceptSocket();
                listener.Stop();
                // A 200 ms read timeout makes the first read fail quickly, because the peer has
                // sent nothing yet.
                var stream = new SocketStream(client) { ReadTimeout = 200 };
                var buffer = new byte[1];
                Assert.Throws<TimeoutException>(() => stream.Read(buffer, 0, 1));
                peer.Send(new byte[] { 1 }); // taken by the read that timed out
                // The pause gives the timed-out read time to take byte 1. The next Read must
                // therefore wait for byte 2, which is sent 200 ms later, rather than returning the
                // earlier byte.
                Thread.Sleep(200);
                Task.Delay(200).ContinueWith(t => peer.Send(new byte[] { 2 }));
                stream.ReadTimeout = 5000;
                Assert.Equal(1, stream.Read(buffer, 0, 1));
                Assert.Equal(2, buffer[0]);

                // The asynchronous pair behaves the same way: EndRead blocks until byte 3 arrives
                // 200 ms after BeginRead.
                var pending = stream.BeginRead(buffer, 0, 1, null, null);
                Task.Delay(200).ContinueWith(t => peer.Send(new byte[] { 3 }));
                Assert.Equal(1, stream.EndRead(pending));
                Assert.Equal(3, buffer[0]);

                pending = stream.BeginRead(buffer, 0, 1, null, null);
                // Lingering with a zero timeout makes Close send a TCP reset instead of a normal
                // shutdown. The pending read must therefore surface a SocketException rather than
                // returning 0 bytes.
                peer.LingerState = new LingerOption(true, 0);
                peer.Close(); // a reset
                Assert.Throws<SocketException>(() => stream.EndRead(pending));
            }
        }

        [Fact]
        public void ALaunchedProcessReportsItsExitCode()
        {
            var host = _host.Manager.HostEndPoint;
            var ended = new TaskCompletionSource<ProcessTerminatedEventArgs>();
            EventHandler<ProcessTerminatedEventArgs> handler = (s, e) => ended.TrySetResult(e);
            // The handler is attached before the launch so that a process which ends quickly is
            // not missed. It is removed in finally because the host end point is shared through
            // the fixture.
            host.ProcessTerminated += handler;
            try
            {
                // The launch returns a non-zero handle. The ProcessTerminated event must then
                // carry that same handle and the shell's exit code of 3.
                var handle = Call<long>((done, fail) => host.LaunchProcessAsync("/bin/sh", new[] { "-c", "\"exit 3\"" }, false, done, fail, null));
                Assert.NotEqual(0, handle);
                Assert.True(ended.Task.Wait(TimeSpan.FromSeconds(20)));
                Assert.Equal(handle, ended.Task.Result.Handle);
                Assert.Equal(3, ended.Task.Result.ExitCode);
            }
            finally
            {
                host.ProcessTerminated -= handler;
            }
        }
    }
}
