/*
 * Drives jaldaNo's bridge as the site would: each test builds a JSON command with an id, plays it
 * through Page, and checks the reply that comes back on standard output. The "sent" entry lists
 * the file and folder handles that came with the reply. Paths become allowed through picking,
 * dropping or saved allowances, and later handle requests must match them. Page gives each window
 * its own data folder, so allowances carry over only where a test passes the same folder twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace JaldaNo.Tests
{
    // The bridge's commands, sent as the site sends them.
    public class BridgeTests
    {
        /// <summary>
        /// Builds a command with the fixed id 1 and, when key is given, one argument; for example
        /// Send("reveal", "path", p) gives {"id":1,"cmd":"reveal","path":p}.
        /// </summary>
        private static string Send(string cmd, string key = null, object value = null)
        {
            var m = new Dictionary<string, object> { { "id", 1 }, { "cmd", cmd } };
            if (key != null) m[key] = value;
            return Page.Json(m);
        }

        /// <summary>
        /// Gets the i-th entry of the reply's "items" list, as the serializer gives it back.
        /// </summary>
        private static Dictionary<string, object> Item(Dictionary<string, object> reply, int i)
        {
            return (Dictionary<string, object>)((ArrayList)reply["items"])[i];
        }

        [Fact]
        public void HelloGivesTheVersion()
        {
            using (var page = new Page())
            {
                var reply = page.Ask(Send("hello"));
                Assert.Equal("1.0.2", reply["version"]);
                Assert.Equal(true, reply["handles"]);
            }
        }

        [Fact]
        public void PickFolderAllowsThePickedFolder()
        {
            string folder = Page.Folder("Picked"), track = Page.Write(Page.Folder(folder, "Sub"), "h.mp3");
            using (var page = new Page())
            {
                // The folder picker answers with this variable's folder, and the variable is
                // cleared right after, so the second pickFolder below gets a cancel.
                Environment.SetEnvironmentVariable("PICKED_FOLDER", folder);
                var reply = page.Ask(Send("pickFolder"));
                Environment.SetEnvironmentVariable("PICKED_FOLDER", null);
                Assert.Equal(new object[] { folder, "Picked" }, new[] { reply["path"], reply["name"] });
                Assert.Equal(new[] { "dir:" + folder }, reply["sent"]);
                // The picked folder is now allowed, so asking for its handle again succeeds, and
                // so does a file handle for a track deeper in it.
                Assert.Equal(new[] { "dir:" + folder }, page.Ask(Send("dirHandles", "paths", new[] { folder }))["sent"]);
                Assert.Equal(new[] { "file:" + track }, page.Ask(Send("fileHandles", "paths", new[] { track }))["sent"]);
                Assert.Equal(true, page.Ask(Send("pickFolder"))["cancel"]);
            }
        }

        [Fact]
        public void PickFilesAllowsTheChosenFiles()
        {
            string music = Page.Folder("Music");
            string a = Page.Write(music, "a.mp3", 5), b = Page.Write(music, "b.flac", 7);
            using (var page = new Page())
            {
                // Both names are typed into the dialog's file name box in one go, quoted and
                // separated by a space, before the bridge opens that dialog.
                Page.Answer(music, "\"a.mp3\" \"b.flac\"");
                var reply = page.Ask(Send("pickFiles"));
                var first = (Dictionary<string, object>)((ArrayList)reply["files"])[0];
                // The first file reports its full path, its name, its size of 5 bytes and its
                // index 0.
                Assert.Equal(new object[] { a, "a.mp3", 5, 0 }, new[] { first["path"], first["name"], first["size"], first["i"] });
                Assert.Equal(new[] { "file:" + a, "file:" + b }, reply["sent"]);
                Assert.Equal(new[] { "file:" + b }, page.Ask(Send("fileHandles", "paths", new[] { b }))["sent"]);
                // With no entries, the next dialog is cancelled.
                Page.Answer();
                Assert.Equal(true, page.Ask(Send("pickFiles"))["cancel"]);
            }
        }

        [Fact]
        public void HandlesOnlyForAllowedPathsOfTheirKindAfterARestart()
        {
            string data = Page.Folder(), lib = Page.Folder("Lib"), loose = Page.Folder("Loose"), other = Page.Folder("Other");
            string track = Page.Write(lib, "a.mp3"), single = Page.Write(loose, "b.mp3"), outside = Page.Write(other, "c.mp3");
            Page.Write(loose, "d.mp3");
            // The first window allows a folder and a single file by dropping them and then closes;
            // the second window uses the same data folder, so it starts from what the first saved.
            using (var page = new Page(data)) page.Ask(Send("droppedPaths"), lib, single);
            using (var page = new Page(data))
            {
                var dirs = page.Ask(Send("dirHandles", "paths", new[] { lib, other, track, lib + "-gone" }));
                Assert.Equal(new[] { "dir:" + lib }, dirs["sent"]);
                // Other was never allowed, the track is a file rather than a folder, and the last
                // path does not exist, so only lib gets a handle.
                Assert.Equal(new[] { false, true, true, true }, Enumerable.Range(0, 4).Select(i => Item(dirs, i).ContainsKey("missing")));
                // d.mp3 sits next to the allowed single file but was never dropped, so allowing
                // one file does not open its folder.
                var files = page.Ask(Send("fileHandles", "paths", new[] { track, single, outside, lib, Path.Combine(loose, "d.mp3") }));
                Assert.Equal(new[] { "file:" + track, "file:" + single }, files["sent"]);
                Assert.Equal(new[] { false, false, true, true, true }, Enumerable.Range(0, 5).Select(i => Item(files, i).ContainsKey("missing")));
            }
        }

        [Fact]
        public void DroppedPathsGetHandlesAndBecomeAllowed()
        {
            string folder = Page.Folder("Dropped Set"), track = Page.Write(Page.Folder(), "e.wav");
            using (var page = new Page())
            {
                var reply = page.Ask(Send("droppedPaths"), folder, track, folder + "-gone");
                Assert.Equal(new[] { "dir:" + folder, "file:" + track }, reply["sent"]);
                Assert.Equal("Dropped Set", Item(reply, 0)["name"]);
                Assert.Equal(false, Item(reply, 1)["dir"]);
                // The path that does not exist comes back marked missing and gets no handle.
                Assert.Equal(true, Item(reply, 2)["missing"]);
                Assert.Equal(new[] { "dir:" + folder }, page.Ask(Send("dirHandles", "paths", new[] { folder }))["sent"]);
            }
        }

        [Fact]
        public void FindFilesFindsMovedTracksByName()
        {
            string root = Page.Folder("Lib"), music = Page.Folder("Music");
            string moved = Page.Write(Page.Folder(root, "new", "place"), "moved.mp3", 9), song = Page.Write(music, "song.ogg");
            // Song lies in the folder this variable names, and it is found without being dropped,
            // while the moved track is found under the dropped root by name and size.
            Environment.SetEnvironmentVariable("XDG_MUSIC_DIR", music);
            using (var page = new Page())
            {
                page.Ask(Send("droppedPaths"), root);
                var want = new[] { new { name = "moved.mp3", size = 9 }, new { name = "song.ogg", size = 0 }, new { name = "gone.mp3", size = 0 } };
                var reply = page.Ask(Send("findFiles", "items", want));
                Assert.Equal(new[] { "file:" + moved, "file:" + song }, reply["sent"]);
                Assert.Equal(true, Item(reply, 2)["missing"]);
                Assert.Equal(new[] { "file:" + song }, page.Ask(Send("fileHandles", "paths", new[] { song }))["sent"]);
            }
        }

        [Fact]
        public void FindFilesMatchesOnlyMusicNamesOfTheSavedSize()
        {
            string root = Page.Folder("Lib");
            string track = Page.Write(Page.Folder(root, "sub"), "Track.MP3", 4);
            Page.Write(root, "notes.txt");
            using (var page = new Page())
            {
                page.Ask(Send("droppedPaths"), root);
                // The first item has the wrong size, notes.txt is not a music file, and a name
                // holding a folder part matches nothing, while the last item matches with a
                // different letter case and the right size of 4.
                var want = new object[] { new { name = "track.mp3", size = 5 }, new { name = "notes.txt" }, new { name = "sub/Track.MP3" }, new { name = "TRACK.mp3", size = 4 } };
                var reply = page.Ask(Send("findFiles", "items", want));
                Assert.Equal(new[] { true, true, true, false }, Enumerable.Range(0, 4).Select(i => Item(reply, i).ContainsKey("missing")));
                Assert.Equal(track, Item(reply, 3)["path"]);
            }
        }

        [Fact]
        public void DrivesListsExternalDrivesAndTheTimerTicks()
        {
            using (var page = new Page())
            {
                Assert.Empty((ArrayList)page.Ask(Send("drives"))["drives"]);
                // A device change wakes the drive timer, which ticks within a second.
                var change = Message.Create(page.Form.Handle, 0x0219, IntPtr.Zero, IntPtr.Zero);
                typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page.Form, new object[] { change });
                var wait = DateTime.Now.AddSeconds(1.5);
                while (DateTime.Now < wait) Application.DoEvents();
                // With no external drives, the tick sends the page nothing.
                Assert.Equal("", page.Say(""));
            }
        }

        [Fact]
        public void RevealHandsAllowedPathsToExplorer()
        {
            string folder = Page.Folder("Show Me"), track = Page.Write(folder, "f.mp3");
            using (var page = new Page())
            {
                page.Ask(Send("droppedPaths"), folder);
                Assert.Equal(true, page.Ask(Send("reveal", "path", track))["ok"]);
                // A file is revealed with Explorer's "/select," argument, and a folder below is
                // passed as it is.
                Assert.True(Page.Explorer("/select," + track));
                page.Ask(Send("reveal", "path", folder));
                Assert.True(Page.Explorer(folder));
                var refused = page.Ask(Send("reveal", "path", Page.Write(Page.Folder(), "g.mp3")));
                Assert.Equal(new object[] { false, "not allowed" }, new[] { refused["ok"], refused["err"] });
            }
        }

        [Fact]
        public void OnlyKnownCommandsWithAnIdFromTheSiteAreAnswered()
        {
            using (var page = new Page())
            {
                // An unknown command still gets a reply, with ok set to false.
                Assert.Equal(false, page.Ask(Send("format"))["ok"]);
                // A message with no id gets no reply at all.
                Assert.Equal("", page.Say("{\"cmd\":\"hello\"}"));
                page.Say("go https://www.paypal.com/");
                // Once the window is on a payment page, the same hello gets no reply, so only the
                // site's own pages reach the bridge.
                Assert.Equal("", page.Say(Send("hello")));
            }
        }
    }
}
