/*
 * Starts the program twice on one temp root. The first start must create the library database and
 * temp folder without a backup. The second must keep a ".bak" copy and show no message box. A
 * third test starts the program with nothing listening and checks that the connection failure
 * appears only after five seconds and that no library file is created.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace JamManager.Tests
{
    /// <summary>J1: the program starts and connects to the host.</summary>
    public class StartTests
    {
        [Fact]
        public void TheProgramStartsWithItsLibraryAndShowsTheTreeWithThePedal()
        {
            var root = Directory.CreateTempSubdirectory("start").FullName;
            var library = Path.Combine(root, "AppData", "Valvavel", "JamManager", "Local.jammanlib");
            using (var app = TestPrograms.StartApp("--root", root, "--device", Path.Combine(root, "Pedal")))
            {
                app.WaitFor("[host] command ShowMainWindow");
                var screen = app.ShowUntil("    [tree] Internal");
                Assert.Contains("[tree] JamLists", screen);
                Assert.Contains("[tree] Devices\n  [tree] JamMan (JamMan Stereo)\n    [tree] Internal", screen);
                Assert.True(Directory.Exists(Path.Combine(root, "Temp", "JamManager")));
                Assert.True(File.Exists(library));
                // The first start has no earlier database, so no backup exists yet.
                Assert.False(File.Exists(library + ".bak"));

                app.Send("close");
                Assert.True(app.HasExited);
            }

            using (var app = TestPrograms.StartApp("--root", root, "--device", Path.Combine(root, "Pedal")))
            {
                app.WaitFor("[host] command ShowMainWindow");
                app.ShowUntil("[tree] Library");
                // On the second start the existing database has been copied to ".bak".
                Assert.True(File.Exists(library + ".bak"));
                Assert.DoesNotContain("[MessageBox]", app.Transcript);
            }
        }

        [Fact]
        public void WithNothingListeningTheConnectionFailureAppearsAfterFiveSeconds()
        {
            var root = Directory.CreateTempSubdirectory("start").FullName;
            var clock = Stopwatch.StartNew();
            using (var app = TestPrograms.StartApp("--root", root, "--no-serve"))
            {
                app.WaitFor("[MessageBox] Connection Failure");
                // Only a lower bound is checked, so the failure must not appear before five
                // seconds.
                Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(5));
                Assert.False(File.Exists(Path.Combine(root, "AppData", "Valvavel", "JamManager", "Local.jammanlib")));
            }
        }
    }
}
