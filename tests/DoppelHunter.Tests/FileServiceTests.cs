/*
 * Checks both file actions on real files in a temporary folder: that deleting takes the file from
 * its place, and that moving picks a free name instead of overwriting and fails on a bad
 * destination.
 */
using System;
using System.IO;
using DoppelHunter.Services;
using Xunit;

namespace DoppelHunter.Tests
{
    public class FileServiceTests
    {
        [Fact]
        public void DeleteToRecycleBinTakesTheFileAway()
        {
            using var temp = new TempFolder();
            string file = Path.Combine(temp.Root, "a.png");
            File.WriteAllText(file, "a");

            FileService.DeleteToRecycleBin(file);

            Assert.False(File.Exists(file));
        }

        [Fact]
        public void MoveWithUniqueNameNeverOverwritesAndFailsWithoutAFolder()
        {
            using var temp = new TempFolder();
            string from = temp.Folder("from"), dest = temp.Folder("dest");
            string file = Path.Combine(from, "a.png");

            File.WriteAllText(file, "first");
            FileService.MoveWithUniqueName(file, dest);
            // The same source path is filled again, so the second move meets a taken "a.png" and
            // gets "a (1).png".
            File.WriteAllText(file, "second");
            FileService.MoveWithUniqueName(file, dest);

            Assert.Equal("first", File.ReadAllText(Path.Combine(dest, "a.png")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(dest, "a (1).png")));

            File.WriteAllText(file, "third");
            // An empty folder throws in Path.GetFullPath and a missing one in File.Move, and
            // either way the source file stays where it was.
            Assert.ThrowsAny<Exception>(() => FileService.MoveWithUniqueName(file, ""));
            Assert.ThrowsAny<Exception>(() => FileService.MoveWithUniqueName(file, Path.Combine(temp.Root, "missing")));
            Assert.True(File.Exists(file));
        }
    }
}
