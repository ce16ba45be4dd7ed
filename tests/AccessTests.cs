/*
 * Tests Access, which keeps a list of allowed root folders in a text file and answers whether a
 * path may be read. A path is allowed when it lies under a saved root or under one of the extra
 * folders passed with the call. Each test works in fresh temporary folders from Page.Folder.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace JaldaNo.Tests
{
    // The rules that decide which paths the site may read.
    public class AccessTests
    {
        [Fact]
        public void OnlyWholeFoldersUnderRootsOrExtraFoldersAreAllowed()
        {
            string top = Page.Folder(), music = Page.Folder(top, "Music"), drive = Page.Folder(top, "Drive");
            var access = new Access(Path.Combine(top, "allowed.txt"));
            access.Allow(music);
            var none = new List<string>();
            Assert.True(access.IsAllowed(Path.Combine(music, "a.mp3"), none));
            Assert.True(access.IsAllowed(music, none));
            // Music2 begins with the same letters as Music but is not inside it, so only whole
            // folder names count.
            Assert.False(access.IsAllowed(Path.Combine(top, "Music2", "a.mp3"), none));
            // The path starts with the root's text, yet ".." takes it out of the root, so it is
            // refused.
            Assert.False(access.IsAllowed(Path.Combine(music, "..", "x.mp3"), none));
            Assert.False(access.IsAllowed(music + Path.DirectorySeparatorChar + "a\0.mp3", none));
            Assert.False(access.IsAllowed(Path.Combine(drive, "b.mp3"), none));
            Assert.True(access.IsAllowed(Path.Combine(drive, "b.mp3"), new List<string> { "", drive }));
            // A new Access reads the saved file again, and the bad line with a NUL character does
            // not keep the good line after it from loading.
            File.WriteAllLines(Path.Combine(top, "allowed.txt"), new[] { "hand\0edited", music });
            Assert.True(new Access(Path.Combine(top, "allowed.txt")).IsAllowed(Path.Combine(music, "a.mp3"), none));
        }

        [Fact]
        public void ARootIsSavedOnceWhateverItsCase()
        {
            string top = Page.Folder(), file = Path.Combine(top, "allowed.txt");
            new Access(file).Allow(Path.Combine(top, "Music"));
            // The second Allow differs only in case, so the file keeps one line with the first
            // spelling.
            new Access(file).Allow(Path.Combine(top, "MUSIC"));
            Assert.Equal(new[] { Path.Combine(top, "Music") }, File.ReadAllLines(file));
            Assert.Equal(new[] { Path.Combine(top, "Music") }, new Access(file).Roots);
        }
    }
}
