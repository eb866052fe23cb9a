using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace JamManager.Tests
{
    /// <summary>Starts the stand-in programs as a user does and reads what they print.</summary>
    public static class TestPrograms
    {
        private static readonly ConcurrentDictionary<Process, BlockingCollection<string>> _output = new ConcurrentDictionary<Process, BlockingCollection<string>>();

        public static string RepositoryRoot
        {
            get
            {
                var folder = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(folder, "JamManager.sln")))
                    folder = Path.GetDirectoryName(folder);
                return folder;
            }
        }

        /// <summary>The host stand-in, built beside the tests in the same configuration.</summary>
        public static Process StartHost(params string[] arguments)
        {
            var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            var dll = Path.Combine(RepositoryRoot, "stubs", "GreenglassHost", "bin", configuration, "net10.0", "GreenglassHost.dll");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(dll);
            foreach (var argument in arguments)
                start.ArgumentList.Add(argument);
            var process = Process.Start(start);
            var lines = new BlockingCollection<string>();
            _output[process] = lines;
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null)
                    lines.Add(e.Data);
            };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>The next line the program prints, or null once it has ended.</summary>
        internal static string NextLine(Process process)
        {
            string line;
            var lines = _output[process];
            while (!lines.TryTake(out line, 100))
                if (process.HasExited && lines.Count == 0)
                    return null;
            return line;
        }

        /// <summary>Waits for a printed line that contains the text, and returns it.</summary>
        public static string WaitForLine(Process process, string text, int seconds = 30)
        {
            var lines = _output[process];
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            string line;
            while (lines.TryTake(out line, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
                if (line.Contains(text))
                    return line;
            throw new TimeoutException("The program did not print: " + text);
        }

        /// <summary>The program as its user runs it: the host stand-in with the app, driven on its console.</summary>
        public static AppSession StartApp(params string[] arguments)
        {
            return new AppSession(StartHost(arguments));
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// A running program: lines are typed on its console and what it prints is kept, so that a
    /// test waits for a line wherever it comes.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _transcript = new List<string>();

        internal AppSession(Process process)
        {
            _process = process;
            new Thread(() =>
            {
                string line;
                try
                {
                    while ((line = TestPrograms.NextLine(process)) != null)
                        lock (_transcript)
                        {
                            _transcript.Add(line);
                            Monitor.PulseAll(_transcript);
                        }
                }
                catch (InvalidOperationException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public string Transcript
        {
            get { lock (_transcript) return string.Join("\n", _transcript); }
        }

        /// <summary>Waits until the file holds the text (the program writes it in the background).</summary>
        public static string WaitForFile(string path, string text, int seconds = 30)
        {
            string content = null;
            TestPrograms.WaitUntil(() => File.Exists(path) && (content = File.ReadAllText(path)).Contains(text), seconds);
            return content;
        }

        public bool HasExited
        {
            get { return _process.WaitForExit(30000); }
        }

        /// <summary>How many lines the program has printed with the text.</summary>
        public int Count(string text)
        {
            lock (_transcript)
                return _transcript.Count(l => l.Contains(text));
        }

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits until the program has printed a line with the text as often as asked, and returns the last such line.</summary>
        public string WaitFor(string text, int occurrence = 1, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (_transcript)
            {
                while (true)
                {
                    var found = _transcript.Where(l => l.Contains(text)).ToList();
                    if (found.Count >= occurrence)
                        return found[occurrence - 1];
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("The program did not print: " + text + "\n" + string.Join("\n", _transcript));
                    Monitor.Wait(_transcript, left);
                }
            }
        }

        /// <summary>The screen as the show command prints it.</summary>
        public string Show()
        {
            int shown;
            lock (_transcript)
                shown = _transcript.Count(l => l.EndsWith("[end]"));
            Send("show");
            WaitFor("[end]", shown + 1);
            lock (_transcript)
            {
                var end = _transcript.FindLastIndex(l => l.EndsWith("[end]"));
                var start = _transcript.FindLastIndex(end - 1, l => l.EndsWith("[end]"));
                return string.Join("\n", _transcript.Skip(start + 1).Take(end - start));
            }
        }

        /// <summary>Looks at the screen until it shows the text (the program may still be working).</summary>
        public string ShowUntil(string text, int seconds = 30)
        {
            return ShowUntil(screen => screen.Contains(text), "the screen does not show: " + text, seconds);
        }

        /// <summary>Looks at the screen until it no longer shows the text.</summary>
        public string ShowUntilGone(string text, int seconds = 30)
        {
            return ShowUntil(screen => !screen.Contains(text), "the screen still shows: " + text, seconds);
        }

        public string ShowUntil(Func<string, bool> condition, string failure, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var screen = Show();
                if (condition(screen))
                    return screen;
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException(failure + "\n" + screen);
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
        }
    }
}
