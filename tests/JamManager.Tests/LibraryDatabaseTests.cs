/*
 * Round-trips a local library through SerializeAsync and DeserializeAsync into a folder under the
 * shared host's root. The test checks that loops, their fields and one JamList come back. It also
 * checks that the list's slots point at the loaded loop objects themselves, with Owner, Library
 * and the schema version set.
 */
using System.IO;
using System.Linq;
using Valvavel.Device.JamMan;
using Xunit;

namespace JamManager.Tests
{
    [Collection("Host")]
    public class LibraryDatabaseTests
    {
        private readonly ConnectedHost _host;

        public LibraryDatabaseTests(ConnectedHost host)
        {
            _host = host;
        }

        [Fact]
        public void TheDatabaseKeepsLoopsJamListsAndTheirReferencesToTheSameLoops()
        {
            var library = new LocalLibrary();
            var first = new Patch { Name = "First", Artist = "Band" };
            var second = new Patch { Name = "Second", TagsAsString = "slow, dark" };
            library.Patches.Add(first);
            library.Patches.Add(second);
            var jamList = new JamList { Name = "Set" };
            library.JamLists.Add(jamList);
            // Only slots 2 and 5 are filled, and in the opposite order to the library, so the
            // check catches slots resolved by position in the library.
            jamList.Patches[2] = second;
            jamList.Patches[5] = first;

            var path = Path.Combine(_host.Root, "AppData", "Library", "Local.jammanlib");
            HostProtocolTests.Call((done, fail) => library.SerializeAsync(path, done, fail));
            var loaded = HostProtocolTests.Call<LocalLibrary>((done, fail) => LocalLibrary.DeserializeAsync(path, null, done, fail));

            Assert.Equal(new[] { "First", "Second" }, loaded.Patches.Select(p => p.Name));
            Assert.Equal("Band", loaded.Patches[0].Artist);
            Assert.Equal(new[] { "slow", "dark" }, loaded.Patches[1].Tags);
            Assert.Same(loaded, loaded.Patches[0].Owner);
            var loadedList = Assert.Single(loaded.JamLists);
            Assert.Equal("Set", loadedList.Name);
            Assert.Same(loaded, loadedList.Library);
            // A loaded list has 99 slots even though only two were set.
            Assert.Equal(99, loadedList.Patches.Count);
            // Assert.Same requires the slots to hold the very loop objects in loaded.Patches, not
            // equal copies.
            Assert.Same(loaded.Patches[1], loadedList.Patches[2]);
            Assert.Same(loaded.Patches[0], loadedList.Patches[5]);
            Assert.Equal(new[] { loadedList }, loaded.GetReferencingJamLists(loaded.Patches[0]));
            Assert.Equal(LocalLibrary.CurrentFileSchemaVersion, loaded.FileSchemaVersion);
        }
    }
}
