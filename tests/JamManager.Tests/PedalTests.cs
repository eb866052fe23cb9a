/*
 * Runs the program against a pedal folder built by NewPedal, with loops in Internal slots 1 and 3,
 * the second having an empty name. The tests check from the screen text how banks and rows load,
 * how card and connection changes show, how panes open and filter, and what About reports. Row
 * returns the first screen line for a given row number.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace JamManager.Tests
{
    /// <summary>J3, J24, J2, J22: the pedal, browsing and About.</summary>
    public class PedalTests
    {
        private static string NewPedal(out string root)
        {
            root = Directory.CreateTempSubdirectory("pedal").FullName;
            var pedal = Path.Combine(root, "Pedal");
            TestFiles.WritePedalLoop(Path.Combine(pedal, "Internal"), 1, "Groove", 2.0);
            // The loop in slot 3 has an empty name, so the grid shows the generated name "Loop3".
            TestFiles.WritePedalLoop(Path.Combine(pedal, "Internal"), 3, "", 1.5);
            return pedal;
        }

        private static string Row(string screen, int number)
        {
            // The closing bracket keeps "[row 1]" from matching "[row 10]". First throws if the
            // row is not on screen.
            return screen.Split('\n').First(l => l.Contains("[row " + number + "]"));
        }

        [Fact]
        public void ThePedalConnectsWithItsBanksLoadedFromItsFolders()
        {
            string root;
            var pedal = NewPedal(out root);
            // Renaming Patch05 to PatchXY breaks the PatchNN folder pattern. That produces exactly
            // one "Loop Load Failed" message, which "ok" dismisses, and the other loops still
            // load.
            TestFiles.WritePedalLoop(Path.Combine(pedal, "Internal"), 5, "Misnamed", 1.0);
            Directory.Move(Path.Combine(pedal, "Internal", "Patch05"), Path.Combine(pedal, "Internal", "PatchXY"));
            using (var app = TestPrograms.StartApp("--root", root, "--device", pedal))
            {
                app.WaitFor("[MessageBox] Loop Load Failed");
                app.Send("ok");
                app.ShowUntil("    [tree] External (SD Card)");
                app.Send("select Internal");
                // The Internal bank shows all 99 slots as rows, empty ones included.
                var screen = app.ShowUntil("[row 99]");
                Assert.Equal(1, app.Count("[MessageBox] Loop Load Failed"));
                Assert.Single(screen.Split('\n'), l => l.Contains("[tree] Internal"));
                Assert.Contains("| Groove |", Row(screen, 1));
                // The Length column shows the WAV's duration, so the 2.0 s tone in slot 1 appears
                // as "00:02.0".
                Assert.Contains("00:02.0", Row(screen, 1));
                Assert.Contains("| Loop3 |", Row(screen, 3));
                Assert.Contains("00:01.5", Row(screen, 3));
                // Slot 2 has no loop, so its row shows only the slot number followed by empty
                // columns.
                Assert.StartsWith("  [row 2] 2 |  |  |  |", Row(screen, 2));
                // The SD folder was not made by NewPedal, but it must exist once the program has
                // connected.
                Assert.True(Directory.Exists(Path.Combine(pedal, "SD")));
            }

            // With these product and firmware values the program asks for a firmware update. After
            // "cancel", the device is left out of the tree.
            using (var app = TestPrograms.StartApp("--root", root, "--device", pedal, "--product", "2", "--firmware", "0x1001"))
            {
                app.WaitFor("[MessageBox] Firmware Update Required");
                app.Send("cancel");
                Assert.DoesNotContain("[tree] JamMan", app.ShowUntil("[tree] Devices"));
            }
        }

        [Fact]
        public void UnpluggingAndTheCardComeAndGoFromTheTreeAndTheMenu()
        {
            string root;
            var pedal = NewPedal(out root);
            using (var app = TestPrograms.StartApp("--root", root, "--device", pedal))
            {
                app.ShowUntil("    [tree] External (SD Card)");
                app.Send("card out");
                // Removing the card drops only the External node; Internal stays.
                var screen = app.ShowUntilGone("[tree] External (SD Card)");
                Assert.Contains("    [tree] Internal", screen);
                app.Send("card in");
                app.ShowUntil("    [tree] External (SD Card)");

                app.Send("unplug");
                // Unplugging removes both the device's tree node and its button. Plugging in
                // brings both back with the card node.
                screen = app.ShowUntilGone("[tree] JamMan (JamMan Stereo)");
                Assert.DoesNotContain("[button] JamMan (JamMan Stereo)", screen);
                Assert.DoesNotContain("[tree] Internal", screen);
                app.Send("plug");
                screen = app.ShowUntil("    [tree] External (SD Card)");
                Assert.Contains("  [button] JamMan (JamMan Stereo)", screen);
            }
        }

        [Fact]
        public void NodesOpenInOneOrTwoPanesAndTheSearchFiltersBoth()
        {
            string root;
            var pedal = NewPedal(out root);
            TestFiles.WritePedalLoop(Path.Combine(pedal, "SD"), 1, "Groove Two", 1.0);
            TestFiles.WritePedalLoop(Path.Combine(pedal, "SD"), 2, "Ballad", 1.0);
            using (var app = TestPrograms.StartApp("--root", root, "--device", pedal))
            {
                var screen = app.ShowUntil("    [tree] External (SD Card)");
                Assert.Contains("[tree] Library (selected)", screen);
                Assert.Contains("[list _dataGrid] Name | Length |", screen);
                app.Send("select Internal");
                Thread.Sleep(600); // longer than the host's double-click time: the open is a double-click of its own
                app.Send("open Internal");
                screen = app.ShowUntil("[button _closeBtn] Close");
                // The pattern requires the library grid first, then the Close button, then a bank
                // grid starting with "# |". Opening Internal therefore adds a second pane after
                // the Library one.
                Assert.Matches(@"(?s)\[list _dataGrid\] Name \| Length \|.*\[button _closeBtn\] Close.*\[list _dataGrid\] # \|", screen);
                app.Send("select Internal");
                app.Send("open External (SD Card)");
                screen = app.ShowUntil("Ballad");
                // Opening External while Internal is selected also leaves two grids, laid out side
                // by side by default.
                Assert.Equal(2, screen.Split('\n').Count(l => l.Contains("[list _dataGrid]")));
                Assert.Contains("[button _horizontalStackRadioBtn] Side by side (checked)", screen);

                app.Send("click _verticalStackRadioBtn");
                // The search applies to both panes, ignoring case. "groove" keeps "Groove" in the
                // Internal pane and "Groove Two" in the card pane, and hides "Ballad".
                app.Send("type _searchTextBox groove");
                screen = app.ShowUntilGone("Ballad");
                Assert.Contains("[button _verticalStackRadioBtn] One above the other (checked)", screen);
                var rows = screen.Split('\n').Where(l => l.Contains("[row ")).ToList();
                Assert.Equal(2, rows.Count);
                Assert.Contains("| Groove |", rows[0]);
                Assert.Contains("| Groove Two |", rows[1]);
            }
        }

        [Fact]
        public void AboutListsTheVersionsAndThePedal()
        {
            string root;
            var pedal = NewPedal(out root);
            // The firmware value passed here is what the About dialog must list as the pedal's
            // version.
            using (var app = TestPrograms.StartApp("--root", root, "--device", pedal, "--firmware", "0x1203"))
            {
                app.ShowUntil("    [tree] External (SD Card)");
                app.Send("click _aboutBtn");
                var screen = app.ShowUntil("[dialog] About");
                Assert.Contains("[text] Version 1.0.0.0", screen);
                Assert.Contains("[text] Silverlight version", screen);
                Assert.Contains("[text] JamMan (JamMan Stereo) version 1.2.0.3", screen);
                app.Send("click OKButton");
                Assert.DoesNotContain("[dialog] About", app.ShowUntilGone("[dialog] About"));
            }
        }
    }
}
