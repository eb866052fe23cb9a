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
}
