/*
 * Drives the whole program through an AppSession text protocol. Commands such as "key", "click",
 * "type", "select" and "edit" are sent, and ShowUntil waits until the rendered screen text
 * contains a given line or satisfies a predicate. Start gives each test a fresh temp root whose
 * pedal holds one loop, "Groove", in Internal slot 1. Results are checked both on the screen and
 * in the files the program writes: the library database is read back with DataContractSerializer
 * after the window closes, and the pedal's patch.xml and phrase.xml are read directly.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Valvavel.Device.JamMan;
using Xunit;

namespace JamManager.Tests
{
    /// <summary>J7, J8, J9, J15, J11, J25, J6, J21, J23: the library, its JamLists and the loops' settings.</summary>
    public class LibraryTests
    {
        private static AppSession Start(out string root)
        {
            // Each test gets its own root, so no library, preferences or pedal files carry over
            // between tests.
            root = Directory.CreateTempSubdirectory("library").FullName;
            var pedal = Path.Combine(root, "Pedal");
            TestFiles.WritePedalLoop(Path.Combine(pedal, "Internal"), 1, "Groove", 1.0);
            var app = TestPrograms.StartApp("--root", root, "--device", pedal);
            // Startup counts as finished when the pedal's card node appears in the tree, indented
            // four spaces under the device.
            app.ShowUntil("    [tree] External (SD Card)");
            return app;
        }

        /// <summary>Closes the window and reads the library database the program saved.</summary>
        private static LocalLibrary CloseAndReadLibrary(AppSession app, string root)
        {
            app.Send("close");
            // HasExited is checked immediately after "close", and the database is read only after
            // that, once the program has saved it and ended.
            Assert.True(app.HasExited);
            var path = Path.Combine(root, "AppData", "Valvavel", "JamManager", "Local.jammanlib");
            using (var reader = XmlReader.Create(path))
                return (LocalLibrary)new DataContractSerializer(typeof(LocalLibrary)).ReadObject(reader);
        }

        [Fact]
        public void CtrlJMakesANewJamListInRenameMode()
        {
            string root;
            using (var app = Start(out root))
            {
                app.Send("key Ctrl+J");
                // A new JamList appears already in rename mode with its default name. Enter keeps
                // that name, and the toolbar button adds a second list.
                app.ShowUntil("[tree] New JamList (renaming: New JamList)");
                app.Send("key Enter");
                app.Send("click _newJamListBtn");
                // Count counts screen lines containing the text, so two tree lines give 2.
                app.ShowUntil(screen => Count(screen, "[tree] New JamList") == 2, "no second JamList");
                var jamLists = CloseAndReadLibrary(app, root).JamLists;
                Assert.Equal(2, jamLists.Count);
                var jamList = jamLists[0];
                Assert.Equal("New JamList", jamList.Name);
                // A new JamList always has 99 slots, even when all of them are empty.
                Assert.Equal(99, jamList.Patches.Count);
            }
        }

        [Fact]
        public void RenamingAJamListChangesTheTreeAndTheSavedLibrary()
        {
            string root;
            using (var app = Start(out root))
            {
                app.Send("key Ctrl+J");
                app.Send("type renameTextBox Gig Set");
                app.Send("key Enter");
                var screen = app.ShowUntil("[tree] Gig Set");
                // Once Enter confirms the new name, the tree line no longer carries the renaming
                // marker.
                Assert.DoesNotContain("renaming", screen);

                app.Send("rightclick tree:Gig Set");
                app.Send("click Rename");
                app.ShowUntil("[tree] Gig Set (selected) (renaming: Gig Set)");
                app.Send("type renameTextBox Late Set");
                app.Send("key Enter");
                app.ShowUntil("[tree] Late Set");
                // Selecting the JamList that is already selected starts renaming again. Escape
                // then ends it and keeps the name; the "\n" in the next check ensures no renaming
                // suffix follows.
                app.Send("select Late Set");
                app.ShowUntil("[tree] Late Set (selected) (renaming: Late Set)");
                app.Send("key Escape");
                app.ShowUntil("[tree] Late Set (selected)\n");
                Assert.Equal("Late Set", Assert.Single(CloseAndReadLibrary(app, root).JamLists).Name);
            }
        }

        [Fact]
        public void AJamListIsCopiedPastedDeletedAndRestored()
        {
            string root;
            using (var app = Start(out root))
            {
                app.Send("key Ctrl+J");
                app.Send("key Enter");
                app.Send("select New JamList");
                app.Send("key Ctrl+C");
                app.Send("key Ctrl+V");
                app.ShowUntil(screen => Count(screen, "[tree] New JamList") == 2, "no pasted copy");
                app.Send("key Delete");
                // After the delete, the selection falls back to Library, whose grid has "Name |
                // Length |" columns. The JamList grid, which starts with "# |", must be gone.
                app.ShowUntil(screen => Count(screen, "[tree] New JamList") == 1 && screen.Contains("[tree] Library (selected)")
                    && screen.Contains("[list _dataGrid] Name | Length |") && !screen.Contains("[list _dataGrid] # |"), "not deleted, or the Library not shown in its place");
                // One undo brings back the deleted copy, giving two lists again.
                app.Send("key Ctrl+Z");
                app.ShowUntil(screen => Count(screen, "[tree] New JamList") == 2, "not restored");
            }
        }

        private static int Count(string screen, string text)
        {
            // The match is a substring test on each line, so one line counts once however many
            // times the text appears on it.
            return screen.Split('\n').Count(l => l.Contains(text));
        }

        [Fact]
        public void CtrlLMakesAnEmptyLoopInNameEditModeAndUndoRemovesIt()
        {
            string root;
            using (var app = Start(out root))
            {
                app.Send("select Library");
                app.Send("key Ctrl+L");
                // Ctrl+L adds a row with the placeholder "[Loop]" and starts editing its Name
                // cell. Undo removes that row again.
                app.ShowUntil("[row 1] [Loop] |");
                app.WaitFor("[DataGrid] editing row 1 column Name");
                app.Send("key Ctrl+Z");
                app.ShowUntilGone("[row 1]");
                app.Send("click _newLoopBtn");
                app.ShowUntil("[row 1] [Loop] |");
                app.Send("type nameTextBox Intro");
                app.Send("key Enter");
                app.ShowUntil("[row 1] Intro |");
            }
        }

        [Fact]
        public void EditingAPedalLoopRewritesItsFilesAndOutOfRangeValuesAreRefused()
        {
            string root;
            using (var app = Start(out root))
            {
                app.Send("select Internal");
                app.Send("rows 1");
                // Each "edit" sets one column of row 1. The expected file content below shows
                // which XML element each column is written to.
                app.Send("edit 1 Description Fresh");
                app.Send("edit 1 Genre Jazz");
                app.Send("edit 1 Artist Trio");
                app.Send("edit 1 Rating 0.8");
                app.Send("edit 1 Rhythm Sticks");
                app.Send("edit 1 Tags warm, slow");
                app.Send("click detailsExpandButton#1");
                app.Send("type stopModeBox StopAtEndOfLoop");
                app.Send("type beatsPerMeasureBox 5");
                app.Send("type tempoBox 100");
                app.Send("type repeatModeBox Single");
                app.Send("type reverseCheckBox true");
                // The values 5 and 100 set earlier are valid. 20 beats and 300 BPM are then
                // refused with validation messages (WaitFor counts two), so phrase.xml must still
                // hold 5 and 100.
                app.Send("type beatsPerMeasureBox 20");
                app.WaitFor("[Validation] The value must be between 2 and 15");
                app.Send("type tempoBox 300");
                app.WaitFor("[Validation]", 2);
                app.Send("key F2");
                app.Send("click randomNameButton");
                // After F2 and the random-name button, the row shows the edited fields and no
                // longer shows "[Groove]".
                var row = app.ShowUntil("| Fresh | Jazz | Trio | 0.8 | Sticks | warm, slow (selected)");
                Assert.DoesNotContain("| [Groove] |", row);

                var folder = Path.Combine(root, "Pedal", "Internal", "Patch01");
                var patchFile = Path.Combine(folder, "patch.xml");
                // Saving is asynchronous, so the test first waits until patch.xml drops the old
                // name and then waits for the new tags before checking each element.
                TestPrograms.WaitUntil(() => !File.ReadAllText(patchFile).Contains("<PatchName>Groove</PatchName>"));
                var patch = AppSession.WaitForFile(patchFile, "<Tags>warm, slow</Tags>");
                foreach (var element in new[] { "<Description>Fresh</Description>", "<Genre>Jazz</Genre>", "<Artist>Trio</Artist>", "<Rating>0.8</Rating>",
                    "<RhythmType>Sticks</RhythmType>", "<Tags>warm, slow</Tags>", "<StopMode>StopAtEndOfLoop</StopMode>" })
                    Assert.Contains(element, patch);
                Assert.DoesNotContain("<PatchName>Groove</PatchName>", patch);
                var phrase = AppSession.WaitForFile(Path.Combine(folder, "PhraseA", "phrase.xml"), "<IsReversed>1</IsReversed>");
                // IsLoop 0 comes from the "Single" repeat mode and IsReversed 1 from the checkbox,
                // while 5 and 100 are the accepted values from above.
                foreach (var element in new[] { "<BeatsPerMeasure>5</BeatsPerMeasure>", "<BeatsPerMinute>100</BeatsPerMinute>", "<IsLoop>0</IsLoop>", "<IsReversed>1</IsReversed>" })
                    Assert.Contains(element, phrase);
            }
        }

        [Fact]
        public void UndoAndRedoKeepOneStep()
        {
            string root;
            using (var app = Start(out root))
            {
                app.Send("select Internal");
                app.Send("rows 1");
                app.Send("edit 1 Description First");
                app.Send("edit 1 Description Second");
                // The undo button's label names the last action once both Description edits are
                // in.
                app.ShowUntil("[button _undoBtn] Undo Edit Loop Property\n");
                app.Send("key Ctrl+Z");
                app.ShowUntil("| First |");
                // A second Ctrl+Z still shows "First": only one step is kept. Redo, the undo
                // button and Ctrl+Y then toggle between the two values.
                app.Send("key Ctrl+Z");
                app.ShowUntil("| First |");
                app.Send("click _redoBtn");
                app.ShowUntil("| Second |");
                app.Send("click _undoBtn");
                app.ShowUntil("| First |");
                app.Send("key Ctrl+Y");
                app.ShowUntil("| Second |");
            }
        }

        [Fact]
        public void ClosingSavesTheLibraryDeletesTheTempFolderAndEnds()
        {
            string root;
            using (var app = Start(out root))
            {
                app.Send("key Ctrl+J");
                app.Send("key Enter");
                app.ShowUntil("[tree] New JamList");
                // The program's temp folder exists while it runs. It must be gone once the host
                // has logged that the connection closed after the library was saved.
                Assert.True(Directory.Exists(Path.Combine(root, "Temp", "JamManager")));
                Assert.Single(CloseAndReadLibrary(app, root).JamLists);
                app.WaitFor("[host] the plug-in closed the connection");
                Assert.False(Directory.Exists(Path.Combine(root, "Temp", "JamManager")));
            }
        }

        [Fact]
        public void PreferencesAreKeptOnOkAndDroppedOnCancel()
        {
            string root;
            using (var app = Start(out root))
            {
                app.Send("click _prefsBtn");
                var screen = app.ShowUntil("[dialog] ");
                // The defaults are undo-on-delete checked and an update interval of 7.
                Assert.Contains("[checkbox createUndoCheckBox] Create undo when deleting (checked)", screen);
                Assert.Contains("[textbox updateIntervalBox] 7", screen);
                app.Send("click createUndoCheckBox");
                app.Send("type updateIntervalBox 3");
                app.Send("click OKButton");
                app.ShowUntilGone("[dialog] ");
                app.Send("close");
                Assert.True(app.HasExited);
            }
            // A second run on the same root must read the preferences saved by OK in the first
            // run.
            using (var app = TestPrograms.StartApp("--root", root, "--device", Path.Combine(root, "Pedal")))
            {
                app.ShowUntil("[tree] Library");
                app.Send("click _prefsBtn");
                var screen = app.ShowUntil("[textbox updateIntervalBox] 3");
                // The "\n" right after the label means no "(checked)" suffix, so the unchecked
                // state was kept.
                Assert.Contains("[checkbox createUndoCheckBox] Create undo when deleting\n", screen);
                app.Send("type updateIntervalBox 9");
                app.Send("click CancelButton");
                app.ShowUntilGone("[dialog] ");
                app.Send("click _prefsBtn");
                // Cancel drops the 9 typed before it, so reopening the dialog still shows 3.
                app.ShowUntil("[textbox updateIntervalBox] 3");
            }
        }

        [Fact]
        public void HelpAsksTheHostToOpenTheHelpPage()
        {
            string root;
            using (var app = Start(out root))
            {
                app.Send("click _helpBtn");
                // Passes once the host logs an open request for the help page address.
                app.WaitFor("[host] open http://help.example/webhelp/jammanager/JamManager_Help.htm");
            }
        }
    }
}
