/*
 * Drives the JamManager program through an AppSession started by TestPrograms.StartApp, with a
 * fresh temporary root and a pedal folder seeded with one Internal loop, then checks what the user
 * would see and what lands on disk. Most tests import generated WAV tones through the library's
 * open-file dialog. They then check the library rows, the stored files under PhraseData, exported
 * bytes, processing with undo, the ten-minute length limit, and play/stop. Each test makes its own
 * temporary folders and disposes its session through using, so no state carries between tests.
 * Audio content is judged only through TestFiles.ReadWav: channels, rate, bits, peak and length.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace JamManager.Tests
{
    /// <summary>J13, J14, J19, J20: importing, exporting, processing and playing a loop's audio.</summary>
    public class AudioTests
    {
        /// <summary>
        /// The app is started with "--root", so its AppData tree lives under the temporary root and
        /// the tests can read the stored loop audio directly from there.
        /// </summary>
        private static string PhraseData(string root)
        {
            return Path.Combine(root, "AppData", "Valvavel", "JamManager", "PhraseData");
        }

        /// <summary>Starts the program and imports the files into the library through the open dialog.</summary>
        private static AppSession StartWithImport(out string root, params string[] files)
        {
            // The root is handed back through the out parameter so callers can reach PhraseData
            // and the library file. Waiting for the External (SD Card) tree line makes sure the
            // window is built before "select Library" is sent. The file paths are joined with "|"
            // as one answer to the multi-select dialog.
            root = Directory.CreateTempSubdirectory("audio").FullName;
            var pedal = Path.Combine(root, "Pedal");
            TestFiles.WritePedalLoop(Path.Combine(pedal, "Internal"), 1, "Groove", 1.0);
            var app = TestPrograms.StartApp("--root", root, "--device", pedal);
            app.ShowUntil("    [tree] External (SD Card)");
            app.Send("select Library");
            app.Send("click _importAudioBtn");
            app.WaitFor("[OpenFileDialog] Import Audio as Loop");
            app.Send(string.Join("|", files));
            return app;
        }

        private static string Tone(string root, string name, double seconds, int channels = 2, int rate = 44100, double level = 0.5)
        {
            // Returns the full path so the call can sit directly in an import list. Channels, rate
            // and level default to stereo 44100 Hz at half scale.
            var path = Path.Combine(root, name);
            TestFiles.WriteWav(path, seconds, channels, rate, level);
            return path;
        }

        [Fact]
        public void ImportedFilesBecomeLibraryLoopsInTheLibraryFormat()
        {
            var folder = Directory.CreateTempSubdirectory("wavs").FullName;
            // The text file sits between the two tones in the import list. It should raise the
            // "Import Failed" box while both WAVs still import around it.
            var notes = Path.Combine(folder, "notes.txt");
            File.WriteAllText(notes, "not audio");
            string root;
            using (var app = StartWithImport(out root, Tone(folder, "tone.wav", 2.0), notes, Tone(folder, "voice.wav", 1.0, 1, 22050)))
            {
                app.WaitFor("[MessageBox] Import Failed");
                app.Send("ok");
                // The rows come out in import order: tone (2 s) as row 1, voice (1 s) as row 2.
                // Both durations are shown as mm:ss.t.
                var screen = app.ShowUntil("[row 2] voice | 00:01.0");
                Assert.Contains("[row 1] tone | 00:02.0", screen);
                // Waiting until the saved library file mentions "voice" ensures both imports are
                // on disk before PhraseData is listed.
                AppSession.WaitForFile(Path.Combine(root, "AppData", "Valvavel", "JamManager", "Local.jammanlib"), "voice");
                var files = Directory.GetFiles(PhraseData(root));
                // Exactly two audio files are expected, because the text file added nothing. Each
                // must be stereo 44100 Hz 16-bit, even voice.wav, which was written mono at 22050
                // Hz; so import converts every file to one library format.
                Assert.Equal(2, files.Length);
                foreach (var file in files)
                {
                    var wav = TestFiles.ReadWav(file);
                    Assert.Equal((2, 44100, 16), (wav.Channels, wav.Rate, wav.Bits));
                }

                app.Send("rows 1");
                // Dropping a file onto row 1 adds it as a new row 3. Ctrl+Z must take that row
                // away again, so a drop is an undoable step.
                app.Send("drop row:1 " + Tone(folder, "dropped.wav", 0.5));
                app.ShowUntil("[row 3] dropped | 00:00.5");
                app.Send("key Ctrl+Z");
                app.ShowUntilGone("[row 3]");
            }
        }

        [Fact]
        public void ExportWritesTheLoopAudioByteForByte()
        {
            var folder = Directory.CreateTempSubdirectory("wavs").FullName;
            string root;
            using (var app = StartWithImport(out root, Tone(folder, "tone.wav", 1.0)))
            {
                app.ShowUntil("[row 1] tone");
                // The export starts only after the save dialog closes, so the stored file exists
                // in full before it is compared.
                app.WaitFor("[Dialog] Saving Library closed");
                app.Send("rows 1");
                app.Send("click _exportAudioBtn");
                app.WaitFor("[SaveFileDialog] Export Loop Audio");
                var target = Path.Combine(folder, "exported.wav");
                app.Send(target);
                app.WaitFor("[Dialog] Exporting Audio closed");
                // Single() also asserts that PhraseData holds just the one imported loop. The
                // exported file must equal it byte for byte.
                Assert.Equal(File.ReadAllBytes(Directory.GetFiles(PhraseData(root)).Single()), File.ReadAllBytes(target));
            }
        }

        [Fact]
        public void ProcessingChangesTheAudioAndUndoRestoresIt()
        {
            var folder = Directory.CreateTempSubdirectory("wavs").FullName;
            string root;
            // The tone is made at a quarter of full scale, so normalizing has to raise its peak.
            using (var app = StartWithImport(out root, Tone(folder, "tone.wav", 1.0, level: 0.25)))
            {
                app.ShowUntil("| 00:01.0 | Imported");
                app.WaitFor("[Dialog] Saving Library closed");
                var audio = Directory.GetFiles(PhraseData(root)).Single();
                app.Send("rows 1");
                app.ShowUntil("[button _normalizeBtn] Normalize \"tone\" to -0.3dBFS");
                app.Send("click _normalizeBtn");
                app.WaitFor("[Dialog] Processing Audio closed");
                // -0.3 dBFS is 10^(-0.3/20) ≈ 0.966 of full scale; the range allows for rounding
                // in the 16-bit samples.
                Assert.InRange(TestFiles.ReadWav(audio).Peak, 0.955, 0.97);
                app.Send("click _attenuate3dBBtn");
                app.WaitFor("[Dialog] Processing Audio closed", 2);
                // Taking 3 dB off the normalized peak gives about 0.966 × 0.708 ≈ 0.684, inside
                // 0.67–0.69.
                Assert.InRange(TestFiles.ReadWav(audio).Peak, 0.67, 0.69);
                app.Send("click _multiply4Btn");
                app.ShowUntil("| 00:04.0 | Imported");
                // Multiplying by four repeats the 1 s loop to 4 s, in the row and in the file.
                Assert.Equal(4.0, TestFiles.ReadWav(audio).Seconds, 2);
                app.Send("key Ctrl+Z");
                app.ShowUntil("| 00:01.0 | Imported");
                // Ctrl+Z undoes only the multiply: the length returns to 1 s while the earlier 3
                // dB cut stays, so the peak is still about 0.684.
                Assert.Equal(1.0, TestFiles.ReadWav(audio).Seconds, 2);
                Assert.InRange(TestFiles.ReadWav(audio).Peak, 0.67, 0.69);

                var pedalAudio = Path.Combine(root, "Pedal", "Internal", "Patch01", "PhraseA", "phrase.wav");
                app.ShowUntilGone("[dialog]");
                app.Send("select Internal");
                app.Send("rows 1");
                app.Send("click _attenuate6dBBtn");
                app.WaitFor("[Dialog] Processing Audio closed", 4);
                // The same processing is applied to the pedal's own loop. The device file is
                // polled rather than read once, so the check does not depend on when the write
                // lands after the dialog closes.
                TestPrograms.WaitUntil(() => TestFiles.HasWav(pedalAudio, 1.0) && TestFiles.ReadWav(pedalAudio).Peak < 0.26);
            }
        }

        [Fact]
        public void AResultOverTenMinutesIsRefused()
        {
            var root = Directory.CreateTempSubdirectory("audio").FullName;
            var pedal = Path.Combine(root, "Pedal");
            // The loop is 80 s long, as the final assertion reads back. Multiplying it by eight
            // would give 640 s, over the 600 s limit.
            TestFiles.WritePedalLoop(Path.Combine(pedal, "Internal"), 1, "Long", 80, 1, 8000);
            using (var app = TestPrograms.StartApp("--root", root, "--device", pedal))
            {
                app.ShowUntil("    [tree] Internal");
                app.Send("select Internal");
                app.Send("rows 1");
                app.Send("click _multiply8Btn");
                app.WaitFor("exceed the maximum allowable length of 10 minutes");
                app.Send("ok");
                app.WaitFor("[Dialog] Processing Audio closed");
                // After the refusal the device file must still be the original 80 s loop, within 1
                // s.
                Assert.Equal(80, TestFiles.ReadWav(Path.Combine(pedal, "Internal", "Patch01", "PhraseA", "phrase.wav")).Seconds, 1);
            }
        }

        [Fact]
        public void PlayingALoopGoesToPlayingAndStopBringsItBack()
        {
            var folder = Directory.CreateTempSubdirectory("wavs").FullName;
            string root;
            using (var app = StartWithImport(out root, Tone(folder, "tone.wav", 3.0)))
            {
                app.ShowUntil("[row 1] tone");
                app.WaitFor("[Dialog] Saving Library closed");
                app.Send("rows 1");
                // The same play button toggles. Each state shows in the media log line and in the
                // row's icon, Stop.png while playing and Play.png after stopping.
                app.Send("click playButton#1");
                app.WaitFor("[Media] Playing");
                app.ShowUntil("[row 1] tone Graphics/Small/Stop.png");
                app.Send("click playButton#1");
                app.WaitFor("[Media] Stopped");
                app.ShowUntil("[row 1] tone Graphics/Small/Play.png");
            }
        }
    }
}
