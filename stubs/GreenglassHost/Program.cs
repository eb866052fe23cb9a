// Stand-in for the desktop host program: it serves the plug-in over the Greenglass protocol on this
// machine, and its console is the user's: one command a line, and the answers to its dialogs.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace GreenglassHost
{
    internal sealed class HostOptions
    {
        public string Root;
        public string Device;
        public int Family = 0x5D;
        public int Product = 0x03;
        public int Firmware = 0x1002;
        public Guid DeviceGuid = new Guid("6A0C1E52-3B1D-4F57-9D0A-2C64B7E1F001");
        public bool CardIn = true;
        public bool Serve = true;
        public bool PlugIn = true;
        public string Feed;
        public int Channels = 2;
        public int SampleRate = 44100;
        public int Bits = 16;

        public static HostOptions Parse(string[] args)
        {
            var o = new HostOptions();
            for (int i = 0; i < args.Length; i++)
            {
                Func<string> next = () => args[++i];
                switch (args[i])
                {
                    case "--root": o.Root = Path.GetFullPath(next()); break;
                    case "--device": o.Device = Path.GetFullPath(next()); break;
                    case "--product": o.Product = Number(next()); break;
                    case "--firmware": o.Firmware = Number(next()); break;
                    case "--card": o.CardIn = next() == "in"; break;
                    case "--no-serve": o.Serve = false; break;
                    case "--no-plugin": o.PlugIn = false; break;
                    case "--feed": o.Feed = Path.GetFullPath(next()); break;
                    case "--format":
                        var f = next().Split(',').Select(Number).ToArray();
                        o.Channels = f[0];
                        o.SampleRate = f[1];
                        o.Bits = f[2];
                        break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            if (o.Root == null)
                throw new ArgumentException("usage: GreenglassHost --root <folder> [--device <folder>] [--product N] [--firmware 0xNNNN] [--card in|out] [--format ch,rate,bits] [--no-serve] [--no-plugin] [--feed <folder>]");
            Directory.CreateDirectory(o.Root);
            return o;
        }

        private static int Number(string text)
        {
            return text.StartsWith("0x") ? int.Parse(text.Substring(2), NumberStyles.HexNumber) : int.Parse(text);
        }
    }

    internal static class Program
    {
        private static readonly BlockingCollection<string> _answers = new BlockingCollection<string>();
        private static int _waiting;

        public static void Print(string line)
        {
            Silverlight.Hosting.PlugIn.Output.WriteLine(line);
        }

        /// <summary>Shows the prompt and waits for the user's next line, which answers it; null once input ended.</summary>
        public static string Ask(string prompt)
        {
            Interlocked.Increment(ref _waiting);
            Print(prompt);
            string answer;
            return _answers.TryTake(out answer, Timeout.Infinite) ? answer : null;
        }

        /// <summary>Takes the line as the answer to a prompt that waits for one, if there is such a prompt.</summary>
        private static bool Answer(string line)
        {
            int waiting;
            do
            {
                waiting = Volatile.Read(ref _waiting);
                if (waiting == 0)
                    return false;
            }
            while (Interlocked.CompareExchange(ref _waiting, waiting - 1, waiting) != waiting);
            _answers.Add(line);
            return true;
        }

        private static int Main(string[] args)
        {
            HostOptions options;
            try
            {
                options = HostOptions.Parse(args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
            // The plug-in's isolated storage lives with the host's folders.
            if (Environment.GetEnvironmentVariable("SILVERLIGHT_ISOLATED_STORAGE") == null)
                Environment.SetEnvironmentVariable("SILVERLIGHT_ISOLATED_STORAGE", Path.Combine(options.Root, "IsolatedStorage"));
            var server = new HostServer(options);
            server.Ended += () => Environment.Exit(0);
            if (options.Serve)
            {
                server.Serve();
                Print("[host] listening on 127.0.0.1 port " + server.Port);
            }
            else
            {
                Print("[host] not serving; the plug-in is given port " + server.Port + ", where nothing listens");
                server.Stop();
            }
            if (options.PlugIn)
            {
                // The plug-in's web requests go to the update feed stand-in.
                var feed = new UpdateFeed(options.Feed);
                Environment.SetEnvironmentVariable("http_proxy", feed.ProxyAddress);
                PlugInConsole.Start(server.Port);
            }

            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (Answer(line))
                    continue;
                try
                {
                    Execute(server, line.Trim(), options.PlugIn);
                }
                catch (Exception ex)
                {
                    Print("[host] " + ex.Message);
                }
            }
            _answers.CompleteAdding();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static void Execute(HostServer server, string line, bool plugIn)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            if (PlugInConsole.IsCommand(words[0]))
            {
                PlugInConsole.Execute(words, () => Volatile.Read(ref _waiting) > 0);
                return;
            }
            switch (words[0])
            {
                case "close": server.Close(); break;
                case "unplug": server.Unplug(); break;
                case "plug": server.Plug(); break;
                case "card": server.Card(words[1] == "in"); break;
                case "drop":
                    if (plugIn)
                    {
                        var point = PlugInConsole.PointOf(words[1]);
                        server.Drop((int)point.X, (int)point.Y, words.Skip(2).ToArray());
                    }
                    else
                        server.Drop(int.Parse(words[1]), int.Parse(words[2]), words.Skip(3).ToArray());
                    break;
                default: Print("[host] unknown command: " + words[0]); break;
            }
        }
    }
}
