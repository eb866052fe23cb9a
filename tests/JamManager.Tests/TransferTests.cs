/*
 * Drives the running program through its console to move loops between the library, a JamList and
 * the pedal's banks, then checks both the printed screen and the folders and WAV files the program
 * writes under a fresh temporary root. Most tests start from StartWithJamList, which imports two
 * WAV files and drags them into a JamList, and Slot maps a slot number to the pedal folder that
 * the assertions read. Before an action whose end it awaits, a test counts earlier copies of the
 * line that marks that end, because dialogs print the same line every time they close. File checks
 * poll with WaitUntil, since the program writes in the background.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace JamManager.Tests
{
    /// <summary>J10, J12, J16, J17, J18: loops between the library, JamLists and the pedal.</summary>
    public class TransferTests
    {
        /// <summary>
        /// The program with two library loops (tone, voice) imported, and a JamList "New JamList"
        /// open in the second pane holding them in slots 3 and 4 (dragged there from the library).
        /// </summary>
        private static AppSession StartWithJamList(out string root, string format = "2,44100,16")
        {
            // A new temporary root per call keeps each test's pedal folders, library and temp
            // files apart from every other test.
            root = Directory.CreateTempSubdirectory("transfer").FullName;
            var pedal = Path.Combine(root, "Pedal");
            // Slot 1 of the internal bank holds a one-second loop named Groove before the program
            // starts, so later steps can see it replaced, restored or cut.
            TestFiles.WritePedalLoop(Path.Combine(pedal, "Internal"), 1, "Groove", 1.0);
            var tone = Path.Combine(root, "tone.wav");
            var voice = Path.Combine(root, "voice.wav");
            TestFiles.WriteWav(tone, 2.0);
            // The two files differ in length (2.0 and 1.0 seconds), so a WAV's duration tells
            // which loop landed in a slot.
            TestFiles.WriteWav(voice, 1.0, 1, 22050);
            // The format argument is the pedal's audio format, written as channels, rate and bits;
            // AJamListIsCopiedToABankInThePedalsFormat passes a mono 22050 Hz one and checks the
            // converted file against it.
            var app = TestPrograms.StartApp("--root", root, "--device", pedal, "--format", format);
            // The External (SD Card) node appears once the program has found the pedal folder, so
            // no command is sent before that.
            app.ShowUntil("    [tree] External (SD Card)");
            app.Send("select Library");
            app.Send("click _importAudioBtn");
            app.WaitFor("[OpenFileDialog]");
            // Both paths go on one line separated by "|", which the open-file dialog takes as a
            // multiple selection.
            app.Send(tone + "|" + voice);
            app.ShowUntil("[row 2] voice");
            // Ctrl+J followed by Enter leaves the JamList that the next command opens under the
            // name New JamList.
            app.Send("key Ctrl+J");
            app.Send("key Enter");
            app.Send("open New JamList");
            // "rows 1,2 1" selects library rows 1 and 2 in pane 1; the drag then drops them on row
            // 3 of pane 2, so tone fills row 3 and voice row 4.
            app.Send("rows 1,2 1");
            app.Send("drag row:1@1 onto row:3@2");
            app.ShowUntil("  [row 4] 4 | voice |");
            // Returning only after every dialog has gone keeps the tests from typing into a copy
            // still in progress.
            app.ShowUntilGone("[dialog]");
            return app;
        }

        private static string Slot(string root, int number)
        {
            // The slot number is padded to two digits, so slot 6 is the folder Patch06.
            return Path.Combine(root, "Pedal", "Internal", "Patch" + number.ToString("00"));
        }

        [Fact]
        public void DraggedRowsReplaceThatManyLoopsFromTheRowOnAndUndoRestores()
        {
            string root;
            using (var app = StartWithJamList(out root))
            {
                var screen = app.Show();
                Assert.Contains("  [row 3] 3 | tone |", screen);
                // Rows above the drop row stay empty: dragging two rows onto row 3 fills rows 3
                // and 4 only.
                Assert.Contains("  [row 2] 2 |  |", screen);
                app.Send("key Ctrl+Z");
                app.ShowUntilGone("  [row 4] 4 | voice |");

                // Dragging the same two library rows onto row 5 of the bank writes pedal slots 5
                // and 6 in place of JamList rows.
                app.Send("open Internal");
                app.Send("rows 1,2 1");
                app.Send("drag row:1@1 onto row:5@2");
                // Slot 6 holds the second dragged row, voice, so a 1.0-second phrase there shows
                // the whole drag reached the pedal before undo runs.
                TestPrograms.WaitUntil(() => TestFiles.HasWav(Path.Combine(Slot(root, 6), "PhraseA", "phrase.wav"), 1.0));
                app.ShowUntilGone("[dialog]");
                app.Send("key Ctrl+Z");
                // Undo of a bank drag deletes both slot folders from the pedal, not only the rows
                // on screen.
                TestPrograms.WaitUntil(() => !Directory.Exists(Slot(root, 5)) && !Directory.Exists(Slot(root, 6)));
                screen = app.ShowUntilGone("[dialog]");
                Assert.Contains("  [row 6] 6 |  |", screen);
            }
        }

        [Fact]
        public void AJamListIsCopiedToABankInThePedalsFormat()
        {
            string root;
            using (var app = StartWithJamList(out root, "1,22050,16"))
            {
                app.Send("select New JamList");
                app.Send("click Internal");
                app.WaitFor("[MessageBox] Copy to JamMan");
                // The count is taken before "ok" so the wait below needs one more closing than has
                // already been printed, not merely any earlier one.
                var closed = app.Count("[Dialog]  closed");
                app.Send("ok");
                app.WaitFor("[Dialog]  closed", closed + 1, 60);
                Assert.Contains("<PatchName>tone</PatchName>", File.ReadAllText(Path.Combine(Slot(root, 3), "patch.xml")));
                Assert.True(File.Exists(Path.Combine(Slot(root, 3), "PhraseA", "phrase.xml")));
                var wav = TestFiles.ReadWav(Path.Combine(Slot(root, 3), "PhraseA", "phrase.wav"));
                // The library files were 2-channel 44100 Hz; the bank copy must match the pedal
                // format given at start (1, 22050, 16) while keeping tone's 2.0 seconds.
                Assert.Equal((1, 22050, 16), (wav.Channels, wav.Rate, wav.Bits));
                Assert.Equal(2.0, wav.Seconds, 2);
                // Only slots 3 and 4 remain, so copying the JamList replaced the whole bank and
                // Groove in Patch01 is gone.
                Assert.Equal(new[] { "Patch03", "Patch04" }, Directory.GetDirectories(Path.Combine(root, "Pedal", "Internal")).Select(Path.GetFileName).OrderBy(n => n));

                // Removing slot 3 by hand makes the second copy write files again instead of
                // finding them in place.
                Directory.Delete(Slot(root, 3), true);
                app.Send("drag tree:New JamList onto tree:External (SD Card)");
                app.WaitFor("[MessageBox] Replace JamList");
                app.Send("ok");
                TestPrograms.WaitUntil(() => File.Exists(Path.Combine(root, "Pedal", "SD", "Patch04", "PhraseA", "phrase.wav")), 60);
            }
        }

        [Fact]
        public void SyncAddsTheBanksNewLoopsToTheLibraryWithADatedJamList()
        {
            var root = Directory.CreateTempSubdirectory("transfer").FullName;
            var pedal = Path.Combine(root, "Pedal");
            // Both pedal loops are already in the pedal format, mono at 22050 Hz, matching the
            // format argument below.
            TestFiles.WritePedalLoop(Path.Combine(pedal, "Internal"), 1, "Groove", 1.0, 1, 22050);
            TestFiles.WritePedalLoop(Path.Combine(pedal, "Internal"), 2, "Riff", 0.5, 1, 22050);
            using (var app = TestPrograms.StartApp("--root", root, "--device", pedal, "--format", "1,22050,16"))
            {
                app.ShowUntil("    [tree] External (SD Card)");
                app.Send("select Internal");
                app.Send("click _syncToLibraryBtn");
                var screen = app.ShowUntil("[dialog] Sync");
                Assert.Contains("    [row 1] Groove", screen);
                Assert.Contains("    [row 2] Riff", screen);
                // Renaming row 2 in the sync dialog's Import Name column sets the name the library
                // entry gets instead of the pedal's Riff.
                app.Send("edit 2 Import Name Deep Riff");
                app.Send("click OKButton");
                app.WaitFor("[Dialog] Sync Progress closed");
                app.Send("select Library");
                screen = app.ShowUntil("[row 2] Deep Riff");
                Assert.Contains("[row 1] Groove", screen);
                // Synced loops are gathered under a JamList named with today's long date in the
                // local culture.
                Assert.Contains("  [tree] " + System.DateTime.Now.ToLongDateString(), screen);
                var library = Path.Combine(root, "AppData", "Valvavel", "JamManager");
                AppSession.WaitForFile(Path.Combine(library, "Local.jammanlib"), "Deep Riff");
                // Library files are 2-channel 44100 Hz even though the pedal's loops were mono
                // 22050 Hz.
                foreach (var file in Directory.GetFiles(Path.Combine(library, "PhraseData")))
                    Assert.Equal((2, 44100), (TestFiles.ReadWav(file).Channels, TestFiles.ReadWav(file).Rate));
                app.Send("select Internal");
                // The bank row now shows the library's name, Deep Riff, and no NewSong.png.
                Assert.DoesNotContain("NewSong.png", app.ShowUntil("| Deep Riff |"));
            }
        }

        [Fact]
        public void LoopsAreCopiedCutAndPastedBetweenTheLibraryAJamListAndABank()
        {
            string root;
            using (var app = StartWithJamList(out root))
            {
                app.Send("select Library");
                app.Send("rows 1");
                app.Send("key Ctrl+C");
                app.Send("select Internal");
                app.Send("rows 1");
                // Pasting into a bank runs the Copying Files dialog; counting first lets the wait
                // target this paste's closing.
                var copied = app.Count("[Dialog] Copying Files closed");
                app.Send("key Ctrl+V");
                app.WaitFor("[Dialog] Copying Files closed", copied + 1, 60);
                app.ShowUntil("[row 1] 1 | tone");
                AppSession.WaitForFile(Path.Combine(Slot(root, 1), "patch.xml"), "<PatchName>tone</PatchName>", 60);
                TestPrograms.WaitUntil(() => TestFiles.HasWav(Path.Combine(Slot(root, 1), "PhraseA", "phrase.wav"), 2.0));
                // The pasted phrase.xml must carry a real ID, not the empty GUID.
                Assert.DoesNotContain("<ID>" + System.Guid.Empty + "</ID>", File.ReadAllText(Path.Combine(Slot(root, 1), "PhraseA", "phrase.xml")));
                // Exactly one file under Temp/JamManager is left after this paste.
                Assert.Single(Directory.GetFiles(Path.Combine(root, "Temp", "JamManager")));
                app.Send("key Ctrl+Z");
                app.ShowUntil("[row 1] 1 | Groove");
                AppSession.WaitForFile(Path.Combine(Slot(root, 1), "patch.xml"), "<PatchName>Groove</PatchName>", 60);

                app.Send("select Library");
                app.Send("rows 2");
                app.Send("key Ctrl+C");
                // "rows 3 2" selects row 3 of pane 2, the JamList, so pasting voice there replaces
                // tone in that row.
                app.Send("rows 3 2");
                app.Send("key Ctrl+V");
                app.ShowUntil("[row 3] 3 | voice");

                app.Send("select Internal");
                app.Send("rows 1");
                // Ctrl+X on the bank removes Groove and its phrase file at once; the clipboard
                // still holds it for the pastes below.
                app.Send("key Ctrl+X");
                app.ShowUntilGone("| Groove |");
                TestPrograms.WaitUntil(() => !File.Exists(Path.Combine(Slot(root, 1), "PhraseA", "phrase.wav")));
                app.Send("rows 2");
                app.Send("key Ctrl+V");
                app.Send("select Library");
                app.Send("rows 1");
                app.Send("key Ctrl+V");
                // Pasting a bank loop into the library asks for confirmation first, once per
                // paste, hence the counts 2 and 3 below.
                app.WaitFor("[MessageBox] Paste a Loop");
                app.Send("ok");
                app.ShowUntil("[row 3] Groove | 00:01.0");
                app.Send("key Ctrl+V");
                // A second paste of the same loop keeps both, naming the new one "Groove 2".
                app.WaitFor("[MessageBox] Paste a Loop", 2);
                app.Send("ok");
                app.ShowUntil("[row 4] Groove 2 | 00:01.0");
                // Ctrl+C copies the library selection, still row 1 (tone), so this paste yields
                // "tone 2".
                app.Send("key Ctrl+C");
                app.Send("key Ctrl+V");
                app.WaitFor("[MessageBox] Paste a Loop", 3);
                app.Send("ok");
                app.ShowUntil("[row 5] tone 2 | 00:02.0");
                var phraseData = Path.Combine(root, "AppData", "Valvavel", "JamManager", "PhraseData");
                // Five library files follow: tone, voice, Groove, Groove 2 and tone 2.
                TestPrograms.WaitUntil(() => Directory.GetFiles(phraseData).Length == 5);
                Assert.DoesNotContain("Unhandled Exception", app.Transcript);
            }
        }

        [Fact]
        public void DeletingALibraryLoopClearsItFromJamListsAndUndoBringsItBack()
        {
            string root;
            using (var app = StartWithJamList(out root))
            {
                // The library's audio lives here, one file per loop, so counting files shows
                // deletes and undo.
                var library = Path.Combine(root, "AppData", "Valvavel", "JamManager", "PhraseData");
                app.Send("select Library");
                app.Send("rows 1,2");
                app.Send("key Ctrl+C");
                // Rows 1 and 2 were copied first, so the clipboard still lists voice when it is
                // deleted later.
                app.Send("rows 1");
                app.Send("key Delete");
                app.WaitFor("[MessageBox] Referenced Loop");
                app.Send("ok");
                // After tone is deleted voice moves up to row 1, so the old row 2 text disappears.
                app.ShowUntilGone("[row 2] voice");
                Assert.Single(Directory.GetFiles(library));
                app.Send("open New JamList");
                app.ShowUntilGone("| tone |");
                app.Send("key Ctrl+Z");
                app.ShowUntil("[row 2] voice");
                TestPrograms.WaitUntil(() => Directory.GetFiles(library).Length == 2);
                app.ShowUntilGone("[dialog]");

                app.Send("click _prefsBtn");
                // Toggling this preference makes the next delete show Undo Unavailable instead of
                // keeping an undo.
                app.Send("click createUndoCheckBox");
                app.Send("click OKButton");
                app.Send("select Library");
                app.Send("rows 2");
                app.Send("key Delete");
                // Voice is still in the JamList, so the referenced-loop warning appears a second
                // time.
                app.WaitFor("[MessageBox] Referenced Loop", 2);
                app.Send("ok");
                app.WaitFor("[MessageBox] Undo Unavailable");
                app.Send("ok");
                app.ShowUntilGone("| voice |");

                // The copied voice is gone: pasting both into the JamList pastes tone alone.
                app.Send("open New JamList");
                app.Send("rows 1 1");
                app.Send("drag row:1@1 onto row:1@2");
                app.ShowUntil("  [row 1] 1 | tone |");
                app.ShowUntilGone("[dialog]");
                app.Send("rows 1 2");
                var pasted = app.Count("[Dialog] Copying Files closed");
                app.Send("key Ctrl+V");
                app.WaitFor("[Dialog] Copying Files closed", pasted + 1, 60);
                Assert.DoesNotContain("  [row 2] 2 | tone |", app.ShowUntil("  [row 1] 1 | tone |"));
                Assert.DoesNotContain("Unhandled Exception", app.Transcript);
            }
        }
    }
}
