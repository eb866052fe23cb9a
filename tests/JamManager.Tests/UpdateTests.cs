/*
 * Checks the update flow for the application and the pedal firmware by pointing the program at a
 * feed folder built per test. Feed writes UpdateTargets.xml from Revision fragments, plus image
 * files that are small shell scripts, so running an image leaves installed.txt in the root; Start
 * launches the program on that root with the feed and any extra arguments. Each test answers the
 * message boxes on the console in the order the program shows them, then checks downloaded bytes,
 * whether the process has exited, or the tree shown afterwards.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace JamManager.Tests
{
    /// <summary>J5 and J4: application and pedal firmware updates from the feed stand-in.</summary>
    public class UpdateTests
    {
        /// <summary>
        /// A feed folder offering the revisions given (Family, Product, Version, image name), with
        /// the images; the feed's schema namespace is the one the app's update engine reads.
        /// </summary>
        private static string Feed(string root, string revisions, params string[] images)
        {
            // The namespace is read from the engine's source instead of being repeated here, so
            // the feed follows any change to the literal assigned to ns; if that declaration is
            // written in another form the regex does not match.
            var source = File.ReadAllText(Path.Combine(TestPrograms.RepositoryRoot, "001_ValvavelDeviceJamMan", "src", "UpdateEngine.cs"));
            var schema = Regex.Match(source, "XNamespace ns = \"([^\"]+)\"").Groups[1].Value;
            var feed = Directory.CreateDirectory(Path.Combine(root, "Feed")).FullName;
            File.WriteAllText(Path.Combine(feed, "UpdateTargets.xml"),
                "<UpdateTargets xmlns=\"" + schema + "\"><Brand Name=\"VelmeVik\">" + revisions + "</Brand></UpdateTargets>");
            foreach (var image in images)
                File.WriteAllText(Path.Combine(feed, image), "#!/bin/sh\necho installed > \"" + Path.Combine(root, "installed.txt") + "\"\n");
            return feed;
        }

        private static string Revision(string family, string product, string version, string image, string post = "")
        {
            // SpecialPostInstructions carries the text shown after the download is accepted, as
            // "Follow the installer." in the first test; the image name must also be written into
            // the feed folder for the download to succeed.
            return "<Family FamilyID=\"" + family + "\"><Product ProductID=\"" + product + "\"><Revision Version=\"" + version +
                "\" ImageUrl=\"http://updates.example/images/" + image + "\" SpecialPostInstructions=\"" + post + "\" /></Product></Family>";
        }

        private static AppSession Start(string root, string feed, params string[] more)
        {
            // The pedal folder is always root/Pedal, where the firmware test expects the Update
            // folder to be written.
            var arguments = new System.Collections.Generic.List<string> { "--root", root, "--device", Path.Combine(root, "Pedal"), "--feed", feed };
            arguments.AddRange(more);
            return TestPrograms.StartApp(arguments.ToArray());
        }

        [Fact]
        public void ANewerApplicationIsDownloadedLaunchedAndTheProgramCloses()
        {
            var root = Directory.CreateTempSubdirectory("update").FullName;
            var feed = Feed(root, Revision("0", "0", "9.0.0.0", "Setup.sh", "Follow the installer."), "Setup.sh");
            var setup = Path.Combine(feed, "Setup.sh");
            // Hiding the image makes the first download fail with a 404, so the retry prompt can
            // be checked before the file is put back.
            File.Move(setup, setup + ".held");
            using (var app = Start(root, feed))
            {
                app.WaitFor("[MessageBox] Software Update Available");
                app.Send("ok");
                app.WaitFor("Would you like to reattempt the download?");
                Assert.Contains("[MessageBox] Download Failed\nThe software update could not be retrieved from the server\n\nThe remote server returned an error: (404) Not Found.", app.Transcript);
                File.Move(setup + ".held", setup);
                app.Send("ok");
                // Retrying starts the offer again, so the Available box is awaited as its second
                // occurrence.
                app.WaitFor("[MessageBox] Software Update Available", 2);
                app.Send("ok");
                app.WaitFor("Follow the installer.");
                app.Send("ok");
                app.WaitFor("[MessageBox] Close Required");
                // The installer is saved under root/Temp with its feed name and must match the
                // feed's file byte for byte.
                Assert.Equal(File.ReadAllBytes(Path.Combine(feed, "Setup.sh")), File.ReadAllBytes(Path.Combine(root, "Temp", "Setup.sh")));
                app.Send("ok");
                // HasExited waits up to 30 seconds, so closing right after the last "ok" counts as
                // exiting.
                Assert.True(app.HasExited);
                TestPrograms.WaitUntil(() => File.Exists(Path.Combine(root, "installed.txt")));
            }

            var other = Directory.CreateTempSubdirectory("update").FullName;
            using (var app = Start(other, Feed(other, Revision("0", "0", "9.0.0.0", "Setup.sh"), "Setup.sh")))
            {
                app.WaitFor("[MessageBox] Software Update Available");
                // Declining the offer leaves the program running with its tree and downloads
                // nothing into Temp.
                app.Send("cancel");
                app.ShowUntil("[tree] Library");
                Assert.False(File.Exists(Path.Combine(other, "Temp", "Setup.sh")));
            }
        }

        [Fact]
        public void AnUnreachableFeedFailsOncePerInterval()
        {
            var root = Directory.CreateTempSubdirectory("update").FullName;
            // The folder is never created, so every feed read fails.
            var missing = Path.Combine(root, "NoFeed");
            using (var app = Start(root, missing))
            {
                app.WaitFor("[MessageBox] Update Detection Failed");
                app.Send("ok");
                // One run shows the detection failure twice before the main tree appears.
                app.WaitFor("[MessageBox] Update Detection Failed", 2);
                app.Send("ok");
                app.ShowUntil("[tree] Library");
                app.Send("close");
                Assert.True(app.HasExited);
            }
            // A second run on the same root shows no message box at all, though the feed is still
            // missing.
            using (var app = Start(root, missing))
            {
                app.ShowUntil("    [tree] External (SD Card)");
                Assert.DoesNotContain("[MessageBox]", app.Transcript);
            }
        }

        [Fact]
        public void NewerFirmwareIsWrittenToThePedalsUpdateFolder()
        {
            var root = Directory.CreateTempSubdirectory("update").FullName;
            // Family 5D with product 3 is offered as a firmware update, not an application one.
            var feed = Feed(root, Revision("5D", "3", "1.0.0.3", "JamMan.bin"), "JamMan.bin");
            using (var app = Start(root, feed))
            {
                app.WaitFor("[MessageBox] Firmware Update Available");
                app.Send("ok");
                app.WaitFor("[MessageBox] Action Required");
                // Accepting copies the image byte for byte into the pedal's Update folder, after
                // which the program asks for action and exits.
                Assert.Equal(File.ReadAllBytes(Path.Combine(feed, "JamMan.bin")), File.ReadAllBytes(Path.Combine(root, "Pedal", "Update", "JamMan.bin")));
                app.Send("ok");
                Assert.True(app.HasExited);
            }
        }

        [Fact]
        public void AFailedFirmwareDownloadOffersARetryAndAnOldSoloGoesStraightToTheUpdate()
        {
            var root = Directory.CreateTempSubdirectory("update").FullName;
            // No image file is passed, so the firmware download fails.
            var feed = Feed(root, Revision("5D", "2", "1.0.0.3", "Solo.bin"));
            // The product and firmware arguments make the program report an older pedal, so
            // Firmware Update Required comes before the offer.
            using (var app = Start(root, feed, "--product", "2", "--firmware", "0x1001"))
            {
                app.WaitFor("[MessageBox] Firmware Update Required");
                app.Send("ok");
                app.WaitFor("[MessageBox] Firmware Update Available");
                app.Send("ok");
                app.WaitFor("[MessageBox] Update Failed");
                app.Send("ok");
                app.WaitFor("[MessageBox] Firmware Update Available", 2);
                app.Send("cancel");
                // After the retry is cancelled the main window opens without a JamMan node in the
                // tree.
                Assert.DoesNotContain("[tree] JamMan", app.ShowUntil("[tree] Library"));
            }
        }
    }
}
